/*
 * Builds the information page for the tool host: a single scrollable column of labels and buttons
 * for contact details, remote help, update checks, a helper app's install, run and remove, the log
 * folder and open-source notices. CreateView makes new controls on each call and wires each button
 * to a handler that runs on the UI thread. The update button goes through Updater.Check and then
 * Updater.Prompt, and exits the application only when Prompt reports that a new build is staged.
 * OpenQuickAssist is public and static, so it can launch remote help without a view.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RalteVel;

namespace NorneRia
{
    public class AboutModule : IToolModule
    {
        public string Title { get { return "프로그램 정보"; } }
        public string Description { get { return "누리테크 유틸리티와 연락처 안내"; } }

        public Control CreateView()
        {
            // TopDown with WrapContents false keeps every child in one column, and AutoScroll adds
            // a scrollbar when the content is taller than the area the view gets.
            var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.White, Padding = new Padding(24) };
            // add appends to p in call order, so the order of the add and Controls.Add calls below
            // is the on-screen order. MaximumSize with width 700 and height 0 lets AutoSize grow a
            // label's height while wrapping any text wider than 700 pixels.
            Action<string, float, FontStyle, Color> add = (t, sz, st, c) =>
            {
                p.Controls.Add(new Label { Text = t, AutoSize = true, Font = Brand.F(sz, st), ForeColor = c, Margin = new Padding(0, 0, 0, 8), MaximumSize = new Size(700, 0) });
            };

            add("누리테크 유틸리티  v2.3.1", 13, FontStyle.Bold, Brand.Text);
            add("컴퓨터 관리에 자주 필요한 설정을 버튼 몇 번으로 끝낼 수 있게 만든 누리테크 전용 도구 모음입니다. 도구는 계속 추가될 예정입니다.", 10, FontStyle.Regular, Brand.Muted);
            // A single space at size 6 works as a small vertical gap, not as text.
            add(" ", 6, FontStyle.Regular, Brand.Muted);
            add("누리테크", 11, FontStyle.Bold, Brand.Text);
            add("전화  010-1234-5678", 10, FontStyle.Regular, Brand.Text);
            add("주소  서울 중구 예시로 1, 101호", 10, FontStyle.Regular, Brand.Text);
            add("홈페이지  shop.example", 10, FontStyle.Regular, Brand.Text);
            add("수리 · 조립PC · 윈도우 설치 · 사무실 네트워크/공유 설정 · 출장 서비스", 10, FontStyle.Regular, Brand.Muted);

            var web = Brand.MakeButton("홈페이지 열기", true);
            web.Margin = new Padding(0, 12, 0, 0);
            web.Click += delegate(object s, EventArgs e) { Sys.OpenShell("https://shop.example"); };
            p.Controls.Add(web);

            var ra = Brand.MakeButton("원격 지원 받기 (윈도우 빠른 지원)", false);
            ra.Margin = new Padding(0, 8, 0, 0);
            ra.Click += delegate(object s, EventArgs e) { OpenQuickAssist(); };
            p.Controls.Add(ra);
            add("원격 지원: 누리테크에 전화한 뒤 버튼을 누르고, 안내받은 보안 코드를 입력하세요.", 9, FontStyle.Regular, Brand.Muted);

            var up = Brand.MakeButton("업데이트 확인", false);
            up.Margin = new Padding(0, 8, 0, 0);
            up.Click += delegate(object s, EventArgs e) {
                // Program.Version must match the version in the title label and the message
                // below.
                var u = Updater.Check("utility", new Version(Program.Version), true);
                // force is true, so Check skips its 20-hour throttle and every click contacts the
                // server. A null result means either no newer version or a failed check, so the
                // up-to-date message also shows when offline. When Prompt returns true, the swap
                // script is already waiting for this process to exit, and Application.Exit lets it
                // proceed.
                if (u == null) MessageBox.Show("최신 버전입니다. (2.3.1)", "누리테크 유틸리티");
                else if (Updater.Prompt(p.FindForm(), "누리테크 유틸리티", u)) Application.Exit();
            };
            p.Controls.Add(up);
            add(" ", 6, FontStyle.Regular, Brand.Muted);
            add("고객 PC에 '누리테크 지원' 앱 설치", 11, FontStyle.Bold, Brand.Text);
            add("수리를 마친 고객 PC 바탕화면에 원격 지원 · 전화 · 내 PC 정보 · 수리 예약 버튼이 있는 작은 앱을 남깁니다. 관리자 권한 없이 현재 사용자에게 설치되고, '설정 → 앱'에서 언제든 제거할 수 있습니다.", 9, FontStyle.Regular, Brand.Muted);
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            // The label is chosen once, from SupportInstaller.Installed, when the view is built.
            // The handlers below rewrite inst.Text after installing or removing, so the view never
            // needs rebuilding.
            var inst = Brand.MakeButton(SupportInstaller.Installed ? "지원 앱 다시 설치" : "지원 앱 설치", true);
            inst.Click += delegate(object s, EventArgs e) {
                try {
                    // A non-null string is a failure message from Install, while exceptions are
                    // caught below. Only a null result counts as success and renames the button.
                    string err = SupportInstaller.Install();
                    if (err != null) MessageBox.Show(err, "누리테크 유틸리티");
                    else { MessageBox.Show("설치했습니다. 바탕화면과 시작 메뉴에 '누리테크 지원' 아이콘이 생겼습니다.", "누리테크 유틸리티", MessageBoxButtons.OK, MessageBoxIcon.Information); inst.Text = "지원 앱 다시 설치"; }
                } catch (Exception ex) { MessageBox.Show("설치하지 못했습니다: " + ex.Message, "누리테크 유틸리티"); }
            };
            var run = Brand.MakeButton("지원 앱 실행", false);
            // Installed is checked at click time rather than trusting the button labels, which may
            // be stale.
            run.Click += delegate(object s, EventArgs e) { if (SupportInstaller.Installed) Sys.OpenShell(SupportInstaller.Exe); else MessageBox.Show("먼저 설치하세요.", "누리테크 유틸리티"); };
            var un = Brand.MakeButton("지원 앱 제거", false);
            // Uninstall returns no result here, so the install button goes back to its
            // first-install label whenever Installed was true at the click.
            un.Click += delegate(object s, EventArgs e) { if (SupportInstaller.Installed) { SupportInstaller.Uninstall(); inst.Text = "지원 앱 설치"; } else MessageBox.Show("설치되어 있지 않습니다.", "누리테크 유틸리티"); };
            row.Controls.Add(inst); row.Controls.Add(run); row.Controls.Add(un);
            p.Controls.Add(row);

            var lg = Brand.MakeButton("작업 기록 파일 폴더 열기", false);
            lg.Margin = new Padding(0, 8, 0, 0);
            lg.Click += delegate(object s, EventArgs e) {
                // This is the same folder Crash.LogPath writes to. It is created first so it can
                // be opened even before any log exists, and CreateDirectory does nothing when the
                // folder is already there.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "logs");
                Directory.CreateDirectory(d);
                Sys.OpenShell(d);
            };
            p.Controls.Add(lg);

            var lic = Brand.MakeButton("오픈소스 라이선스", false);
            lic.Click += delegate(object s, EventArgs e) {
                MessageBox.Show(
                    "이 프로그램은 다음 오픈소스를 수정 없이 포함합니다.\n\n" +
                    "· Pretendard 글꼴 — SIL Open Font License 1.1\n" +
                    "· LibreHardwareMonitorLib 0.9.6 — © LibreHardwareMonitor contributors, MPL 2.0\n" +
                    "   https://github.com/LibreHardwareMonitor/LibreHardwareMonitor\n" +
                    "· DiskInfoToolkit, RAMSPDToolkit-NDD, BlackSharp.Core — © DiskInfoToolkit contributors, MPL 2.0\n" +
                    "   https://dev.example/toolkits\n" +
                    "· HidSharp 2.6.4 — © HidSharp contributors, Apache License 2.0\n" +
                    "· System.Memory 등 .NET 라이브러리 — © Microsoft / .NET Foundation, MIT\n" +
                    "· PawnIO 드라이버(선택 설치, 프로그램에 포함되지 않음) — © PawnIO contributors, https://pawnio.eu/",
                    "오픈소스 라이선스", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            p.Controls.Add(lic);
            return p;
        }

        // 원격 지원 — Windows 10/11에 포함된 '빠른 지원'. 안 깔린 PC(LTSC 등)는 스토어 링크로 안내
        public static void OpenQuickAssist()
        {
            // The system-directory executable is tried first. If it is absent, the per-user
            // package folder under LocalApplicationData\Packages is taken to mean the Store
            // edition is installed, and that edition is launched through explorer's
            // shell:AppsFolder entry.
            string sys = Path.Combine(Environment.SystemDirectory, "quickassist.exe");
            // Exceptions from the checks or from Process.Start are swallowed, so a failed launch
            // falls through to the Store offer exactly like a missing app.
            try
            {
                if (File.Exists(sys)) { Process.Start(new ProcessStartInfo(sys) { UseShellExecute = true }); return; }
                string appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "MicrosoftCorporationII.QuickAssist_8wekyb3d8bbwe");
                if (Directory.Exists(appDir)) { Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\MicrosoftCorporationII.QuickAssist_8wekyb3d8bbwe!App") { UseShellExecute = true }); return; }
            }
            catch { }
            // The Store page opens only when the user answers Yes. Otherwise nothing else happens.
            if (MessageBox.Show("이 PC에 '빠른 지원' 앱이 없습니다. Microsoft Store에서 설치할까요? (무료)", "누리테크 유틸리티", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Sys.OpenShell("ms-windows-store://pdp/?productid=9P7BP5VNWKX5");
        }
    }
}
