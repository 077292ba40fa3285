using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace NorneRia {
    /// <summary>교실 네트워크 스캔 — 같은 공유기(기본게이트웨이가 있는 IPv4 인터페이스) 대역의 다른 PC를 찾기.
    /// ① 각 인터페이스 IPv4+서브넷 마스크 → 스캔 범위(기본게이트웨이 있는 인터페이스 기준)
    /// ② TCP 445(SMB) 동시 연결 시도(700ms 타임아웃, 스레드)로 살아있는 PC 탐색
    /// ③ 각 IP에 NetServerGetInfo(NetBIOS) → DNS 역방향 조회 순으로 컴퓨터 이름 해석
    /// </summary>
    public static class NetScan {

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SERVER_INFO_100 {
            public int platform_id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string name;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetServerGetInfo(string server, int level, out IntPtr buf);

        [DllImport("netapi32.dll")]
        static extern int NetApiBufferFree(IntPtr buf);

        /// <summary>IP→컴퓨터 이름. NetBIOS(NetServerGetInfo) → 안되면 DNS 역방향. 실패 시 "".</summary>
        public static string NameOf(string ip) {
            try {
                IntPtr buf;
                // Level 100 fills a SERVER_INFO_100. The buffer is owned by netapi32 and must be
                // released with NetApiBufferFree.
                if (NetServerGetInfo("\\\\" + ip, 100, out buf) == 0) {   // 0 = NERR_Success
                    try {
                        SERVER_INFO_100 info = (SERVER_INFO_100)Marshal.PtrToStructure(buf, typeof(SERVER_INFO_100));
                        return info.name;
                    } finally { NetApiBufferFree(buf); }
                }
            } catch { }
            try {
                // Reverse lookup can return the IP itself when no name exists. That case falls
                // through to "".
                string host = Dns.GetHostEntry(ip).HostName;   // 예: PC-01.class.local 또는 IP 그대로
                // Only the first label is kept, in upper case. Example: pc-01.class.local → PC-01.
                if (!string.IsNullOrEmpty(host) && host != ip) return host.Split('.')[0].ToUpper();
            } catch { }
            return "";
        }

        static uint ToUint(IPAddress a) {
            byte[] b = a.GetAddressBytes();
            return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        }
        static IPAddress FromUint(uint v) {
            return new IPAddress(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        /// <summary>이 PC의 활성 IPv4 주소 목록(루프백·링크로컬 169.254.* 제외).</summary>
        public static List<string> MyIPs() {
            List<string> list = new List<string>();
            try {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    // MyIPs uses the same filters as Neighbors, so both agree on which interfaces
                    // count.
                    if (props.GatewayAddresses.Count == 0) continue;   // 기본게이트웨이 없는 가상 어댑터 제외(Hyper-V 등)
                    foreach (UnicastIPAddressInformation u in props.UnicastAddresses) {
                        if (u.Address.AddressFamily == AddressFamily.InterNetwork && !u.Address.ToString().StartsWith("169.254")) list.Add(u.Address.ToString());
                    }
                }
            } catch { }
            return list.Distinct().ToList();
        }

        /// <summary>스캔 대상 IPv4 전체 나열: 게이트웨이가 있는 인터페이스 기준
        /// ① 각 IPv4+서브넷마스크 → 해당 대역(첫~끝) 나열(대역은 최대 /24 크기) ② 중복 제거.</summary>
        static List<IPAddress> Neighbors() {
            List<IPAddress> all = new List<IPAddress>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties props = ni.GetIPProperties();
                if (props.GatewayAddresses.Count == 0) continue;
                foreach (UnicastIPAddressInformation u in props.UnicastAddresses) {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork || u.Address.ToString().StartsWith("169.254")) continue;
                    uint me = ToUint(u.Address);
                    uint mask = 0xFFFFFF00;
                    try {
                        if (u.IPv4Mask != null) {
                            uint m = ToUint(u.IPv4Mask);
                            if (m > mask) mask = m;   // 넷마스크가 /24보다 넓어도 /24 대역만 스캔
                        }
                    } catch { }
                    uint net = me & mask;
                    uint bcast = net | ~mask;
                    // Network and broadcast addresses are skipped. A /31 or /32 yields nothing.
                    for (uint x = net + 1; x < bcast; x++) all.Add(FromUint(x));
                }
            }
            // The same range reached from several addresses or interfaces is kept once, in
            // first-seen order.
            return all.GroupBy(x => x.ToString()).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// 살아있는(445 응답) PC 탐지 + 이름 포함(NetBIOS→DNS 역방향 조회). 동시 64개.
        /// 반환값: { ip → 컴퓨터이름(모르면 "") } 목록, IP 오름차순.
        /// </summary>
        public static List<KeyValuePair<string, string>> Scan() {
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            List<IPAddress> neighbors = Neighbors();
            if (neighbors.Count == 0) return found;
            SemaphoreSlim sem = new SemaphoreSlim(64);
            CountdownEvent done = new CountdownEvent(neighbors.Count);
            foreach (IPAddress addr in neighbors) {
                IPAddress a = addr;
                // Waiting before queueing caps in-flight probes at 64 and blocks this loop
                // meanwhile.
                sem.Wait();
                new Thread(delegate(object _) {
                    try {
                        bool alive = false;
                        using (TcpClient tc = new TcpClient()) {
                            IAsyncResult ar = tc.BeginConnect(a, 445, null, null);
                            // The handle is also signalled on a refused connection, so Connected
                            // is what tells success apart.
                            if (ar.AsyncWaitHandle.WaitOne(700) && tc.Connected) {
                                alive = true;
                                try { tc.EndConnect(ar); } catch { }
                            }
                        }
                        if (alive) {
                            string name = NameOf(a.ToString());
                            lock (found) found.Add(new KeyValuePair<string, string>(a.ToString(), name));
                        }
                    } catch { } finally { sem.Release(); done.Signal(); }
                }).Start();
            }
            // This returns after at most 30 seconds with whatever has been found by then.
            done.Wait(30000);
            // The sort is numeric, so .2 comes before .10, unlike a string sort. The lock keeps
            // probes still running after the wait from adding meanwhile.
            lock (found) return found.OrderBy(k => ToUint(IPAddress.Parse(k.Key))).ToList();
        }
    }
}
