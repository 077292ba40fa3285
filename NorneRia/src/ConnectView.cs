/*
 * Finds hosts on the local IPv4 network that answer on TCP port 445 and lists the shares on a
 * chosen host. It maps a share to a drive letter with net.exe, and it also lists and removes
 * existing drive mappings. The host box or the PC list feeds Host and ShareFromInput, the share
 * list feeds SelectedShare, and TargetUnc joins them for the label, Map and OpenOnly. Each slow
 * action reads its control values on the UI thread and then passes a worker delegate to RunBusy.
 * RunBusy runs the worker on a background thread and posts cleanup and an optional after callback
 * back to the UI thread. The busy flag and actionControls keep these actions to one at a time, and
 * Log is the one output channel that any thread may call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// 다른 PC/NAS에 있는 '공유 폴더'를 자동으로 찾아 이 PC에 네트워크 드라이브로 연결합니다.
    /// </summary>
    public class ConnectView : UserControl
    {
        // ───────── 컨트롤 ─────────
        private readonly TextBox txtHost = new TextBox();
        /// <summary>
        /// The lists and buttons are fields so that the Build methods can place them while the
        /// event handlers and workers read them; every ListView comes from MakeList.
        /// </summary>
        private readonly Button btnScan = Brand.MakeButton("네트워크에서 PC 찾기", true);
        private readonly ListView pcList = MakeList();
        private readonly Button btnShares = Brand.MakeButton("공유 폴더 보기", true);
        private readonly ListView shareList = MakeList();

        private readonly TextBox txtUser = new TextBox();
        private readonly TextBox txtPass = new TextBox { UseSystemPasswordChar = true };
        private readonly CheckBox chkGuest = new CheckBox { Text = "암호 없이 접속 (게스트)", AutoSize = true };
        /// <summary>
        /// Checked by default; while it is checked, Map also stores the credentials with cmdkey.exe
        /// before mapping.
        /// </summary>
        private readonly CheckBox chkSaveCred = new CheckBox { Text = "로그인 정보 기억", AutoSize = true, Checked = true };
        private readonly ComboBox cboDrive = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        /// <summary>
        /// Chooses between /persistent:yes and /persistent:no in the net use command that Map
        /// builds.
        /// </summary>
        private readonly CheckBox chkPersist = new CheckBox { Text = "재부팅 후에도 유지", AutoSize = true, Checked = true };
        private readonly CheckBox chkShortcut = new CheckBox { Text = "바탕화면에 바로가기", AutoSize = true };
        private readonly Button btnMap = Brand.MakeButton("  네트워크 드라이브로 연결  ", true);
        private readonly Button btnOpenOnly = Brand.MakeButton("연결 없이 탐색기로 열기", false);
        private readonly Button btnGuestFix = Brand.MakeButton("게스트 접속 허용 (윈도우 11)", false);
        /// <summary>
        /// Shows the UNC path that Map would connect to; UpdateTarget keeps it in step with the
        /// host box and the share selection.
        /// </summary>
        private readonly Label lblTarget = new Label { AutoSize = true, Font = Brand.F(10.0f, FontStyle.Bold), ForeColor = Brand.AccentDark, Margin = new Padding(0, 6, 0, 0) };

        private readonly ListView driveList = MakeList();
        private readonly Button btnDriveOpen = Brand.MakeButton("열기", false);
        private readonly Button btnDisconnect = Brand.MakeButton("연결 끊기", false);
        private readonly Button btnDriveRefresh = Brand.MakeButton("새로고침", false);

        /// <summary>
        /// Written only through Log, which may be called from any thread.
        /// </summary>
        private readonly TextBox log = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, BackColor = Color.White, Font = Brand.F(9.0f, FontStyle.Regular)
        };

        /// <summary>
        /// Set and cleared only on the UI thread by RunBusy; while it is true, any further RunBusy
        /// call returns without starting anything.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Disabled for the length of each RunBusy action; btnDriveOpen is not in the list, so a
        /// mapped drive can still be opened during an action.
        /// </summary>
        private List<Control> actionControls;

        public ConnectView()
        {
            BackColor = Brand.BgAlt;
            Font = Brand.F(9.5f, FontStyle.Regular);

            // Four rows: the finder and share cards side by side (55%), a fixed 150-pixel connect
            // card, the drive card (45%) and a 90-pixel log, with the lower three cards spanning
            // both columns.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90f));

            root.Controls.Add(Card("연결할 컴퓨터", BuildFind()), 0, 0);
            root.Controls.Add(Card("공유 폴더 선택", BuildShares()), 1, 0);
            var connCard = Card("로그인 / 연결", BuildConnect());
            root.Controls.Add(connCard, 0, 1);
            root.SetColumnSpan(connCard, 2);
            var driveCard = Card("연결된 네트워크 드라이브", BuildDrives());
            root.Controls.Add(driveCard, 0, 2);
            root.SetColumnSpan(driveCard, 2);
            var logCard = Card("작업 기록", log);
            root.Controls.Add(logCard, 0, 3);
            root.SetColumnSpan(logCard, 2);
            Controls.Add(root);

            actionControls = new List<Control> { btnScan, btnShares, btnMap, btnOpenOnly, btnGuestFix, btnDisconnect, btnDriveRefresh };

            // 이벤트
            btnScan.Click += delegate { Scan(); };
            btnShares.Click += delegate { LoadShares(); };
            txtHost.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress keeps the Enter key from reaching the TextBox, so Enter only
                // starts LoadShares.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadShares(); }
            };
            pcList.SelectedIndexChanged += delegate
            {
                // The item's Tag becomes the host, not its display text. Scan sets the Tag to the
                // name for named PCs and to the IP for unnamed ones and for this PC.
                if (pcList.SelectedItems.Count > 0) txtHost.Text = (string)pcList.SelectedItems[0].Tag;
            };
            pcList.DoubleClick += delegate { LoadShares(); };
            shareList.SelectedIndexChanged += delegate { UpdateTarget(); };
            // Typing a full \\host\share path also updates the target label, because Host and
            // ShareFromInput both parse this text.
            txtHost.TextChanged += delegate { UpdateTarget(); };
            shareList.DoubleClick += delegate { Map(); };
            // The typed user name and password are kept but unused while guest is checked, because
            // Authenticate and Map test guest first.
            chkGuest.CheckedChanged += delegate { txtUser.Enabled = txtPass.Enabled = chkSaveCred.Enabled = !chkGuest.Checked; };
            btnMap.Click += delegate { Map(); };
            btnOpenOnly.Click += delegate { OpenOnly(); };
            btnGuestFix.Click += delegate { GuestFix(); };
            // The Tag holds a letter such as "Z:", so Explorer opens "Z:\"; placeholder rows have
            // no Tag and are ignored.
            btnDriveOpen.Click += delegate { if (driveList.SelectedItems.Count > 0 && driveList.SelectedItems[0].Tag != null) Sys.OpenShell("explorer.exe", ((string)driveList.SelectedItems[0].Tag) + "\\"); };
            driveList.DoubleClick += delegate { if (driveList.SelectedItems.Count > 0 && driveList.SelectedItems[0].Tag != null) Sys.OpenShell("explorer.exe", ((string)driveList.SelectedItems[0].Tag) + "\\"); };
            btnDisconnect.Click += delegate { Disconnect(); };
            // Free letters are recomputed together with the drive list, so letters that were taken
            // or freed show up at once.
            btnDriveRefresh.Click += delegate { RefreshDrives(); FillDriveLetters(); };

            // Runs when the view is first shown. It fills the drive letters, the current mappings
            // and the target label before the user does anything.
            Load += delegate
            {
                Log("공유폴더 연결: [네트워크에서 PC 찾기]를 누르거나 컴퓨터 이름/IP를 직접 입력하세요.  예) 사무실PC  또는  192.168.0.10");
                if (Sys.IsAdmin()) Log("⚠ 지금 관리자 모드입니다. 관리자 모드로 연결한 드라이브는 탐색기에 안 보일 수 있어서, 연결할 때 보이도록 하는 설정도 함께 켭니다(재부팅 후 적용). 가능하면 프로그램을 그냥 더블클릭해서 실행한 상태에서 연결하세요.");
                FillDriveLetters();
                RefreshDrives();
                UpdateTarget();
            };
        }

        /// <summary>
        /// HideSelection is false, so the chosen PC or share stays highlighted while the user moves
        /// on to type credentials.
        /// </summary>
        private static ListView MakeList()
        {
            return new ListView
            {
                View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
                Font = Brand.F(9.5f, FontStyle.Regular), Dock = DockStyle.Fill
            };
        }

        private static Control Card(string title, Control body) { return ToolView.Card(title, body); }

        // ───────── 레이아웃 ─────────
        private Control BuildFind()
        {
            var p = new Panel();
            var bar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 40, ColumnCount = 3 };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.Controls.Add(new Label { Text = "이름 또는 IP", AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(0, 7, 8, 0) }, 0, 0);
            txtHost.Dock = DockStyle.Fill; txtHost.Margin = new Padding(0, 4, 8, 0);
            bar.Controls.Add(txtHost, 1, 0);
            btnScan.Margin = new Padding(0);
            bar.Controls.Add(btnScan, 2, 0);

            pcList.Columns.Add("컴퓨터 이름", 180);
            pcList.Columns.Add("IP 주소", 130);

            var gap = new Panel { Dock = DockStyle.Top, Height = 6 };
            // Docking is laid out from the last-added control back to the first, so the bar takes
            // the top, the gap sits under it and pcList, added first, fills what is left.
            p.Controls.Add(pcList);
            p.Controls.Add(gap);
            p.Controls.Add(bar);
            return p;
        }

        private Control BuildShares()
        {
            var p = new Panel();
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false };
            bar.Controls.Add(btnShares);
            bar.Controls.Add(new Label { Text = "PC를 고르고 누르면 공유 폴더가 나옵니다", AutoSize = true, ForeColor = Brand.Muted, Font = Brand.F(8.5f, FontStyle.Regular), Margin = new Padding(4, 8, 0, 0) });

            shareList.Columns.Add("공유 폴더", 180);
            shareList.Columns.Add("설명", 220);

            var gap = new Panel { Dock = DockStyle.Top, Height = 6 };
            p.Controls.Add(shareList);
            p.Controls.Add(gap);
            p.Controls.Add(bar);
            return p;
        }

        private Control BuildConnect()
        {
            // Six auto-sized columns: credentials and options in row 0, the drive letter and
            // mapping options in row 1, and the action buttons with the target label spanning row
            // 2.
            var t = new TableLayoutPanel { ColumnCount = 6, RowCount = 3 };
            for (int i = 0; i < 6; i++) t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Small factory for the muted caption labels, so the three captions share margins and
            // colour.
            Func<string, Label> L = delegate(string x) { return new Label { Text = x, AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(0, 7, 8, 0) }; };

            txtUser.Width = 170; txtPass.Width = 150;
            txtUser.Margin = txtPass.Margin = new Padding(0, 4, 16, 4);
            t.Controls.Add(L("사용자 이름"), 0, 0); t.Controls.Add(txtUser, 1, 0);
            t.Controls.Add(L("암호"), 2, 0); t.Controls.Add(txtPass, 3, 0);
            var opts = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            chkSaveCred.Margin = chkGuest.Margin = new Padding(0, 3, 12, 0);
            opts.Controls.Add(chkSaveCred); opts.Controls.Add(chkGuest);
            t.Controls.Add(opts, 4, 0); t.SetColumnSpan(opts, 2);

            cboDrive.Margin = new Padding(0, 4, 16, 4);
            t.Controls.Add(L("드라이브 문자"), 0, 1); t.Controls.Add(cboDrive, 1, 1);
            var opts2 = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            chkPersist.Margin = chkShortcut.Margin = new Padding(0, 3, 12, 0);
            opts2.Controls.Add(chkPersist); opts2.Controls.Add(chkShortcut);
            t.Controls.Add(opts2, 2, 1); t.SetColumnSpan(opts2, 4);

            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
            actions.Controls.Add(btnMap);
            actions.Controls.Add(btnOpenOnly);
            actions.Controls.Add(btnGuestFix);
            actions.Controls.Add(lblTarget);
            t.Controls.Add(actions, 0, 2); t.SetColumnSpan(actions, 6);
            return t;
        }

        private Control BuildDrives()
        {
            var p = new Panel();
            driveList.Columns.Add("드라이브", 80);
            driveList.Columns.Add("연결된 공유 폴더", 360);
            driveList.Columns.Add("상태", 120);
            // The bar is docked at the bottom; driveList is added first so that its Fill is laid
            // out after the bar has taken its space.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            actions.Controls.Add(btnDriveOpen);
            actions.Controls.Add(btnDisconnect);
            actions.Controls.Add(btnDriveRefresh);
            p.Controls.Add(driveList);
            p.Controls.Add(actions);
            return p;
        }

        private void Log(string msg)
        {
            // Messages that arrive after the view is disposed are dropped.
            if (IsDisposed) return;
            // Background threads call Log, so the call is passed to the UI thread when needed.
            // BeginInvoke throws once the view's handle is gone (closed); the line is dropped.
            if (InvokeRequired) { try { BeginInvoke(new Action<string>(Log), msg); } catch (InvalidOperationException) { } return; }
            // Lone "\n" breaks are turned into "\r\n": CRLF pairs are first reduced to "\n", then
            // every "\n" is expanded. Each line is prefixed with the time, for example "[14:05:09]
            // ".
            log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n");
        }

        /// <summary>
        /// The caller must read every control value before calling, because work runs on a
        /// background thread. The after callback runs on the UI thread, so it may touch controls
        /// and read results that work wrote into captured variables.
        /// </summary>
        private void RunBusy(string title, Action work, Action after = null)
        {
            // A click made while another action runs is ignored without a message, but any steps
            // the caller ran before this call still take effect.
            if (busy) return;
            busy = true;
            foreach (Control c in actionControls) c.Enabled = false;
            Cursor = Cursors.WaitCursor;
            // A null title starts the action without a log line, as OpenOnly does.
            if (title != null) Log(title + "…");
            var th = new Thread(delegate()
            {
                // An exception from work is logged, and the cleanup below still runs, so the
                // controls are enabled again after a failure.
                try { work(); }
                catch (Exception ex) { Log("✗ 오류: " + ex.Message); }
                // The cleanup and the after callback run on the UI thread, after the work has
                // finished. BeginInvoke throws once the view is closed, and then nothing is left.
                try { BeginInvoke(new Action(delegate
                {
                    busy = false;
                    foreach (Control c in actionControls) c.Enabled = true;
                    Cursor = Cursors.Default;
                    if (after != null) after();
                })); } catch (InvalidOperationException) { }
            });
            // As a background thread it does not keep the process alive once the main window
            // closes.
            th.IsBackground = true;
            th.Start();
        }

        // ───────── 입력에서 값 꺼내기 ─────────
        private string Host
        {
            get
            {
                string s = txtHost.Text.Trim().Trim('"').Replace('/', '\\').TrimStart('\\');
                int i = s.IndexOf('\\');
                return i >= 0 ? s.Substring(0, i) : s;
            }
        }
        private string ShareFromInput
        {
            get
            {
                // Parses the text the same way as Host but keeps the part after the first
                // backslash, without trailing backslashes. "\\office\docs\" gives "docs", and a
                // text with no backslash gives an empty string.
                string s = txtHost.Text.Trim().Trim('"').Replace('/', '\\').TrimStart('\\');
                int i = s.IndexOf('\\');
                return i >= 0 ? s.Substring(i + 1).TrimEnd('\\') : string.Empty;
            }
        }
        private string SelectedShare
        {
            get
            {
                // The "(no shares)" placeholder row has no string Tag, so selecting it falls back
                // to a share typed in the host box.
                if (shareList.SelectedItems.Count > 0 && shareList.SelectedItems[0].Tag is string)
                    return (string)shareList.SelectedItems[0].Tag;
                return ShareFromInput;
            }
        }
        private string TargetUnc
        {
            // Empty unless both a host and a share are known; Map and the label both depend on
            // this.
            get { return Host.Length > 0 && SelectedShare.Length > 0 ? "\\\\" + Host + "\\" + SelectedShare : string.Empty; }
        }
        private void UpdateTarget()
        {
            string t = TargetUnc;
            // An empty target clears the label instead of showing a bare arrow.
            lblTarget.Text = t.Length > 0 ? "→ " + t : string.Empty;
        }

        // ───────── PC 찾기 ─────────
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetServerGetInfo(string server, int level, out IntPtr buf);
        /// <summary>
        /// Frees the buffer that NetServerGetInfo allocates; NameOf calls it in a finally block
        /// once the name has been copied out.
        /// </summary>
        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buf);

        /// <summary>
        /// Sequential layout matching the level-100 record returned by NetServerGetInfo; only the
        /// name is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVER_INFO_100 { public int platform_id; public string name; }

        /// <summary>
        /// Tries the NetBIOS/SMB server name first and the reverse DNS name second. It returns an
        /// empty string when neither gives a name, and callers treat that as "no name".
        /// </summary>
        private static string NameOf(string ip)
        {
            try
            {
                IntPtr p;
                // Level 100 is requested, and only a return value of 0 means the buffer holds a
                // record.
                if (NetServerGetInfo("\\\\" + ip, 100, out p) == 0)
                {
                    try
                    {
                        var si = (SERVER_INFO_100)Marshal.PtrToStructure(p, typeof(SERVER_INFO_100));
                        return si.name;
                    }
                    finally { NetApiBufferFree(p); }
                }
            }
            catch { }
            try
            {
                // Only the first label is kept, in upper case: "nas.local" becomes "NAS". A DNS
                // answer that just repeats the IP is ignored.
                string h = System.Net.Dns.GetHostEntry(ip).HostName;
                if (!string.IsNullOrEmpty(h) && h != ip) return h.Split('.')[0].ToUpper();
            }
            catch { }
            return string.Empty;
        }

        private static uint ToUint(System.Net.IPAddress a) { byte[] b = a.GetAddressBytes(); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
        private static System.Net.IPAddress FromUint(uint v) { return new System.Net.IPAddress(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }); }

        /// <summary>이 PC가 속한 네트워크의 다른 주소들을 계산합니다(최대 /24로 제한).</summary>
        private static List<System.Net.IPAddress> Neighbors(out HashSet<string> mine)
        {
            // mine collects this PC's own IPv4 addresses so that Scan can label its own entry.
            mine = new HashSet<string>();
            var all = new List<System.Net.IPAddress>();
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up, are not loopback and have a default gateway are
                // scanned.
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                var ipProps = nic.GetIPProperties();
                if (ipProps.GatewayAddresses.Count == 0) continue; // 공유기에 붙은 망만
                foreach (var ua in ipProps.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    // Link-local 169.254.x.x addresses are skipped.
                    if (ua.Address.ToString().StartsWith("169.254")) continue;
                    mine.Add(ua.Address.ToString());
                    uint me = ToUint(ua.Address);
                    uint mask = 0xFFFFFF00; // 기본 /24
                    try { if (ua.IPv4Mask != null) { uint m = ToUint(ua.IPv4Mask); if (m > mask) mask = m; } } catch { }
                    uint net = me & mask;
                    uint bcast = net | ~mask;
                    for (uint v = net + 1; v < bcast; v++) all.Add(FromUint(v));
                }
            }
            // Removes addresses that appear twice when two interfaces share a subnet; the first
            // copy of each is kept.
            return all.GroupBy(a => a.ToString()).Select(g => g.First()).ToList();
        }

        private void Scan()
        {
            // Cleared on the UI thread before the worker starts; found hosts are added back one by
            // one as they answer.
            pcList.Items.Clear();
            RunBusy("같은 네트워크에서 공유 가능한 PC를 찾는 중 (5~15초)", delegate
            {
                HashSet<string> mine;
                var targets = Neighbors(out mine);
                if (targets.Count == 0) { Log("✗ 네트워크 연결을 찾지 못했습니다. 인터넷/공유기 연결을 확인하세요."); return; }

                int found = 0;
                // At most 64 probe threads run at once. The countdown starts at the number of
                // addresses, so it reaches zero only when every probe has finished.
                var sem = new SemaphoreSlim(64);
                var done = new CountdownEvent(targets.Count);
                foreach (var addr in targets)
                {
                    // Each probe thread gets its own copy of the address.
                    var a = addr;
                    sem.Wait();
                    new Thread(delegate(object _)
                    {
                        try
                        {
                            // 공유(445) 포트가 열려 있으면 윈도우/삼바 공유 장치
                            bool open = false;
                            using (var tcp = new System.Net.Sockets.TcpClient())
                            {
                                // The connect attempt may take at most 700 ms; the port counts as
                                // open only if the socket is connected when the wait ends.
                                var ar = tcp.BeginConnect(a, 445, null, null);
                                if (ar.AsyncWaitHandle.WaitOne(700) && tcp.Connected) { open = true; try { tcp.EndConnect(ar); } catch { } }
                            }
                            if (open)
                            {
                                string ip = a.ToString();
                                string name = NameOf(ip);
                                // This PC's entry gets a marker appended, using the machine name
                                // if no name was found.
                                if (mine.Contains(ip)) name = (name.Length > 0 ? name : Environment.MachineName) + " (이 PC)";
                                Interlocked.Increment(ref found);
                                // The ListView belongs to the UI thread, so the row is added
                                // through BeginInvoke. If the view is closed, the exception is
                                // swallowed by the catch below.
                                BeginInvoke(new Action(delegate
                                {
                                    var it = new ListViewItem(new[] { name.Length > 0 ? name : "(이름 없음)", ip });
                                    // Named hosts store their name as the Tag; unnamed hosts and
                                    // this PC store the IP, which becomes the host text when the
                                    // row is selected.
                                    it.Tag = (name.Length > 0 && !name.EndsWith("(이 PC)")) ? name : ip;
                                    pcList.Items.Add(it);
                                }));
                            }
                        }
                        catch { }
                        finally { sem.Release(); done.Signal(); }
                    }).Start();
                }
                // Waits until every probe has signalled or 30 seconds have passed, then reports
                // how many hosts were counted by then.
                done.Wait(30000);
                Log(found > 0 ? "✓ 공유 기능이 켜진 PC/NAS " + found + "대를 찾았습니다. 목록에서 고른 뒤 [공유 폴더 보기]를 누르세요." : "찾은 PC가 없습니다. 상대 PC에서 '공유폴더 설정 → 네트워크 공유 환경 한 번에 켜기'를 했는지, 같은 공유기에 연결됐는지 확인하세요.");
            });
        }

        // ───────── 로그인 ─────────
        private string UserFor(string host)
        {
            // An empty name returns empty, and callers then skip the login. A name containing "\"
            // or "@" is passed as typed. A plain "kim" for host "office" becomes "office\kim".
            string u = txtUser.Text.Trim();
            if (u.Length == 0) return string.Empty;
            if (u.Contains("\\") || u.Contains("@")) return u;
            return host + "\\" + u;
        }
        /// <summary>
        /// Wraps a value in double quotes after removing any quotes inside it; null gives "". For
        /// example ab"c becomes "abc".
        /// </summary>
        private static string Q(string s) { return "\"" + (s ?? string.Empty).Replace("\"", string.Empty) + "\""; }

        /// <summary>
        /// Opens an IPC$ session to the host so that later listing or browsing uses these
        /// credentials. Guest sends an empty password as user guest. The callers here only call it
        /// when a user name is set or guest is checked.
        /// </summary>
        private CmdResult Authenticate(string host, string user, string pass, bool guest)
        {
            if (guest) return Sys.Run("net.exe", "use " + Q("\\\\" + host + "\\IPC$") + " \"\" /user:guest", 60000);
            if (user.Length == 0) return new CmdResult();
            return Sys.Run("net.exe", "use " + Q("\\\\" + host + "\\IPC$") + " " + Q(pass) + " /user:" + Q(user), 60000);
        }

        // ───────── 공유 폴더 보기 ─────────
        private void LoadShares()
        {
            // Host, credentials and the guest flag are read here on the UI thread; items and rc
            // are filled by the worker and read by the after callback.
            string host = Host;
            if (host.Length == 0) { Warn("연결할 컴퓨터 이름이나 IP 주소를 입력하거나, 목록에서 고르세요."); return; }
            string user = UserFor(host), pass = txtPass.Text;
            bool guest = chkGuest.Checked;
            shareList.Items.Clear();
            var items = new List<NetApi.ShareItem>();
            int rc = 0;
            RunBusy("\\\\" + host + " 의 공유 폴더를 확인하는 중", delegate
            {
                rc = NetApi.ListRemote(host, items);
                // These are the codes that Explain reports as a login problem. The listing is
                // retried once, after an IPC$ login, and only when a user name or guest was given.
                if (rc == 5 || rc == 1326 || rc == 86 || rc == 1244 || rc == 2221)
                {
                    if (user.Length > 0 || guest)
                    {
                        var r = Authenticate(host, user, pass, guest);
                        if (!r.Ok) Log("  로그인 시도 결과: " + r.Output);
                        items.Clear();
                        rc = NetApi.ListRemote(host, items);
                    }
                }
            }, delegate
            {
                if (rc == 0)
                {
                    // Shares are shown sorted by name, and each row's Tag is the share name that
                    // SelectedShare returns.
                    foreach (var it in items.OrderBy(delegate(NetApi.ShareItem x) { return x.Name; }))
                        shareList.Items.Add(new ListViewItem(new[] { it.Name, it.Remark ?? string.Empty }) { Tag = it.Name });
                    // Selecting the first real share raises SelectedIndexChanged, so the target
                    // label shows it at once.
                    if (items.Count == 0) shareList.Items.Add(new ListViewItem(new[] { "(공유 폴더 없음)", string.Empty }) { ForeColor = Brand.Muted });
                    else shareList.Items[0].Selected = true;
                    Log("✓ \\\\" + host + " 공유 폴더 " + items.Count + "개");
                }
                else
                {
                    Log("✗ \\\\" + host + " 공유 목록을 볼 수 없습니다: " + Explain(rc));
                }
                UpdateTarget();
            });
        }

        /// <summary>
        /// Turns a listing error code into advice; codes not listed are shown as their number.
        /// </summary>
        private static string Explain(int rc)
        {
            switch (rc)
            {
                case 5: case 86: case 1244: case 1326: case 2221: return "로그인이 필요하거나 사용자 이름/암호가 틀렸습니다. ③에 상대 PC의 사용자 이름과 암호를 넣고 다시 시도하세요.";
                case 53: case 67: case 1203: case 2250: return "컴퓨터를 찾을 수 없습니다. 이름 대신 IP 주소로 시도하거나, 상대 PC의 네트워크 공유 환경을 켜세요.";
                case 1219: return "같은 PC에 다른 계정으로 이미 연결되어 있습니다. ④에서 기존 연결을 끊거나 PC를 재시작한 뒤 다시 시도하세요.";
                case 1272: return "이 PC가 암호 없는(게스트) 접속을 막고 있습니다. [게스트 접속 허용] 버튼을 누르거나 상대 PC 계정으로 로그인하세요.";
                default: return "오류 코드 " + rc;
            }
        }

        /// <summary>
        /// The previous choice is kept if that letter is still free.
        /// </summary>
        private void FillDriveLetters()
        {
            string cur = cboDrive.SelectedItem as string;
            // A letter counts as used if DriveInfo reports it or MappedDrives lists it, including
            // mappings marked as disconnected.
            var used = new HashSet<char>(DriveInfo.GetDrives().Select(delegate(DriveInfo d) { return char.ToUpper(d.Name[0]); }));
            foreach (var m in MappedDrives()) used.Add(m.Key[0]);
            cboDrive.Items.Clear();
            // Free letters are listed from Z down to D, so by default the highest free letter is
            // chosen; A to C are never offered.
            for (char l = 'Z'; l >= 'D'; l--)
                if (!used.Contains(l)) cboDrive.Items.Add(l + ":");
            if (cur != null && cboDrive.Items.Contains(cur)) cboDrive.SelectedItem = cur;
            else if (cboDrive.Items.Count > 0) cboDrive.SelectedIndex = 0;
        }

        // ───────── 연결 ─────────
        private void Map()
        {
            // All inputs are read on the UI thread before the worker starts. The admin flag
            // decides later whether the linked-connections policy is set.
            string host = Host;
            string share = SelectedShare;
            if (host.Length == 0 || share.Length == 0) { Warn("① 컴퓨터와 ② 공유 폴더를 먼저 고르세요.\n(또는 ①에 \\\\PC이름\\공유이름 을 직접 입력)"); return; }
            if (cboDrive.SelectedItem == null) { Warn("사용할 수 있는 드라이브 문자가 없습니다."); return; }
            string unc = "\\\\" + host + "\\" + share;
            string drive = (string)cboDrive.SelectedItem;
            string user = UserFor(host), pass = txtPass.Text;
            bool guest = chkGuest.Checked, save = chkSaveCred.Checked, persist = chkPersist.Checked, shortcut = chkShortcut.Checked;
            bool admin = Sys.IsAdmin();

            RunBusy(unc + " 를 " + drive + " 드라이브로 연결하는 중", delegate
            {
                // cred stays empty when there is neither guest nor a user name, so net use then
                // connects with the current Windows session.
                string cred = string.Empty;
                if (guest) cred = " \"\" /user:guest";
                else if (user.Length > 0)
                {
                    if (save)
                    {
                        // A failure here is not logged; the mapping is tried anyway with the same
                        // password and user on the command line.
                        var ck = Sys.Run("cmdkey.exe", "/add:" + Q(host) + " /user:" + Q(user) + " /pass:" + Q(pass), 60000);
                        if (ck.Ok) Log("  로그인 정보를 윈도우 자격 증명에 저장했습니다.");
                        cred = " " + Q(pass) + " /user:" + Q(user);
                    }
                    else cred = " " + Q(pass) + " /user:" + Q(user);
                }
                Sys.Run("net.exe", "use " + Q("\\\\" + host + "\\IPC$") + " /delete /y", 60000); // 이전 실패한 IPC 연결을 정리
                // Example command: use Z: "\\office\docs" "pw" /user:"office\kim" /persistent:yes.
                var r = Sys.Run("net.exe", "use " + drive + " " + Q(unc) + cred + " /persistent:" + (persist ? "yes" : "no"), 60000);
                if (!r.Ok)
                {
                    Log("✗ 연결 실패: " + r.Output);
                    // The hints are checked in order and only the first match is logged; the raw
                    // output has already been logged above.
                    if (r.Output.Contains("1219")) Log("  → " + Explain(1219));
                    else if (r.Output.Contains("1272") || r.Output.Contains("게스트") || r.Output.ToLower().Contains("guest")) Log("  → " + Explain(1272));
                    else if (r.Output.Contains("1326") || r.Output.Contains("86")) Log("  → " + Explain(1326));
                    else if (r.Output.Contains("53") || r.Output.Contains("67")) Log("  → " + Explain(53));
                    return;
                }
                Log("✓ 연결 완료: " + drive + "  →  " + unc + "   (내 PC에서 " + drive + " 드라이브로 보입니다)");
                // With an elevated process, the EnableLinkedConnections policy value is set to 1,
                // in line with the message shown at startup.
                if (admin)
                {
                    // 관리자 모드로 연결한 드라이브는 탐색기(다른 권한)에 안 보이므로 보이도록 설정
                    Sys.Run("reg.exe", "add HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System /v EnableLinkedConnections /t REG_DWORD /d 1 /f", 60000);
                    Log("  (관리자 모드라서 탐색기에도 보이도록 설정했습니다. 탐색기에 안 보이면 재부팅하세요.)");
                }
                if (shortcut)
                {
                    // Single quotes, and the curly ones PowerShell also takes as quotes, are doubled
                    // because the values go inside PowerShell single-quoted strings.
                    var s = Sys.PowerShell("$d=[Environment]::GetFolderPath('Desktop');$s=(New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path $d " + Sys.PsLiteral(share + " (" + host + ").lnk") + "));$s.TargetPath=" + Sys.PsLiteral(unc) + ";$s.Save();'ok'", 90000);
                    // Success is judged by HasLine finding the "ok" line that the script writes
                    // last; otherwise the raw output is logged.
                    Log(Sys.HasLine(s.Output, "ok") ? "  바탕화면에 바로가기를 만들었습니다." : "  바로가기 만들기 실패: " + s.Output);
                }
                // Explorer is opened on the new drive root, for example "Z:\".
                Sys.OpenShell("explorer.exe", drive + "\\");
            }, delegate
            {
                // Runs on the UI thread after the worker, whether or not the mapping worked, so
                // the drive list and free letters always match the current state.
                RefreshDrives();
                FillDriveLetters();
            });
        }

        /// <summary>
        /// Browses the share, or the host's share list when no share is known, without assigning a
        /// drive letter; with credentials it logs in to IPC$ first.
        /// </summary>
        private void OpenOnly()
        {
            string host = Host;
            string share = SelectedShare;
            if (host.Length == 0) { Warn("연결할 컴퓨터를 먼저 고르세요."); return; }
            // "\\office\docs" with a share, or "\\office" without one, which shows all of that
            // host's shares in Explorer.
            string unc = "\\\\" + host + (share.Length > 0 ? "\\" + share : string.Empty);
            string user = UserFor(host), pass = txtPass.Text;
            bool guest = chkGuest.Checked;
            RunBusy(null, delegate
            {
                if (user.Length > 0 || guest)
                {
                    var r = Authenticate(host, user, pass, guest);
                    if (!r.Ok) Log("  로그인 시도 결과: " + r.Output);
                }
                Log("탐색기로 엽니다: " + unc);
                Sys.OpenShell("explorer.exe", unc);
            });
        }

        /// <summary>
        /// A PowerShell script that enables guest logons and turns off required signing in the SMB
        /// client configuration, and writes the matching LanmanWorkstation registry values.
        /// GuestFix runs it elevated.
        /// </summary>
        private const string PsGuest = @"
Set-SmbClientConfiguration -EnableInsecureGuestLogons $true -RequireSecuritySignature $false -Force -ErrorAction SilentlyContinue
New-Item -Path 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation' -Force | Out-Null
Set-ItemProperty 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation' -Name AllowInsecureGuestAuth -Value 1 -Type DWord
Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters' -Name AllowInsecureGuestAuth -Value 1 -Type DWord
Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters' -Name RequireSecuritySignature -Value 0 -Type DWord
";

        private void GuestFix()
        {
            // Nothing happens unless the user confirms with Yes.
            if (MessageBox.Show("윈도우 11(24H2 이후)은 보안을 위해 '암호 없는 공유 폴더(게스트 접속)'와 서명 없는 연결을 기본으로 막습니다.\n오래된 NAS·공유기 USB 저장소·암호 없는 공유 PC에 연결해야 할 때만 허용하세요.\n\n이 PC에서 게스트 접속을 허용할까요? (관리자 권한 창이 뜹니다)", Brand.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            RunBusy("게스트 접속 허용 설정 중", delegate
            {
                // Runs elevated with a 120-second limit; the result is only logged, and nothing
                // else in the view changes.
                var r = Sys.PowerShellElevated(PsGuest, 120000);
                Log(r.Ok ? "✓ 게스트 접속을 허용했습니다. 연결이 안 되면 PC를 재시작한 뒤 다시 시도하세요." : "✗ 설정하지 못했습니다: " + r.Output);
            });
        }

        // ───────── 드라이브 관리 ─────────
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>현재 연결된 네트워크 드라이브(가벼운 API만 사용).</summary>
        private static List<KeyValuePair<string, string>> MappedDrives()
        {
            // Asks the system for each letter from A to Z which remote path it maps. A
            // disconnected mapping is returned with the suffix "|off", which RefreshDrives removes
            // again.
            var list = new List<KeyValuePair<string, string>>();
            for (char l = 'A'; l <= 'Z'; l++)
            {
                try
                {
                    // len passes the buffer size of 512 characters in and may be updated by the
                    // call.
                    var sb = new StringBuilder(512);
                    int len = sb.Capacity;
                    int rc = WNetGetConnection(l + ":", sb, ref len);
                    if (rc == 0 || rc == 1201) // 1201: 연결이 끊겨 있는 항목
                        list.Add(new KeyValuePair<string, string>(l + ":", sb.ToString() + (rc == 1201 ? "|off" : string.Empty)));
                }
                catch { break; }
            }
            return list;
        }

        /// <summary>
        /// Rebuilds the drive list from MappedDrives.
        /// </summary>
        private void RefreshDrives()
        {
            driveList.Items.Clear();
            foreach (var m in MappedDrives())
            {
                bool off = m.Value.EndsWith("|off");
                // Strips the 4-character "|off" marker, so "\\nas\music|off" is shown as
                // "\\nas\music" with the disconnected status.
                string unc = off ? m.Value.Substring(0, m.Value.Length - 4) : m.Value;
                var it = new ListViewItem(new[] { m.Key, unc, off ? "연결 끊김(재연결 필요)" : "연결됨" });
                // The Tag holds the letter, such as "Z:", which the open and disconnect handlers
                // use.
                it.Tag = m.Key;
                it.ForeColor = off ? Brand.Warn : Brand.Text;
                driveList.Items.Add(it);
            }
            // The placeholder row has no Tag, so opening or disconnecting it is refused.
            if (driveList.Items.Count == 0)
                driveList.Items.Add(new ListViewItem(new[] { string.Empty, "(연결된 네트워크 드라이브 없음)", string.Empty }) { ForeColor = Brand.Muted });
        }

        private void Disconnect()
        {
            // Nothing is run unless a real drive row is selected and the user confirms.
            if (driveList.SelectedItems.Count == 0 || driveList.SelectedItems[0].Tag == null) { Warn("목록에서 연결을 끊을 드라이브를 고르세요."); return; }
            string d = (string)driveList.SelectedItems[0].Tag;
            if (MessageBox.Show(d + " 드라이브 연결을 끊을까요?\n(상대 PC의 파일은 그대로입니다)", Brand.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            RunBusy(d + " 연결 끊는 중", delegate
            {
                // /y answers any net use prompt in advance; the after callback refreshes the list
                // whether or not this worked.
                var r = Sys.Run("net.exe", "use " + d + " /delete /y", 60000);
                Log(r.Ok ? "✓ " + d + " 연결을 끊었습니다." : "✗ 실패: " + r.Output);
            }, delegate { RefreshDrives(); FillDriveLetters(); });
        }

        /// <summary>
        /// Shows an information box; the actions use it to stop early on missing input.
        /// </summary>
        private void Warn(string msg) { MessageBox.Show(msg, Brand.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
}
