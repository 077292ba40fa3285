/*
 * Lists Windows file shares through netapi32's NetShareEnum via P/Invoke. List reads the local
 * machine at level 2, which carries paths and user counts. When that is denied, it falls back to
 * level 1 through ListRemote("localhost"); ListRemote also reads other PCs. Both walk the returned
 * unmanaged array of structs, keep only ordinary disk shares whose names don't end in "$", and
 * free the buffer in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorneRia
{
    // ------------------------------------------------------------------
    // 공유폴더 (PC 간 파일 공유)
    //
    // 목록 보기: Win32 NetShareEnum API (OS 내장 · 다운로드 없음)
    // ------------------------------------------------------------------
    public class ShareModule : IToolModule
    {
        public string Title { get { return "공유폴더 설정"; } }
        public string Description { get { return "폴더를 골라 같은 공유기(네트워크)에 있는 다른 PC에서 열 수 있게 합니다."; } }
        public Control CreateView() { return new ShareView(); }
    }

    // 윈도우 NetAPI32 - 로컬/원격 공유 목록 조회
    internal static class NetApi
    {
        /// <summary>
        /// Field order and Unicode CharSet must match the native layout, because elements are read
        /// at offsets computed from Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_1
        {
            public string netname;
            public uint type;
            public string remark;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_2
        {
            public string netname;
            public uint type;
            public string remark;
            public uint permissions;
            public uint max_uses;
            public uint current_uses;
            public string path;
            public string passwd;
        }

        /// <summary>
        /// prefmaxlen -1 asks for all entries in one buffer; resume starts at 0 and is never looped
        /// on.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(string server, int level, out IntPtr buf,
            int prefmaxlen, out int entriesread, out int totalentries, ref int resume);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareDel(string server, string netname, int reserved);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buf);

        // 다른 PC의 공유 목록 (level 1)
        public static int ListRemote(string server, List<ShareItem> result)
        {
            IntPtr buf; int read, total; int resume = 0;
            // The server name gets the two leading backslashes a UNC server name needs.
            int r = NetShareEnum("\\\\" + server, 1, out buf, -1, out read, out total, ref resume);
            // Any other error code goes back to the caller with result untouched and nothing to
            // free.
            if (r != 0 && r != 234) return r; // 0=전부, 234=일부만(더 있음)
            try
            {
                int size = Marshal.SizeOf(typeof(SHARE_INFO_1));
                for (int i = 0; i < read; i++)
                {
                    // Element i sits at buf + i × size; the offset is computed in long to avoid
                    // int overflow.
                    var info = (SHARE_INFO_1)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * size), typeof(SHARE_INFO_1));
                    // Skips entries whose type has a nonzero low byte or the high bit set, and
                    // names ending in "$", such as C$.
                    if ((info.type & 0xFF) != 0 || (info.type & 0x80000000) != 0 || info.netname.EndsWith("$")) continue;
                    result.Add(new ShareItem { Name = info.netname, Remark = info.remark });
                }
            }
            finally { NetApiBufferFree(buf); }
            // Returns 0 for both 0 and 234, so on 234 the caller gets only the entries in this one
            // buffer.
            return 0;
        }

        // 내 PC의 공유 목록 (level 2). 권한이 없으면 level 1 목록으로 대신 보여 줌
        public static List<ShareItem> List()
        {
            var result = new List<ShareItem>();
            IntPtr buf; int read, total; int resume = 0;
            int r = NetShareEnum(null, 2, out buf, -1, out read, out total, ref resume);
            if (r == 5) // ERROR_ACCESS_DENIED — level 2는 경로를 관리자에게만 보여 줌
            {
                var basic = new List<ShareItem>();
                // If the fallback also fails, r is still 5 and the check below throws with error
                // 5.
                if (ListRemote("localhost", basic) == 0)
                {
                    // Level 1 has no path, so Path shows a placeholder and Users stays 0.
                    foreach (var b in basic) b.Path = "(관리자 모드에서 표시)";
                    return basic.OrderBy(x => x.Name).ToList();
                }
            }
            if (r != 0) throw new Exception("공유 목록을 읽지 못했습니다 (오류 " + r + ")");
            try
            {
                int size = Marshal.SizeOf(typeof(SHARE_INFO_2));
                for (int i = 0; i < read; i++)
                {
                    var info = (SHARE_INFO_2)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * size), typeof(SHARE_INFO_2));
                    bool special = (info.type & 0x80000000) != 0;
                    uint diskbase = info.type & 0xFF;
                    if (diskbase != 0 || special) continue;
                    if (info.netname.EndsWith("$")) continue;
                    // current_uses is cast to int for display.
                    result.Add(new ShareItem { Name = info.netname, Path = info.path, Remark = info.remark, Users = (int)info.current_uses });
                }
            }
            finally { NetApiBufferFree(buf); }
            // Both paths return the list sorted by share name.
            return result.OrderBy(s => s.Name).ToList();
        }

        /// <summary>
        /// Users is filled only by List at level 2; ListRemote leaves Path and Users unset.
        /// </summary>
        public class ShareItem
        {
            public string Name;
            public string Path;
            public string Remark;
            public int Users;
        }
    }
}
