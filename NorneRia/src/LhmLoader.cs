using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace NorneRia
{
    /// <summary>하드웨어 센서 라이브러리(LibreHardwareMonitor)를 지연 로드한다.
    /// 센서 모듈을 쓸 때만 어셈블리를 압축 해제해 로드해, 메인 EXE는 그 DLL 없이도 정상 기동된다.
    /// 참조 분석이 LibreHardwareMonitorLib.dll.gz를 가리키도록 하고, 임베드해 둔 형제 DLL은
    /// 첫 사용 직전에 로드되므로 게으르게 풀린다.</summary>
    internal static class LhmLoader
    {
        // 압축돼 임베드된 센서 DLL들. 리소스 이름은 NorneRia.lib.<Name>.dll.gz.
        static readonly string[] Names = new string[] {
            "LibreHardwareMonitorLib", // 센서 본체
            "HidSharp",
            "DiskInfoToolkit",
            "RAMSPDToolkit-NDD",
            "BlackSharp.Core",
            "System.Memory",
            "System.Buffers",
            "System.Numerics.Vectors",
            "System.Runtime.CompilerServices.Unsafe"
        };
        /// <summary>
        /// Ignore-case keys mean a request that differs only in letter case reuses the loaded
        /// assembly instead of loading a second copy.
        /// </summary>
        static readonly Dictionary<string, Assembly> cache = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        static bool registered;

        /// <summary>르셈블리 미발견 처리 핸들러를 한 번만 건다.</summary>
        public static void Register()
        {
            // Without this flag, a second subscription would run Resolve twice for every failed
            // lookup.
            if (registered) return;
            registered = true;
            try { AppDomain.CurrentDomain.AssemblyResolve += Resolve; }
            catch { }
        }

        /// <summary>임베드된 센서 DLL이 있는지(빌드에 넣었는지) 알린다 — 없으면 센서 모듈은 설명만 보인다.
        /// 정적 리소스라 LHM을 로드하지 않고 확인한다.</summary>
        public static bool HasEmbedded()
        {
            try { return Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("NorneRia.lib.LibreHardwareMonitorLib.dll.gz"); }
            catch { return false; }
        }

        /// <summary>필요한 센서 어셈블리가 요청될 때 임베드된 압축 사본을 풀어 로드한다.</summary>
        static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            try
            {
                // Only the simple name is kept, so a request for any version, culture or key
                // matches the single embedded copy.
                string name = new AssemblyName(e.Name).Name;
                // Names outside the list return null, so the runtime's normal failure applies to
                // them.
                if (!Names.Contains(name, StringComparer.OrdinalIgnoreCase)) return null;
                lock (cache)
                {
                    Assembly have;
                    // Assembly.Load from bytes creates a new assembly on every call, so this cache
                    // keeps one identity per name and types stay consistent.
                    if (cache.TryGetValue(name, out have)) return have;
                    Assembly asm = null;
                    using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorneRia.lib." + name + ".dll.gz"))
                    {
                        if (src != null)
                        {
                            using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
                            using (MemoryStream ms = new MemoryStream())
                            {
                                gz.CopyTo(ms);
                                asm = Assembly.Load(ms.ToArray());
                            }
                        }
                    }
                    // A null result is cached too, so a missing resource is not looked up again.
                    cache[name] = asm;
                    return asm;
                }
            }
            catch { return null; }
        }
    }
}
