/*
 * Builds the network diagnosis tool: the module supplies a title, a description and a fresh
 * NetDiagView, and the view lays out an internet check card, a duplicate PC name card and a log.
 * Diagnose walks a fixed chain from adapter to IP, gateway, internet, DNS and a web connection,
 * adding one row per step to the steps list and stopping early when a later step would be
 * meaningless. The maintenance buttons run ipconfig, netsh or Rename-Computer through Sys and
 * report the outcome with Log. CheckDuplicates collects IP and name pairs from NetScan.Scan, then
 * counts names case-insensitively to mark clashes in the pcs list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>네트워크 증상을 단계별로 진단합니다. 또한 PC 복제 후 생기는 PC 이름 충돌도 점검합니다.</summary>
    public class NetDiagModule : IToolModule
    {
        public string Title { get { return "네트워크 진단"; } }
        public string Description { get { return "인터넷이 안 될 때 원인을 단계별로 찾고, SSD 복제 후 생기는 PC 이름 충돌도 검사합니다."; } }
        /// <summary>
        /// Each call returns a new view, so every view has its own lists and label.
        /// </summary>
        public Control CreateView() { return new NetDiagView(); }
    }

    public class NetDiagView : ToolView
    {
        /// <summary>
        /// Rows hold the step name, a result mark and advice; AddStep fills it and Diagnose clears
        /// it first.
        /// </summary>
        private readonly ListView steps = MakeList("점검 항목", 200, "결과", 120, "설명", 470);
        /// <summary>
        /// Rows hold a discovered name, its IP and a verdict; CheckDuplicates clears and refills
        /// it.
        /// </summary>
        private readonly ListView pcs = MakeList("컴퓨터 이름", 200, "IP 주소", 140, "판정", 420);
        /// <summary>
        /// Filled once on Load with this machine's name and its addresses.
        /// </summary>
        private readonly Label lblMe = new Label { AutoSize = true, Font = Brand.F(9.5f), ForeColor = Brand.Text, Margin = new Padding(0, 4, 0, 6) };

        public NetDiagView()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // The two card rows share the height equally, and the log row keeps a fixed 90 pixels.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));

            var netPanel = new Panel();
            var netBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false };
            netBar.Controls.Add(Btn("인터넷 연결 진단", true, Diagnose));
            netBar.Controls.Add(Btn("DNS 캐시 비우기", false, FlushDns));
            netBar.Controls.Add(Btn("IP 새로 받기", false, RenewIp));
            netBar.Controls.Add(Btn("네트워크 초기화", false, ResetNetwork));
            netPanel.Controls.Add(steps);
            netPanel.Controls.Add(netBar);
            var netCard = Card("인터넷 연결 진단", netPanel);
            layout.Controls.Add(netCard, 0, 0);
            // Each card spans both columns, so the two 50% columns never split a card.
            layout.SetColumnSpan(netCard, 2);

            var pcPanel = new Panel();
            var pcBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 74, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            var pcRow1 = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            pcRow1.Controls.Add(Btn("같은 네트워크 PC 이름 충돌 검사", true, CheckDuplicates));
            pcRow1.Controls.Add(Btn("이 PC 이름 바꾸기", false, RenamePc));
            pcBar.Controls.Add(pcRow1);
            pcBar.Controls.Add(lblMe);
            pcPanel.Controls.Add(pcs);
            pcPanel.Controls.Add(pcBar);
            var pcCard = Card("복제 PC 충돌 검사 (SSD 복제·같은 이미지로 설치한 PC)", pcPanel);
            layout.Controls.Add(pcCard, 0, 1);
            layout.SetColumnSpan(pcCard, 2);

            var logCard = Card("작업 기록", LogBox);
            layout.Controls.Add(logCard, 0, 2);
            layout.SetColumnSpan(logCard, 2);
            Controls.Add(layout);

            // Addresses are read only when the view loads, so the label does not follow later
            // address changes.
            Load += (s, e) =>
            {
                var ips = NetScan.MyIPs();
                lblMe.Text = "이 PC:  " + Environment.MachineName + "   " + (ips.Count > 0 ? string.Join(", ", ips.ToArray()) : "(IP 없음)");
                Log("인터넷이 안 되면 [인터넷 연결 진단]을, 복제한 PC끼리 공유가 안 되면 [PC 이름 충돌 검사]를 눌러보세요.");
            };
        }

        /// <summary>
        /// State 0 maps to a check mark in the accent color, 1 to a warning mark in the warn color,
        /// and any other value to a cross in the error color. Diagnose calls this from inside
        /// RunBusy's work delegate, and the row is added through UI(...).
        /// </summary>
        private void AddStep(string name, int state, string desc)
        {
            UI(delegate
            {
                var item = new ListViewItem(new[] { name, state == 0 ? "✓ 정상" : state == 1 ? "△ 주의" : "✗ 문제", desc });
                item.ForeColor = state == 0 ? Brand.AccentDark : state == 1 ? Brand.Warn : Brand.Error;
                steps.Items.Add(item);
            });
        }

        /// <summary>
        /// Sends up to two echo requests and returns the round trip of the first success, so one
        /// dropped packet is not a failure. It returns -1 when both fail or Ping throws; the worst
        /// case waits about twice the timeout.
        /// </summary>
        static long PingMs(string host, int timeout = 1500)
        {
            try
            {
                using (var p = new Ping())
                    for (var i = 0; i < 2; i++)
                    {
                        PingReply r = p.Send(host, timeout);
                        if (r.Status == IPStatus.Success) return r.RoundtripTime;
                    }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Each step depends on the one before, so the method ends with Done(false) when there is
        /// no adapter, no IPv4 address, a link-local address or no gateway.
        /// </summary>
        private void Diagnose()
        {
            steps.Items.Clear();
            RunBusy("인터넷 연결을 단계별로 점검하는 중", delegate
            {
                // Keeps adapters that are up and are neither loopback nor tunnel, then drops any
                // whose description mentions virtual, VPN or Hyper-V, so none of these is picked
                // as the route out.
                var ifaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && n.OperationalStatus == OperationalStatus.Up)
                    .Where(n => !n.Description.ToLower().Contains("virtual") && !n.Description.ToLower().Contains("vpn") && !n.Description.Contains("Hyper-V"))
                    .ToList();
                if (ifaces.Count == 0)
                {
                    AddStep("랜선 / 와이파이", 2, "연결된 네트워크가 없습니다. 랜선이 꽂혀 있는지, 와이파이가 켜져 있는지 확인하세요.");
                    Done(false);
                    return;
                }
                // Speed is in bits per second, so 1000000000 shows as 1000Mbps; a speed of 0 or
                // less leaves the parentheses empty.
                AddStep("랜선 / 와이파이", 0, string.Join(", ", ifaces.Select(delegate(NetworkInterface a) { return a.Name + " (" + (a.Speed > 0 ? (a.Speed / 1000000) + "Mbps" : "") + ")"; }).ToArray()));

                string ip = null, gw = null;
                // The first adapter with an IPv4 address is kept. A later one replaces it only if
                // it has a usable IPv4 gateway, and the loop stops at the first adapter that has
                // both. For Wi-Fi without a gateway followed by Ethernet with one, Ethernet's
                // address and gateway win.
                foreach (var ni in ifaces)
                {
                    var props = ni.GetIPProperties();
                    var address = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                    var gateway = props.GatewayAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork && x.Address.ToString() != "0.0.0.0");
                    if (address != null && (ip == null || gateway != null))
                    {
                        ip = address.Address.ToString();
                        gw = gateway != null ? gateway.Address.ToString() : null;
                        if (gateway != null) break;
                    }
                }
                if (ip == null)
                {
                    AddStep("IP 주소", 2, "IP 주소가 없습니다. [IP 새로 받기]를 눌러보세요.");
                    Done(false);
                    return;
                }
                // 169.254.x.x is the IPv4 link-local range that Windows assigns itself when DHCP
                // gets no answer.
                if (ip.StartsWith("169.254"))
                {
                    AddStep("IP 주소", 2, ip + " — 공유기에서 주소를 못 받았습니다. 공유기 재시작 또는 [IP 새로 받기]를 하세요.");
                    Done(false);
                    return;
                }
                AddStep("IP 주소", 0, ip);

                if (gw == null)
                {
                    AddStep("공유기(게이트웨이)", 2, "게이트웨이 설정이 없습니다. 고정 IP라면 설정을 확인하거나 [IP 새로 받기]를 하세요.");
                    Done(false);
                    return;
                }
                // A silent gateway is only a warning, because the internet checks below can still
                // succeed. Replies over 50 ms are marked slow: 35 ms gives state 0, and 80 ms
                // gives state 1.
                long gms = PingMs(gw, 1500);
                if (gms < 0) AddStep("공유기 " + gw, 1, "응답이 없습니다. 공유기가 응답을 막은 경우일 수도 있어 다음 단계를 계속 확인합니다.");
                else AddStep("공유기 " + gw, gms > 50 ? 1 : 0, "응답 " + gms + "ms" + (gms > 50 ? " — 느립니다. 와이파이 신호나 랜선을 확인하세요." : ""));

                long wms = PingMs(System.Configuration.ConfigurationManager.AppSettings["InternetTestHost1"] ?? "8.8.8.8", 1500);
                if (wms < 0) wms = PingMs(System.Configuration.ConfigurationManager.AppSettings["InternetTestHost2"] ?? "1.1.1.1", 1500);
                // A ping reply over 100 ms makes the internet row a warning, for example state 1
                // at 150 ms.
                bool inetOk = wms >= 0;
                if (!inetOk)
                {
                    // When ping is blocked, a TCP connect to port 53 on the first host or to 443
                    // on the second still proves internet access and sets inetOk.
                    bool tcp = TcpOk(System.Configuration.ConfigurationManager.AppSettings["InternetTestHost1"] ?? "8.8.8.8", 53) || TcpOk(System.Configuration.ConfigurationManager.AppSettings["InternetTestHost2"] ?? "1.1.1.1", 443);
                    if (tcp) { AddStep("인터넷 연결", 0, "연결됨 (핑은 막혀 있음)"); inetOk = true; }
                    else AddStep("인터넷 연결", 2, "공유기까지는 되지만 인터넷이 안 됩니다. 모뎀/공유기 재시작, 통신사 장애, 공유기 WAN 연결을 확인하세요.");
                }
                else AddStep("인터넷 연결", wms > 100 ? 1 : 0, "응답 " + wms + "ms");

                bool dnsOk = false;
                // Any resolve exception leaves dnsOk false, and the advice then depends on whether
                // the internet step passed.
                try { dnsOk = Dns.GetHostAddresses("www.naver.com").Length > 0; } catch { }
                if (dnsOk) AddStep("DNS (주소 찾기)", 0, "www.naver.com 주소 확인됨");
                else AddStep("DNS (주소 찾기)", 2, inetOk ? "인터넷은 되는데 사이트 주소를 못 찾습니다. [DNS 캐시 비우기] 후에도 안 되면 DNS를 8.8.8.8로 바꾸세요." : "인터넷 연결 문제부터 해결해야 합니다.");

                // The web step runs only after DNS works, so with no DNS there is no web row and
                // webOk stays false.
                bool webOk = dnsOk && TcpOk("www.naver.com", 443);
                if (dnsOk) AddStep("웹사이트 접속", webOk ? 0 : 2, webOk ? "naver.com 접속 가능" : "사이트 접속이 막혀 있습니다. 백신/방화벽, 프록시 설정을 확인하세요.");

                // The summary is positive only if internet, DNS and the web connection all passed;
                // a slow or silent gateway alone does not turn it negative.
                Done(inetOk && dnsOk && webOk);
            }, null);
        }

        private void Done(bool ok)
        {
            Log(ok ? "✓ 인터넷 연결에 문제가 없습니다. 특정 사이트·프로그램만 안 된다면 그 쪽 설정을 확인하세요."
                   : "✗ 문제 단계를 찾았습니다. 표의 빨간 줄 설명을 따라 조치하세요.");
        }

        /// <summary>
        /// Starts an asynchronous connect and waits up to two seconds. The result is true only if
        /// the wait completes and the client reports connected, and any exception gives false.
        /// </summary>
        static bool TcpOk(string host, int port)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    return ar.AsyncWaitHandle.WaitOne(2000) && c.Connected;
                }
            }
            catch { return false; }
        }

        private void FlushDns()
        {
            RunBusy("DNS 캐시 비우는 중", delegate
            {
                var r = Sys.Run("ipconfig.exe", "/flushdns", 60000);
                Log(r.Ok ? "✓ DNS 캐시를 비웠습니다." : "✗ " + r.Output);
            }, null);
        }

        private void RenewIp()
        {
            RunBusy("IP 주소를 다시 받는 중 (잠시 인터넷이 끊깁니다)", delegate
            {
                // The release result is ignored; only the renew outcome is reported.
                Sys.Run("ipconfig.exe", "/release", 30000);
                var r = Sys.Run("ipconfig.exe", "/renew", 60000);
                Log(r.Ok ? "✓ IP 주소를 새로 받았습니다." : "⚠ 일부 어댑터에서 실패했습니다: " + r.Output);
            }, null);
        }

        private void ResetNetwork()
        {
            if (!Confirm("윈속(Winsock)과 TCP/IP 설정을 초기화합니다.\n악성코드·VPN 프로그램 삭제 후 인터넷이 안 될 때 효과가 있습니다.\n\n완료 후 재부팅이 필요합니다. 진행할까요?", true)) return;
            RunBusy("네트워크 초기화 중", delegate
            {
                // The three commands run in one elevated PowerShell call with a 120 second limit.
                // They are separated by semicolons, so each runs even if an earlier one fails.
                var r = Sys.PowerShellElevated("netsh winsock reset; netsh int ip reset; ipconfig /flushdns", 120000);
                Log(r.Ok ? "✓ 네트워크를 초기화했습니다. PC를 재부팅하세요." : "✗ " + r.Output);
            }, null);
        }

        private void CheckDuplicates()
        {
            pcs.Items.Clear();
            List<KeyValuePair<string, string>> found = null;
            // The work delegate sets found and the completion delegate reads it, so the completion
            // code relies on RunBusy calling it after the work finishes.
            RunBusy("같은 네트워크의 PC를 찾는 중 (5~15초)", delegate
            {
                found = NetScan.Scan();
            }, delegate
            {
                var mine = new HashSet<string>(NetScan.MyIPs());
                string myName = Environment.MachineName.ToUpper();
                // Counts non-empty names case-insensitively: 'OFFICE' and 'office' on two hosts
                // give nameCount['OFFICE'] = 2.
                var nameCount = found.Where(f => f.Value.Length > 0).GroupBy(f => f.Value.ToUpper()).ToDictionary(g => g.Key, g => g.Count());
                int conflicts = 0;
                foreach (var f in found)
                {
                    string nm = f.Value.ToUpper();
                    // Keys are IP addresses; they are matched against this PC's own addresses to
                    // find its row.
                    var isMine = mine.Contains(f.Key);
                    string verdict; int state = 0;
                    // Checks run in this order: an unknown name is state 1; another host named
                    // like this PC is a conflict; a name seen on more than one row is a conflict;
                    // otherwise the row is this PC or normal. conflicts counts rows, so two hosts
                    // sharing a name add 2.
                    if (nm.Length == 0) { verdict = "이름 확인 안 됨"; state = 1; }
                    else if (!isMine && nm == myName) { verdict = "✗ 이 PC와 이름이 같습니다! 둘 중 하나의 이름을 바꾸세요."; state = 2; conflicts++; }
                    else if (nameCount.ContainsKey(nm) && nameCount[nm] > 1) { verdict = "✗ 같은 이름의 PC가 " + nameCount[nm] + "대 있습니다."; state = 2; conflicts++; }
                    else verdict = isMine ? "이 PC" : "정상";
                    var it = new ListViewItem(new[] { f.Value.Length > 0 ? f.Value : "(알 수 없음)", f.Key, verdict });
                    // The color follows the state first and marks this PC's own row only when the
                    // state is normal.
                    it.ForeColor = state == 2 ? Brand.Error : state == 1 ? Brand.Muted : isMine ? Brand.AccentDark : Brand.Text;
                    pcs.Items.Add(it);
                }
                if (found.Count == 0) Log("파일 공유가 켜진 PC를 찾지 못했습니다. 다른 PC에서 '공유폴더 설정 → 네트워크 공유 환경 켜기'를 먼저 하세요.");
                else if (conflicts > 0) Log("✗ 이름이 겹치는 PC가 있습니다. SSD 복제나 같은 이미지로 설치한 PC는 이름이 같아 공유·원격 접속이 엉킵니다. 해당 PC에서 [이 PC 이름 바꾸기] 후 재부팅하세요.");
                else Log("✓ " + found.Count + "대 확인, 이름 충돌 없음. 복제 PC에서 공유가 안 되면 각 PC의 사용자 암호와 '공유폴더 연결'의 저장된 로그인 정보를 확인하세요.");
            });
        }

        private void RenamePc()
        {
            string cur = Environment.MachineName;
            string name = InputBox(FindForm(), "PC 이름 바꾸기", "새 PC 이름 (영문·숫자·하이픈, 15자 이내 권장)\n예) DRASARIO-OFFICE-02", cur);
            // A null result or the unchanged current name ends without any change.
            if (name == null || name == cur) return;
            // Accepts 1 to 15 characters that are ASCII letters, digits or hyphens, and rejects
            // names made only of digits. 'PC-01' passes; '12345' fails, and Hangul names fail
            // because c >= 128.
            if (name.Length == 0 || name.Length > 15 || name.Any(delegate(char c) { return (!char.IsLetterOrDigit(c) || c >= 128) && c != '-'; }) || name.All(char.IsDigit))
            { Info("이름은 영문·숫자·하이픈(-)만, 15자 이내로 입력하세요. (숫자만으로는 안 됩니다)"); return; }
            if (!Confirm("PC 이름을 '" + cur + "' → '" + name + "' 로 바꿉니다.\n재부팅 후 적용됩니다. 진행할까요?", false)) return;
            RunBusy("PC 이름 변경 중", delegate
            {
                // The check above keeps quotes out of the name, so it cannot end the quoted
                // literal. With -ErrorAction Stop, 'ok' is printed only when Rename-Computer
                // succeeds; the error text quotes the script line, so only an ok line counts.
                var r = Sys.PowerShellElevated("Rename-Computer -NewName '" + name + "' -Force -ErrorAction Stop; 'ok'", 120000);
                if (Sys.HasLine(r.Output, "ok"))
                {
                    Log("✓ 이름을 바꿨습니다. 재부팅하면 '" + name + "' 로 적용됩니다.");
                    // The reboot prompt goes through UI(...), and shutdown /r /t 5 restarts the PC
                    // after five seconds.
                    UI(delegate { if (Confirm("지금 재부팅할까요? (열린 작업을 먼저 저장하세요)", false)) Sys.Run("shutdown.exe", "/r /t 5", 60000); });
                }
                else Log("✗ 이름 변경 실패: " + r.Output);
            }, null);
        }
    }
}
