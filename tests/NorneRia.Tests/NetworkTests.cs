/*
 * Drives the four network screens (ShareView, ConnectView, PrinterView, NetDiagView) end to end
 * against the fake PC folder named by FAKEPC. It checks their logs and lists, and the JSON and
 * registry files the stub scripts write. The constructor copies every entry of Parts into
 * network-keep, and Dispose copies them back, so each test starts from the same fake PC. Screens
 * are shown in a Form and reached through reflection on private fields and methods. Job runs one
 * action while a UI timer answers the dialogs it opens, then waits for the view's busy flag to
 * drop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>공유폴더 설정, 공유폴더 연결, 프린터 공유, 네트워크 진단: each job through its screen inside the run's
    /// network lab (stubs/lab.sh: this PC 192.168.0.23, peers OFFICE-PC .10, a clone of this PC .31, NAS .50, the
    /// internet behind the gateway), on the fake PC restored after each test; then the rules they rest on.</summary>
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// Root of the fake PC; every path and shell command below is built on it.
        /// </summary>
        static readonly string Pc = Environment.GetEnvironmentVariable("FAKEPC");
        /// <summary>
        /// Everything the tests may change, relative to Pc. acls.json is not listed because Dispose
        /// deletes it rather than restoring it.
        /// </summary>
        static readonly string[] Parts = { "cim", "registry", "home/.mono", "home/Desktop", "accounts.json", "services.json", "shares.json", "connections.json",
            "printers.json", "secpol.json", "restart.json", "lan.json", "C/Windows/System32/spool" };
        /// <summary>
        /// The saved copies live inside the fake PC folder itself, under network-keep.
        /// </summary>
        readonly string keep = Path.Combine(Pc, "network-keep");
        /// <summary>
        /// Texts of the message boxes answered by Job, in the order they appeared. xUnit makes a
        /// new instance for each test, so every test starts with an empty list.
        /// </summary>
        readonly List<string> said = new List<string>();

        public NetworkTests()
        {
            // Fails at once when the lab namespace variable is unset, since the scan, printer and
            // diagnosis tests reach their peers through that lab.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LAB_NS")), "needs the network lab of stubs/run.sh (ip netns)");
            // Drops any earlier save and creates the parent folders that cp -a needs for nested
            // parts such as C/Windows/System32/spool.
            Sh("rm -rf '{0}'; mkdir -p '{0}/C/Windows/System32' '{0}/home'", keep);
            foreach (string p in Parts) Sh("cp -a '{0}/{1}' '{2}/{1}'", Pc, p, keep);
        }
        /// <summary>
        /// Each part is deleted before being copied back, so files a test added inside a folder (a
        /// Desktop shortcut, spool jobs) do not survive. acls.json has no saved copy, so it is only
        /// removed.
        /// </summary>
        public void Dispose() { foreach (string p in Parts) Sh("rm -rf '{0}/{1}'; cp -a '{2}/{1}' '{0}/{1}'", Pc, p, keep); Sh("rm -f '{0}/acls.json'", Pc); }

        internal static void Sh(string cmd, params object[] a)
        {
            // The formatted command is wrapped in double quotes for sh -c, which is why callers
            // single-quote their paths. The exit code is not checked.
            using (Process p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + string.Format(cmd, a) + "\"") { UseShellExecute = false })) p.WaitForExit();
        }
        static string Read(string file) { return File.ReadAllText(Path.Combine(Pc, file)); }
        /// <summary>
        /// File in which the stubs record what was opened through the shell, one line each, such as
        /// "explorer.exe &lt;path&gt;".
        /// </summary>
        static string Log() { return Environment.GetEnvironmentVariable("SHELL_LOG"); }
        /// <summary>Runs act with the fake PC refusing admin rights to the scripts it starts (stubs/ps Test-FakeAdmin).</summary>
        static void NotAdmin(Action act)
        {
            // The variable is process-wide, so every script started inside act inherits it;
            // finally clears it even when act throws.
            Environment.SetEnvironmentVariable("FAKEPC_ADMIN", "0");
            try { act(); } finally { Environment.SetEnvironmentVariable("FAKEPC_ADMIN", null); }
        }
        /// <summary>
        /// Returns an empty array until the first shell open creates the log.
        /// </summary>
        static string[] Opened() { return File.Exists(Log()) ? File.ReadAllLines(Log()) : new string[0]; }
        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared on a
        /// base class, such as busy on ToolView.
        /// </summary>
        static T F<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }
        static object Call(object o, string m, params object[] a)
        {
            // A Type argument means a static call with no target object; otherwise the method is
            // looked up on the instance's own type.
            return (o as Type ?? o.GetType()).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(o is Type ? null : o, a);
        }
        /// <summary>
        /// Views derived from ToolView keep their log in LogBox; the other views use a field named
        /// log.
        /// </summary>
        static string Text(Control v) { return (F<TextBox>(v, v is ToolView ? "LogBox" : "log")).Text; }
        /// <summary>
        /// Column 0 is the item text itself; other columns come from the sub-items, in list order.
        /// </summary>
        static string[] Col(ListView l, int c) { return l.Items.Cast<ListViewItem>().Select(i => i.SubItems[c].Text).ToArray(); }
        /// <summary>
        /// First throws when no row has that text, which fails the test at the Pick.
        /// </summary>
        static void Pick(ListView l, string first) { l.Items.Cast<ListViewItem>().First(i => i.Text == first).Selected = true; }

        static Form Host(Control v)
        {
            // Showing the form raises the view's load, which starts its first background job.
            // Until waits for that job, so tests begin on a filled screen. The caller owns and
            // disposes the returned form.
            var f = new Form { Width = 1300, Height = 900 };
            v.Dock = DockStyle.Fill;
            f.Controls.Add(v);
            f.Show();
            Until(() => !F<bool>(v, "busy"));
            return f;
        }
        static void Until(Func<bool> done)
        {
            // Pumps messages so UI-thread callbacks run. It polls up to 3000 times with 20 ms
            // sleeps (about a minute plus DoEvents time), then throws TimeoutException.
            for (int i = 0; i < 3000; i++) { Application.DoEvents(); if (done()) return; Thread.Sleep(20); }
            throw new TimeoutException();
        }

        /// <summary>Runs a job (a private method or a button), answering its dialogs in turn: a DialogResult for a message box (its
        /// text goes to said), a string for an input box; Yes once they run out.</summary>
        void Job(Control v, string job, params object[] answers)
        {
            // Answers are used up in the order the dialogs appear.
            var queue = new Queue<object>(answers);
            // A WinForms timer ticks on the UI thread. A modal dialog runs its own message loop,
            // so the ticks keep firing while the job is blocked inside ShowDialog.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                // Takes only one open, modal, unanswered dialog per tick, so a dialog that is
                // closing and the next one to open never get the same answer.
                foreach (Form d in Application.OpenForms.Cast<Form>().Where(d => d.Modal && d.Visible && d.DialogResult == DialogResult.None).Take(1).ToArray())
                {
                    object a = queue.Count > 0 ? queue.Dequeue() : DialogResult.Yes;
                    // Only forms carrying a private msgbox_text field count as message boxes.
                    // Input boxes have no such field, so their prompts never reach said.
                    FieldInfo text = d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null) said.Add((string)text.GetValue(d));
                    // A string answer fills the dialog's only TextBox and confirms with OK. Single
                    // throws if the dialog has no text box or several.
                    if (a is string) { d.Controls.OfType<TextBox>().Single().Text = (string)a; d.DialogResult = DialogResult.OK; }
                    else d.DialogResult = (DialogResult)a;
                }
            };
            // The timer starts before the job runs, because the job can open its first dialog
            // before returning.
            t.Start();
            try
            {
                // A private method without parameters, else a button field (clicked).
                MethodInfo m = v.GetType().GetMethod(job, BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // Without a parameterless private method of that name, the name must be a Button
                // field. Its protected OnClick is invoked directly, which raises Click as a real
                // click would.
                if (m != null) m.Invoke(v, null);
                else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(F<Button>(v, job), new object[] { EventArgs.Empty });
                // Jobs hand their work to a background thread and set busy. Waiting here makes
                // their log lines visible to the asserts that follow.
                Until(() => !F<bool>(v, "busy"));
            }
            finally { t.Dispose(); }
        }

        // ───── 공유폴더 설정 ─────

        [Fact]
        public void ShareListCreateCopyOpenAndRemove()
        {
            var v = new ShareView();
            using (Host(v))
            {
                var list = F<ListView>(v, "list");
                // The fake PC starts with exactly one share.
                Assert.Equal(new[] { "거래처" }, Col(list, 0));
                Assert.Equal(@"\\LAPTOP-H7K2Q9M\거래처   또는   \\192.168.0.23\거래처", Col(list, 2)[0]);
                Assert.Contains(@"IP 주소: \\192.168.0.23", F<Label>(v, "lblAddress").Text);

                string dir = Path.Combine(Pc, "home", "Documents");
                F<TextBox>(v, "txtPath").Text = dir;
                // Setting the path fills in the name from the folder's last segment; the test then
                // overrides it.
                Assert.Equal("Documents", F<TextBox>(v, "txtName").Text);
                F<TextBox>(v, "txtName").Text = "사무자료";
                Job(v, "CreateShare");
                Assert.Contains(@"✓ 공유 완료!  다른 PC에서 주소창에 입력:  \\LAPTOP-H7K2Q9M\사무자료", Text(v));
                Assert.Contains(@"(이름으로 안 보이면 IP로:  \\192.168.0.23\사무자료)", Text(v));
                Assert.Equal(new[] { "거래처", "사무자료" }, Col(list, 0));
                Assert.Equal(@"C:\Users\hong\Documents", Col(list, 1)[1]);
                // One share creation writes both the folder ACL entry and the share permission.
                Assert.Contains("*S-1-1-0:(OI)(CI)M", Read("acls.json"));
                Assert.Contains("Everyone,CHANGE", Read("shares.json"));

                Pick(list, "사무자료");
                Call(v, "CopyAddress");
                Assert.Contains(@"주소를 복사했습니다: \\LAPTOP-H7K2Q9M\사무자료", Text(v));
                F<Button>(v, "btnOpen").PerformClick();
                // Open goes through the shell asynchronously, so the test polls the stub log for
                // the Windows-side path instead of asserting at once.
                Until(() => Opened().Contains(@"explorer.exe C:\Users\hong\Documents"));
                Job(v, "RemoveShare");
                Assert.Contains("✓ '사무자료' 공유를 해제했습니다.", Text(v));
                Assert.Equal(new[] { "거래처" }, Col(list, 0));
            }
            // A job still running when its screen closes ends quietly: an error on its thread would end
            // the whole program (and this test run).
            var w = new ShareView();
            // The form is held outside a using block so that it can be disposed while the job is
            // still running.
            Form f = Host(w);
            // Starts a 300 ms background action on the view, then closes its screen before the
            // action ends.
            Call(w, "RunBusy", "작업", (Action)delegate { Thread.Sleep(300); }, null);
            f.Dispose();
            // Pumps for about two seconds so the job's end is handled after the screen is gone;
            // the test passes if nothing throws.
            for (int i = 0; i < 100; i++) { Application.DoEvents(); Thread.Sleep(20); }
        }

        static string Status(ShareView v, string label) { return F<Label>(v, label).Text; }

        [Fact]
        public void ShareNetworkAndPasswordSettingsShowInTheStatus()
        {
            var v = new ShareView();
            using (Host(v))
            {
                // The profile label shows a placeholder until its own check finishes, separately
                // from busy.
                Until(() => Status(v, "lblProfile") != "확인 중…");
                Assert.Equal("공용 네트워크 (공유 막힘)", Status(v, "lblProfile"));
                Assert.Equal("꺼짐", Status(v, "lblFileShare"));
                Assert.Equal("켜짐 (이 PC 계정으로 로그인 필요)", Status(v, "lblPassword"));

                Job(v, "EnableNetwork");
                // The status labels refresh after the job, so the test waits for the file sharing
                // label to change.
                Until(() => Status(v, "lblFileShare") != "꺼짐");
                Assert.Contains("네트워크 'KT_GiGA_5G_Home' 를 개인 네트워크로 변경", Text(v));
                Assert.Equal(new[] { "개인 네트워크 ✓", "켜짐 ✓", "켜짐 ✓" }, new[] { "lblProfile", "lblDiscovery", "lblFileShare" }.Select(l => Status(v, l)));
                Assert.Matches("\"Name\": \"FDResPub\"[^}]*\"Status\": \"Running\"", Read("services.json"));

                // Without admin rights the script fails. The log must show the failure and must
                // not show the success line.
                NotAdmin(() => Job(v, "btnPwOff"));
                Assert.Contains("✗ 암호 보호 공유를 끄지 못했습니다.", Text(v));
                Assert.DoesNotContain("✓ 암호 보호 공유를 껐습니다.", Text(v));
                Job(v, "btnPwOff");
                Until(() => Status(v, "lblPassword").StartsWith("꺼짐"));
                // Turning password protection off leaves the deny list empty; turning it back on
                // restores exactly one account SID entry.
                Assert.Matches("\"SeDenyNetworkLogonRight\": \\[\\]", Read("secpol.json"));
                Job(v, "btnPwOn");
                Until(() => Status(v, "lblPassword").StartsWith("켜짐"));
                Assert.Matches("\"SeDenyNetworkLogonRight\": \\[\\s*\"\\*S-1-5-21-[-\\d]+-501\"\\s*\\]", Read("secpol.json"));
            }
        }

        /// <summary>
        /// Changes the effective user id of the whole test process, not only of one thread.
        /// </summary>
        [DllImport("libc")] static extern int seteuid(int uid);

        [Fact]
        public void WithoutAdminRightsShareShowsTheAdminBar()
        {
            ShareView v;
            // Only the construction runs as uid 65534, so the view's rights check sees no admin.
            // finally returns the process to uid 0 even if the constructor throws.
            seteuid(65534);
            try { v = new ShareView(); } finally { seteuid(0); }
            using (v)
            {
                // Single asserts that the view's top-level panels hold exactly one label, the
                // admin bar.
                Label bar = v.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).Single();
                Assert.Equal("공유를 만들거나 네트워크 설정을 바꾸려면 관리자 권한이 필요합니다.", bar.Text);
                Assert.Equal("관리자 권한으로 전환", bar.Parent.Controls.OfType<Button>().Single().Text);
            }
        }

        // ───── 공유폴더 연결 ─────

        [Fact]
        public void ConnectFindsPcsListsSharesWithLoginMapsAndDisconnects()
        {
            var v = new ConnectView();
            using (Host(v))
            {
                var drives = F<ListView>(v, "driveList");
                // Before any scan, the drive list already shows the fake PC's existing mapping as
                // needing reconnection.
                Assert.Equal(new[] { @"Y:|\\OLD-NAS\사진|연결 끊김(재연결 필요)" }, drives.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text + "|" + i.SubItems[2].Text));
                Job(v, "Scan");
                var pcs = F<ListView>(v, "pcList");
                // Scan results arrive asynchronously, so the test waits for all four rows.
                Until(() => pcs.Items.Count == 4);
                // Rows are compared in address order because discovery order varies. A peer with
                // this PC's name appears as a separate row from this PC, which carries the "(이
                // PC)" mark.
                Assert.Equal(new[] { "OFFICE-PC|192.168.0.10", "LAPTOP-H7K2Q9M (이 PC)|192.168.0.23", "LAPTOP-H7K2Q9M|192.168.0.31", "NAS|192.168.0.50" },
                    pcs.Items.Cast<ListViewItem>().OrderBy(i => i.SubItems[1].Text).Select(i => i.Text + "|" + i.SubItems[1].Text));

                Pick(pcs, "OFFICE-PC");
                Job(v, "LoadShares");
                // Without credentials the share list cannot be read; the same call succeeds once
                // the user and password boxes are filled.
                Assert.Contains(@"✗ \\OFFICE-PC 공유 목록을 볼 수 없습니다: 로그인이 필요하거나", Text(v));
                F<TextBox>(v, "txtUser").Text = "office";
                F<TextBox>(v, "txtPass").Text = "1234";
                Job(v, "LoadShares");
                Assert.Equal(new[] { "스캔", "자료" }, Col(F<ListView>(v, "shareList"), 0));
                Pick(F<ListView>(v, "shareList"), "자료");
                Assert.Equal(@"→ \\OFFICE-PC\자료", F<Label>(v, "lblTarget").Text);

                // With the shortcut box checked, Map also puts a .lnk on the Desktop named after
                // the share and host.
                F<CheckBox>(v, "chkShortcut").Checked = true;
                Job(v, "Map");
                Assert.Contains(@"✓ 연결 완료: Z:  →  \\OFFICE-PC\자료", Text(v));
                Assert.Contains("로그인 정보를 윈도우 자격 증명에 저장했습니다.", Text(v));
                Assert.Contains("\"Target\": \"OFFICE-PC\"", Read("connections.json"));
                Assert.True(File.Exists(Path.Combine(Pc, "home", "Desktop", "자료 (OFFICE-PC).lnk")));
                // Looks only at the 30 characters after the value name in the registry XML and
                // expects a 1 among them.
                Assert.Contains("1", File.ReadAllText(Path.Combine(Pc, "registry/LocalMachine/software/microsoft/windows/currentversion/policies/system/values.xml")).Split(new[] { "EnableLinkedConnections" }, 2, StringSplitOptions.None)[1].Substring(0, 30));
                Assert.Equal(@"\\OFFICE-PC\자료", drives.Items.Cast<ListViewItem>().Single(i => i.Text == "Z:").SubItems[1].Text);
                // Once a letter is mapped, it is dropped from the free letters in the combo box.
                Assert.DoesNotContain("Z:", F<ComboBox>(v, "cboDrive").Items.Cast<string>());

                Job(v, "OpenOnly");
                Until(() => Opened().Contains(@"explorer.exe \\OFFICE-PC\자료"));
                Pick(drives, "Z:");
                Job(v, "Disconnect");
                Assert.Contains("✓ Z: 연결을 끊었습니다.", Text(v));
                Assert.DoesNotContain("Z:", Col(drives, 0));
            }
        }

        [Fact]
        public void GuestSharesNeedTheGuestLogonAllowed()
        {
            var v = new ConnectView();
            using (Host(v))
            {
                F<TextBox>(v, "txtHost").Text = "NAS";
                F<CheckBox>(v, "chkGuest").Checked = true;
                Job(v, "LoadShares");
                // The NAS is first queried as guest while this PC still blocks guest logons.
                // GuestFix lifts the block, and the next query lists the shares.
                Assert.Contains("이 PC가 암호 없는(게스트) 접속을 막고 있습니다.", Text(v));
                Job(v, "GuestFix");
                Assert.Contains("✓ 게스트 접속을 허용했습니다.", Text(v));
                Job(v, "LoadShares");
                Assert.Equal(new[] { "백업", "사진" }, Col(F<ListView>(v, "shareList"), 0));
            }
        }

        // ───── 프린터 공유 ─────

        [Fact]
        public void PrintersShareDefaultTestPageDeleteAndClearQueue()
        {
            var v = new PrinterView();
            using (Host(v))
            {
                var list = F<ListView>(v, "printers");
                // The columns compared are name, location, share state and the default mark
                // (column 4).
                Assert.Equal(new[] { "HP LaserJet Pro M404-M405|이 PC||✓", @"\\OFFICE-PC\Canon MF260|네트워크||", "Microsoft Print to PDF|이 PC||" },
                    list.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text + "|" + i.SubItems[2].Text + "|" + i.SubItems[4].Text));
                Pick(list, "HP LaserJet Pro M404-M405");
                // The string answers the input box that asks for the share name.
                Job(v, "ShareSelected", "HP404");
                Assert.Contains(@"✓ 공유 완료. 다른 PC에서 연결할 주소:  \\LAPTOP-H7K2Q9M\HP404", Text(v));
                Assert.Equal("공유 중: HP404", list.Items[0].SubItems[2].Text);
                Pick(list, "HP LaserJet Pro M404-M405");
                Job(v, "UnshareSelected");
                Assert.Equal(string.Empty, list.Items[0].SubItems[2].Text);

                Pick(list, "Microsoft Print to PDF");
                Job(v, "SetDefault");
                Assert.Equal(new[] { "", "", "✓" }, Col(list, 4));
                Pick(list, @"\\OFFICE-PC\Canon MF260");
                Job(v, "TestPage");
                Assert.Contains("✓ 테스트 페이지를 보냈습니다.", Text(v));
                string spool = Path.Combine(Pc, "C/Windows/System32/spool/PRINTERS");
                // The test page adds a job file to the spool folder. ClearQueue later leaves that
                // folder empty.
                Assert.Equal(4, Directory.GetFiles(spool).Length);
                Pick(list, "Microsoft Print to PDF");
                Job(v, "RemoveSelected");
                Assert.DoesNotContain("Microsoft Print to PDF", Col(list, 0));

                Job(v, "ClearQueue");
                Assert.Contains("✓ 걸려 있던 인쇄 작업을 모두 지우고 스풀러를 재시작했습니다.", Text(v));
                Assert.Empty(Directory.GetFiles(spool));
            }
        }

        [Fact]
        public void NetworkPrinterConnectsAfterTheRpcRepair()
        {
            var v = new PrinterView();
            using (Host(v))
            {
                var remote = F<TextBox>(v, "txtRemote");
                // A bare PC name opens that PC in explorer rather than connecting to a printer.
                remote.Text = "OFFICE-PC";
                Job(v, "ConnectRemote");
                Until(() => Opened().Contains(@"explorer.exe \\OFFICE-PC"));
                // Forward slashes in the printer path are accepted.
                remote.Text = "//OFFICE-PC/HP-LaserJet";
                Job(v, "ConnectRemote");
                Assert.Contains("→ 로그인이 필요합니다. '공유폴더 연결'에서 그 PC에 로그인(로그인 정보 기억)한 뒤 다시 시도하세요.", Text(v));
                // Stores the peer's credential through the cmdkey stub, so the next attempt gets
                // past the login and reaches the connection error.
                Sh("cmdkey /add:OFFICE-PC /user:office /pass:1234 >/dev/null");
                Job(v, "ConnectRemote");
                // The raw error code is shown together with the advice to run the repair on both
                // PCs.
                Assert.Contains("0x0000011b", Text(v));
                Assert.Contains("→ [연결 오류 복구]를 이 PC와 프린터가 연결된 PC 양쪽에서 실행한 뒤 다시 시도하세요.", Text(v));
                Job(v, "FixRpc");
                Assert.Contains("✓ 복구 설정을 적용했습니다.", Text(v));
                // Drivers still install for administrators only.
                Assert.Contains("type=\"int\">1<", Read("registry/LocalMachine/software/policies/microsoft/windows nt/printers/pointandprint/values.xml"));
                Job(v, "ConnectRemote");
                Assert.Contains(@"✓ 연결 완료: \\OFFICE-PC\HP-LaserJet", Text(v));
                Assert.Contains(@"\\OFFICE-PC\HP-LaserJet", Col(F<ListView>(v, "printers"), 0));
            }
        }

        // ───── 네트워크 진단 ─────

        static string[] Steps(NetDiagView v) { return F<ListView>(v, "steps").Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToArray(); }

        [Fact]
        public void DiagnosisStepsFollowTheLabAndItsInternetGoingDown()
        {
            var v = new NetDiagView();
            using (Host(v))
            {
                Job(v, "Diagnose");
                Assert.Equal(new[] { "랜선 / 와이파이|✓ 정상", "IP 주소|✓ 정상", "공유기 192.168.0.1|✓ 정상", "인터넷 연결|✓ 정상", "DNS (주소 찾기)|✓ 정상", "웹사이트 접속|✓ 정상" }, Steps(v));
                Assert.Contains("✓ 인터넷 연결에 문제가 없습니다.", Text(v));
                // Takes the lab's WAN link down; finally brings it back up even if Diagnose times
                // out, so the link is not left down.
                Sh("ip -n $LAB_NS link set wan0 down");
                try { Job(v, "Diagnose"); } finally { Sh("ip -n $LAB_NS link set wan0 up"); }
                // Only the steps from the fourth on are compared: internet and DNS fail, and the
                // last step is no longer listed.
                Assert.Equal(new[] { "인터넷 연결|✗ 문제", "DNS (주소 찾기)|✗ 문제" }, Steps(v).Skip(3));
                Assert.Contains("✗ 문제 단계를 찾았습니다.", Text(v));
            }
        }

        [Fact]
        public void DuplicateNamesAreFlaggedAndThisPcRenamedWithARestart()
        {
            var v = new NetDiagView();
            using (Host(v))
            {
                Job(v, "CheckDuplicates");
                var pcs = F<ListView>(v, "pcs");
                // Two messages are distinct: one for two peers sharing a name, one for a peer
                // whose name equals this PC's.
                Assert.Equal(new[] { "OFFICE-PC|정상", "LAPTOP-H7K2Q9M|✗ 같은 이름의 PC가 2대 있습니다.", "LAPTOP-H7K2Q9M|✗ 이 PC와 이름이 같습니다! 둘 중 하나의 이름을 바꾸세요.", "NAS|정상" },
                    pcs.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[2].Text));
                Assert.Contains("✗ 이름이 겹치는 PC가 있습니다.", Text(v));

                // Renames OFFICE-PC to NAS and replaces this PC's name everywhere in lan.json. The
                // NAS rows now clash with each other, and the former duplicate of this PC no
                // longer clashes with anything.
                File.WriteAllText(Path.Combine(Pc, "lan.json"), Read("lan.json").Replace("\"OFFICE-PC\"", "\"NAS\"").Replace("LAPTOP-H7K2Q9M", "SHOP-02"));
                Job(v, "CheckDuplicates");
                Assert.Equal(new[] { "✗ 같은 이름의 PC가 2대 있습니다.", "이 PC", "정상", "✗ 같은 이름의 PC가 2대 있습니다." }, Col(pcs, 2));

                Job(v, "FlushDns");
                Job(v, "RenewIp");
                Job(v, "ResetNetwork");
                Assert.Contains("✓ DNS 캐시를 비웠습니다.", Text(v));
                Assert.Contains("✓ IP 주소를 새로 받았습니다.", Text(v));
                Assert.Contains("✓ 네트워크를 초기화했습니다. PC를 재부팅하세요.", Text(v));

                // Answers, in order: the new name, Yes to confirm, No to the restart question.
                // Without admin rights the rename itself fails.
                NotAdmin(() => Job(v, "RenamePc", "SHOP-PC-02", DialogResult.Yes, DialogResult.No));
                Assert.Contains("✗ 이름 변경 실패", Text(v));
                Assert.DoesNotContain("✓ 이름을 바꿨습니다.", Text(v));
                Job(v, "RenamePc", "SHOP-PC-02", DialogResult.Yes, DialogResult.Yes);
                // Saying Yes to the restart writes restart.json asynchronously, so the test waits
                // for it.
                Until(() => Read("restart.json").Contains("restart"));
                Assert.Contains("✓ 이름을 바꿨습니다. 재부팅하면 'SHOP-PC-02' 로 적용됩니다.", Text(v));
                Assert.Contains(">SHOP-PC-02<", Read("registry/LocalMachine/system/currentcontrolset/control/computername/computername/values.xml"));
                // The pending restart list keeps the network resets queued earlier by
                // ResetNetwork, ahead of the rename, after a 5-second delay.
                Assert.Matches("\"Delay\": 5,[^]]*\"netsh winsock reset\",\\s*\"netsh int ip reset\",\\s*\"Rename-Computer SHOP-PC-02\"", Read("restart.json"));
            }
        }

        // ───── rules ─────

        [Theory]
        [InlineData("12345"), InlineData("사무실PC"), InlineData("PC_01"), InlineData("ABCDEFGHIJKLMNOP")]
        public void RenameRefusesNamesWindowsCannotUse(string name)
        {
            // Each input breaks one rule: digits only, non-Latin letters, an underscore, or more
            // than 15 characters.
            var v = new NetDiagView();
            using (Host(v))
            {
                // The name answers the input box, and OK closes the error message. said.Single
                // proves exactly one message box was shown.
                Job(v, "RenamePc", name, DialogResult.OK);
                Assert.StartsWith("이름은 영문·숫자·하이픈(-)만, 15자 이내로 입력하세요.", said.Single());
                Assert.Contains(">LAPTOP-H7K2Q9M<", Read("registry/LocalMachine/system/currentcontrolset/control/computername/computername/values.xml"));
            }
        }

        [Fact]
        public void ShareNamesAndAddressesAreChecked()
        {
            // A drive root gets the drive letter plus a word, and a trailing backslash is ignored
            // when taking the last folder name.
            Assert.Equal("D드라이브", Call(typeof(ShareView), "SuggestName", @"D:\"));
            Assert.Equal("Work", Call(typeof(ShareView), "SuggestName", @"C:\Data\Work\"));
            Assert.Equal("ab", Call(typeof(ShareView), "CleanName", "a/b?"));
            var v = new ShareView();
            using (Host(v))
            {
                F<TextBox>(v, "txtPath").Text = Path.Combine(Pc, "home", "Documents");
                // Each rejected name opens one error box, answered with OK; said collects the
                // three errors in order.
                foreach (string name in new[] { "a;b", "숨김$" })
                {
                    F<TextBox>(v, "txtName").Text = name;
                    Job(v, "CreateShare", DialogResult.OK);
                }
                F<TextBox>(v, "txtPath").Text = Path.Combine(Pc, "없는 폴더");
                Job(v, "CreateShare", DialogResult.OK);
                Assert.Equal(3, said.Count);
                Assert.StartsWith("공유 이름에 사용할 수 없는 문자가 있습니다.", said[0]);
                Assert.StartsWith("이름 끝에 $ 를 붙이면 숨김 공유가 되어", said[1]);
                Assert.StartsWith("공유할 폴더를 선택하세요.", said[2]);
                // The hidden-share warning is answered OK, and the share is still not created.
                Assert.DoesNotContain("숨김$", Read("shares.json"));
            }
            var c = new ConnectView();
            using (c)
            {
                // Host strips the quotes, the slashes and any trailing path to leave the server
                // name. TargetUnc turns the slashes into backslashes and drops the trailing one.
                F<TextBox>(c, "txtHost").Text = "\"//NAS/사진/2024/\"";
                Assert.Equal("NAS", typeof(ConnectView).GetProperty("Host", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c));
                Assert.Equal(@"\\NAS\사진\2024", typeof(ConnectView).GetProperty("TargetUnc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c));
            }
        }
    }
}
