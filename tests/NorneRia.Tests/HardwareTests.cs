/*
 * Exercises the hardware screens against the fake PC. Each view is hosted in a shown form and
 * polled with Until until its busy flag clears or a wanted value appears. It is then inspected
 * through private fields and methods reached by reflection. Files and URLs the program opens are
 * read back from the shell log named by SHELL_LOG. With swaps a fake PC file for one scenario and
 * then restores it. Sensor rows come from LhmBridge and PowerLhm, which need Open before Read and
 * Close after, and are then fed straight into the views.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>하드웨어 상세 정보, 센서, 실시간 모니터, 전원 점검 on the fake PC and the sensor library stand-in.</summary>
    public class HardwareTests
    {
        /// <summary>
        /// Root folder of the fake PC; every fixture path is joined to it.
        /// </summary>
        static readonly string Pc = Environment.GetEnvironmentVariable("FAKEPC");
        /// <summary>
        /// Includes private and static members so the helpers can reach any member by name.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared on a
        /// base class. It returns null if no class in the chain has the name, which makes Get and
        /// Set throw.
        /// </summary>
        static FieldInfo Field(Type t, string name) { for (; t != null; t = t.BaseType) { var f = t.GetField(name, Any); if (f != null) return f; } return null; }
        static T Get<T>(object o, string name) { return (T)Field(o.GetType(), name).GetValue(o); }
        static void Set(object o, string name, object v) { Field(o.GetType(), name).SetValue(o, v); }
        /// <summary>
        /// GetMethod throws if the name is overloaded, so only methods with a single overload can
        /// be called this way.
        /// </summary>
        static object Call(object o, string name, params object[] a) { return o.GetType().GetMethod(name, Any).Invoke(o, a); }
        /// <summary>
        /// Each line is one thing the program asked the shell to open. A missing log means nothing
        /// was opened yet, and callers using Last() rely on at least one entry.
        /// </summary>
        static string[] Opened() { string f = Environment.GetEnvironmentVariable("SHELL_LOG"); return File.Exists(f) ? File.ReadAllLines(f) : new string[0]; }
        static string LogOf(ToolView v) { return Get<TextBox>(v, "LogBox").Text; }

        static void Until(Func<bool> done, int seconds = 90) { CoreTests.Until(done, seconds); }
        /// <summary>
        /// Idle reads the private busy field, so it works only on views that declare one.
        /// </summary>
        static bool Idle(ToolView v) { return !Get<bool>(v, "busy"); }

        static Form Show(Control v)
        {
            v.Dock = DockStyle.Fill;
            var f = new Form { Width = 1100, Height = 800 };
            f.Controls.Add(v);
            // The form is shown so handles exist and the view's loading starts. The caller
            // disposes the form, which also disposes the view it contains.
            f.Show();
            return f;
        }

        /// <summary>Replaces a fake PC file for the body, then restores it.</summary>
        static void With(string file, string text, Action body)
        {
            // The original text is read before writing, so the finally block restores it even when
            // the body throws. Nested With calls restore in reverse order.
            string path = Path.Combine(Pc, file), was = File.ReadAllText(path);
            File.WriteAllText(path, text);
            try { body(); } finally { File.WriteAllText(path, was); }
        }

        // ── 하드웨어 상세 정보 ──
        [Fact]
        public void HardwareTabsLiveRowsCopyReportAndToolLauncher()
        {
            var v = new HardwareView();
            using (Show(v))
            {
                // Waits for the view to go idle with five data entries loaded before any tab is
                // read.
                Until(() => Idle(v) && Get<IDictionary>(v, "data").Count == 5);
                var lists = Get<Dictionary<string, ListView>>(v, "lists");
                // row returns the second column of the first item in a tab whose trimmed label
                // matches the key.
                Func<string, string, string> row = (tab, key) => lists[tab].Items.Cast<ListViewItem>().First(i => i.Text.Trim() == key).SubItems[1].Text;
                Assert.Equal("Intel64 Family 6 Model 141 Stepping 1", row("CPU", "식별 정보"));
                Assert.Equal("듀얼 채널 (추정)", row("MEM", "채널 구성"));
                Assert.Equal("6 GB", row("GPU", "전용 비디오 메모리"));
                Assert.Equal("62 °C", row("GPU", "GPU 온도"));
                Assert.Equal("수명 4% 사용 (남은 수명 약 96%)", row("DISK", "SSD 수명"));
                // An elevated run (the fake PC's default) is told the HDD has no wear value, not to elevate.
                Assert.Equal("이 디스크는 값을 알려 주지 않음", lists["DISK"].Items.Cast<ListViewItem>().Last(i => i.Text.Trim() == "SSD 수명").SubItems[1].Text);

                Call(v, "CopyAll");
                Assert.Contains("■ 그래픽", Clipboard.GetText());
                Call(v, "SaveReport");
                Until(() => Idle(v));
                // SaveReport hands the written file to the shell, so the last log entry is the
                // HTML path.
                string report = Opened().Last();
                Assert.EndsWith(".html", report);
                Assert.Contains("NVIDIA GeForce RTX 3060", File.ReadAllText(report));

                // 실시간: the live script answers each command from the fake PC's counters, memory and nvidia-smi.
                var tabs = Get<TabControl>(v, "tabs");
                tabs.SelectedTab = Get<TabPage>(v, "liveTab");
                var live = Get<ListView>(v, "liveList");
                // The live list fills in the background, so the test waits up to 60 seconds for
                // the GPU row.
                Until(() => live.Items.Cast<ListViewItem>().Any(i => i.Text == "NVIDIA GPU"), 60);
                string[] keys = live.Items.Cast<ListViewItem>().Select(i => i.Text.Trim()).ToArray();
                // One row per thread: the fake PC reports 16.
                Assert.Equal(16, keys.Count(k => k.StartsWith("스레드 ")));
                Assert.Contains("GPU 사용률 (가장 바쁜 GPU)", keys);
                Assert.EndsWith("/ 15.9 GB 사용 중)", live.Items.Cast<ListViewItem>().First(i => i.Text == "메모리 사용률").SubItems[1].Text);
                tabs.SelectedIndex = 0;

                // The launcher: HWiNFO is installed on the fake PC and runs; CPU-Z is not, so its page opens.
                var menu = Get<ContextMenuStrip>(v, "toolMenu");
                // Menu items are chosen by position. Index 2 is the tool that is installed and
                // runs; index 0 is the one that falls back to its web page.
                menu.Items[2].PerformClick();
                Until(() => Idle(v) && Opened().Last().StartsWith("HWiNFO64.EXE"));
                menu.Items[0].PerformClick();
                Until(() => Idle(v) && Opened().Last() == "https://www.cpuid.com/softwares/cpu-z.html");
            }
        }

        // ── 센서 ──
        [Fact]
        public void LhmBridgeReadsTheFakePcDepthFirst()
        {
            // Read is valid only between Open and Close. After Close it returns an empty list,
            // which the assertion below checks.
            LhmBridge.Open();
            List<SensorRow> a, b;
            try { a = LhmBridge.Read(); b = LhmBridge.Read(); }
            finally { LhmBridge.Close(); }
            Assert.Empty(LhmBridge.Read());

            // Parts are numbered depth first: the board 0 (no sensors of its own), its SuperIO 1, the CPU 2, ...
            Assert.Equal(new[] { "1 메인보드 센서칩", "2 CPU", "3 메모리", "4 그래픽카드", "5 그래픽카드", "6 저장장치", "7 저장장치", "8 배터리" },
                a.Select(r => r.HwIndex + " " + r.HwKind).Distinct().ToArray());
            // The package temperature is checked as a range, not as one exact value.
            Assert.InRange(a.Single(r => r.HwKind == "CPU" && r.Type == "Temperature" && r.Name == "CPU Package").Value.Value, 85.3f, 87.7f);
            // A sensor with no reading keeps a null value rather than zero.
            Assert.Null(a.Single(r => r.Name == "Voltage #9").Value);
            Assert.True(a.Single(r => r.Name == "CPU Core #1 Distance to TjMax").Hidden);
            // Two reads return the same ids in the same order, so rows can be matched between
            // samples.
            Assert.Equal(a.Select(r => r.Id), b.Select(r => r.Id));

            // On Windows the library comes from the program's embedded copy, through LhmLoader's resolver.
            Assert.True(LhmLoader.HasEmbedded());
            // Resolve is invoked the way an AssemblyResolve handler is called, with a null sender.
            // It must return the embedded library for that assembly name.
            var asm = (Assembly)typeof(LhmLoader).GetMethod("Resolve", Any).Invoke(null, new object[] { null, new ResolveEventArgs("LibreHardwareMonitorLib, Version=0.9.4.0") });
            Assert.NotNull(asm.GetType("LibreHardwareMonitor.Hardware.Computer"));
        }

        [Fact]
        public void SensorListColoursMinMaxFilterCopyAndCsv()
        {
            LhmBridge.Open();
            List<SensorRow> a, b;
            try { a = LhmBridge.Read(); b = LhmBridge.Read(); }
            finally { LhmBridge.Close(); }

            var v = new SensorView(new SensorModule());
            using (Show(v))
            {
                // Off Windows the view's own reading stops at its check; the rows come from the bridge above.
                Until(() => LogOf(v).Contains("센서 읽기는 Windows에서만 동작합니다."));
                // Two samples are applied in turn so the min/max table holds two values per
                // sensor.
                Call(v, "Apply", a, true);
                Call(v, "Apply", b, true);
                var items = Get<Dictionary<string, ListViewItem>>(v, "items");
                Func<string, ListViewItem> item = name => items[a.Single(r => r.HwKind == "CPU" && r.Type == "Temperature" && r.Name == name).Id];
                // Colours follow the temperature: the package takes the error colour, core 3
                // amber, and core 7 the normal text colour.
                Assert.Equal(Brand.Error, item("CPU Package").SubItems[1].ForeColor);
                Assert.Equal(Color.FromArgb(217, 119, 6), item("CPU Core #3").SubItems[1].ForeColor);
                Assert.Equal(Brand.Text, item("CPU Core #7").SubItems[1].ForeColor);
                foreach (SensorRow r in a.Where(r => r.Value.HasValue))
                {
                    float[] mm = Get<Dictionary<string, float[]>>(v, "minmax")[r.Id];
                    // The stored minimum is the smaller of the two samples, checked for every
                    // sensor that has a value.
                    Assert.Equal(Math.Min(r.Value.Value, b.Single(x => x.Id == r.Id).Value.Value), mm[0]);
                }
                Label summary = Get<Label>(v, "summary");
                // The summary names the hottest reading and takes the same error colour as the
                // package row.
                Assert.StartsWith("최고 온도  CPU 8", summary.Text);
                Assert.Equal(Brand.Error, summary.ForeColor);
                // 주요 항목 leaves out hidden and data rows; 온도만 keeps every temperature; 전체 shows all.
                Assert.DoesNotContain(a.Single(r => r.Name == "CPU Core #1 Distance to TjMax").Id, items.Keys);
                Assert.DoesNotContain(a.Single(r => r.Name == "Memory Used").Id, items.Keys);
                var filter = Get<ComboBox>(v, "filter");
                // Changing the filter rebuilds items: index 1 keeps every temperature and index 2
                // every row.
                filter.SelectedIndex = 1;
                Assert.Equal(a.Count(r => r.Type == "Temperature"), items.Count);
                filter.SelectedIndex = 2;
                Assert.Equal(a.Count, items.Count);

                Call(v, "CopyValues");
                // Carriage returns are stripped so the check does not depend on the clipboard's
                // newline style.
                Assert.Contains("[CPU] 11th Gen Intel Core i7-11800H › 온도\n이름\t현재\t최저\t최고", Clipboard.GetText().Replace("\r", ""));

                // Logging is turned on, two samples are written, and logging is turned off. The
                // sample after that must not be written, so the file holds a header and two data
                // rows.
                Call(v, "ToggleCsv");
                Call(v, "CsvStep", a);
                Call(v, "CsvStep", b);
                string csv = Get<string>(v, "csvPath");
                Call(v, "ToggleCsv");
                Call(v, "CsvStep", b);
                string[] lines = File.ReadAllLines(csv);
                Assert.Equal(3, lines.Length);
                Assert.Contains("\"[CPU] 11th Gen Intel Core i7-11800H / 온도 / CPU Package (°C)\"", lines[0]);
                // Each data row has one column per sensor plus one more column.
                Assert.Equal(a.Count + 1, lines[2].Split(',').Length);
            }
        }

        [Fact]
        public void SensorDriverInstallsAndRemovesThroughWinget()
        {
            var v = new SensorView(new SensorModule());
            using (Show(v))
            {
                // Boxes answers Yes to the confirmation boxes, and each action waits for the view
                // to go idle before its log is read.
                CoreTests.Boxes(() => { Call(v, "InstallDriver"); Until(() => Idle(v)); }, DialogResult.Yes);
                Assert.Contains("✓ PawnIO 드라이버를 설치했습니다.", LogOf(v));
                CoreTests.Boxes(() => { Call(v, "RemoveDriver"); Until(() => Idle(v)); }, DialogResult.Yes);
                Assert.Contains("✓ PawnIO 드라이버를 제거했습니다.", LogOf(v));
                // winget did both: neither the installer download nor the registered uninstaller ran.
                Assert.DoesNotContain("가 되지 않았습니다 (코드", LogOf(v));
            }
        }

        // ── 실시간 모니터 ──
        [Fact]
        public void MonitorTilesFromTheScriptAndNvidiaSmiGraphAndGpuTool()
        {
            var v = new MonitorView();
            using (Show(v))
            {
                // Waits until the core chart holds 16 values and the GPU query result has arrived.
                Until(() => Get<float[]>(Get<object>(v, "cores"), "vals").Length == 16 && Get<Array>(v, "nv") != null, 60);
                // The second word of the clock tile's sub text must be 2304.
                Assert.Equal("2304", Get<string>(Get<object>(v, "tClock"), "sub").Split(' ')[1]);
                Assert.Equal("15.9 GB", Get<string>(Get<object>(v, "tMem"), "sub").Split('/')[1].Trim());
                Assert.Equal("62", Get<string>(Get<object>(v, "tTemp"), "value"));

                Call(v, "SaveGraph");
                // SaveGraph reveals the saved PNG in Explorer. The path follows the /select,
                // switch and may be quoted.
                Until(() => Opened().Any(l => l.StartsWith("explorer.exe /select,")));
                // The image shows the tiles and charts, not the panel's one background colour.
                using (var png = new Bitmap(Opened().Last().Substring("explorer.exe /select,".Length).Trim('"')))
                    Assert.True(Enumerable.Range(0, png.Width * png.Height / 97).Select(i => png.GetPixel(i * 97 % png.Width, i * 97 / png.Width).ToArgb()).Distinct().Count() > 20);
                Call(v, "OpenGpuTool");
                Until(() => Opened().Last() == "https://www.ocbase.com/download");
            }
        }

        [Fact]
        public void StressRunStartsAndStopsFromTheScreensButtons()
        {
            var v = new MonitorView();
            using (Show(v))
            {
                Get<ComboBox>(v, "cboTime").SelectedIndex = 0;
                CoreTests.Boxes(() => Get<Button>(v, "btnStart").PerformClick(), DialogResult.Yes);
                // The run is stopped only after the CPU worker has counted iterations, so some
                // work was done.
                Until(() => Get<long>(v, "cpuIters") > 0);
                Get<Button>(v, "btnStop").PerformClick();
                Until(() => Get<string>(v, "lastResult") != null);
                // A run stopped early with no errors reports "no errors before the stop" in both
                // the result and the log, not a pass.
                Assert.StartsWith("✓ 중지 전까지 오류 없음", Get<string>(v, "lastResult"));
                Assert.Contains("✓ 부하 테스트 결과: 오류 없음 (예정 시간 전에 중지)", LogOf(v));
            }
        }

        /// <summary>The stress test's verdict: any error fails; a 15 % clock drop between the first and last minute is reported as throttling.</summary>
        [Theory]
        [InlineData(0, 0, 61, 4000f, "✓ 합격 — 01:01 동안 오류 없음", false)]
        [InlineData(2, 1, 61, 4000f, "✗ 오류 발견 3건", false)]
        [InlineData(0, 0, 61, 3300f, "✓ 합격 — 01:01 동안 오류 없음", true)]
        public void StressResultRule(int cpuErr, int memErr, int elapsed, float lastClock, string result, bool throttled)
        {
            var v = new MonitorView();
            using (v)
            {
                // FinishStress runs on hand-set state: running, a 60-second plan, a start moved
                // back so the elapsed time is exact, the error counts, and an event that is
                // already set.
                Set(v, "stRunning", true);
                Set(v, "stSeconds", 60);
                Set(v, "stStart", DateTime.Now.AddSeconds(-elapsed));
                Set(v, "cpuErr", cpuErr);
                Set(v, "memErr", memErr);
                Set(v, "stEvt", new ManualResetEvent(true));
                var clock = Get<List<float>>(v, "stClock");
                // There are 63 clock samples: the first 33 at 4000 and the rest at lastClock. 3300
                // is 17.5 % below 4000, past the 15 % drop, while 4000 gives no drop.
                for (int i = 0; i < 63; i++) clock.Add(i < 33 ? 4000f : lastClock);
                Call(v, "FinishStress");
                // An elapsed time of 61 seconds formats as 01:01, and errors of 2 and 1 report 3.
                Assert.Equal(result, Get<string>(v, "lastResult"));
                // Red for any error, green otherwise.
                Assert.Equal(cpuErr + memErr > 0 ? Color.FromArgb(239, 68, 68) : Color.FromArgb(52, 211, 153), Get<Color>(v, "lastColor"));
                Assert.Equal(throttled, LogOf(v).Contains("스로틀링"));
            }
        }

        // ── 전원 점검 ──
        [Fact]
        public void PowerBatteryHistoryReportsAndNoBattery()
        {
            var v = new PowerView(new PowerModule());
            using (Show(v))
            {
                // batState leaves 0 once the battery information has loaded.
                Until(() => Idle(v) && Get<int>(v, "batState") != 0);
                Assert.Equal("✓ 배터리 수명 85% — 양호", Get<Label>(v, "batHead").Text);
                Assert.Contains("상태: 어댑터 연결됨 · 충전 중", Get<Label>(v, "batBody").Text);
                Assert.Equal("✓ 기록 없음", Get<ListView>(v, "evList").Items[0].SubItems[1].Text);

                Call(v, "BatteryReport");
                // The battery report is an HTML file opened through the shell, so it shows up as
                // the last log entry.
                Until(() => Idle(v) && Opened().Last().EndsWith("battery-report.html"));
                Assert.Contains("<td>ASUS Battery</td>", File.ReadAllText(Opened().Last()));
                Call(v, "Report");
                Until(() => Idle(v) && Opened().Last().Contains("전원점검_"));

                // A desktop (no Win32_Battery) with a sudden shutdown 3 days ago.
                string events = File.ReadAllText(Path.Combine(Pc, "events.json")).TrimEnd().TrimEnd(']') +
                    ",{\"LogName\": \"System\", \"ProviderName\": \"Microsoft-Windows-Kernel-Power\", \"Id\": 41, \"Level\": 1, \"DaysAgo\": 3, \"Properties\": [0, 0, 0, 0, 0, 0, 0]}]";
                // Both files are swapped together, giving no battery and the extra event. LoadInfo
                // runs inside so it reads them, and both files are restored afterwards.
                With("cim/Win32_Battery.json", "[]", () => With("events.json", events, () =>
                {
                    Call(v, "LoadInfo");
                    Until(() => Idle(v));
                }));
                Assert.Equal("배터리 없음 (데스크톱)", Get<Label>(v, "batHead").Text);
                Assert.Equal("예기치 않은 꺼짐 (41)", Get<ListView>(v, "evList").Items[0].SubItems[1].Text);
                // The single shutdown within 60 days is counted in the verdict text.
                Assert.Contains("최근 60일 동안 갑자기 꺼진 기록이 1회 있습니다.", Get<Label>(v, "verdictBody").Text);
            }
        }

        /// <summary>PowerLhm reads the board's and the CPU's voltage sensors; the view classes them by name and
        /// judges the ATX rails: within ±3 % normal, 3–5 % caution, beyond 5 % out of range.</summary>
        [Fact]
        public void PowerLhmRailsClassesAndVerdicts()
        {
            Func<List<SensorRow>> read = () =>
            {
                PowerLhm.Open();
                try { return PowerLhm.ReadVoltages(); } finally { PowerLhm.Close(); }
            };
            // judge feeds rows straight into OnSample of a new view, so no sensors are read by the
            // view itself.
            Func<List<SensorRow>, PowerView> judge = rows => { var p = new PowerView(new PowerModule()); Call(p, "OnSample", rows); return p; };

            List<SensorRow> rows = read();
            // Only voltage sensors of the SuperIO chip and the CPU are returned.
            Assert.True(rows.All(r => r.Type == "Voltage" && (r.HwKind == "SuperIO" || r.HwKind == "Cpu")));
            using (PowerView p = judge(rows))
            {
                object[] args = { null, null };
                // Verdict returns a level, here 0, and fills its two out parameters, which are
                // read back from args.
                Assert.Equal(0, Call(p, "Verdict", args));
                Assert.Equal("✓ 파워 이상 징후 없음", args[0]);
            }

            // The custom tree nests a SuperIO chip under the board and adds a fan and a battery
            // voltage; the fan and the battery must be dropped.
            string board = "[{\"type\": \"Motherboard\", \"name\": \"B\", \"sub\": [{\"type\": \"SuperIO\", \"name\": \"Nuvoton NCT6798D\", \"sensors\": [" +
                "{\"type\": \"Voltage\", \"name\": \"+12V\", \"value\": 11.5}, {\"type\": \"Voltage\", \"name\": \"+5V\", \"value\": 5.31}," +
                "{\"type\": \"Voltage\", \"name\": \"3VCC\", \"value\": 3.35}, {\"type\": \"Voltage\", \"name\": \"5VSB\", \"value\": 5.0}," +
                "{\"type\": \"Voltage\", \"name\": \"VBAT\", \"value\": 2.5}, {\"type\": \"Voltage\", \"name\": \"15V\", \"value\": 502}," +
                "{\"type\": \"Fan\", \"name\": \"CPU Fan\", \"value\": 900}]}]}," +
                "{\"type\": \"Cpu\", \"name\": \"C\", \"sensors\": [{\"type\": \"Voltage\", \"name\": \"CPU Core\", \"value\": 1.2}, {\"type\": \"Voltage\", \"name\": \"CPU Core #1\", \"value\": 1.2}]}," +
                "{\"type\": \"Battery\", \"name\": \"Bat\", \"sensors\": [{\"type\": \"Voltage\", \"name\": \"Voltage\", \"value\": 16.4}]}]";
            With("sensors.json", board, () => rows = read());
            // Order follows the tree, and no voltage is filtered out by value at this stage.
            Assert.Equal(new[] { "+12V", "+5V", "3VCC", "5VSB", "VBAT", "15V", "CPU Core", "CPU Core #1" }, rows.Select(r => r.Name));
            using (PowerView p = judge(rows))
            {
                // Worked rails: 11.5 against 12 is -4.2 %, caution; 5.31 against 5 is +6.2 %, out
                // of range; 3.35 against 3.3 is +1.5 %, normal. VBAT at 2.5 is judged as a weak
                // board battery. 15V and CPU Core #1 get no row, and CPU Core is shown for
                // reference only.
                Assert.Equal(new[]
                {
                    "+12V|12 V|-4.2%|⚠ 주의 (3~5%)", "+5V|5 V|+6.2%|✗ 범위(±5%) 초과", "3VCC  (3.3V)|3.3 V|+1.5%|✓ 정상", "5VSB|5 V|+0.0%|✓ 정상",
                    "VBAT|3 V|-|⚠ 메인보드 건전지 약함", "CPU Core  (CPU 전압)|-|-|참고용 (CPU 전압)"
                }, Get<ListView>(p, "railList").Items.Cast<ListViewItem>().Select(i => string.Join("|", i.Text, i.SubItems[1].Text, i.SubItems[5].Text, i.SubItems[6].Text)));
                object[] args = { null, null };
                // One rail beyond 5 % raises the verdict to level 2.
                Assert.Equal(2, Call(p, "Verdict", args));
                Assert.Equal("✗ 파워 의심 — 파워 교체 테스트를 권장합니다", args[0]);
            }
        }
    }
}
