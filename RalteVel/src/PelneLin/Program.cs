/*
 * Runs a small Windows Forms helper window for a repair shop's customers, and also handles a
 * command-line uninstall. Main either handles --uninstall and exits, or sets DPI awareness, sets
 * up the crash handler and runs MainForm. Info holds the shared constants, colors, font helper and
 * logo loader that the form, the paint handlers and the uninstaller all read. MainForm builds a
 * header, four clickable cards wired to actions and a status line. Once the form is shown, it
 * starts a background update check that may close the form after the user accepts an update.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using RalteVel;
using Microsoft.Win32;

namespace PelneLin
{
    internal static class Info
    {
        public const string Name = "다온수리센터 지원";
        public const string Phone = "010-1234-5678";
        public const string Web = "https://support-shop.example";
        public const string Address = "서울 예시구 예시로 12, 101호";
        /// <summary>
        /// Compared against the server's version in Updater.Check, and only a strictly greater
        /// server version produces an update offer.
        /// </summary>
        public static readonly Version Version = new Version(1, 0, 2);
        public static readonly Color Accent = Color.FromArgb(18, 158, 168);
        public static readonly Color AccentDark = Color.FromArgb(11, 127, 137);
        public static readonly Color Light = Color.FromArgb(223, 246, 248);
        public static readonly Color Text = Color.FromArgb(15, 23, 42);
        public static readonly Color Muted = Color.FromArgb(91, 107, 130);
        public static readonly Color Line = Color.FromArgb(226, 232, 240);

        /// <summary>
        /// Every UI font comes through here, so the embedded font or the system fallback chosen in
        /// Fonts.Get is used everywhere. Each call returns a new Font, and the paint handlers
        /// dispose theirs.
        /// </summary>
        public static Font F(float s, FontStyle st = FontStyle.Regular)
        {
            return Fonts.Get(s, st);
        }

        /// <summary>
        /// Returns null when the embedded PNG is missing or unreadable, and the header paint
        /// handler then simply skips the logo.
        /// </summary>
        public static Image Logo()
        {
            try
            {
                // GDI+ reads the bitmap from its stream while the bitmap lives, so the stream stays open.
                var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelneLin.logo.png");
                return st != null ? new Bitmap(st) : null;
            }
            catch { return null; }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Called before any window exists so the form is laid out at the real screen DPI; any
        /// exception from the call is swallowed so the app still starts.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // The uninstall switch is checked before any UI setup, so that path shows only message
            // boxes and never creates the form or calls Crash.Install.
            if (args.Contains("--uninstall")) { Uninstall(); return; }
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Crash.Install gets the name and version before MainForm is constructed, and
            // Crash.Watch receives the form before Application.Run starts the message loop.
            Crash.Install(Info.Name, Info.Version.ToString());
            var f = new MainForm();
            Crash.Watch(f);
            Application.Run(f);
        }

        /// <summary>이 PC에서만 깔끔하게 지운다 (제어판 클릭 없이 되는 방식).</summary>
        private static void Uninstall()
        {
            // Declining the prompt returns before anything is deleted.
            if (MessageBox.Show("'" + Info.Name + "'을(를) 이 PC에서 제거할까요?",
                Info.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Deletes the shortcut named after the app from the desktop and from the Start menu
            // Programs folder. Each delete has its own try, so one failure doesn't skip the other.
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                        Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                try { File.Delete(Path.Combine(dir, Info.Name + ".lnk")); } catch { }
            // Removes the per-user uninstall entry. Passing false means a key that is already gone
            // is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelneLin", false); } catch { }
            string folder = Path.GetDirectoryName(Application.ExecutablePath);
            // The folder is deleted only when its name ends with PelneLin, so running the exe from
            // somewhere like Downloads never removes that folder.
            if (folder != null && folder.EndsWith("PelneLin", StringComparison.OrdinalIgnoreCase))
            {
                // A running exe cannot delete its own folder, so a temp batch file waits about two
                // seconds (three pings), removes the folder recursively and then deletes itself
                // through %~f0.
                string cmd = Path.Combine(Path.GetTempPath(), "pelnelin_remove.cmd");
                File.WriteAllText(cmd, "@echo off\r\nping -n 3 127.0.0.1 >nul\r\nrmdir /s /q \"" + folder + "\"\r\ndel \"%~f0\"\r\n", Encoding.Default);
                // Started hidden and without the shell. The method then shows its final message
                // and returns, and the process exit releases the folder for the script.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") { CreateNoWindow = true, UseShellExecute = false });
            }
            MessageBox.Show("제거했습니다. 이용해 주셔서 감사합니다.", Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal class MainForm : Form
    {
        /// <summary>
        /// May be null; the header paint handler checks before drawing.
        /// </summary>
        private readonly Image logo = Info.Logo();
        /// <summary>
        /// Status line that Say overwrites with feedback from the copy actions.
        /// </summary>
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 26,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Info.Muted };

        public MainForm()
        {
            Text = Info.Name;
            Font = Info.F(10f);
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 560);
            // Reuses the icon embedded in the executable; any failure keeps the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var top = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Info.Light };
            // The header is painted in code rather than built from labels, and each font and brush
            // is created per paint and disposed right away.
            top.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // The logo sits in a 64×64 box at x=24, so the title text starts at x=100, just
                // right of it (24+64+12).
                if (logo != null) g.DrawImage(logo, new Rectangle(24, 28, 64, 64));
                using (var f1 = Info.F(18f, FontStyle.Bold))
                using (var b1 = new SolidBrush(Info.Text))
                    g.DrawString("다온수리센터", f1, b1, 100, 30);
                using (var f2 = Info.F(10f)) using (var b2 = new SolidBrush(Info.Muted))
                    g.DrawString("컴퓨터에 문제가 생기면 언제든 연락하세요", f2, b2, 102, 66);
                using (var f3 = Info.F(16f, FontStyle.Bold)) using (var b3 = new SolidBrush(Info.AccentDark))
                    g.DrawString("Tel. " + Info.Phone, f3, b3, 24, 104);
            };

            // A TopDown flow without wrapping stacks the cards vertically. The 24px side padding
            // plus the 372px card width fills the 420px client width exactly (24+372+24).
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(24, 18, 24, 0) };
            // Only this first card is primary, so it gets the accent fill and white text.
            body.Controls.Add(Big("원격 지원 받기", "전화로 연결되면 눌러주세요. 화면을 보며 바로 도와드립니다",
                true, RemoteSupport));
            body.Controls.Add(Big("전화번호 복사", Info.Phone + " · 문자로 사진을 보내셔도 됩니다", false, CopyPhone));
            body.Controls.Add(Big("내 PC 정보 복사", "모델·CPU·메모리·저장공간을 복사해 문자로 보낼 수 있어요",
                false, CopyPcInfo));
            body.Controls.Add(Big("홈페이지 · 수리 예약", Info.Web.Replace("https://", ""),
                false, delegate { Open(Info.Web); }));

            var foot = new Label { Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Info.Muted, Font = Info.F(8.5f),
                Text = "다온수리센터 · " + Info.Address + "\n" +
                       "수리 · 조립PC · 업그레이드 · 출장 · 네트워크" };
            status.Font = Info.F(8.5f);

            // Docking is laid out in reverse add order. Top is added last, so it docks first at
            // the top; status docks at the very bottom with foot just above it; body fills the
            // remaining space.
            Controls.Add(body);
            Controls.Add(foot);
            Controls.Add(status);
            Controls.Add(top);
            // Runs only after the window is shown, so the handle exists for the BeginInvoke in
            // CheckForUpdate and the network call cannot delay the first paint.
            Shown += delegate { CheckForUpdate(); };
        }

        /// <summary>
        /// Builds one 372×70 clickable card. Primary selects the accent look and turns off the
        /// hover color change, and a click anywhere on the panel runs act.
        /// </summary>
        private Control Big(string title, string sub, bool primary, Action act)
        {
            var p = new Panel { Size = new Size(372, 70), Margin = new Padding(0, 0, 0, 10),
                Cursor = Cursors.Hand, BackColor = primary ? Info.Accent : Color.White };
            p.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // Non-primary cards get a 1px border. Using Width-1 and Height-1 keeps the right
                // and bottom edges inside the panel.
                if (!primary) using (var pn = new Pen(Info.Line)) g.DrawRectangle(pn, 0, 0, p.Width - 1, p.Height - 1);
                using (var f1 = Info.F(12.5f, FontStyle.Bold))
                using (var b1 = new SolidBrush(primary ? Color.White : Info.Text))
                    g.DrawString(title, f1, b1, 16, 12);
                using (var f2 = Info.F(8.5f)) using (var b2 = new SolidBrush(primary ? Color.FromArgb(230, 250, 251) : Info.Muted))
                    g.DrawString(sub, f2, b2, 17, 42);
                // The chevron is placed 30px from the right edge, so it follows the card width.
                using (var f3 = Info.F(14f)) using (var b3 = new SolidBrush(primary ? Color.White : Info.Accent))
                    g.DrawString("›", f3, b3, p.Width - 30, 20);
            };
            p.Click += delegate { act(); };
            p.MouseEnter += delegate { if (!primary) p.BackColor = Color.FromArgb(243, 247, 251); };
            p.MouseLeave += delegate { if (!primary) p.BackColor = Color.White; };
            return p;
        }

        private void Say(string t) { status.Text = t; }

        /// <summary>
        /// Shell-opens a web address or a store URI. Failures are swallowed, so a missing handler
        /// only means nothing opens.
        /// </summary>
        private static void Open(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            // Mono on Linux cannot shell-open an address itself; xdg-open can.
            catch { try { if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", "\"" + target + "\""); } catch { } }
        }

        /// <summary>
        /// Tries three routes in order: quickassist.exe in the system folder, then the
        /// Store-packaged app through its AppsFolder shell path if its package folder exists, and
        /// otherwise an offer to install it from the Store.
        /// </summary>
        private void RemoteSupport()
        {
            string exe = Path.Combine(Environment.SystemDirectory, "quickassist.exe");
            try
            {
                if (File.Exists(exe))
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                else if (Directory.Exists(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    @"Packages\MicrosoftCorporationII.QuickAssist_8wekyb3d8bbwe")))
                    Process.Start(new ProcessStartInfo("explorer.exe",
                        @"shell:AppsFolder\MicrosoftCorporationII.QuickAssist_8wekyb3d8bbwe!App")
                        { UseShellExecute = true });
                else
                {
                    if (MessageBox.Show(this, "원격 지원에 쓰는 '빠른 지원' 앱이 없습니다.\nMicrosoft Store에서 무료로 설치할까요?",
                        Info.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        Open("ms-windows-store://pdp/?productid=9P7BP5VNWKX5");
                    // Returning here means the connection instructions below are shown only after
                    // an app was launched.
                    return;
                }
                MessageBox.Show(this,
                    "'빠른 지원' 창이 열립니다.\n\n1. '도움 받기' 칸에 다온수리센터가 불러드리는 보안 코드 6자리를 입력하세요.\n" +
                    "2. '화면 공유 허용'을 누르면 연결됩니다.\n\n전화가 아직이면 " + Info.Phone + " 으로 연락 주세요.",
                    Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "원격 지원을 열지 못했습니다: " + ex.Message, Info.Name); }
        }

        /// <summary>
        /// If the clipboard is unavailable, the number still appears in the status line so it can
        /// be copied by hand.
        /// </summary>
        private void CopyPhone()
        {
            try { Clipboard.SetText(Info.Phone); Say("전화번호를 복사했습니다: " + Info.Phone); }
            catch { Say(Info.Phone); }
        }

        /// <summary>
        /// Reads a value under HKLM as trimmed text. A missing key, a missing value or any
        /// exception gives an empty string, so callers can concatenate without null checks.
        /// </summary>
        private static string Reg(string key, string name)
        {
            try { using (var k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? "" : (k.GetValue(name) == null ? "" : k.GetValue(name).ToString().Trim()); }
            catch { return ""; }
        }

        /// <summary>
        /// Builds a plain-text summary line by line, and any part that fails is left out silently.
        /// </summary>
        private void CopyPcInfo()
        {
            var t = new StringBuilder();
            t.AppendLine("[내 PC 정보]");
            t.AppendLine("PC 이름: " + Environment.MachineName);
            string mfr = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer");
            string prod = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
            // The model line is added only when at least one of the manufacturer and product name
            // was found.
            if (mfr.Length + prod.Length > 0) t.AppendLine("모델: " + mfr + " " + prod);
            string win = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string ver = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
            string build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
            int bn;
            // The product name is relabelled only when the build parses and is at least 22000. For
            // example, build "22631" turns "Windows 10 Pro" into "Windows 11 Pro", while "19045"
            // or an empty build leaves it unchanged.
            if (int.TryParse(build, out bn) && bn >= 22000) win = win.Replace("Windows 10", "Windows 11");
            t.AppendLine("윈도우: " + win + " " + ver);
            t.AppendLine("CPU: " + Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));
            // Converts bytes to binary gigabytes: 17,179,869,184 bytes / 1,073,741,824 = 16.0 GB.
            try { t.AppendLine("메모리: " + (new ComputerInfo().TotalPhysicalMemory / 1073741824.0).ToString("0.0") + " GB"); } catch { }
            // Only ready, fixed drives are listed. Shifting right by 30 truncates, so 511.9 GiB
            // free shows as 511GB.
            foreach (var d in DriveInfo.GetDrives())
            {
                try { if (d.IsReady && d.DriveType == DriveType.Fixed)
                    t.AppendLine("드라이브 " + d.Name.TrimEnd('\\') + ": " + (d.TotalSize >> 30) + "GB 중 " +
                        (d.AvailableFreeSpace >> 30) + "GB 남음"); } catch { }
            }
            // If the clipboard throws, the same text is still shown in a message box so it can be
            // read out over the phone.
            try
            {
                Clipboard.SetText(t.ToString());
                Say("PC 정보를 복사했습니다. 문자나 카톡에 붙여넣어 보내주세요.");
                MessageBox.Show(this, t.ToString() + "\n위 내용이 복사되었습니다. 문자·카톡 입력칸에 붙여넣기(Ctrl+V) 하세요.",
                    Info.Name);
            }
            catch { MessageBox.Show(this, t.ToString(), Info.Name); }
        }

        /// <summary>
        /// Runs Updater.Check on a background thread so the network request never blocks the UI.
        /// IsBackground lets the process exit without waiting for the thread.
        /// </summary>
        private void CheckForUpdate()
        {
            new Thread(delegate()
            {
                // Because force is false, Check returns null without contacting the server if it
                // ran within the last 20 hours.
                var u = Updater.Check("support", Info.Version, false);
                if (u == null) return;
                // BeginInvoke throws once the window is closed; the update is then left for the
                // next start.
                try { BeginInvoke((Action)delegate
                {
                    // Prompt returns true once the replacement script has started. Closing the
                    // form lets the process exit so the script can move the new exe over the
                    // running one.
                    if (Updater.Prompt(this, Info.Name, u)) Close();
                }); } catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }
    }
}
