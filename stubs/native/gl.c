/* Stand-in for the Windows OpenGL window plumbing: user32 GetDC/ReleaseDC/PeekMessage, gdi32
 * ChoosePixelFormat/SetPixelFormat/SwapBuffers and opengl32 wgl*, done with GLX on the control's
 * X window (under Mono's X11 WinForms a control's handle is its X client window). The gl* calls
 * go straight to Mesa's libGL through the dllmap, except glReadPixels: it passes through
 * winstub_glReadPixels, so a fake GPU with "artifacts": N in $FAKEPC/gpus.json breaks N pixels of
 * each read-back after the first two (a card that renders wrongly once under load).
 * Also kernel32 SetThreadExecutionState, which the stress window calls to keep the PC awake:
 * kept as a value, there is no power manager here. */
#include <X11/Xlib.h>
#include <GL/glx.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { unsigned short nSize, nVersion; unsigned int dwFlags;
    unsigned char iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift,
        cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits,
        cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
    unsigned int dwLayerMask, dwVisibleMask, dwDamageMask; } PFD;
typedef struct { void *hwnd; unsigned int message; void *wParam, *lParam; unsigned int time; int x, y; } MSG;

static Display *dpy;
static int xerr;
static int reads;   /* read-backs since the last context was made (see winstub_glReadPixels) */
static int on_err(Display *d, XErrorEvent *e) { (void)d; xerr = e->error_code; return 0; }

/* Runs X requests with our own error handler, so a bad handle fails the call instead of
 * reaching the toolkit's handler. */
static int (*old_err)(Display *, XErrorEvent *);
static void trap(void) { xerr = 0; old_err = XSetErrorHandler(on_err); }
static int untrap(void) { XSync(dpy, False); XSetErrorHandler(old_err); return xerr == 0; }

/* The pixel format set on each window (SetPixelFormat), as an index into glXGetFBConfigs + 1. */
static struct { Window w; int fmt; } formats[32];
static int format_of(Window w) { for (int i = 0; i < 32; i++) if (formats[i].w == w) return formats[i].fmt; return 0; }

static GLXFBConfig config_at(int fmt)
{
    int n = 0; GLXFBConfig *all = glXGetFBConfigs(dpy, DefaultScreen(dpy), &n), c = 0;
    if (all && fmt >= 1 && fmt <= n) c = all[fmt - 1];
    if (all) XFree(all);
    return c;
}

/* The DC is the window itself. */
void *GetDC(void *hwnd)
{
    XWindowAttributes a;
    if (!hwnd) return 0;
    if (!dpy && !(dpy = XOpenDisplay(NULL))) return 0;
    trap(); int ok = XGetWindowAttributes(dpy, (Window)hwnd, &a); ok = untrap() && ok;
    return ok ? hwnd : 0;
}

int ReleaseDC(void *hwnd, void *dc) { (void)hwnd; return dc != 0; }

/* The toolkit's queue is not visible from here, so "a message is waiting" is answered once every
 * 50 ms: a render loop that spins while none is waiting then yields to the toolkit that often. */
int PeekMessage(MSG *msg, void *hwnd, unsigned int min, unsigned int max, unsigned int remove)
{
    static struct timespec since; static int spinning;
    struct timespec now; clock_gettime(CLOCK_MONOTONIC, &now);
    (void)hwnd; (void)min; (void)max; (void)remove;
    if (!spinning) { since = now; spinning = 1; }
    if ((now.tv_sec - since.tv_sec) * 1000 + (now.tv_nsec - since.tv_nsec) / 1000000 < 50) return 0;
    spinning = 0;
    memset(msg, 0, sizeof *msg);
    return 1;
}

/* Picks the framebuffer config that matches the window's own visual and the request's flags
 * (PFD_DOUBLEBUFFER 1, PFD_SUPPORT_OPENGL 0x20, RGBA type), preferring enough depth bits. */
int ChoosePixelFormat(void *dc, PFD *pfd)
{
    XWindowAttributes a; int n = 0, best = 0, bestDepth = -1;
    if (!dc || !dpy || !pfd || !(pfd->dwFlags & 0x20) || pfd->iPixelType != 0) return 0;
    trap(); int ok = XGetWindowAttributes(dpy, (Window)dc, &a); if (!untrap() || !ok) return 0;
    GLXFBConfig *all = glXGetFBConfigs(dpy, DefaultScreen(dpy), &n);
    for (int i = 0; i < n; i++)
    {
        int vid, rt, dt, db, depth;
        glXGetFBConfigAttrib(dpy, all[i], GLX_VISUAL_ID, &vid);
        glXGetFBConfigAttrib(dpy, all[i], GLX_RENDER_TYPE, &rt);
        glXGetFBConfigAttrib(dpy, all[i], GLX_DRAWABLE_TYPE, &dt);
        glXGetFBConfigAttrib(dpy, all[i], GLX_DOUBLEBUFFER, &db);
        glXGetFBConfigAttrib(dpy, all[i], GLX_DEPTH_SIZE, &depth);
        if ((VisualID)vid != XVisualIDFromVisual(a.visual) || !(rt & GLX_RGBA_BIT) || !(dt & GLX_WINDOW_BIT)) continue;
        if (!db != !(pfd->dwFlags & 1)) continue;
        int score = depth >= pfd->cDepthBits ? 1000 - depth : -depth;   /* enough, then the fewest */
        if (best == 0 || score > bestDepth) { best = i + 1; bestDepth = score; }
    }
    if (all) XFree(all);
    return best;
}

/* Like Windows, a window's pixel format can be set once. */
int SetPixelFormat(void *dc, int fmt, PFD *pfd)
{
    (void)pfd;
    if (!dc || !dpy || !config_at(fmt)) return 0;
    int have = format_of((Window)dc);
    if (have) return have == fmt;
    for (int i = 0; i < 32; i++) if (!formats[i].w) { formats[i].w = (Window)dc; formats[i].fmt = fmt; return 1; }
    return 0;
}

int SwapBuffers(void *dc) { if (!dc || !dpy) return 0; glXSwapBuffers(dpy, (Window)dc); return 1; }

void *wglCreateContext(void *dc)
{
    GLXFBConfig c;
    if (!dc || !dpy || !(c = config_at(format_of((Window)dc)))) return 0;
    reads = 0;
    trap(); GLXContext rc = glXCreateNewContext(dpy, c, GLX_RGBA_TYPE, NULL, True);
    return untrap() ? rc : 0;
}

int wglMakeCurrent(void *dc, void *rc)
{
    if (!dpy) return 0;
    trap(); int ok = rc ? glXMakeCurrent(dpy, (Window)dc, (GLXContext)rc) : glXMakeCurrent(dpy, None, NULL);
    return untrap() && ok;
}

int wglDeleteContext(void *rc)
{
    if (!dpy || !rc) return 0;
    if (glXGetCurrentContext() == (GLXContext)rc) glXMakeCurrent(dpy, None, NULL);
    glXDestroyContext(dpy, (GLXContext)rc);
    return 1;
}

static int swap_interval(int n)
{
    void (*ext)(Display *, GLXDrawable, int) = (void (*)(Display *, GLXDrawable, int))glXGetProcAddressARB((const GLubyte *)"glXSwapIntervalEXT");
    GLXDrawable d = glXGetCurrentDrawable();
    if (!ext || !d) return 0;
    trap(); ext(dpy, d, n); return untrap();
}

/* gl* names come from libGL; of the wgl extensions only the swap interval is offered. */
void *wglGetProcAddress(const char *name)
{
    if (!name || !glXGetCurrentContext()) return 0;
    if (!strcmp(name, "wglSwapIntervalEXT")) return (void *)swap_interval;
    if (strncmp(name, "gl", 2) || !strncmp(name, "glX", 3)) return 0;
    return (void *)glXGetProcAddressARB((const GLubyte *)name);
}

/* Returns the previous state, as Windows does; a state without ES_CONTINUOUS lasts one call. */
unsigned int SetThreadExecutionState(unsigned int flags)
{
    static unsigned int state = 0x80000000u;
    unsigned int was = state;
    if (flags & 0x80000000u) state = flags;
    return was;
}

/* The "artifacts" count of the fake PC's GPU list, 0 when absent. */
static int fake_artifacts(void)
{
    char path[4096], buf[65536]; const char *root = getenv("FAKEPC"), *k; size_t n; FILE *f;
    if (!root) return 0;
    snprintf(path, sizeof path, "%s/gpus.json", root);
    if (!(f = fopen(path, "r"))) return 0;
    n = fread(buf, 1, sizeof buf - 1, f); fclose(f); buf[n] = 0;
    if (!(k = strstr(buf, "\"artifacts\"")) || !(k = strchr(k, ':'))) return 0;
    return atoi(k + 1);
}

void winstub_glReadPixels(int x, int y, int w, int h, unsigned int format, unsigned int type, unsigned char *data)
{
    glReadPixels(x, y, w, h, format, type, data);
    if (++reads <= 2 || format != GL_RGBA || type != GL_UNSIGNED_BYTE) return;
    int bad = fake_artifacts();
    for (int i = 0; i < bad && i < w * h; i++) data[(size_t)(i * 7919 % (w * h)) * 4] ^= 0x5A;
}
