/*
 * Opens a window that draws a ray-marched fragment shader over one full-window quad as fast as the
 * message loop allows, loading the GPU, and fills a GpuStressResult with time, FPS, error and
 * temperature figures. GpuGl holds the Win32 and OpenGL imports, the delegate types for functions
 * fetched at run time by name, and the shader sources; GpuGlPanel is the surface the context draws
 * on. GpuStressForm builds the context in OnShown and then draws from Application.Idle, while a
 * background thread polls nvidia-smi and sets a shared volatile flag at HeatStop. An optional
 * check draws a fixed 256-pixel frame into a texture every two seconds and compares it with a
 * reference frame. Every stop path reaches Close through Finish or Stop, and OnFormClosed totals
 * the result and frees the GL objects and the device context.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// The form makes these calls on its UI thread, where its context is current; the wgl and gl
    /// calls depend on that.
    /// </summary>
    internal static class GpuGl
    {
        /// <summary>
        /// opengl32.dll exports only the older entry points bound below; newer functions such as
        /// the shader calls come through Load.
        /// </summary>
        const string G = "opengl32.dll";
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        /// <summary>
        /// The form passes 0 as the last argument, so messages are only looked at and stay in the
        /// queue.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);
        [DllImport("kernel32.dll")] public static extern uint SetThreadExecutionState(uint flags);
        [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(IntPtr dc, ref PFD pfd);
        [DllImport("gdi32.dll")] public static extern bool SetPixelFormat(IntPtr dc, int format, ref PFD pfd);
        [DllImport("gdi32.dll")] public static extern bool SwapBuffers(IntPtr dc);
        [DllImport(G)] public static extern IntPtr wglCreateContext(IntPtr dc);
        [DllImport(G)] public static extern bool wglDeleteContext(IntPtr rc);
        [DllImport(G)] public static extern bool wglMakeCurrent(IntPtr dc, IntPtr rc);
        [DllImport(G, CharSet = CharSet.Ansi)] public static extern IntPtr wglGetProcAddress(string name);
        [DllImport(G)] public static extern IntPtr glGetString(uint name);
        [DllImport(G)] public static extern uint glGetError();
        [DllImport(G)] public static extern void glViewport(int x, int y, int w, int h);
        [DllImport(G)] public static extern void glBegin(uint mode);
        [DllImport(G)] public static extern void glEnd();
        [DllImport(G)] public static extern void glVertex2f(float x, float y);
        [DllImport(G)] public static extern void glDisable(uint cap);
        [DllImport(G)] public static extern void glFinish();
        [DllImport(G)] public static extern void glPixelStorei(uint name, int v);
        /// <summary>
        /// [Out] makes the marshaler copy the read pixels back into the managed array.
        /// </summary>
        [DllImport(G)] public static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, [Out] byte[] data);
        [DllImport(G)] public static extern void glGenTextures(int n, out uint tex);
        [DllImport(G)] public static extern void glDeleteTextures(int n, ref uint tex);
        [DllImport(G)] public static extern void glBindTexture(uint target, uint tex);
        [DllImport(G)] public static extern void glTexParameteri(uint target, uint name, int v);
        /// <summary>
        /// Passing IntPtr.Zero as data allocates the texture's storage without uploading pixels.
        /// </summary>
        [DllImport(G)] public static extern void glTexImage2D(uint target, int level, int ifmt, int w, int h, int border, uint fmt, uint type, IntPtr data);
        public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int x; public int y; }
        /// <summary>
        /// Fields follow the Win32 pixel format descriptor in order; the byte size is 2+2+4+20+12 =
        /// 40, which StartGl puts in nSize.
        /// </summary>
        public struct PFD
        {
            public ushort nSize, nVersion;
            public uint dwFlags;
            public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift;
            public byte cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits;
            public byte cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
            public uint dwLayerMask, dwVisibleMask, dwDamageMask;
        }

        /// <summary>
        /// Tries each name in turn and wraps the first one that resolves; returns null when none
        /// does, so every caller checks for null before use.
        /// </summary>
        public static T Load<T>(params string[] names) where T : class
        {
            foreach (string nm in names)
            {
                long p = wglGetProcAddress(nm).ToInt64();
                // A returned 0, 1, 2, 3 or -1 counts as not found, and the next name is tried.
                if (p == 0 || p == 1 || p == 2 || p == 3 || p == -1) continue;
                return (T)(object)Marshal.GetDelegateForFunctionPointer(new IntPtr(p), typeof(T));
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string when glGetString gives a null pointer or marshaling throws, so
        /// the Result text fields filled from here are never null.
        /// </summary>
        public static string Str(uint name)
        {
            try { return Marshal.PtrToStringAnsi(glGetString(name)) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Each delegate type fits every function loaded into it; DU, for example, serves
        /// glCompileShader, glLinkProgram, glUseProgram and glDeleteProgram.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint DCreate(uint type);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint DCreateP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DDel(int n, ref uint id);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DFbTex(uint target, uint attach, uint textarget, uint tex, int level);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DGen(int n, out uint id);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DGetiv(uint obj, uint name, out int v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DInfoLog(uint obj, int max, out int len, [Out] byte[] log);
        /// <summary>
        /// The string array is passed as ANSI char pointers; a null length pointer tells GL the
        /// strings are null-terminated.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] public delegate void DSource(uint shader, int count, [In] string[] src, IntPtr len);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint DStatus(uint target);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int DSwapInt(int interval);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DU(uint a);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DU1f(int loc, float a);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DU2f(int loc, float a, float b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DUU(uint a, uint b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] public delegate int DUniLoc(uint prog, string name);

        /// <summary>
        /// Passes the quad's corners through unchanged, so a quad given in clip space covers the
        /// whole viewport.
        /// </summary>
        public const string Vertex =
            "void main(){ gl_Position = gl_Vertex; }\n";
        /// <summary>
        /// Uses OCT and STEPS without defining them; StartGl prepends #define lines for both, so
        /// this text does not compile alone. The background is layered fbm noise. A ray from ro is
        /// clipped to a sphere of radius RB and sampled STEPS times, jittered per pixel. In fur, h
        /// is the distance from a ring of radius 1, minus 0.40, over FUR: 0 to 1 inside the fur
        /// shell, below 0 in the opaque core, above 1 empty. For the centre ray, disc = 1.82², so
        /// t0 = 3.15 − 1.82 = 1.33 and, with STEPS 224, dt ≈ 0.0163. Samples are blended front to
        /// back into acc.
        /// </summary>
        public const string Fragment =
            "\n" +
            "uniform vec2 uRes;\n" +
            "uniform float uTime;\n" +
            "const float FUR = 0.36;\n" +
            "const float RB = 1.82;\n" +
            "mat2 rot(float a){ float c = cos(a); float s = sin(a); return mat2(c, -s, s, c); }\n" +
            "float hash2(vec2 p){ return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }\n" +
            "float hash3(vec3 p){ return fract(sin(dot(p, vec3(127.1, 311.7, 74.7))) * 43758.5453); }\n" +
            "float noise(vec3 x){\n" +
            "  vec3 i = floor(x); vec3 f = fract(x); f = f * f * (3.0 - 2.0 * f);\n" +
            "  return mix(mix(mix(hash3(i), hash3(i + vec3(1.0, 0.0, 0.0)), f.x), mix(hash3(i + vec3(0.0, 1.0, 0.0)), hash3(i + vec3(1.0, 1.0, 0.0)), f.x), f.y),\n" +
            "             mix(mix(hash3(i + vec3(0.0, 0.0, 1.0)), hash3(i + vec3(1.0, 0.0, 1.0)), f.x), mix(hash3(i + vec3(0.0, 1.0, 1.0)), hash3(i + vec3(1.0, 1.0, 1.0)), f.x), f.y), f.z);\n" +
            "}\n" +
            "float fbm(vec3 p){\n" +
            "  float a = 0.5; float s = 0.0;\n" +
            "  for (int i = 0; i < OCT; i++) { s += a * noise(p); p = p * 2.02 + vec3(1.7, 9.2, 3.1); a *= 0.5; }\n" +
            "  return s;\n" +
            "}\n" +
            "float fur(vec3 p, out float h, out vec3 n, out float ang){\n" +
            "  float l = length(p.xz);\n" +
            "  vec2 q = vec2(l - 1.0, p.y);\n" +
            "  h = (length(q) - 0.40) / FUR;\n" +
            "  n = vec3(0.0, 1.0, 0.0); ang = 0.0;\n" +
            "  if (h < 0.0 || h > 1.0) return 0.0;\n" +
            "  n = normalize(vec3(p.x * q.x / l, q.y, p.z * q.x / l));\n" +
            "  float a = atan(p.z, p.x); float b = atan(q.y, q.x);\n" +
            "  ang = a;\n" +
            "  vec2 uv = vec2(a * (132.0 / 6.2831853), b * (56.0 / 6.2831853));\n" +
            "  uv += h * h * vec2(sin(uTime * 1.7 + b * 2.0), cos(uTime * 1.3 + a * 3.0)) * 1.8;\n" +
            "  vec2 id = mod(floor(uv), vec2(132.0, 56.0));\n" +
            "  vec2 f = fract(uv) - 0.5;\n" +
            "  float rnd = hash2(id);\n" +
            "  f += (vec2(rnd, fract(rnd * 7.31)) - 0.5) * 0.45;\n" +
            "  float r = 0.46 * (1.0 - h / (0.55 + 0.45 * rnd));\n" +
            "  if (r <= 0.0) return 0.0;\n" +
            "  return 1.0 - smoothstep(r * 0.35, r, length(f));\n" +
            "}\n" +
            "void main(){\n" +
            "  vec2 uv = (gl_FragCoord.xy * 2.0 - uRes) / uRes.y;\n" +
            "  vec3 ro = vec3(0.0, 0.0, -3.15);\n" +
            "  vec3 rd = normalize(vec3(uv, 1.55));\n" +
            "  vec3 bp = vec3(uv * 1.3, uTime * 0.06);\n" +
            "  float w = fbm(bp + vec3(fbm(bp * 2.0 + vec3(uTime * 0.05)), fbm(bp * 2.0 - vec3(uTime * 0.04)), 0.0));\n" +
            "  vec3 col = mix(vec3(0.008, 0.02, 0.035), vec3(0.03, 0.24, 0.28), w * w * 1.1);\n" +
            "  col += vec3(0.13, 0.83, 0.93) * pow(w, 7.0) * 2.2;\n" +
            "  col *= 1.0 - 0.18 * dot(uv, uv);\n" +
            "  float b = dot(ro, rd);\n" +
            "  float disc = b * b - (dot(ro, ro) - RB * RB);\n" +
            "  if (disc > 0.0) {\n" +
            "    float sq = sqrt(disc);\n" +
            "    float t0 = -b - sq;\n" +
            "    float dt = 2.0 * sq / float(STEPS);\n" +
            "    float jit = hash2(gl_FragCoord.xy);\n" +
            "    mat2 r1 = rot(uTime * 0.37); mat2 r2 = rot(uTime * 0.23); mat2 r3 = rot(0.6 + 0.35 * sin(uTime * 0.31));\n" +
            "    vec3 L = normalize(vec3(0.5, 0.8, -0.6));\n" +
            "    L.yz = r3 * L.yz; L.xy = r1 * L.xy; L.xz = r2 * L.xz;\n" +
            "    vec4 acc = vec4(0.0);\n" +
            "    for (int i = 0; i < STEPS; i++) {\n" +
            "      vec3 p = ro + rd * (t0 + dt * (float(i) + jit));\n" +
            "      p.yz = r3 * p.yz; p.xy = r1 * p.xy; p.xz = r2 * p.xz;\n" +
            "      float h; vec3 n; float ang;\n" +
            "      float d = fur(p, h, n, ang);\n" +
            "      float a = 0.0; vec3 fc = vec3(0.0);\n" +
            "      if (h < 0.0) { a = 1.0; fc = vec3(0.004, 0.03, 0.04); }\n" +
            "      else if (d > 0.001) {\n" +
            "        float dif = 0.5 + 0.5 * dot(n, L);\n" +
            "        float band = 0.5 + 0.5 * sin(ang * 3.0 + uTime * 0.8);\n" +
            "        fc = mix(vec3(0.02, 0.15, 0.19), mix(vec3(0.07, 0.62, 0.66), vec3(0.10, 0.74, 0.60), band), h);\n" +
            "        fc = mix(fc, vec3(0.13, 0.83, 0.93), h * h);\n" +
            "        fc *= (0.14 + 1.15 * dif * dif) * (0.22 + 0.78 * h);\n" +
            "        fc += vec3(0.75, 1.0, 1.0) * pow(dif, 12.0) * h * 0.55;\n" +
            "        a = clamp(d * dt * 60.0, 0.0, 1.0);\n" +
            "      }\n" +
            "      acc.rgb += (1.0 - acc.a) * a * fc;\n" +
            "      acc.a += (1.0 - acc.a) * a;\n" +
            "    }\n" +
            "    col = col * (1.0 - acc.a) + acc.rgb;\n" +
            "  }\n" +
            "  col = pow(clamp(col, 0.0, 1.0), vec3(0.4545));\n" +
            "  gl_FragColor = vec4(col, 1.0);\n" +
            "}\n";
    }

    /// <summary>
    /// The control the GL context draws into; Opaque and the empty paint handlers keep WinForms
    /// from painting over the frames.
    /// </summary>
    internal class GpuGlPanel : Control
    {
        public GpuGlPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.Black;
        }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // CS_OWNDC gives the window its own DC, which keeps the pixel format, so the
                // handle StartGl takes stays valid for every SwapBuffers.
                cp.ClassStyle |= 0x0020 | 0x0002 | 0x0001;  // CS_OWNDC|CS_HREDRAW|CS_VREDRAW
                cp.Style |= 0x04000000 | 0x02000000;       // WS_CLIPSIBLINGS|WS_CLIPCHILDREN
                return cp;
            }
        }
        /// <summary>
        /// No background erase and no GDI paint, which would otherwise flicker against the GL
        /// frames.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }
    }

    /// <summary>
    /// The status strip; double buffering avoids flicker, and ResizeRedraw repaints it whole when
    /// its size changes.
    /// </summary>
    internal class GpuOverlay : Panel
    {
        public GpuOverlay() { DoubleBuffered = true; ResizeRedraw = true; }
    }

    /// <summary>
    /// The stress window. It renders GpuGl's shaders on a GpuGlPanel as fast as it can, from the
    /// application's idle time, until the time is up, the GPU reaches 90 °C, a driver error stops
    /// it, or the user stops it (Esc, the close box or Stop). Result is complete when FormClosed
    /// fires.
    /// </summary>
    internal class GpuStressForm : Form
    {
        const uint GL_QUADS = 0x0007, GL_DEPTH_TEST = 0x0B71, GL_DITHER = 0x0BD0, GL_PACK_ALIGNMENT = 0x0D05;
        const uint GL_TEXTURE_2D = 0x0DE1, GL_TEXTURE_MAG_FILTER = 0x2800, GL_TEXTURE_MIN_FILTER = 0x2801, GL_NEAREST = 0x2600;
        const uint GL_RGBA = 0x1908, GL_RGBA8 = 0x8058, GL_UNSIGNED_BYTE = 0x1401, GL_RENDERER = 0x1F01, GL_VERSION = 0x1F02;
        const uint GL_FRAGMENT_SHADER = 0x8B30, GL_VERTEX_SHADER = 0x8B31, GL_COMPILE_STATUS = 0x8B81, GL_LINK_STATUS = 0x8B82;
        const uint GL_FRAMEBUFFER = 0x8D40, GL_COLOR_ATTACHMENT0 = 0x8CE0, GL_FRAMEBUFFER_COMPLETE = 0x8CD5;
        const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;
        /// <summary>The fixed check frame is this many pixels square, drawn at CheckTime.</summary>
        const int CheckSize = 256;
        /// <summary>
        /// The uTime used for every check frame, so on a stable GPU each check frame matches the
        /// reference byte for byte.
        /// </summary>
        const float CheckTime = 1.5f;
        /// <summary>
        /// TempLoop sets hot at or above this many °C; Frame then stops the run on its next call.
        /// </summary>
        const int HeatStop = 90;

        /// <summary>
        /// Filled during the run and in OnFormClosed; the owner reads it from its FormClosed
        /// handler.
        /// </summary>
        public readonly GpuStressResult Result = new GpuStressResult();
        readonly GpuGlPanel panel = new GpuGlPanel { Dock = DockStyle.Fill };
        readonly GpuOverlay overlay = new GpuOverlay { Dock = DockStyle.Top, Height = 30, BackColor = Brand.Text };
        readonly Font font = Brand.F(10f, FontStyle.Bold);
        readonly int steps, seconds;
        readonly bool check;
        readonly Stopwatch clock = new Stopwatch();
        IntPtr dc, rc;
        /// <summary>
        /// Zero means not created; OnFormClosed deletes only the non-zero ones.
        /// </summary>
        uint prog, fbo, tex;
        /// <summary>
        /// frames counts the whole run for AvgFps; winFrames counts only the current one-second FPS
        /// window.
        /// </summary>
        int locRes, locTime, frames, winFrames;
        /// <summary>
        /// nextCheck starts at 1, so the first check frame comes about one second in.
        /// </summary>
        double winStart, nextCheck = 1, fps;
        /// <summary>
        /// refPix is the reference frame and pix the scratch buffer for each later check, both
        /// CheckSize × CheckSize × 4 = 262144 bytes.
        /// </summary>
        byte[] refPix, pix;
        /// <summary>
        /// Volatile because TempLoop on its own thread reads running and writes hot, temp and
        /// maxTemp, which the UI thread reads.
        /// </summary>
        volatile bool running, hot;
        volatile int temp = -1, maxTemp = -1;
        /// <summary>
        /// Kept as fields because Frame, RenderCheck and OnFormClosed call them after StartGl
        /// returns.
        /// </summary>
        GpuGl.DU useProgram, deleteProgram;
        GpuGl.DU1f uniform1f;
        GpuGl.DU2f uniform2f;
        GpuGl.DUU bindFramebuffer;
        GpuGl.DDel deleteFramebuffers;

        public GpuStressForm(Size size, Screen screen, int steps, int seconds, bool check)
        {
            // steps becomes STEPS in the shader; seconds of 0 means no time limit; check asks for
            // the pixel check.
            this.steps = steps;
            this.seconds = seconds;
            this.check = check;
            Text = "그래픽카드 부하 테스트 — Esc 키를 누르면 멈춥니다";
            BackColor = Color.Black;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            // An empty size means full screen: a borderless, topmost window over the chosen
            // screen's full bounds.
            if (size.IsEmpty)
            {
                FormBorderStyle = FormBorderStyle.None;
                Bounds = screen.Bounds;
                TopMost = true;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
                ClientSize = size;
                Rectangle wa = screen.WorkingArea;
                // Centres the outer window in the working area; if the outer width were 1296 on a
                // 1920-wide area, X = wa.X + 312. Math.Max pins a window larger than the area to
                // its top-left corner.
                Location = new Point(wa.X + Math.Max(0, (wa.Width - Width) / 2), wa.Y + Math.Max(0, (wa.Height - Height) / 2));
            }
            // The overlay is a child of the GL panel, which clips its children, so the frames
            // never draw over it.
            overlay.Paint += delegate(object s, PaintEventArgs e) {
                // Built fresh on every paint; the time limit shows only when set and the
                // temperature only after a reading succeeded.
                string t = "시간 " + Mmss(clock.Elapsed.TotalSeconds) + (seconds > 0 ? " / " + Mmss(seconds) : string.Empty)
                    + "    FPS " + fps.ToString("0.0")
                    + "    오류 " + (Result.CheckOn ? Result.Errors + " (검사 " + Result.Checks + "번)" : "검사 안 함")
                    + (Result.GlErrors > 0 ? "    드라이버 오류 " + Result.GlErrors : string.Empty)
                    + (temp >= 0 ? "    GPU " + temp + "°C" : string.Empty) + "    Esc: 중지";
                // The text turns red-tinted once any check error or driver error has been counted.
                TextRenderer.DrawText(e.Graphics, t, font, new Rectangle(12, 0, overlay.Width - 12, overlay.Height),
                    Result.Errors + Result.GlErrors > 0 ? Color.FromArgb(0xFC, 0xA5, 0xA5) : Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            };
            panel.Controls.Add(overlay);
            Controls.Add(panel);
        }

        /// <summary>Ends the run as a user stop (unless it already ended) and closes the window.</summary>
        public void Stop()
        {
            // The view may call this after the form is gone. Clearing running first ends the idle
            // loop and TempLoop and makes a later Finish return without replacing Reason.
            if (IsDisposed) return;
            running = false;
            Close();
        }

        /// <summary>
        /// Truncates to whole seconds and does not cap minutes: 125.7 gives "02:05" and 3725 gives
        /// "62:05".
        /// </summary>
        static string Mmss(double sec) { int s = (int)sec; return (s / 60).ToString("00") + ":" + (s % 60).ToString("00"); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Caught at command-key level so Esc works whichever control has focus.
            if (keyData == Keys.Escape) { Stop(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnShown(EventArgs e)
        {
            // GL is set up only once the window is shown, when the panel has its handle and final
            // client size.
            base.OnShown(e);
            string err;
            // StartGl reports expected failures as a message; any exception gets a generic
            // message, with its text in Detail.
            try { err = StartGl(); }
            catch (Exception ex) { err = "OpenGL을 시작하지 못했습니다."; Result.Detail = ex.Message; }
            if (err != null)
            {
                Result.Reason = "glfail";
                Result.Message = err;
                // The close is posted instead of being called inside OnShown; Finish posts it the
                // same way.
                BeginInvoke((MethodInvoker)Close);
                return;
            }
            // 테스트 중에는 절전·화면 꺼짐을 막는다.
            GpuGl.SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
            // running must be true before TempLoop starts, or its loop ends at once; the clock
            // starts after setup, so setup time is not counted.
            running = true;
            // Paints the overlay now instead of waiting for a queued paint.
            overlay.Refresh();
            clock.Start();
            new Thread(TempLoop) { IsBackground = true, Name = "GPU 온도" }.Start();
            Application.Idle += OnIdle;
        }

        /// <summary>
        /// Sets up the context, the shaders and, when asked, the check framebuffer. Returns null on
        /// success, or the message of a glfail result.
        /// </summary>
        string StartGl()
        {
            // Taken from the panel, not the form, so GL draws only in the panel; it is released in
            // OnFormClosed.
            dc = GpuGl.GetDC(panel.Handle);
            if (dc == IntPtr.Zero) return "그래픽 장치(DC)를 열지 못했습니다.";
            // PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER, RGBA 32비트
            GpuGl.PFD pfd = new GpuGl.PFD { nSize = 40, nVersion = 1, dwFlags = 0x04 | 0x20 | 0x01, cColorBits = 32, cAlphaBits = 8 };
            // ChoosePixelFormat returns 0 when nothing fits, and SetPixelFormat must succeed
            // before wglCreateContext.
            int fmt = GpuGl.ChoosePixelFormat(dc, ref pfd);
            if (fmt == 0 || !GpuGl.SetPixelFormat(dc, fmt, ref pfd)) return "OpenGL 화면 형식을 설정하지 못했습니다.";
            rc = GpuGl.wglCreateContext(dc);
            // The context must be current before Str and Load, since glGetString and
            // wglGetProcAddress work against the current context.
            if (rc == IntPtr.Zero || !GpuGl.wglMakeCurrent(dc, rc)) return "OpenGL을 시작하지 못했습니다.";
            Result.Renderer = GpuGl.Str(GL_RENDERER);
            Result.GlVersion = GpuGl.Str(GL_VERSION);

            // Any of these fifteen entry points missing ends setup with the message that the
            // driver lacks OpenGL 2.0 shaders.
            GpuGl.DCreate createShader = GpuGl.Load<GpuGl.DCreate>("glCreateShader");
            GpuGl.DSource shaderSource = GpuGl.Load<GpuGl.DSource>("glShaderSource");
            GpuGl.DU compileShader = GpuGl.Load<GpuGl.DU>("glCompileShader");
            GpuGl.DGetiv getShaderiv = GpuGl.Load<GpuGl.DGetiv>("glGetShaderiv");
            GpuGl.DInfoLog shaderLog = GpuGl.Load<GpuGl.DInfoLog>("glGetShaderInfoLog");
            GpuGl.DCreateP createProgram = GpuGl.Load<GpuGl.DCreateP>("glCreateProgram");
            GpuGl.DUU attachShader = GpuGl.Load<GpuGl.DUU>("glAttachShader");
            GpuGl.DU linkProgram = GpuGl.Load<GpuGl.DU>("glLinkProgram");
            GpuGl.DGetiv getProgramiv = GpuGl.Load<GpuGl.DGetiv>("glGetProgramiv");
            GpuGl.DInfoLog programLog = GpuGl.Load<GpuGl.DInfoLog>("glGetProgramInfoLog");
            GpuGl.DUniLoc uniformLocation = GpuGl.Load<GpuGl.DUniLoc>("glGetUniformLocation");
            useProgram = GpuGl.Load<GpuGl.DU>("glUseProgram");
            deleteProgram = GpuGl.Load<GpuGl.DU>("glDeleteProgram");
            uniform1f = GpuGl.Load<GpuGl.DU1f>("glUniform1f");
            uniform2f = GpuGl.Load<GpuGl.DU2f>("glUniform2f");
            if (createShader == null || shaderSource == null || compileShader == null || getShaderiv == null || shaderLog == null
                || createProgram == null || attachShader == null || linkProgram == null || getProgramiv == null || programLog == null
                || uniformLocation == null || useProgram == null || deleteProgram == null || uniform1f == null || uniform2f == null)
                return "그래픽 드라이버가 OpenGL 2.0 셰이더를 지원하지 않습니다.";
            // 수직 동기화를 꺼서 FPS가 모니터 주사율에 묶이지 않게 한다.
            GpuGl.DSwapInt swapInterval = GpuGl.Load<GpuGl.DSwapInt>("wglSwapIntervalEXT");
            // Without the extension, swapping may stay tied to the display's refresh rate.
            if (swapInterval != null) swapInterval(0);

            prog = createProgram();
            // The defines go first so the fragment code can use them; with steps 224 it gets
            // "#define OCT 5\n#define STEPS 224\n". OCT is the fbm loop count.
            string[] src = { GpuGl.Vertex, "#define OCT 5\n#define STEPS " + steps + "\n" + GpuGl.Fragment };
            uint[] kind = { GL_VERTEX_SHADER, GL_FRAGMENT_SHADER };
            int ok, len;
            // One 4096-byte buffer serves both the compile log and the link log.
            byte[] log = new byte[4096];
            // i = 0 is the vertex shader and i = 1 the fragment shader; the first compile failure
            // stops setup with its log in Detail.
            for (int i = 0; i < 2; i++)
            {
                uint sh = createShader(kind[i]);
                shaderSource(sh, 1, new[] { src[i] }, IntPtr.Zero);
                compileShader(sh);
                getShaderiv(sh, GL_COMPILE_STATUS, out ok);
                if (ok == 0)
                {
                    shaderLog(sh, log.Length, out len, log);
                    // len is clamped to 0..4096, so GetString never reads past the buffer.
                    Result.Detail = Encoding.ASCII.GetString(log, 0, Math.Max(0, Math.Min(len, log.Length))).Trim();
                    return "셰이더를 컴파일하지 못했습니다.";
                }
                attachShader(prog, sh);
            }
            linkProgram(prog);
            getProgramiv(prog, GL_LINK_STATUS, out ok);
            if (ok == 0)
            {
                programLog(prog, log.Length, out len, log);
                Result.Detail = Encoding.ASCII.GetString(log, 0, Math.Max(0, Math.Min(len, log.Length))).Trim();
                return "셰이더를 연결하지 못했습니다.";
            }
            // The program stays bound for the whole run; RenderCheck and Frame only change its
            // uniforms.
            useProgram(prog);
            locRes = uniformLocation(prog, "uRes");
            locTime = uniformLocation(prog, "uTime");
            // Dithering off keeps the check frames comparable byte for byte.
            GpuGl.glDisable(GL_DEPTH_TEST);
            GpuGl.glDisable(GL_DITHER);
            // The frame size is fixed here; Frame sets uRes from these values on every frame.
            Result.W = panel.ClientSize.Width;
            Result.H = panel.ClientSize.Height;
            GpuGl.glViewport(0, 0, Result.W, Result.H);
            // CheckOn turns true only when StartCheck finds the reference frame reproducible.
            if (check) Result.CheckOn = StartCheck();
            // 준비 중에 쌓인 오류는 세지 않는다.
            for (int i = 0; i < 16 && GpuGl.glGetError() != 0; i++) { }
            return null;
        }

        /// <summary>
        /// Renders the reference check frame into a texture framebuffer, twice. The check needs both
        /// to match; CheckNote says why it is off otherwise.
        /// </summary>
        bool StartCheck()
        {
            // Each entry point tries the core name first, then the EXT name.
            GpuGl.DGen genFramebuffers = GpuGl.Load<GpuGl.DGen>("glGenFramebuffers", "glGenFramebuffersEXT");
            GpuGl.DFbTex framebufferTexture = GpuGl.Load<GpuGl.DFbTex>("glFramebufferTexture2D", "glFramebufferTexture2DEXT");
            GpuGl.DStatus status = GpuGl.Load<GpuGl.DStatus>("glCheckFramebufferStatus", "glCheckFramebufferStatusEXT");
            bindFramebuffer = GpuGl.Load<GpuGl.DUU>("glBindFramebuffer", "glBindFramebufferEXT");
            deleteFramebuffers = GpuGl.Load<GpuGl.DDel>("glDeleteFramebuffers", "glDeleteFramebuffersEXT");
            if (genFramebuffers == null || framebufferTexture == null || status == null || bindFramebuffer == null || deleteFramebuffers == null)
            {
                Result.CheckNote = "그래픽 드라이버가 프레임버퍼를 지원하지 않아 오류 검사를 할 수 없습니다.";
                return false;
            }
            // A 256 × 256 RGBA8 texture with NEAREST filters, so it is complete without mipmap
            // levels.
            GpuGl.glGenTextures(1, out tex);
            GpuGl.glBindTexture(GL_TEXTURE_2D, tex);
            GpuGl.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, (int)GL_NEAREST);
            GpuGl.glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, (int)GL_NEAREST);
            GpuGl.glTexImage2D(GL_TEXTURE_2D, 0, (int)GL_RGBA8, CheckSize, CheckSize, 0, GL_RGBA, GL_UNSIGNED_BYTE, IntPtr.Zero);
            GpuGl.glBindTexture(GL_TEXTURE_2D, 0);
            genFramebuffers(1, out fbo);
            bindFramebuffer(GL_FRAMEBUFFER, fbo);
            framebufferTexture(GL_FRAMEBUFFER, GL_COLOR_ATTACHMENT0, GL_TEXTURE_2D, tex, 0);
            // Completeness is read while the framebuffer is bound; it is unbound before either
            // outcome, so later drawing goes to the window.
            bool complete = status(GL_FRAMEBUFFER) == GL_FRAMEBUFFER_COMPLETE;
            bindFramebuffer(GL_FRAMEBUFFER, 0);
            if (!complete)
            {
                Result.CheckNote = "검사용 프레임버퍼를 만들지 못해 오류 검사를 할 수 없습니다.";
                return false;
            }
            // Alignment 1 makes glReadPixels write rows with no padding, matching the CheckSize ×
            // CheckSize × 4 buffer layout.
            GpuGl.glPixelStorei(GL_PACK_ALIGNMENT, 1);
            refPix = new byte[CheckSize * CheckSize * 4];
            pix = new byte[refPix.Length];
            // Two renders in a row must match; if they don't, a later mismatch could not be laid
            // on the hardware, so the check is turned off. refPix stays as the baseline.
            RenderCheck(refPix);
            RenderCheck(pix);
            if (Differ(refPix, pix) > 0)
            {
                Result.CheckNote = "이 드라이버는 같은 화면을 매번 똑같이 그리지 않아 오류 검사를 할 수 없습니다.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Draws one check frame at the fixed size and time into the texture, reads it back, then
        /// restores the window framebuffer and viewport so the next Frame draws to the screen.
        /// </summary>
        void RenderCheck(byte[] into)
        {
            bindFramebuffer(GL_FRAMEBUFFER, fbo);
            GpuGl.glViewport(0, 0, CheckSize, CheckSize);
            uniform2f(locRes, CheckSize, CheckSize);
            uniform1f(locTime, CheckTime);
            Quad();
            GpuGl.glReadPixels(0, 0, CheckSize, CheckSize, GL_RGBA, GL_UNSIGNED_BYTE, into);
            bindFramebuffer(GL_FRAMEBUFFER, 0);
            GpuGl.glViewport(0, 0, Result.W, Result.H);
        }

        /// <summary>Counts the pixels whose bytes differ between the two frames.</summary>
        static int Differ(byte[] a, byte[] b)
        {
            int n = 0;
            // Steps four bytes at a time and counts pixels, not bytes: a pixel with all four
            // channels different adds 1. Both arrays must be the same length, a multiple of 4.
            for (int i = 0; i < a.Length; i += 4)
                if (a[i] != b[i] || a[i + 1] != b[i + 1] || a[i + 2] != b[i + 2] || a[i + 3] != b[i + 3]) n++;
            return n;
        }

        /// <summary>
        /// Immediate-mode quad from (-1, -1) to (1, 1), covering the viewport through the
        /// pass-through vertex shader.
        /// </summary>
        static void Quad()
        {
            GpuGl.glBegin(GL_QUADS);
            GpuGl.glVertex2f(-1f, -1f); GpuGl.glVertex2f(1f, -1f); GpuGl.glVertex2f(1f, 1f); GpuGl.glVertex2f(-1f, 1f);
            GpuGl.glEnd();
        }

        /// <summary>Draws frames until a window message is waiting (PM_NOREMOVE peek).</summary>
        void OnIdle(object sender, EventArgs e)
        {
            // Draws frames back to back until a message waits, then returns so WinForms can handle
            // it; Idle fires again once the queue is empty. An exception from a GL call ends the
            // run as "error".
            GpuGl.MSG m;
            try
            {
                while (running && !GpuGl.PeekMessage(out m, IntPtr.Zero, 0, 0, 0)) Frame();
            }
            catch (Exception ex)
            {
                Result.Detail = ex.Message;
                Finish("error", "그래픽 처리 중 오류가 나서 멈췄습니다.");
            }
        }

        void Frame()
        {
            // Order matters: heat, then the time limit, then an optional check frame, then the
            // real frame; each stop returns before drawing.
            double t = clock.Elapsed.TotalSeconds;
            if (hot)
            {
                // The heat event is always added, even when Events already holds 30 entries.
                Result.Events.Add(Mmss(t) + " GPU 온도 " + maxTemp + "°C — " + HeatStop + "°C 이상이라 멈춤");
                Finish("heat", "온도가 " + HeatStop + "°C 이상이라 자동으로 멈췄습니다.");
                return;
            }
            // A seconds of 0 skips this; with 300, the first frame at or after 300 s ends the run
            // as "done".
            if (seconds > 0 && t >= seconds) { Finish("done", string.Empty); return; }
            if (Result.CheckOn && t >= nextCheck)
            {
                // The next check comes 2 s after this one, measured from when this one started.
                nextCheck = t + 2;
                // The check frame runs between stress frames under the same load; bad is the count
                // of pixels that differ from the reference.
                RenderCheck(pix);
                int bad = Differ(refPix, pix);
                Result.Checks++;
                if (bad > 0)
                {
                    Result.Errors++;
                    // Check-error and driver-error events stop being added once Events holds 30
                    // entries; the counters still rise.
                    if (Result.Events.Count < 30) Result.Events.Add(Mmss(t) + " 화면 깨짐: 기준 화면과 다른 점 " + bad + "개");
                }
            }
            uniform2f(locRes, Result.W, Result.H);
            uniform1f(locTime, (float)t);
            Quad();
            if (!GpuGl.SwapBuffers(dc)) { Finish("error", "화면에 내보내지(SwapBuffers) 못해 멈췄습니다."); return; }
            // Blocks until the GPU has finished, so frames counts finished frames and glGetError
            // covers this frame's work.
            GpuGl.glFinish();
            // glGetError returns one error per call, so each frame counts at most one.
            uint err = GpuGl.glGetError();
            if (err != 0)
            {
                Result.GlErrors++;
                if (Result.Events.Count < 30) Result.Events.Add(Mmss(t) + " 드라이버 오류 0x" + err.ToString("X4"));
                // GL_OUT_OF_MEMORY, GL_CONTEXT_LOST: 드라이버가 더 그릴 수 없는 상태
                if (err == 0x0505 || err == 0x0507) { Finish("error", "그래픽 드라이버 오류(0x" + err.ToString("X4") + ")로 멈췄습니다."); return; }
            }
            frames++;
            winFrames++;
            double now = clock.Elapsed.TotalSeconds;
            if (now - winStart >= 1)
            {
                // For example, 118 frames in a 1.02 s window give an FPS of about 115.7.
                fps = winFrames / (now - winStart);
                // The first second includes warm-up, so it does not count toward the lowest FPS.
                if (winStart > 0 && (Result.MinFps == 0 || fps < Result.MinFps)) Result.MinFps = fps;
                // The next window starts now, so slow windows are measured at their real length.
                winStart = now;
                winFrames = 0;
                // Painted at once: a frame can take long enough that a queued paint would lag.
                overlay.Refresh();
            }
        }

        /// <summary>
        /// The running guard makes the first cause win; later calls return. Close is posted so it
        /// runs after the idle loop unwinds, not inside Frame.
        /// </summary>
        void Finish(string reason, string message)
        {
            if (!running) return;
            running = false;
            Result.Reason = reason;
            Result.Message = message;
            BeginInvoke((MethodInvoker)Close);
        }

        /// <summary>Reads temperature.gpu every 2 s; gives up after three failed reads (no NVIDIA GPU).</summary>
        void TempLoop()
        {
            // Runs on the background thread started in OnShown. fails counts failed reads in a
            // row; three in a row end the thread, leaving temp at its last value.
            int fails = 0;
            while (running && fails < 3)
            {
                int t = ReadTemp();
                if (t < 0) fails++;
                else
                {
                    fails = 0;
                    temp = t;
                    if (t > maxTemp) maxTemp = t;
                    // hot is never cleared; Frame stops the run the next time it runs.
                    if (t >= HeatStop) hot = true;
                }
                // Ten 200 ms sleeps make a 2 s poll that still ends within about 200 ms after
                // running is cleared.
                for (int i = 0; i < 10 && running; i++) Thread.Sleep(200);
            }
        }

        /// <summary>The hottest GPU that nvidia-smi lists, or -1.</summary>
        static int ReadTemp()
        {
            // nvidia-smi prints one line per GPU; lines that don't parse, such as an empty last
            // line, are skipped. "65\n71\n" gives 71; a failed run or an exception gives -1.
            int max = -1, v;
            try
            {
                CmdResult r = Sys.Run("nvidia-smi", "--query-gpu=temperature.gpu --format=csv,noheader,nounits", 5000);
                if (r.Ok)
                    foreach (string line in r.Output.Split('\n'))
                        if (int.TryParse(line.Trim(), out v) && v > max) max = v;
            }
            catch { }
            return max;
        }

        /// <summary>
        /// Runs on every close path, including a glfail close before the clock started.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Ends TempLoop; removing the Idle handler keeps OnIdle from running on a closed form.
            running = false;
            clock.Stop();
            Application.Idle -= OnIdle;
            Result.Seconds = clock.Elapsed.TotalSeconds;
            // Seconds stays 0 when the clock never started, so AvgFps is left unset; 18000 frames
            // in 300 s give 60.0.
            if (Result.Seconds > 0) Result.AvgFps = frames / Result.Seconds;
            Result.MaxTemp = maxTemp;
            if (rc != IntPtr.Zero)
            {
                // Clears the system and display requirement set in OnShown; this runs whenever a
                // context was created.
                GpuGl.SetThreadExecutionState(ES_CONTINUOUS);
                // Objects are deleted only while this context is current; the context is then
                // released and deleted either way.
                if (GpuGl.wglMakeCurrent(dc, rc))
                {
                    if (fbo != 0) deleteFramebuffers(1, ref fbo);
                    if (tex != 0) GpuGl.glDeleteTextures(1, ref tex);
                    if (prog != 0) deleteProgram(prog);
                }
                GpuGl.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
                GpuGl.wglDeleteContext(rc);
                rc = IntPtr.Zero;
            }
            // Released against the panel handle it was taken from.
            if (dc != IntPtr.Zero) { GpuGl.ReleaseDC(panel.Handle, dc); dc = IntPtr.Zero; }
            font.Dispose();
            base.OnFormClosed(e);
        }
    }
}
