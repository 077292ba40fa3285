/*
 * Exercises the 정보 screen, the PelneLin support app with its per-user installer, and the RalteVel
 * updater that both programs carry, by rewriting releases.json in the UPDATES_SITE folder. The
 * extern alias reaches PelneLin's own copy of RalteVel beside NorneRia's. Results are read from
 * the lines in SHELL_LOG, the message boxes caught by Boxes, and the registry and files. Every
 * test that publishes a release puts 2.3.1 and 1.0.2 back in its finally block, so later tests
 * find no newer version. The FakePcChanges collection keeps these tests from running alongside the
 * others that change the fake PC.
 */
extern alias PelneLin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>정보 screen, the support app and its installer, and both programs' updater against the
    /// update server stand-in (its state: UPDATES_SITE).</summary>
    [Collection("FakePcChanges")]
    public class AboutUpdaterTests
    {
        static readonly string Pc = Environment.GetEnvironmentVariable("FAKEPC");
        static readonly string Site = Environment.GetEnvironmentVariable("UPDATES_SITE");
        /// <summary>
        /// This is the per-user uninstall entry that SupportInstaller writes and both uninstall
        /// paths must remove.
        /// </summary>
        const string AppsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelneLin";
        static string Link { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "다온수리센터 지원.lnk"); } }

        /// <summary>
        /// Returns the texts of the message boxes shown while act runs, each answered with answer.
        /// The tests count them or take the single or last one.
        /// </summary>
        static List<string> Boxes(Action act, DialogResult answer = DialogResult.OK) { return CoreTests.Boxes(act, answer); }

        /// <summary>
        /// Calling the protected OnClick raises Click directly, so buttons of a view that was never
        /// put on a form can be pressed.
        /// </summary>
        static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty }); }
        static Control Find(Control c, string text)
        {
            // The search is depth-first and returns the first control whose Text matches exactly,
            // or null. A renamed button therefore makes Click throw and fails the test.
            foreach (Control k in c.Controls) { if (k.Text == text) return k; Control x = Find(k, text); if (x != null) return x; }
            return null;
        }
        static void Call(object o, string method) { o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, null); }

        /// <summary>
        /// A missing log reads as no lines. A count taken before an action marks where that
        /// action's lines begin.
        /// </summary>
        static string[] Opened() { string f = Environment.GetEnvironmentVariable("SHELL_LOG"); return File.Exists(f) ? File.ReadAllLines(f) : new string[0]; }
        /// <summary>The first shell-log line after the first <paramref name="skip"/> that matches, once written.</summary>
        static string Seen(int skip, Func<string, bool> match)
        {
            // Polls every 100 ms for at most 100 rounds, about 10 s. If nothing matches by then,
            // First throws and the test fails.
            for (int i = 0; i < 100 && !Opened().Skip(skip).Any(match); i++) Thread.Sleep(100);
            return Opened().Skip(skip).First(match);
        }

        /// <summary>
        /// sha256 is written only into the utility entry and only when sha is given. For example,
        /// Publish("2.4", "1.0.2") offers NorneRia.exe 2.4 from shop.example and PelneLin.exe 1.0.2
        /// from support-shop.example. The default hosts are the ones each program accepts (see
        /// CheckTakesDownloadsOnlyFromItsOwnSite).
        /// </summary>
        static void Publish(string utility, string support, string utilityHost = "shop.example", string supportHost = "support-shop.example", string sha = null)
        {
            File.WriteAllText(Path.Combine(Site, "releases.json"),
                "{ \"utility\": { \"version\": \"" + utility + "\", \"host\": \"" + utilityHost + "\", \"file\": \"NorneRia.exe\"" + (sha == null ? string.Empty : ", \"sha256\": \"" + sha + "\"") + " },\n" +
                "  \"support\": { \"version\": \"" + support + "\", \"host\": \"" + supportHost + "\", \"file\": \"PelneLin.exe\" } }\n");
        }

        [Fact]
        public void AboutOpensHomepageAndLogFolderAndShowsLicenses()
        {
            Control v = new AboutModule().CreateView();
            // Both Seen calls search from this same count, so each only has to find its line
            // somewhere after the first click.
            int n = Opened().Length;
            Click(Find(v, "홈페이지 열기"));
            Seen(n, l => l == "https://shop.example");
            Click(Find(v, "작업 기록 파일 폴더 열기"));
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "logs");
            // Opening the log folder creates it when it is missing, and the shell log then names
            // its path.
            Assert.True(Directory.Exists(logs));
            Seen(n, l => l.Contains(logs));
            Assert.Contains("LibreHardwareMonitorLib 0.9.6", Boxes(() => Click(Find(v, "오픈소스 라이선스"))).Single());
        }

        [Fact]
        public void RemoteSupportStartsQuickAssistElseOffersItsStorePage()
        {
            string sys32 = Path.Combine(Pc, "C", "Windows", "System32"), qa = Path.Combine(sys32, "quickassist.exe"), cwd = Environment.CurrentDirectory;
            // Where the run starts the programs: Mono's SystemDirectory is empty, so System32 paths are relative.
            Environment.CurrentDirectory = sys32;
            try
            {
                int n = Opened().Length;
                // While quickassist.exe exists, starting it shows no message box. It only appears
                // as a new shell-log line.
                Assert.Empty(Boxes(AboutModule.OpenQuickAssist));
                Seen(n, l => l.StartsWith("quickassist.exe"));
                using (var f = new PelneLin::PelneLin.MainForm())
                {
                    n = Opened().Length;
                    // PelneLin's RemoteSupport first shows one box about the six-digit security
                    // code, then starts Quick Assist.
                    Assert.Contains("보안 코드 6자리", Boxes(() => Call(f, "RemoteSupport")).Single());
                    Seen(n, l => l.StartsWith("quickassist.exe"));
                    // The fourth button in the form's only FlowLayoutPanel opens the support
                    // homepage. The index ties this test to the button order.
                    Click(f.Controls.OfType<FlowLayoutPanel>().Single().Controls[3]);
                    Seen(n, l => l == "https://support-shop.example");
                }
                File.Move(qa, qa + ".off");
                n = Opened().Length;
                // With the exe renamed away, OpenQuickAssist asks whether to go to the Microsoft
                // Store. Answering Yes opens the app's store page.
                Assert.Contains("Microsoft Store", Boxes(AboutModule.OpenQuickAssist, DialogResult.Yes).Single());
                Seen(n, l => l == "ms-windows-store://pdp/?productid=9P7BP5VNWKX5");
            }
            finally
            {
                // Puts the exe and the working directory back even if an assertion failed.
                if (File.Exists(qa + ".off")) File.Move(qa + ".off", qa);
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void SupportAppInstallsForTheUserStartsAndUninstalls()
        {
            // Install returns null when it succeeds.
            Assert.Null(SupportInstaller.Install());
            try
            {
                Assert.True(SupportInstaller.Installed);
                Assert.EndsWith("PelneLin", Path.GetDirectoryName(SupportInstaller.Exe));
                // The installed exe must be a byte-for-byte copy of the PelneLin assembly the
                // tests load.
                Assert.Equal(File.ReadAllBytes(typeof(PelneLin::PelneLin.MainForm).Assembly.Location), File.ReadAllBytes(SupportInstaller.Exe));
                // The desktop link is read as text lines, one of which must be TargetPath=
                // followed by the installed exe.
                Assert.Contains("TargetPath=" + SupportInstaller.Exe, File.ReadAllLines(Link));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(AppsKey))
                    Assert.Equal("\"" + SupportInstaller.Exe + "\" --uninstall", k.GetValue("UninstallString"));

                // 지원 앱 실행: the installed exe runs (under mono, which names it in its command line).
                Click(Find(new AboutModule().CreateView(), "지원 앱 실행"));
                // Running finds the started copy by the exe path in its command line. Killing it
                // and waiting ensures no copy runs on while Uninstall removes the folder.
                Process p = CoreTests.Running(SupportInstaller.Exe);
                Assert.NotNull(p);
                p.Kill();
                p.WaitForExit(5000);
            }
            finally { SupportInstaller.Uninstall(); }
            // After Uninstall, the flag, the desktop link, the registry entry and the install
            // folder are all gone.
            Assert.False(SupportInstaller.Installed);
            Assert.False(File.Exists(Link));
            Assert.Null(Registry.CurrentUser.OpenSubKey(AppsKey));
            Assert.False(Directory.Exists(Path.GetDirectoryName(SupportInstaller.Exe)));
        }

        [Fact]
        public void PelneLinUninstallAsksThenRemovesShortcutsAndEntryButNoForeignFolder()
        {
            Assert.Null(SupportInstaller.Install());
            try
            {
                // Calls PelneLin.Program's private static Uninstall, which the support app runs
                // for --uninstall.
                Action uninstall = delegate { typeof(PelneLin::PelneLin.MainForm).Assembly.GetType("PelneLin.Program").GetMethod("Uninstall", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); };
                // Answering No to the single question box leaves everything in place.
                Assert.Single(Boxes(uninstall, DialogResult.No));
                Assert.True(File.Exists(Link));
                // Answering Yes gives two boxes: the question and then the result.
                Assert.Equal(2, Boxes(uninstall, DialogResult.Yes).Count);
                Assert.False(File.Exists(Link));
                Assert.Null(Registry.CurrentUser.OpenSubKey(AppsKey));
                // This process runs from the test runner's folder, not one ending in PelneLin: the install folder stays.
                Assert.True(SupportInstaller.Installed);
            }
            finally { SupportInstaller.Uninstall(); }
        }

        [Fact]
        public void PelneLinCopiesPhoneAndThisPcsInfo()
        {
            using (var f = new PelneLin::PelneLin.MainForm())
            {
                // Showing the form and pumping messages once creates its controls before the copy
                // methods run.
                f.Show();
                Application.DoEvents();
                Call(f, "CopyPhone");
                Assert.Equal("010-1234-5678", Clipboard.GetText());
                string t = Boxes(() => Call(f, "CopyPcInfo")).Single();
                string copied = Clipboard.GetText();
                Assert.StartsWith("[내 PC 정보]", copied);
                // The box shows exactly the copied text at its start, followed by something more.
                Assert.StartsWith(copied, t);
                // The expected memory comes from TotalVisibleMemorySize in kB. For example,
                // 16777216 kB / 1048576 gives "16.0 GB".
                long kb = long.Parse(System.Text.RegularExpressions.Regex.Match(File.ReadAllText(Path.Combine(Pc, "cim", "Win32_OperatingSystem.json")), "\"TotalVisibleMemorySize\"\\s*:\\s*(\\d+)").Groups[1].Value);
                Assert.Contains("PC 이름: " + Environment.GetEnvironmentVariable("COMPUTERNAME"), t);
                Assert.Contains("모델: ASUSTeK COMPUTER INC. ASUS TUF Gaming F15 FX506HM_FX506HM", t);
                // Build 26100 turns the registry's "Windows 10 Home" into Windows 11.
                Assert.Contains("윈도우: Windows 11 Home 24H2", t);
                Assert.Contains("CPU: 11th Gen Intel(R) Core(TM) i7-11800H @ 2.30GHz", t);
                Assert.Contains("메모리: " + (kb / 1048576.0).ToString("0.0") + " GB", t);
                Assert.Contains("GB 남음", t);
            }
        }

        [Fact]
        public void CheckOffersOnlyANewerParsableVersion()
        {
            try
            {
                // When the published version equals the running one, there is no update, and the
                // 업데이트 확인 button answers with one 최신 버전입니다 box.
                Publish("2.3.1", "1.0.2");
                Assert.Null(RalteVel.Updater.Check("utility", new Version("2.3.1"), true));
                Assert.Contains("최신 버전입니다", Boxes(() => Click(Find(new AboutModule().CreateView(), "업데이트 확인"))).Single());
                // An unparsable version such as "2.x" is never offered.
                Publish("2.x", "1.0.10");
                Assert.Null(RalteVel.Updater.Check("utility", new Version("2.3.1"), true));
                // Versions compare by number: 1.0.10 is newer than 1.0.2.
                Assert.Equal(new Version("1.0.10"), PelneLin::RalteVel.Updater.Check("support", new Version("1.0.2"), true).Version);
                Publish("2.4", "1.0.2");
                RalteVel.UpdateInfo u = RalteVel.Updater.Check("utility", new Version("2.3.1"), true);
                Assert.Equal(new Version("2.4"), u.Version);
                Assert.Equal("https://shop.example/app/NorneRia.exe", u.Url);
                // No sha256 was published here, yet the info carries the lowercase hex SHA-256 of
                // the site's NorneRia.exe.
                using (var sha = SHA256.Create())
                    Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(Site, "NorneRia.exe")))).Replace("-", string.Empty).ToLowerInvariant(), u.Sha256);
            }
            finally { Publish("2.3.1", "1.0.2"); }
        }

        [Fact]
        public void CheckTakesDownloadsOnlyFromItsOwnSite()
        {
            try
            {
                // The hosts are swapped, so each program's release points at the other's site.
                // Both checks then find nothing.
                Publish("2.4", "1.1", "support-shop.example", "shop.example");
                Assert.Null(RalteVel.Updater.Check("utility", new Version("2.3.1"), true));
                Assert.Null(PelneLin::RalteVel.Updater.Check("support", new Version("1.0.2"), true));
                Publish("2.4", "1.1");
                // With each host back in place, the support app's Url points at its own site.
                Assert.Equal("https://support-shop.example/app/PelneLin.exe", PelneLin::RalteVel.Updater.Check("support", new Version("1.0.2"), true).Url);
            }
            finally { Publish("2.3.1", "1.0.2"); }
        }

        [Fact]
        public void CheckRunsAtMostOnceIn20Hours()
        {
            // This file holds the time of the last utility check; its write time is what the
            // 20-hour rule reads.
            string mark = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "update-utility.txt");
            try
            {
                Publish("2.4", "1.0.2");
                // With the last argument true, the check runs at once and finds 2.4. With false,
                // the check is skipped until 20 hours have passed since the mark was written.
                Assert.NotNull(RalteVel.Updater.Check("utility", new Version("2.3.1"), true));
                Assert.Null(RalteVel.Updater.Check("utility", new Version("2.3.1"), false));
                // A mark 19 hours old still blocks the check, while one 21 hours old lets it run.
                File.SetLastWriteTime(mark, DateTime.Now.AddHours(-19));
                Assert.Null(RalteVel.Updater.Check("utility", new Version("2.3.1"), false));
                File.SetLastWriteTime(mark, DateTime.Now.AddHours(-21));
                Assert.NotNull(RalteVel.Updater.Check("utility", new Version("2.3.1"), false));
                // The check itself renewed the mark.
                Assert.Null(RalteVel.Updater.Check("utility", new Version("2.3.1"), false));
            }
            finally { Publish("2.3.1", "1.0.2"); }
        }

        [Fact]
        public void UpdateWithAWrongOrMissingHashIsRefused()
        {
            // Only refusals here: an accepted update would replace this process's own exe (the test runner).
            try
            {
                Publish("2.4", "1.0.2", sha: new string('0', 64));
                RalteVel.UpdateInfo u = RalteVel.Updater.Check("utility", new Version("2.3.1"), true);
                // Counts the GETs of the exe in the site's request log, so the test can tell
                // whether a download happened.
                Func<int> downloads = () => File.ReadAllLines(Path.Combine(Site, "requests.log")).Count(l => l.Contains("GET /app/NorneRia.exe"));
                int before = downloads();
                // Answering No to the single prompt box declines the update before anything is
                // fetched.
                Assert.Single(Boxes(() => Assert.False(RalteVel.Updater.Prompt(null, "누리테크 유틸리티", u)), DialogResult.No));
                Assert.Equal(before, downloads());
                // Answering Yes fetches the file exactly once. The last box reports that its check
                // value does not match, and Prompt returns false.
                List<string> said = Boxes(() => Assert.False(RalteVel.Updater.Prompt(null, "누리테크 유틸리티", u)), DialogResult.Yes);
                Assert.Contains("확인값이 맞지 않아", said.Last());
                Assert.Equal(before + 1, downloads());
                // A download that is refused leaves no drasario_update_* file in the temp folder.
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "drasario_update_*"));
                string err;
                // With an empty hash, Apply refuses and names the check value in err.
                u.Sha256 = string.Empty;
                Assert.False(RalteVel.Updater.Apply(u, out err));
                Assert.Contains("확인값", err);
            }
            finally { Publish("2.3.1", "1.0.2"); }
        }

        [Fact]
        public void UpdateAcceptedOnStartPutsTheNewBuildInPlaceAndStartsIt()
        {
            // The program runs beside the tests: the update replaces the running exe, which here would be the test runner.
            string dir = Path.Combine(Pc, "C", "Program Files", "NorneRia"), exe = Path.Combine(dir, "NorneRia.exe"), site = Path.Combine(Site, "NorneRia.exe");
            // Saved so the finally block can restore the site's exe after a changed build has been
            // published.
            byte[] was = File.ReadAllBytes(site);
            Process p = null;
            try
            {
                Directory.CreateDirectory(dir);
                // The test assembly's NorneRia build is copied into Program Files on the fake PC
                // and run from there.
                File.Copy(typeof(Program).Assembly.Location, exe, true);
                // A newer build, published with its real hash; the check on start is due.
                File.WriteAllBytes(site, was.Concat(new byte[1]).ToArray());
                // Published without sha256, the check takes the hash of the changed file on the
                // site, so the update is accepted.
                Publish("2.4", "1.0.2");
                // Deleting the mark makes the check on start due.
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "update-utility.txt"));
                p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
                // Yes accepts the update prompt. The new process of the same exe that Running then
                // finds is the restarted build, which is killed.
                using (Process next = CoreTests.ClickUntil("Yes", () => CoreTests.Running(exe, p.Id, 10)))
                    next.Kill();
                // The old process must exit within 10 s and leave the exe replaced by the site's
                // bytes.
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(File.ReadAllBytes(site), File.ReadAllBytes(exe));
            }
            finally
            {
                // Cleans up even when the update never happened: it stops the program, removes its
                // folder, and restores the site file and the releases.
                if (p != null && !p.HasExited) p.Kill();
                Directory.Delete(dir, true);
                File.WriteAllBytes(site, was);
                Publish("2.3.1", "1.0.2");
            }
        }

        [Fact]
        public void ScreenErrorIsWrittenToCrashLogAndTheProgramGoesOn()
        {
            // The third argument supplies the screen text written into the log's [오류] 화면 line.
            RalteVel.Crash.Install("누리테크 유틸리티", "2.3.1", () => "프로그램 정보");
            // An exception on the UI thread shows one box saying the program can go on, instead of
            // ending it.
            Assert.Contains("계속 사용할 수 있습니다", Boxes(() => Application.OnThreadException(new InvalidOperationException("화면 오류"))).Single());
            string log = File.ReadAllText(RalteVel.Crash.LogPath);
            Assert.Contains("[오류]  화면: 프로그램 정보", log);
            Assert.Contains("화면 오류", log);
        }
    }
}
