/*
 * Declares the FakePcChanges collection, which runs its tests one at a time, and tests three
 * screens on the fake PC. Startup entries go through StartupView's static Read, SetState and IsOn.
 * The cleanup scripts run through Sys.PowerShellElevated and are judged by their output lines,
 * such as OK| and FAIL|. BrowserView is reached by reflection: its private fields, methods and
 * nested types are read by name through Get, Call and Item, so renaming them breaks these tests.
 * Tests that change fake PC files save the old contents and write them back in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>These change shared fake PC state (temp folders, services, registry), so they run alone.</summary>
    [CollectionDefinition("FakePcChanges", DisableParallelization = true)]
    public class FakePcChanges { }

    /// <summary>시작 프로그램 정리, 빠른 정리·복구 and 브라우저 정리 on the fake PC, and the rules they rest on.</summary>
    [Collection("FakePcChanges")]
    public class CleanupStartupBrowserTests
    {
        static readonly string Pc = Environment.GetEnvironmentVariable("FAKEPC");
        /// <summary>
        /// Covers every member kind, so private instance and static members and nested types of
        /// BrowserView are all found by name.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        static readonly Type BV = typeof(BrowserView);
        static string Chrome { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default"); } }

        // ---------- 시작 프로그램 정리 ----------

        [Fact]
        public void StartupListsAllFourPlacesAndSwitchesOnlyTheApprovedState()
        {
            string o;
            // Read returns the entries from all four places. Its out parameter receives the
            // script's text output, which these tests do not use.
            var all = StartupView.Read(out o);
            Assert.Equal(new[] { "ALL", "HKCU", "HKLM", "USER" }, all.Select(e => e.Place).Distinct().OrderBy(p => p).ToArray());
            var kakao = all.Single(e => e.Name == "KakaoTalk");
            var printer = all.Single(e => e.Name == "PrinterFix 도우미.lnk");
            Assert.False(kakao.On);
            // KakaoTalk starts off, and the printer link starts on and is installed for all users.
            Assert.True(printer.On && printer.AllUsers);

            // SetState only switches the approved state and reports OK| in its output. The entry
            // itself stays, as the unchanged count below shows.
            Assert.Contains("OK|", StartupView.SetState(kakao, true).Output);
            Assert.Contains("OK|", StartupView.SetState(printer, false).Output);
            var after = StartupView.Read(out o);
            Assert.True(after.Single(e => e.Name == "KakaoTalk").On);
            // Switching off writes an approved value whose first byte is 03.
            Assert.StartsWith("03000000", after.Single(e => e.Name == printer.Name).Approved);
            Assert.Equal(all.Count, after.Count);  // nothing deleted
            // Sets both entries back to their starting states.
            StartupView.SetState(kakao, false);
            StartupView.SetState(printer, true);
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("020000000000000000000000", true)]
        [InlineData("03000000005C88AE1AFDDA01", false)]
        public void StartupApprovedOddFirstByteMeansOff(string hex, bool on)
        {
            // IsOn reads the first byte of the hex value. An empty value counts as on; 02 is even,
            // so on; 03 is odd, so off.
            Assert.Equal(on, StartupView.IsOn(hex));
        }

        // ---------- 빠른 정리·복구 ----------

        [Fact]
        public void TempCleanupButtonEmptiesBothTempFoldersAndReportsTheSize()
        {
            string win = Path.Combine(Pc, "C", "Windows", "Temp"), user = Environment.GetEnvironmentVariable("TEMP");
            // 3 << 20 is 3,145,728 bytes, so the Windows Temp folder holds at least 3 MB to free.
            File.WriteAllBytes(Path.Combine(win, "big.tmp"), new byte[3 << 20]);
            var v = new CleanupView();
            using (CoreTests.Host(v, 1200, 800, 3000, 10))
                Do(v, CoreTests.Field<List<Control>>(v, "Actions").OfType<Button>().First(b => b.Text == "임시 파일 정리").PerformClick);
            Assert.Empty(Directory.GetFileSystemEntries(win));
            Assert.DoesNotContain(Directory.GetFiles(user), f => f.EndsWith(".tmp"));
            // the 3 MB file and whatever else was there
            Assert.Matches("✓ 임시 파일 정리 완료: ([3-9]|[1-9][0-9]+)\\.[0-9] MB 확보", CoreTests.Field<TextBox>(v, "LogBox").Text);
        }

        [Fact]
        public void SystemFileCheckRepairsTheStoreThenTheFiles()
        {
            // Each script run below rewrites integrity.json, so the original is saved and restored
            // in finally.
            string f = Path.Combine(Pc, "integrity.json"), was = File.ReadAllText(f);
            try
            {
                // First run: SFC cannot fix some files, then DISM repairs the component store.
                string o = Sys.PowerShellElevated(CleanupView.PsSystem, 120000).Output;
                Assert.Contains("일부를 고치지 못했습니다", o);
                Assert.Contains("DISM): 복구를 마쳤습니다", o);
                // Second run: with the store repaired, SFC fixes the files, and netio.sys leaves
                // the list of corrupt files.
                o = Sys.PowerShellElevated(CleanupView.PsSystem, 120000).Output;
                Assert.Contains("손상된 파일을 찾아 고쳤습니다", o);
                Assert.DoesNotContain("netio.sys", File.ReadAllText(f));

                // No corrupt files, a corrupt store and an unreachable repair source give
                // no-damage for SFC and a FAIL line for DISM.
                File.WriteAllText(f, "{\"CorruptFiles\":[],\"ComponentStoreCorrupt\":true,\"RepairSourceReachable\":false}");
                o = Sys.PowerShellElevated(CleanupView.PsSystem, 120000).Output;
                Assert.Contains("손상된 파일이 없습니다", o);
                Assert.Contains("FAIL|DISM 복구 실패", o);
            }
            finally { File.WriteAllText(f, was); }
        }

        [Fact]
        public void UpdateRepairRenamesTheStoresAsideAndRestartsTheServices()
        {
            string sd = Path.Combine(Pc, "C", "Windows", "SoftwareDistribution"), cr = Path.Combine(Pc, "C", "Windows", "System32", "catroot2");
            string svc = Path.Combine(Pc, "services.json"), was = File.ReadAllText(svc);
            try
            {
                // Both folders are created so that the repair has something to rename.
                Directory.CreateDirectory(sd); Directory.CreateDirectory(cr);
                string o = Sys.PowerShellElevated(CleanupView.PsUpdate, 120000).Output;
                Assert.DoesNotContain("FAIL|", o);
                Assert.False(Directory.Exists(sd) || Directory.Exists(cr));
                // The stores are renamed with an .old- suffix rather than deleted.
                Assert.NotEmpty(Directory.GetDirectories(Path.GetDirectoryName(sd), "SoftwareDistribution.old-*"));
                Assert.NotEmpty(Directory.GetDirectories(Path.GetDirectoryName(cr), "catroot2.old-*"));
                // One status line per service, in the order asked for. All three must be running
                // again after the repair.
                string run = Sys.PowerShell("Get-Service wuauserv,bits,cryptsvc | ForEach-Object { [string]$_.Status }", 60000).Output;
                Assert.Equal(new[] { "Running", "Running", "Running" }, run.Split('\n').Select(l => l.Trim()).ToArray());

                // A disabled service cannot start again, and the repair says which.
                File.WriteAllText(svc, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(svc), "(\"Name\":\\s*\"bits\"[^}]*?\"StartType\":\\s*\")\\w+", "$1Disabled"));
                Assert.Contains("FAIL|다시 시작되지 않은 서비스: bits", Sys.PowerShellElevated(CleanupView.PsUpdate, 120000).Output);
            }
            finally { File.WriteAllText(svc, was); }
        }

        // ---------- 브라우저 정리 ----------

        static T Get<T>(object o, string name) { return (T)BV.GetField(name, Any).GetValue(o); }
        static object Call(object o, string name, params object[] a) { return BV.GetMethod(name, Any).Invoke(o, a); }

        /// <summary>Runs an action of a screen, answering its message boxes, then waits for its job; returns their texts.</summary>
        internal static List<string> Do(ToolView v, Action act, DialogResult answer = DialogResult.Yes)
        {
            // Waiting for the screen's job inside Boxes means that boxes shown when the job ends
            // are answered and counted too.
            return CoreTests.Boxes(() => { act(); CoreTests.Wait(v, 3000, 10); }, answer);
        }

        static Form Open(out BrowserView v)
        {
            v = new BrowserView();
            return CoreTests.Host(v, 1200, 800, 3000, 10);
        }

        static object Item(BrowserView v, string name)
        {
            // Finds the scanned item whose public Name field matches. Single fails if the name is
            // missing or appears twice.
            return Get<IList>(v, "items").Cast<object>().Single(i => (string)i.GetType().GetField("Name").GetValue(i) == name);
        }
        /// <summary>
        /// Level is 0 for fine, 1 for worth checking and 2 for bad, as the notification theory
        /// below maps it.
        /// </summary>
        static int Level(BrowserView v, string name) { var i = Item(v, name); return (int)i.GetType().GetField("Level").GetValue(i); }
        static string Verdict(BrowserView v, string name) { var i = Item(v, name); return (string)i.GetType().GetField("Verdict").GetValue(i); }

        [Fact]
        public void BrowserScanReportsNotificationsExtensionsPagesAndPolicies()
        {
            BrowserView v;
            using (Open(out v))
            {
                Assert.Equal(2, Level(v, "push-prize.top"));
                Assert.Equal(1, Level(v, "shop.gagebu.kr"));
                Assert.Equal(0, Level(v, "www.youtube.com"));
                Assert.Contains("정책으로 강제", Verdict(v, "쿠폰알리미 - 최저가 자동 비교"));
                Assert.Contains("흔한 이름", Verdict(v, "PDF 변환기 Pro"));
                Assert.Equal(0, Level(v, "Google 문서 오프라인"));
                Assert.Equal(2, Level(v, "기본 검색엔진: SafeFinder"));
                Assert.Equal(2, Level(v, @"extensioninstallforcelist\1"));
                Assert.Equal(1, Level(v, "MetricsReportingEnabled"));
                // The summary counts eight allowed notification sites, four of them to check, and
                // three extensions, two of them suspicious.
                Assert.StartsWith("알림 허용 8곳 (확인 필요 4) · 확장 3개 (의심 2)", Get<Label>(v, "summary").Text);
            }
        }

        [Fact]
        public void BrowserPagesOpenInTheChosenProfile()
        {
            BrowserView v;
            using (Open(out v))
            {
                var target = Get<ComboBox>(v, "cboTarget");
                // Profiles are picked by their display text of browser, name and folder.
                target.SelectedItem = target.Items.Cast<object>().Single(p => p.ToString() == "크롬 — 업무 (Profile 1)");
                Do(v, CoreTests.Field<List<Control>>(v, "Actions").OfType<Button>().First(b => b.Text == "확장 프로그램 화면").PerformClick);
            }
            // The page is opened in the background, so the test waits briefly before reading the
            // shell log.
            Thread.Sleep(500);
            Assert.Contains("chrome.exe --profile-directory=Profile 1 chrome://extensions", File.ReadAllLines(Environment.GetEnvironmentVariable("SHELL_LOG")));
        }

        [Fact]
        public void NotificationsAreRemovedWithBackupBlockedAndRestored()
        {
            string prefs = Path.Combine(Chrome, "Preferences"), was = File.ReadAllText(prefs);
            // The bad sites of every browser's profile are selected, so every Preferences file is put back.
            var all = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Preferences", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);
            BrowserView v;
            using (Open(out v))
            try
            {
                // Selects the bad notification sites of every profile. EditNotifs(false) removes
                // them, while EditNotifs(true) blocks the selected ones.
                Call(v, "SelectBadNotifs");
                Do(v, delegate { Call(v, "EditNotifs", false); });
                string now = File.ReadAllText(prefs);
                Assert.DoesNotContain("push-prize.top", now);
                Assert.Contains("www.youtube.com", now);
                // Only the notification entries change; other settings in Preferences, such as
                // session restore, stay as they were.
                Assert.Contains("\"session\":{\"restore_on_startup\":1}", now);
                // Before editing, the untouched file is kept as a Preferences.drasario-backup-
                // copy.
                Assert.Equal(was, File.ReadAllText(Directory.GetFiles(Chrome, "Preferences.drasario-backup-*").Single()));

                var list = Get<ListView>(v, "list");
                foreach (ListViewItem li in list.Items) li.Selected = li.Text == "www.youtube.com";
                Do(v, delegate { Call(v, "EditNotifs", true); });
                // Blocking turns the site's entry into setting 2.
                Assert.Contains("\"https://www.youtube.com:443,*\":{\"last_modified\":\"13372840123456789\",\"setting\":2}", File.ReadAllText(prefs));

                var target = Get<ComboBox>(v, "cboTarget");
                target.SelectedItem = target.Items.Cast<object>().Single(p => p.ToString() == "크롬 — 홍길동");
                // The restore brings back the newest backup, the one taken before the block. So
                // youtube's setting 1 returns while push-prize.top stays removed, and the file it
                // replaces is kept as a before-restore copy.
                Do(v, delegate { Call(v, "RestoreBackup"); });
                Assert.Contains("\"setting\":1}", File.ReadAllText(prefs));
                Assert.DoesNotContain("push-prize.top", File.ReadAllText(prefs));
                Assert.Single(Directory.GetFiles(Chrome, "Preferences.drasario-before-restore-*"));
            }
            finally
            {
                // Writes every profile's Preferences back and removes all drasario copies, since
                // the edits touched each profile.
                foreach (var f in all) File.WriteAllText(f.Key, f.Value);
                foreach (string b in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Preferences.drasario-*", SearchOption.AllDirectories)) File.Delete(b);
            }
        }

        [Fact]
        public void NotificationsAreNotTouchedWhileTheBrowserRuns()
        {
            string prefs = Path.Combine(Chrome, "Preferences"), was = File.ReadAllText(prefs);
            string exe = Path.Combine(Path.GetTempPath(), "chrome.exe");
            // A copy of sleep named chrome.exe runs for 30 s, so the screen sees that browser as
            // running.
            File.Copy("/bin/sleep", exe, true);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            using (Process p = Process.Start(exe, "30"))
            {
                BrowserView v;
                using (Open(out v))
                try
                {
                    Call(v, "SelectBadNotifs");
                    // The same four sites that the summary counts as needing a check get selected.
                    Assert.Equal(4, Get<ListView>(v, "list").SelectedItems.Count);
                    Do(v, delegate { Call(v, "EditNotifs", false); });
                    // While the browser runs, nothing is written and no backup is made.
                    Assert.Equal(was, File.ReadAllText(prefs));
                    Assert.Empty(Directory.GetFiles(Chrome, "Preferences.drasario-*"));
                }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void SelectedPoliciesLeaveTheRegistryAfterARegBackup()
        {
            // A policy another program named with a curly quote, which PowerShell also reads as a quote.
            string chrome = Path.Combine(Pc, "registry/LocalMachine/software/policies/google/chrome/values.xml");
            // Adds a policy whose name has a curly apostrophe to Chrome's HKLM policies in the
            // fake registry.
            File.WriteAllText(chrome, File.ReadAllText(chrome).Replace("</values>", "<value name=\"Bob’s HomepageLocation\"\ntype=\"string\">https://example.com</value>\n</values>"));
            BrowserView v;
            using (Open(out v))
            {
                var list = Get<ListView>(v, "list");
                // Selects one policy by each path: a forced extension, a search URL, and the
                // curly-quoted name.
                foreach (ListViewItem li in list.Items) li.Selected = li.Text == @"extensioninstallforcelist\1" || li.Text == "DefaultSearchProviderSearchURL" || li.Text == "Bob’s HomepageLocation";
                Do(v, delegate { Call(v, "RemovePolicies"); });
                var left = Get<IList>(v, "items").Cast<object>().Where(i => (string)i.GetType().GetField("Kind").GetValue(i) == "P")
                    .Select(i => (string)i.GetType().GetField("Name").GetValue(i)).OrderBy(n => n).ToArray();
                // Only the two policies that were not selected remain.
                Assert.Equal(new[] { "DefaultSearchProviderEnabled", "MetricsReportingEnabled" }, left);
                string[] regs = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "backup"), "policy-*.reg");
                // Each browser and hive gets its own .reg backup. Chrome's HKLM one holds the
                // forced-install entry, and Edge's HKCU one holds the removed search URL.
                Assert.Contains(regs, r => r.Contains("policy-chrome-HKLM-") && File.ReadAllText(r).Contains("kbmfpngjjgdllneeigpgjifpgocmfgmb;https://clients2.google.com"));
                Assert.Contains(regs, r => r.Contains("policy-msedge-HKCU-") && File.ReadAllText(r).Contains("\"DefaultSearchProviderSearchURL\"=\"https://search.safefinder.example"));
            }
        }

        [Theory]
        [InlineData("news-alert7.xyz", 2)]
        [InlineData("mail.google.com", 0)]
        [InlineData("evilgoogle.com", 1)]
        public void NotificationSitesAreJudgedByKnownHostsThenAdWords(string host, int level)
        {
            // A known host is 0 before the ad-word pattern is tried; otherwise a pattern match
            // gives 2 and anything else 1. So mail.google.com gives 0, while evilgoogle.com is
            // neither known nor matched and gives 1.
            bool good = (bool)Call(null, "IsGood", host);
            bool bad = ((System.Text.RegularExpressions.Regex)BV.GetField("BadNotifHost", Any).GetValue(null)).IsMatch(host);
            Assert.Equal(level, good ? 0 : bad ? 2 : 1);
        }

        /// <summary>
        /// The first id is judged by the id alone, whatever the name. Otherwise locations 7 and 4
        /// give 2. Location 3 and a suspicious name give 1. At location 1, a coupon name gives 2,
        /// lowered to 1 when state is 0. Disable reasons or no settings at all give 0.
        /// </summary>
        [Theory]
        [InlineData("ghbmnnjooekpmoecnnnilnnbdlolhkhi", "{\"location\":1}", "Free VPN", 0)]
        [InlineData("aaaabbbbccccddddeeeeffffgggghhhh", "{\"location\":7}", "메모장", 2)]
        [InlineData("aaaabbbbccccddddeeeeffffgggghhhh", "{\"location\":4}", "메모장", 2)]
        [InlineData("aaaabbbbccccddddeeeeffffgggghhhh", "{\"location\":3}", "Free VPN", 1)]
        [InlineData("aaaabbbbccccddddeeeeffffgggghhhh", "{\"location\":1}", "쿠폰 도우미", 2)]
        [InlineData("aaaabbbbccccddddeeeeffffgggghhhh", "{\"location\":1,\"state\":0}", "쿠폰 도우미", 1)]
        [InlineData("aaaabbbbccccddddeeeeffffgggghhhh", "{\"location\":1,\"disable_reasons\":[1]}", "메모장", 0)]
        [InlineData("aaaabbbbccccddddeeeeffffgggghhhh", null, "메모장", 0)]
        public void ExtensionsAreJudgedByIdThenInstallPlaceThenName(string id, string settings, string name, int level)
        {
            // Each case gets its own folder with a manifest that carries only the name and
            // version.
            string dir = Path.Combine(Path.GetTempPath(), "ext-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"name\":\"" + name + "\",\"version\":\"1.0\"}");
            Type pt = BV.GetNestedType("Profile", Any);
            // Profile is built through its non-public constructor, and its B field is set to the
            // first entry of Browsers.
            object p = Activator.CreateInstance(pt, true);
            pt.GetField("B").SetValue(p, ((Array)BV.GetField("Browsers", Any).GetValue(null)).GetValue(0));
            // The settings text is parsed by the nested JParser. Null stands for an extension with
            // no settings entry.
            object st = settings == null ? null : BV.GetNestedType("JParser", Any).GetMethod("Parse").Invoke(null, new object[] { settings });
            object it = Call(null, "MakeExt", p, id, dir, st);
            Assert.Equal(level, (int)it.GetType().GetField("Level").GetValue(it));
            Directory.Delete(dir, true);
        }
    }
}
