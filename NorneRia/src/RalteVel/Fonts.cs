/*
 * Supplies UI fonts from gzip-compressed TrueType resources embedded in the assembly, falling back
 * to an installed system font. Load runs once, lazily, from Get or Name: it decompresses each
 * resource ending in ".ttf.gz", registers the bytes with both a PrivateFontCollection and GDI, and
 * picks the regular and semibold families by name. Get builds a Font of the requested size and
 * style, mapping Bold to the semibold family when present. If creating a font fails, Get switches
 * to the fallback for the rest of the process.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RalteVel
{
    public static class Fonts
    {
        static PrivateFontCollection pfc;
        static FontFamily regular;
        static FontFamily semibold;
        static string fallback;
        static bool loaded;

        [DllImport("gdi32.dll")] static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, ref uint pcFonts);

        static void Load()
        {
            if (loaded) return;
            // loaded is set before any work, so a failure below is not retried on later calls.
            loaded = true;
            try
            {
                pfc = new PrivateFontCollection();
                var asm = Assembly.GetExecutingAssembly();
                foreach (string n in asm.GetManifestResourceNames())
                {
                    if (!n.EndsWith(".ttf.gz")) continue;
                    byte[] raw;
                    using (Stream s = asm.GetManifestResourceStream(n))
                    using (var gz = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress))
                    using (var mem = new MemoryStream()) { gz.CopyTo(mem); raw = mem.ToArray(); }
                    // The unmanaged copy is kept for the process lifetime, because fonts added
                    // with AddMemoryFont read from this memory while they are in use.
                    IntPtr p = Marshal.AllocCoTaskMem(raw.Length);
                    Marshal.Copy(raw, 0, p, raw.Length);
                    pfc.AddMemoryFont(p, raw.Length);
                    // Mono는 PrivateFontCollection을 무시하므로 OS에도 로컬로 등록합니다
                    try { uint cnt = 0; AddFontMemResourceEx(p, (uint)raw.Length, IntPtr.Zero, ref cnt); } catch { }
                }
                foreach (FontFamily ff in pfc.Families)
                {
                    // Families are matched by exact name, and any other family in the resources is
                    // ignored.
                    if (ff.Name == "Pretendard") regular = ff;
                    else if (ff.Name == "Pretendard SemiBold") semibold = ff;
                }
            }
            catch { }
            // The fallback is Segoe UI unless Malgun Gothic is installed under either its English
            // or its localized name.
            if (regular == null)
            {
                // 글꼴 리소스를 못 읽으면 운영체제 글꼴로 대체
                fallback = "Segoe UI";
                foreach (FontFamily ff in FontFamily.Families)
                    if (ff.Name == "Malgun Gothic" || ff.Name == "맑은 고딕") { fallback = ff.Name; break; }
            }
        }

        public static Font Get(float size, FontStyle style = FontStyle.Regular)
        {
            Load();
            if (regular == null) return new Font(fallback, size, style);
            // Example: Bold|Italic gives bold true and rest Italic. With the semibold family this
            // becomes Font(semibold, size, Italic). Without it, the regular family keeps
            // Bold|Italic so GDI+ synthesises the bold.
            bool bold = (style & FontStyle.Bold) != 0;
            FontStyle rest = style & ~FontStyle.Bold;
            try
            {
                Font f;
                // OS에 로컬 등록된 글꼴은 이름으로 부릅니다 (Mono는 PrivateFontCollection을 무시)
                if (Type.GetType("Mono.Runtime") != null)
                    f = new Font(bold ? "Pretendard SemiBold" : "Pretendard", size, rest);
                else if (bold && semibold != null) f = new Font(semibold, size, rest);
                else f = new Font(regular, size, bold ? style : rest);
                // 글꼴을 못 만들면 여기서 바로 알 수 있게 미리 확인합니다
                int check = f.Height;
                return f;
            }
            catch
            {
                // 내장 글꼴을 만들지 못하는 경우 — 이후로는 운영체제 글꼴을 씁니다.
                regular = null;
                // Clearing regular makes later Get calls take the fallback at the top, and Name
                // reports the fallback too.
                fallback = "Segoe UI";
                foreach (FontFamily ff in FontFamily.Families)
                    if (ff.Name == "Malgun Gothic" || ff.Name == "맑은 고딕") { fallback = ff.Name; break; }
                return new Font(fallback, size, style);
            }
        }

        public static string Name { get { Load(); return regular != null ? "Pretendard" : fallback; } }
    }
}
