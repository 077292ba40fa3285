/*
 * Loads TrueType fonts stored as gzip resources into a private collection, and hands out Font
 * objects of the embedded family, falling back to an installed system font when loading or
 * creating fails. Load runs lazily from Get and Name and is guarded by a static flag. Get
 * expresses bold by choosing the SemiBold family when it was found.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RalteVel
{
    /// <summary>Pretendard를 프로그램 안에서 읽는다 — 설치 없이 어디서나 같은 글꼴.</summary>
    public static class Fonts
    {
        /// <summary>
        /// Set by Load. A null regular means Get and Name use the fallback name instead.
        /// </summary>
        private static PrivateFontCollection pfc;
        private static FontFamily regular, semibold;
        private static string fallback;
        private static bool loaded;

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, ref uint pcFonts);

        private static void Load()
        {
            if (loaded) return;
            // The flag is set before the work, so a load that throws is never retried on later
            // calls.
            loaded = true;
            try
            {
                pfc = new PrivateFontCollection();
                var asm = Assembly.GetExecutingAssembly();
                foreach (string n in asm.GetManifestResourceNames())
                {
                    if (!n.EndsWith(".ttf.gz")) continue;
                    byte[] data;
                    using (var rs = asm.GetManifestResourceStream(n))
                    using (var gz = new GZipStream(rs, CompressionMode.Decompress))
                    using (var ms = new MemoryStream()) { gz.CopyTo(ms); data = ms.ToArray(); }
                    // This memory is not freed, because the private collection keeps reading the
                    // font data from it while its fonts are in use.
                    IntPtr p = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, p, data.Length);
                    pfc.AddMemoryFont(p, data.Length);
                    // Also registers the same bytes with GDI; a failure here is ignored.
                    try { uint c = 0; AddFontMemResourceEx(p, (uint)data.Length, IntPtr.Zero, ref c); } catch { }
                }
                foreach (FontFamily f in pfc.Families)
                {
                    if (f.Name == "Pretendard") regular = f;
                    else if (f.Name == "Pretendard SemiBold") semibold = f;
                }
            }
            catch { /* 글꼴 실패해도 프로그램은 뜬다 */ }
            if (regular == null)
            {
                fallback = "Segoe UI";
                foreach (FontFamily f in FontFamily.Families)
                    if (f.Name == "Malgun Gothic" || f.Name == "맑은 고딕") { fallback = f.Name; break; }
            }
        }

        public static Font Get(float size, FontStyle style = FontStyle.Regular)
        {
            Load();
            if (regular == null) return new Font(fallback, size, style);
            // Bold is taken out of the style and expressed by the SemiBold family, so
            // Bold|Underline becomes SemiBold with Underline. Without SemiBold, the regular family
            // gets the full style.
            bool bold = (style & FontStyle.Bold) != 0;
            FontStyle s = style & ~FontStyle.Bold;
            try
            {
                Font f;
                // Under Mono, fonts are created by family name rather than from the FontFamily
                // objects.
                if (Type.GetType("Mono.Runtime") != null)
                    f = new Font(bold ? "Pretendard SemiBold" : "Pretendard", size, s); // Mono/Linux
                else if (bold && semibold != null)
                    f = new Font(semibold, size, s);
                else
                    f = new Font(regular, size, bold ? style : s);
                // Reading Height forces the font to be realized, so a broken family throws here,
                // inside the try.
                int _ = f.Height; // 실제로 만들어지는지 확인
                return f;
            }
            catch
            {
                // After one failure the embedded font is dropped for the rest of the process, and
                // every later call uses the fallback.
                regular = null;
                fallback = "Segoe UI";
                foreach (FontFamily f in FontFamily.Families)
                    if (f.Name == "Malgun Gothic" || f.Name == "맑은 고딕") { fallback = f.Name; break; }
                return new Font(fallback, size, style);
            }
        }

        public static string Name
        {
            get { Load(); return regular != null ? "Pretendard" : fallback; }
        }
    }
}
