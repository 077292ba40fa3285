/*
 * Runs each diagnosis screen against the directory named by FAKEPC, whose JSON files, registry
 * folders and C drive the screens read as the PC's state. Each test then rewrites parts of that
 * directory into an older, troubled state and runs the screen's jobs again. The constructor copies
 * every entry in Parts to a temp folder and Dispose copies them back, so every test starts from
 * the same files. Jobs are private methods invoked by reflection while a timer answers their
 * dialogs and CoreTests.Wait blocks until busy clears. Results come from private controls and from
 * the lines in the file named by SHELL_LOG.
 */
using System;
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
    /// <summary>업그레이드 진단, 문제 기록 분석, 드라이버·장치 점검, 보안 점검: each job through its screen on the
    /// fake PC and on an older, troubled variant of it (restored after each test), then the rules.</summary>
    public class DiagnoseTests : IDisposable
    {
        static readonly string Pc = Environment.GetEnvironmentVariable("FAKEPC");
        /// <summary>
        /// These are all the parts a test may change; an edit outside this list would carry over
        /// into the next test.
        /// </summary>
        static readonly string[] Parts = { "cim", "registry", "C", "home/Downloads", "events.json", "updates.json", "defender.json", "features.json", "driverstore.json" };
        readonly string keep = Path.Combine(Path.GetTempPath(), "diagnose-keep");

        /// <summary>
        /// rm -rf clears copies left by an earlier run. home is created first because cp -a does
        /// not create the missing parent of home/Downloads.
        /// </summary>
        public DiagnoseTests() { Sh("rm -rf '{0}'; mkdir -p '{0}/home'", keep); foreach (string p in Parts) Sh("cp -a '{0}/{1}' '{2}/{1}'", Pc, p, keep); }
        /// <summary>
        /// Each part is deleted before copying back, so files a test added (a new registry key
        /// folder, a minidump under C) are removed. Copying onto an existing folder would instead
        /// nest the saved copy inside it.
        /// </summary>
        public void Dispose() { foreach (string p in Parts) Sh("rm -rf '{0}/{1}'; cp -a '{2}/{1}' '{0}/{1}'", Pc, p, keep); }

        static void Sh(string cmd, params object[] a)
        {
            // The formatted command sits inside double quotes for sh -c, which is why the format
            // strings quote paths with single quotes.
            using (Process p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + string.Format(cmd, a) + "\"") { UseShellExecute = false })) p.WaitForExit();
        }

        static void Put(string file, string text) { File.WriteAllText(Path.Combine(Pc, file), text); }
        static void Edit(string file, string from, string to)
        {
            string t = File.ReadAllText(Path.Combine(Pc, file));
            // Checking for from first makes the test fail at the edit when the expected JSON text
            // differs, rather than running later on unchanged data.
            Assert.Contains(from, t);
            Put(file, t.Replace(from, to));
        }
        static void Reg(string key, string name, string type, string value)
        {
            // A key is a folder under registry/LocalMachine named by the lower-cased key path.
            // Each call writes one values.xml holding a single value and replaces any file already
            // there. For example, Reg(key, "Start", "int", "2") writes <value name="Start"
            // type="int">2</value>.
            string dir = Path.Combine(Pc, "registry/LocalMachine", key.ToLowerInvariant());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>\n<value name=\"" + name + "\"\ntype=\"" + type + "\">" + value + "</value>\n</values>\n");
        }

        static T F<T>(object o, string name) { return CoreTests.Field<T>(o, name); }
        static object Call(object o, string method, params object[] a)
        {
            // Static is included in the flags so one helper finds private methods of either kind;
            // for a static method the target o is ignored.
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, a);
        }

        /// <summary>
        /// Uses a 1200 × 800 form and up to 6000 waits of 20 ms, about two minutes per job.
        /// </summary>
        static Form Host(ToolView v) { return CoreTests.Host(v, 1200, 800, 6000, 20); }

        static void Wait(ToolView v) { CoreTests.Wait(v, 6000, 20); }

        /// <summary>Runs a job of the screen, answering every dialog it opens with <paramref name="answer"/>.</summary>
        static void Job(ToolView v, string method, Action<Form> answer = null)
        {
            // Ticks every 150 ms while the job pumps messages. Unlike Boxes, a form that has
            // already been answered is handled again on each tick until it closes. Without answer,
            // every dialog gets Yes.
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += delegate
            {
                foreach (Form d in Application.OpenForms.Cast<Form>().Where(d => d.Modal).ToArray())
                    if (answer != null) answer(d); else d.DialogResult = DialogResult.Yes;
            };
            t.Start();
            // The job may return while its work continues, so Wait blocks until busy clears.
            // Disposing in finally stops answering dialogs after the job.
            try { Call(v, method); Wait(v); }
            finally { t.Dispose(); }
        }

        static IEnumerable<Control> All(Control c)
        {
            // Walks the tree depth-first, yielding each parent before its children.
            foreach (Control k in c.Controls) { yield return k; foreach (Control x in All(k)) yield return x; }
        }

        /// <summary>
        /// Column 0 is the item text, which ListView keeps as SubItems[0].
        /// </summary>
        static string[] Rows(ListView l, int col) { return l.Items.Cast<ListViewItem>().Select(i => i.SubItems[col].Text).ToArray(); }
        static string Log(ToolView v) { return F<TextBox>(v, "LogBox").Text; }
        /// <summary>
        /// Returns an empty array while SHELL_LOG is unset or its file has not been written, so
        /// Seen can keep polling.
        /// </summary>
        static string[] Opened() { string f = Environment.GetEnvironmentVariable("SHELL_LOG"); return File.Exists(f) ? File.ReadAllLines(f) : new string[0]; }
        /// <summary>The last shell-open line that matches, once the shell-open stand-in has written it.</summary>
        static string Seen(Func<string, bool> match)
        {
            // Waits up to about 10 s in 100 ms steps. If nothing matches by then, Last throws
            // InvalidOperationException and the test fails.
            for (int i = 0; i < 100 && !Opened().Any(match); i++) Thread.Sleep(100);
            return Opened().Last(match);
        }

        // ───── 업그레이드 진단 ─────

        [Fact]
        public void UpgradeDiagnosesPricesPrintsAndCopies()
        {
            var v = new UpgradeView();
            using (Host(v))
            {
                var specs = F<ListView>(v, "specList");
                // The unedited PC is checked first: an 11th-gen CPU that already runs Windows 11
                // needs no upgrade.
                Assert.Contains("인텔 11세대", Rows(specs, 2));
                Assert.Equal("이미 Windows 11 사용 중", specs.Items.Cast<ListViewItem>().Single(i => i.Text == "Windows 11").SubItems[1].Text);
                Assert.Equal("✓ 현재 사양으로 충분합니다. 지금 꼭 필요한 업그레이드는 없습니다.", F<Label>(v, "summary").Text);

                // An old desktop: 4th-gen CPU with TPM 1.2, 4GB DDR3 in one of four slots, Windows 10 on a hard disk.
                Put("cim/Win32_Processor.json", "[{\"Name\": \"Intel(R) Core(TM) i5-4590 CPU @ 3.30GHz\", \"NumberOfCores\": 4, \"NumberOfLogicalProcessors\": 4}]");
                Put("cim/Win32_Tpm.json", "[{\"SpecVersion\": \"1.2, 2, 3\"}]");
                Put("cim/Win32_PhysicalMemory.json", "[{\"Capacity\": 4294967296, \"SMBIOSMemoryType\": 24, \"Speed\": 1600}]");
                Put("cim/Win32_PhysicalMemoryArray.json", "[{\"MemoryDevices\": 4, \"MaxCapacity\": 33554432}]");
                Put("cim/MSFT_PhysicalDisk.json", "[{\"DeviceId\": \"0\", \"FriendlyName\": \"WDC WD10EZEX-08WN4A0\", \"Size\": 1000204886016, \"MediaType\": \"HDD\", \"BusType\": \"SATA\", \"HealthStatus\": \"Healthy\"}]");
                Put("cim/Win32_SystemEnclosure.json", "[{\"ChassisTypes\": [3]}]");
                Put("cim/Win32_Battery.json", "[]");
                // Only the build number changes in the OS file; its other fields stay as they are.
                Edit("cim/Win32_OperatingSystem.json", "\"BuildNumber\": \"26100\"", "\"BuildNumber\": \"19045\"");
                Job(v, "Diagnose");
                Assert.Equal(new[] { "SSD로 교체 (가장 체감 큼)", "메모리 증설 (8~16GB로)", "새 PC 상담 (Windows 11 불가)" }, Rows(F<ListView>(v, "recList"), 1));
                // Takes the reasons between "설치할 수 없습니다: " and the final period in the third row's
                // column 2; both the CPU age and the TPM version must be named.
                Assert.Equal("CPU가 지원 목록보다 오래됨, TPM이 1.2 버전",
                    System.Text.RegularExpressions.Regex.Match(Rows(F<ListView>(v, "recList"), 2)[2], "설치할 수 없습니다: (.*)\\.$").Groups[1].Value);
                Assert.Equal("추천 3개 · 가장 효과가 큰 것: SSD로 교체 (가장 체감 큼)", F<Label>(v, "summary").Text);

                // 예상 비용 입력, then the report holds only the checked items.
                var recs = F<ListView>(v, "recList");
                // EditCost works on the selected row, so row 0 is selected before it runs. Its
                // dialog gets the text in its first text box and then OK.
                recs.Items[0].Selected = true;
                Job(v, "EditCost", d => { All(d).OfType<TextBox>().First().Text = "89,000원"; d.DialogResult = DialogResult.OK; });
                Assert.Equal("89,000원", recs.Items[0].SubItems[4].Text);
                // Unchecking row 2 leaves two items, so the printed summary says 추천 2개 and leaves
                // out the third recommendation.
                recs.Items[2].Checked = false;
                F<TextBox>(v, "txtCustomer").Text = "김철수";
                Job(v, "Print");
                // The report is found among the shell-log lines by its name prefix and the
                // customer name at the end. HtmlDecode turns entities back into text before the
                // matches below.
                string html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(Seen(l => l.Contains("업그레이드진단서_") && l.EndsWith("_김철수.html"))));
                Assert.Contains("<b>김철수 고객님</b>", html);
                Assert.Contains("<td class=cost contenteditable=true>89,000원</td>", html);
                Assert.Contains("추천 2개 · 가장 효과가 큰 것: SSD로 교체", html);
                Assert.DoesNotContain("새 PC 상담", html);

                Job(v, "CopyResult");
                // The copied line includes the cost entered earlier.
                Assert.Contains("1. [최우선] SSD로 교체 (가장 체감 큼) (89,000원)", Clipboard.GetText());

                // A Celeron, whose Windows 11 support is unknown, with the TPM off: not told its CPU is supported.
                Put("cim/Win32_Processor.json", "[{\"Name\": \"Intel(R) Celeron(R) CPU N4020 @ 1.10GHz\", \"NumberOfCores\": 2, \"NumberOfLogicalProcessors\": 2}]");
                // An empty TPM list together with a CPU of unknown support gives wording that asks
                // for a check instead of naming the CPU as a cause.
                Put("cim/Win32_Tpm.json", "[]");
                Job(v, "Diagnose");
                Assert.Contains("CPU 지원 여부는 매장에서 확인해야 하고, 다음 항목 때문에 지금은 설치가 안 됩니다: TPM이 꺼져 있거나 없음.",
                    Rows(F<ListView>(v, "recList"), 2).Single(r => r.Contains("설치가 안 됩니다")));
            }
        }

        /// <summary>CPU names to generation, Windows 11 support (1 yes, 0 no, -1 unknown) and age (0-2).</summary>
        [Theory]
        [InlineData("11th Gen Intel(R) Core(TM) i7-11800H @ 2.30GHz", "인텔 11세대", 1, 0)]
        [InlineData("Intel(R) Core(TM) i5-7500 CPU @ 3.40GHz", "인텔 7세대", 0, 1)]
        [InlineData("Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz", "인텔 8세대", 1, 0)]
        [InlineData("Intel(R) Core(TM) i3 CPU 540 @ 3.07GHz", "인텔 1세대", 0, 2)]
        [InlineData("Intel(R) Core(TM) Ultra 7 155H", "인텔 코어 Ultra (최신)", 1, 0)]
        [InlineData("Intel(R) Celeron(R) CPU N3350 @ 1.10GHz", "인텔 보급형 (세대 확인 필요)", -1, 1)]
        [InlineData("AMD Ryzen 5 2500U with Radeon Vega Mobile Gfx", "AMD 라이젠 2000 시리즈", -1, 0)]
        [InlineData("AMD Ryzen 7 1700 Eight-Core Processor", "AMD 라이젠 1000 시리즈", 0, 1)]
        [InlineData("AMD FX(tm)-8350 Eight-Core Processor", "AMD 구형", 0, 2)]
        public void UpgradeRatesCpuGenerations(string name, string gen, int w11, int age)
        {
            object[] a = { name, null, null, null };
            // Invoke writes out-parameter values back into a, so afterwards a[1..3] hold the
            // generation, the support flag and the age.
            typeof(UpgradeView).GetMethod("CpuInfo", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);
            Assert.Equal(new object[] { gen, w11, age }, a.Skip(1).ToArray());
        }

        // ───── 문제 기록 분석 ─────

        [Fact]
        public void EventsAnalyseThePeriodExplainStopCodesAndOpenTools()
        {
            // A blue screen (memory management) and the reboot after it, a power cut, and the dump.
            Edit("events.json", "[\n", "[\n" +
                "{\"LogName\": \"System\", \"ProviderName\": \"Microsoft-Windows-WER-SystemErrorReporting\", \"Id\": 1001, \"Level\": 2, \"DaysAgo\": 2.1, \"Message\": \"버그 확인 후 컴퓨터가 다시 부팅되었습니다. 버그 확인: 0x0000001a (0x0000000000041792, 0xffffb50000d0a2b8, 0x0000000000000000, 0x0000000000000000).\"},\n" +
                "{\"LogName\": \"System\", \"ProviderName\": \"Microsoft-Windows-Kernel-Power\", \"Id\": 41, \"Level\": 1, \"DaysAgo\": 2.1, \"Message\": \"다시 부팅했습니다.\", \"Properties\": [26]},\n" +
                "{\"LogName\": \"System\", \"ProviderName\": \"Microsoft-Windows-Kernel-Power\", \"Id\": 41, \"Level\": 1, \"DaysAgo\": 6.5, \"Message\": \"다시 부팅했습니다.\", \"Properties\": [0]},\n");
            // The dump only has to exist under Minidump; the list counts it as 1 in the last row.
            Directory.CreateDirectory(Path.Combine(Pc, "C/Windows/Minidump"));
            File.WriteAllText(Path.Combine(Pc, "C/Windows/Minidump/121326-8921-01.dmp"), "dump");
            var v = new EventsView();
            using (Host(v))
            {
                var list = F<ListView>(v, "list");
                // At the default period the categories appear in this order, with the update
                // failure and the program crashes coming from the unedited events file.
                Assert.Equal(new[] { "블루스크린", "갑작스런 꺼짐/재부팅", "윈도우 업데이트 실패", "프로그램 충돌", "프로그램 응답 없음", "블루스크린 덤프 파일" }, Rows(list, 0));
                Assert.Equal("0x0000001a 메모리 관리 오류 → 램 불량 가능성 높음 (메모리 진단 권장)", list.Items[0].SubItems[3].Text);
                // Each of the two power events adds one phrase, and the phrases are joined by two
                // spaces.
                Assert.Equal("전원이 갑자기 끊김 1회 (정전·파워서플라이·전원 버튼 강제 종료·발열 확인)  블루스크린 후 재부팅 1회", list.Items[1].SubItems[3].Text);
                Assert.Equal("chrome.exe 2회, KakaoTalk.exe 1회", list.Items[3].SubItems[3].Text);
                Assert.Equal(Brand.Error, list.Items[1].ForeColor);
                Assert.Equal("1", list.Items[5].SubItems[1].Text);
                // DoEvents lets the selection handler fill the detail list before it is read.
                list.Items[1].Selected = true;
                Application.DoEvents();
                Assert.Equal(new[] { "블루스크린 후 재부팅 (0x0000001a)", "전원 끊김 / 강제 종료" }, Rows(F<ListView>(v, "detail"), 2));

                // 7 days leave out the update failure and the crash of 20 days ago; 90 add an older power cut.
                F<ComboBox>(v, "cboDays").SelectedIndex = 0;
                Job(v, "Analyze");
                Assert.Equal(new[] { "블루스크린", "갑작스런 꺼짐/재부팅", "프로그램 충돌", "프로그램 응답 없음", "블루스크린 덤프 파일" }, Rows(list, 0));
                F<ComboBox>(v, "cboDays").SelectedIndex = 2;
                Job(v, "Analyze");
                // At 90 days the power row counts 3 events, and a graphics-driver category appears
                // with 1.
                Assert.Equal(new[] { "3", "1" }, new[] { list.Items[1].SubItems[1].Text, list.Items.Cast<ListViewItem>().Single(i => i.Text == "그래픽 드라이버 멈춤").SubItems[1].Text });

                Job(v, "CopyText");
                Assert.Contains("- 블루스크린 1회 (최근 ", Clipboard.GetText());
                // MemTest and the 이벤트 뷰어 button each open a program, which the shell log records
                // as exact lines.
                Job(v, "MemTest");
                All(v).OfType<Button>().Single(b => b.Text == "이벤트 뷰어").PerformClick();
                Seen(l => l == "mdsched.exe");
                Seen(l => l == "eventvwr.msc");
            }
        }

        [Theory]
        [InlineData("0x0000001A", "0x0000001a 메모리 관리 오류 → 램 불량 가능성 높음 (메모리 진단 권장)")]
        [InlineData("0x00000124|0x00000124|0x000000d1|0x12345678", "0x00000124 하드웨어 오류(WHEA) → CPU·파워·오버클럭·발열 (2회)  /  0x000000d1 드라이버 문제 (랜·와이파이·USB 드라이버 등)  /  0x12345678")]
        [InlineData("|0x00000133", "0x00000133 DPC 감시 시간 초과 → 드라이버·SSD 펌웨어")]
        public void EventsExplainStopCodes(string codes, string text)
        {
            // Each code becomes a row of kind, time and code. The expected texts show that codes
            // are lower-cased, repeats are merged with a count, codes are joined by " / ", unknown
            // codes are printed bare and empty codes are skipped.
            var r = codes.Split('|').Select(c => new[] { "BSOD", "2026-12-01 10:00", c }).ToList();
            Assert.Equal(text, typeof(EventsView).GetMethod("Describe", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "BSOD", r }));
        }

        // ───── 드라이버·장치 점검 ─────

        [Fact]
        public void DriversScanInstallFromWindowsUpdateAndFolderRescanAndOpen()
        {
            // The LAN adapter lost its driver, whose package is still in the driver store.
            Edit("cim/Win32_PnPEntity.json", "\"Realtek PCIe GbE Family Controller\", \"PNPClass\": \"Net\", \"ConfigManagerErrorCode\": 0", "\"Realtek PCIe GbE Family Controller\", \"PNPClass\": \"Net\", \"ConfigManagerErrorCode\": 28");
            var v = new DriverView();
            using (Host(v))
            {
                var list = F<ListView>(v, "list");
                // Problem devices come first and devices to check after them, which matches the 3
                // and 2 in the summary.
                Assert.Equal(new[] { "Realtek PCIe GbE Family Controller", "PCI 데이터 수집 및 신호 처리 컨트롤러", "알 수 없는 장치", "NVIDIA GeForce RTX 3060", "Intel(R) UHD Graphics" }, Rows(list, 0));
                Assert.StartsWith("드라이버가 오래됨 (2024-08-14)", list.Items[3].SubItems[1].Text);
                Assert.Equal("✗ 문제 장치 3개, 확인 필요 2개", F<Label>(v, "summary").Text);

                list.Items[1].Selected = true;
                // CopyId copies the hardware id of the selected row.
                Job(v, "CopyId");
                Assert.Equal(@"PCI\VEN_8086&DEV_9A03&SUBSYS_13D21043&REV_01", Clipboard.GetText());

                Job(v, "SearchWu");
                var wu = F<ListView>(v, "wuList");
                Assert.Equal(new[] { "Intel Corporation - System - 2.2.10200.4", "Intel Corporation - Bluetooth - 23.90.0.4" }, Rows(wu, 0));
                // Only checked updates are installed, so the unchecked one is still offered on the
                // next search.
                wu.Items[1].Checked = false;
                Job(v, "InstallWu");
                Assert.Contains("✓ 설치됨: Intel Corporation - System - 2.2.10200.4", Log(v));
                // After the install the second problem device is gone, and the unknown device
                // moves up to row 1.
                Assert.Equal(new[] { "Realtek PCIe GbE Family Controller", "알 수 없는 장치" }, Rows(list, 0).Take(2).ToArray());
                Job(v, "SearchWu");
                Assert.Equal(new[] { "Intel Corporation - Bluetooth - 23.90.0.4" }, Rows(wu, 0));

                Job(v, "Rescan");
                Assert.Contains("Scan complete.", Log(v));
                // After Rescan the LAN adapter no longer tops the list.
                Assert.Equal("알 수 없는 장치", list.Items[0].Text);

                // 폴더에서 드라이버 설치: the folder dialog goes to the downloaded ATK package, in a folder
                // named with a curly quote (which PowerShell also reads as a quote).
                Directory.Move(Path.Combine(Pc, "home/Downloads/ATK_Package"), Path.Combine(Pc, "home/Downloads/ATK’s Package"));
                // The folder dialog's tree is walked node by node from Desktop to the package,
                // then OK is pressed. A dialog without a tree, such as a confirmation, gets Yes.
                // The curly quote in the folder name must survive for one package to be added and
                // installed.
                Job(v, "InstallFromFolder", d =>
                {
                    TreeView tv = All(d).OfType<TreeView>().FirstOrDefault();
                    if (tv == null) { d.DialogResult = DialogResult.Yes; return; }
                    TreeNodeCollection nodes = tv.Nodes;
                    foreach (string n in new[] { "Desktop", "Personal", "Downloads", "ATK’s Package" })
                    {
                        TreeNode node = nodes.Cast<TreeNode>().Single(x => x.Text == n);
                        node.Expand();
                        tv.SelectedNode = node;
                        nodes = node.Nodes;
                    }
                    All(d).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                });
                Assert.Contains("✓ 추가 1개 · 장치에 설치 1개", Log(v));
                // With the LAN adapter's package installed from the folder, no problem devices
                // remain.
                Assert.Equal("확인 필요 2개", F<Label>(v, "summary").Text);

                Job(v, "OpenMakerTool");
                Job(v, "OpenGpuDriver");
                All(v).OfType<Button>().Single(b => b.Text == "장치 관리자").PerformClick();
                // Each of the three targets must appear as an exact line in the shell log.
                foreach (string u in new[] { "https://www.asus.com/kr/support/download-center/", "https://www.nvidia.com/ko-kr/drivers/", "devmgmt.msc" }) Seen(l => l == u);
            }
        }

        // ───── 보안 점검 ─────

        static Dictionary<string, string> Levels(SecurityView v)
        {
            // Keys are column 1 (the item name). Each value is column 0 (the level word), a space
            // and column 2 (the result). ToDictionary throws on a duplicate name.
            return F<ListView>(v, "list").Items.Cast<ListViewItem>().ToDictionary(i => i.SubItems[1].Text, i => i.Text + " " + i.SubItems[2].Text);
        }

        [Fact]
        public void SecurityRatesTheFakePcFixesEachRiskAndPrints()
        {
            var v = new SecurityView();
            using (Host(v))
            {
                Job(v, "Scan");
                var l = Levels(v);
                Assert.Equal("양호 AhnLab V3 Lite 실시간 보호 켜짐", l["백신 (바이러스 검사)"]);
                Assert.Equal("양호 모든 네트워크(도메인·개인·공용)에서 켜짐", l["방화벽"]);
                Assert.Equal("양호 꺼짐", l["SMBv1 (옛날 파일 공유)"]);
                Assert.StartsWith("양호 마지막 설치 ", l["윈도우 업데이트"]);
                Assert.Equal("참고 C: 드라이브 암호화 켜짐", l["드라이브 암호화(BitLocker)"]);
                // With V3 active Defender stays passive: turning real-time protection on fails.
                Job(v, "FixRealtime");
                Assert.Contains("✗ 실시간 보호 켜기 실패: 실시간 보호가 켜지지 않았습니다.", Log(v));

                // Defender alone and off with old signatures and a trojan on disk, the public firewall off, SMB1 on, no update for months.
                Put("cim/AntiVirusProduct.json", "[{\"displayName\": \"Windows Defender\", \"productState\": 393488}]");
                // Replacing the running-mode pair also inserts a malware list into the same JSON
                // object. The doubled C# escapes become single JSON escapes for a C:\ProgramData
                // path.
                Edit("defender.json", "\"AMRunningMode\": \"Passive Mode\"", "\"AMRunningMode\": \"Normal\", \"Malware\": [{\"ThreatName\": \"Trojan:Win32/Wacatac.B!ml\", \"Path\": \"C:\\\\ProgramData\\\\setup_crack.exe\"}]");
                Edit("defender.json", "\"SignatureDaysAgo\": 1", "\"SignatureDaysAgo\": 30");
                Directory.CreateDirectory(Path.Combine(Pc, "C/ProgramData"));
                // A file is placed at the reported threat's path so that the threat points at an
                // existing file.
                File.WriteAllText(Path.Combine(Pc, "C/ProgramData/setup_crack.exe"), "MZ");
                // EnableFirewall 0 under publicprofile turns off only the public network profile.
                Reg("system/currentcontrolset/services/sharedaccess/parameters/firewallpolicy/publicprofile", "EnableFirewall", "int", "0");
                Edit("features.json", "\"SMB 1.0/CIFS 파일 공유 지원\", \"State\": \"Disabled\"", "\"SMB 1.0/CIFS 파일 공유 지원\", \"State\": \"Enabled\"");
                Directory.CreateDirectory(Path.Combine(Pc, "C/Windows/System32/drivers"));
                foreach (string f in new[] { "srv.sys", "mrxsmb10.sys" }) File.WriteAllText(Path.Combine(Pc, "C/Windows/System32/drivers", f), "MZ");
                // With the feature Enabled, both driver files present and this Start value, the
                // item reports the server on and the client on as well.
                Reg("system/currentcontrolset/services/mrxsmb10", "Start", "int", "2");
                // The only history entry is 104 days old, past the 91-day mark that the theory
                // cases rate 위험.
                Put("updates.json", "{\"History\": [{\"Title\": \"2026-08 누적 업데이트(KB5063878)\", \"Operation\": 1, \"ResultCode\": 2, \"DaysAgo\": 104}], \"HotFixes\": [], \"Drivers\": []}");
                Job(v, "Scan");
                l = Levels(v);
                Assert.Equal("위험 실시간 보호가 꺼져 있습니다 (Windows Defender)", l["백신 (바이러스 검사)"]);
                Assert.Equal("위험 꺼져 있는 네트워크: 공용", l["방화벽"]);
                Assert.Equal("위험 SMBv1 서버가 켜져 있습니다 (클라이언트도 켜짐)", l["SMBv1 (옛날 파일 공유)"]);
                Assert.StartsWith("위험 마지막 설치 ", l["윈도우 업데이트"]);
                Assert.StartsWith("위험 ", F<Label>(v, "summary").Text);

                Job(v, "FixFirewall");
                // The list shows the fixed state without another Scan.
                Assert.Equal("양호 모든 네트워크(도메인·개인·공용)에서 켜짐", Levels(v)["방화벽"]);
                Job(v, "FixRealtime");
                // Real-time protection is now on, but signatures 30 days old still rate 위험.
                Assert.Equal("위험 Windows Defender 켜짐 · 바이러스 정의가 30일 전 것", Levels(v)["백신 (바이러스 검사)"]);
                Job(v, "QuickScan");
                Assert.Contains("처리가 필요한 위협 1건: Trojan:Win32/Wacatac.B!ml", Log(v));
                Job(v, "Scan");
                // After QuickScan a rescan reports signatures updated today and drops the 최근 바이러스
                // 검사 item, which a theory case shows appearing when no quick scan is recorded.
                Assert.Equal("양호 Windows Defender 실시간 보호 켜짐 · 정의 업데이트 오늘", Levels(v)["백신 (바이러스 검사)"]);
                Assert.False(Levels(v).ContainsKey("최근 바이러스 검사"));
                Job(v, "FixSmb1");
                Assert.Equal("양호 꺼짐", Levels(v)["SMBv1 (옛날 파일 공유)"]);
                // FixSmb1 writes DisablePending to features.json, and the item already rates the
                // protocol as off.
                Assert.Contains("\"State\": \"DisablePending\"", File.ReadAllText(Path.Combine(Pc, "features.json")));

                Job(v, "Report");
                All(v).OfType<Button>().Single(b => b.Text == "Windows 보안 열기").PerformClick();
                All(v).OfType<Button>().Single(b => b.Text == "윈도우 업데이트 열기").PerformClick();
                // The report is found by its name prefix, and its HTML counts 2 risks still open.
                Assert.Contains("<b>2</b>위험", File.ReadAllText(Seen(l => l.Contains("보안점검_"))));
                Seen(l => l == "windowsdefender:");
                Seen(l => l == "ms-settings:windowsupdate");
            }
        }

        /// <summary>The ratings from the scan's lines: signature age, update age, RDP exposure, Guest, admins.</summary>
        [Theory]
        [InlineData("MP|True|True|5|3|Normal", "백신 (바이러스 검사)", "양호 Windows Defender 실시간 보호 켜짐 · 정의 업데이트 5일 전")]
        [InlineData("MP|True|True|6|3|Normal", "백신 (바이러스 검사)", "주의 Windows Defender 켜짐 · 바이러스 정의가 6일 전 것")]
        [InlineData("MP|True|True|15|3|Normal", "백신 (바이러스 검사)", "위험 Windows Defender 켜짐 · 바이러스 정의가 15일 전 것")]
        [InlineData("MP|True|True|0|4294967295|Normal", "최근 바이러스 검사", "참고 빠른 검사를 한 기록이 없습니다.")]
        [InlineData("AV|V3|True|False\nAV|ALYac|True|False", "백신 중복 설치", "주의 백신이 여러 개 켜져 있습니다: V3, ALYac")]
        [InlineData("WU|2026-10-01|45", "윈도우 업데이트", "양호 마지막 설치 2026-10-01 (45일 전)")]
        [InlineData("WU|2026-10-01|46", "윈도우 업데이트", "주의 마지막 설치 2026-10-01 (46일 전)")]
        [InlineData("WU|2026-10-01|91", "윈도우 업데이트", "위험 마지막 설치 2026-10-01 (91일 전)")]
        [InlineData("RDP|0|1|3389|False|False", "원격 데스크톱(RDP)", "주의 켜짐 (포트 3389, 내부 네트워크)")]
        [InlineData("RDP|0|0|3390|True|False", "원격 데스크톱(RDP)", "위험 켜짐 (포트 3390) · 노출 위험: ‘공용’ 네트워크에 연결됨, 네트워크 수준 인증(NLA) 꺼짐")]
        [InlineData("U|Guest|True|S-1-5-21-1-501|True|False", "Guest(손님) 계정", "위험 켜져 있습니다 (Guest)")]
        [InlineData("ME|PC\\hong|S-1-5-21-1-1001\nU|hong|True|S-1-5-21-1-1001|False|True\nU|tech|True|S-1-5-21-1-1002|False|True\nADM|PC\\hong|S-1-5-21-1-1001|User\nADM|PC\\tech|S-1-5-21-1-1002|User", "관리자 계정", "주의 관리자 2개: hong(현재 사용자), tech")]
        [InlineData("OS|Microsoft Windows 10 Pro|19045|1|22H2|Professional|PC", "윈도우 지원 기간", "위험 Windows 10 Pro 22H2 (빌드 19045) · 윈도우 10 지원 종료 (2025년 10월 14일)")]
        [InlineData("SMB1|False|True", "SMBv1 (옛날 파일 공유)", "주의 SMBv1 클라이언트가 켜져 있습니다")]
        public void SecurityRatings(string lines, string item, string rated)
        {
            // Each case gets a final DONE line before Evaluate parses it. From the cases,
            // signatures 5 days old rate 양호, 6 주의 and 15 위험; updates 45 days old rate 양호, 46 주의
            // and 91 위험.
            var items = (System.Collections.IList)Call(new SecurityView(), "Evaluate", lines + "\nDONE");
            // Name, Level and Result are public fields of the item type, read by reflection.
            Func<object, string, object> f = (x, n) => x.GetType().GetField(n).GetValue(x);
            var it = items.Cast<object>().First(x => (string)f(x, "Name") == item);
            // Level indexes the four words in order: 0 양호, 1 주의, 2 위험, 3 참고.
            Assert.Equal(rated, new[] { "양호", "주의", "위험", "참고" }[(int)f(it, "Level")] + " " + f(it, "Result"));
        }
    }
}
