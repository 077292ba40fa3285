using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// Win32 and OpenGL 1.1 entry points are bound directly from the system DLLs. Later GL
    /// functions, such as those matching the delegate types below, are not exported by opengl32.dll
    /// and must be fetched through Load while a context is current.
    /// </summary>
    internal static class GpuGl
    {
        const string G = "opengl32.dll";
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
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
        [DllImport(G)] public static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, [Out] byte[] data);
        [DllImport(G)] public static extern void glGenTextures(int n, out uint tex);
        [DllImport(G)] public static extern void glDeleteTextures(int n, ref uint tex);
        [DllImport(G)] public static extern void glBindTexture(uint target, uint tex);
        [DllImport(G)] public static extern void glTexParameteri(uint target, uint name, int v);
        [DllImport(G)] public static extern void glTexImage2D(uint target, int level, int ifmt, int w, int h, int border, uint fmt, uint type, IntPtr data);
        /// <summary>
        /// The field layout must match the Win32 MSG structure, with x and y taking the place of
        /// its POINT member.
        /// </summary>
        public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int x; public int y; }
        /// <summary>
        /// The sequential layout must match PIXELFORMATDESCRIPTOR exactly. It is 2+2+4 bytes, then
        /// 20 single bytes, then three uints, for 40 bytes in total, which is the value nSize
        /// should report.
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
        /// Tries each name in turn, so a core name can be listed ahead of its extension aliases.
        /// Returns null when no name resolves. A context must be current, because the returned
        /// pointers belong to the context current at the call.
        /// </summary>
        public static T Load<T>(params string[] names) where T : class
        {
            foreach (string nm in names)
            {
                long p = wglGetProcAddress(nm).ToInt64();
                // Some drivers return 1, 2, 3 or -1 instead of 0 for an unknown name, so those
                // values also count as not found.
                if (p == 0 || p == 1 || p == 2 || p == 3 || p == -1) continue;
                // The double cast through object is needed because a generic T cannot be converted
                // from Delegate directly.
                return (T)(object)Marshal.GetDelegateForFunctionPointer(new IntPtr(p), typeof(T));
            }
            return null;
        }

        public static string Str(uint name)
        {
            // glGetString returns a null pointer when no context is current or the name is
            // invalid. That comes out here as an empty string.
            try { return Marshal.PtrToStringAnsi(glGetString(name)) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// StdCall matches the calling convention of GL entry points on Windows. Each delegate type
        /// serves every function with that signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint DCreate(uint type);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint DCreateP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DDel(int n, ref uint id);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DFbTex(uint target, uint attach, uint textarget, uint tex, int level);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DGen(int n, out uint id);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DGetiv(uint obj, uint name, out int v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DInfoLog(uint obj, int max, out int len, [Out] byte[] log);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] public delegate void DSource(uint shader, int count, [In] string[] src, IntPtr len);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint DStatus(uint target);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int DSwapInt(int interval);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DU(uint a);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DU1f(int loc, float a);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DU2f(int loc, float a, float b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate void DUU(uint a, uint b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] public delegate int DUniLoc(uint prog, string name);

        /// <summary>
        /// Passes vertices through unchanged, so a quad given in -1..1 coordinates covers the whole
        /// viewport.
        /// </summary>
        public const string Vertex =
            "void main(){ gl_Position = gl_Vertex; }\n";
        /// <summary>
        /// OCT and STEPS are not declared in this source, so they must be defined ahead of it
        /// before compiling. It uses gl_Vertex and gl_FragColor, so it needs a compatibility
        /// context. STEPS is the number of samples per pixel across the bounding sphere of radius
        /// RB, and shading cost grows linearly with it. Pixel coordinates are scaled by the height:
        /// at 1280x720, y spans -1..1 and x spans about -1.78..1.78. Samples are jittered per pixel
        /// and composited front to back. The final pow applies a 1/2.2 gamma.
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
                // CS_OWNDC keeps one device context for the window's whole lifetime. The pixel
                // format set on it and the GL context created from it therefore stay valid between
                // frames.
                cp.ClassStyle |= 0x0020 | 0x0002 | 0x0001;  // CS_OWNDC|CS_HREDRAW|CS_VREDRAW
                // These clip styles are needed on a window used for OpenGL, so GL output does not
                // draw over sibling or child controls.
                cp.Style |= 0x04000000 | 0x02000000;       // WS_CLIPSIBLINGS|WS_CLIPCHILDREN
                return cp;
            }
        }
        /// <summary>
        /// Both handlers are empty on purpose. With Opaque set, nothing erases or paints over the
        /// frame that GL has presented.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }
    }

    internal class GpuOverlay : Panel
    {
        /// <summary>
        /// Double buffering and a full redraw on resize keep repaints of this panel from
        /// flickering.
        /// </summary>
        public GpuOverlay() { DoubleBuffered = true; ResizeRedraw = true; }
    }
}
