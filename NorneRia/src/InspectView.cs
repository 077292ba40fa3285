/*
 * Builds a hardware inspection checklist in which each row pairs a test button or plain label with
 * a description, a result drop-down and a note box. Automatic checks (CPU stress, WinSAT disk
 * speed, network reachability) fill their own row through SetResult. Other checks show a
 * full-screen color test, a keyboard tester or stereo test tones, or open Windows apps for the
 * user to judge. Long checks run inside RunBusy and report through Log. The rows list is the
 * shared state: AddRow fills it, SetResult looks rows up by exact name, and SaveReport reads it
 * into an HTML report with PC specifications gathered by PowerShell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NorneRia
{
    public class InspectView : ToolView
    {
        /// <summary>
        /// One checklist line; Name is the lookup key used by SetResult and the first column of the
        /// saved report, so it must match the string passed to AddRow exactly.
        /// </summary>
        class Row { public string Name; public ComboBox Result; public TextBox Note; }
        /// <summary>
        /// Kept in AddRow call order, which is also the on-screen order and the row order of the
        /// report table.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Four columns, so each group of four controls added by AddRow fills exactly one table
        /// row.
        /// </summary>
        readonly TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 4, AutoScroll = true, Dock = DockStyle.Fill };
        /// <summary>
        /// Index 0, 1 and 2 map to 1, 3 and 10 minutes in StressTest; any other index falls back to
        /// 3.
        /// </summary>
        readonly ComboBox cboMinutes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        /// <summary>
        /// Its text becomes the report title and the start of the saved file name.
        /// </summary>
        readonly ComboBox cboPurpose = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };

        public InspectView()
        {
            // Three stacked areas: a 60 px toolbar, the checklist taking the remaining height, and
            // a 100 px log card.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12, 12, 12, 8), Margin = new Padding(0, 0, 10, 10), WrapContents = false };
            cboPurpose.Items.AddRange(new object[] { "출고 검수", "매입 검수", "수리 후 확인" });
            cboPurpose.SelectedIndex = 0;
            cboPurpose.Margin = new Padding(0, 5, 10, 0);
            bar.Controls.Add(cboPurpose);
            bar.Controls.Add(Btn("검수 리포트 저장 (HTML)", true, () => SaveReport()));
            // Resets every row to index 0 (not inspected) and clears its note; it does not stop a
            // test that is still running.
            bar.Controls.Add(Btn("모두 초기화", false, () => { foreach (Row r in rows) { r.Result.SelectedIndex = 0; r.Note.Text = ""; } }));
            bar.Controls.Add(new Label { Text = "부하 테스트 시간", AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(16, 9, 6, 0) });
            cboMinutes.Items.AddRange(new object[] { "1분", "3분", "10분" });
            cboMinutes.SelectedIndex = 1;
            cboMinutes.Margin = new Padding(0, 5, 0, 0);
            bar.Controls.Add(cboMinutes);
            root.Controls.Add(bar, 0, 0);

            // Widths for test button, description (takes the leftover space), result drop-down and
            // note box.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            // Rows given a test delegate get a clickable button; the three rows passed null are
            // manual and get a plain label instead.
            AddRow("CPU 부하·발열", "모든 코어를 최대로 돌리며 성능 저하(발열 스로틀링)와 멈춤을 확인", StressTest);
            AddRow("디스크 속도", "윈도우 내장 측정(WinSAT)으로 C 드라이브 읽기·쓰기 속도 측정", DiskTest);
            AddRow("화면 (불량 화소)", "전체 화면을 검정·흰색·빨강·초록·파랑으로 바꿔 불량 화소·빛샘 확인 (클릭=다음, Esc=끝)", ScreenTest);
            AddRow("키보드", "눌린 키가 초록색으로 표시됨. 모든 키를 한 번씩 눌러보세요", KeyboardTest);
            AddRow("스피커 (좌/우)", "왼쪽 → 오른쪽 순서로 소리가 나는지 확인", SpeakerTest);
            // The microphone and webcam rows only open a Windows settings page or the camera app
            // through a shell URI; the result is left for the user to choose.
            AddRow("마이크", "소리 설정을 열어 말할 때 입력 막대가 움직이는지 확인", () => Sys.OpenShell("ms-settings:sound"));
            AddRow("웹캠", "카메라 앱을 열어 화면이 나오는지 확인", () => Sys.OpenShell("microsoft.windows.camera:"));
            AddRow("인터넷 (랜/와이파이)", "인터넷 접속 자동 확인", NetTest);
            AddRow("USB 포트", "모든 USB 포트에 USB를 꽂아 인식되는지 확인 (수동)", null);
            AddRow("배터리 (노트북)", "PC 정보·점검의 배터리 수명 확인 (70% 미만이면 교체 권장)", null);
            AddRow("외관·기타", "흠집, 힌지, 나사, 팬 소음 등 (수동)", null);
            root.Controls.Add(Card("검수 항목  (테스트 후 결과를 정상/불량으로 고르고 비고를 적으세요)", table), 0, 1);
            root.Controls.Add(Card("작업 기록", LogBox), 0, 2);

            Controls.Add(root);
            Load += (s, e) => Log("검수: 위에서부터 차례로 [테스트]를 누르세요. 자동 테스트는 결과가 자동으로 채워집니다.");
        }

        /// <summary>
        /// Adds four controls in fixed order (name control, description, result, note), which the
        /// four-column table lays out left to right as one row, then records the row for later
        /// lookup.
        /// </summary>
        private void AddRow(string name, string desc, Action test)
        {
            Control first;
            if (test != null)
            {
                // Btn is given the test delegate as its click action.
                Button b = Btn(name, false, test);
                b.AutoSize = false; b.Size = new Size(178, 30); b.TextAlign = ContentAlignment.MiddleLeft; b.Padding = new Padding(6, 0, 0, 0); b.Margin = new Padding(0, 2, 8, 2);
                first = b;
            }
            else first = new Label { Text = name, AutoSize = true, Font = Brand.F(9.5f), Margin = new Padding(8, 8, 8, 0) };
            ComboBox cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Margin = new Padding(0, 5, 8, 0) };
            // Item indices carry meaning elsewhere: 1 is normal and 2 is defective for SetResult,
            // 0 is the reset value, and SaveReport compares the item texts directly.
            cb.Items.AddRange(new object[] { "미검사", "정상", "불량", "해당 없음" });
            cb.SelectedIndex = 0;
            // Colors normal in the accent color, defective in the error color, and the other two
            // choices in plain text.
            cb.SelectedIndexChanged += (s, e) => cb.ForeColor = cb.SelectedIndex == 1 ? Brand.AccentDark : (cb.SelectedIndex == 2 ? Brand.Error : Brand.Text);
            TextBox note = new TextBox { Width = 190, Margin = new Padding(0, 5, 0, 0) };
            table.Controls.Add(first);
            table.Controls.Add(new Label { Text = desc, AutoSize = true, ForeColor = Brand.Muted, Font = Brand.F(8.5f), Margin = new Padding(0, 8, 8, 0), MaximumSize = new Size(420, 0) });
            table.Controls.Add(cb);
            table.Controls.Add(note);
            rows.Add(new Row { Name = name, Result = cb, Note = note });
        }

        /// <summary>
        /// Sets a row to normal (index 1) or defective (index 2) and overwrites its note; the
        /// change goes through UI because callers run inside RunBusy work or background threads. An
        /// unknown name does nothing, and with duplicate names only the first row changes.
        /// </summary>
        private void SetResult(string name, bool ok, string note)
        {
            UI(() => { Row r = rows.FirstOrDefault(x => x.Name == name); if (r == null) return; r.Result.SelectedIndex = ok ? 1 : 2; r.Note.Text = note; });
        }

        // ---------- 자동 테스트 ----------
        private void StressTest()
        {
            // Example: index 2 gives 10 minutes, index 0 gives 1, anything else gives 3.
            int mins = cboMinutes.SelectedIndex == 0 ? 1 : (cboMinutes.SelectedIndex == 2 ? 10 : 3);
            if (!Confirm("CPU 부하 테스트를 " + mins + "분 동안 실행합니다. 팬 소리가 커지고 PC가 느려질 수 있습니다.\n노트북은 전원 어댑터를 연결하세요. 진행할까요?", false)) return;
            // One busy thread per logical processor, so every core is loaded.
            int n = Environment.ProcessorCount;
            RunBusy("CPU 부하 테스트 " + mins + "분 (" + n + "스레드)", () =>
            {
                // Each thread bumps only its own counter once per 20,000-step batch, so a counter
                // total is a rough measure of work done.
                long[] counts = new long[n];
                // The lambdas share this captured flag; Volatile.Read and Volatile.Write make the
                // stop visible to the worker loops.
                bool stop = false;
                List<Thread> threads = new List<Thread>();
                for (int i = 0; i < n; i++)
                {
                    int idx = i;
                    Thread t = new Thread(() =>
                    {
                        double x = 1.0001 + idx;
                        while (!Volatile.Read(ref stop))
                        {
                            for (int k = 0; k < 20000; k++) x = Math.Sqrt(x * 1.000001 + k) * Math.Sin(x) + 1.5;
                            Interlocked.Increment(ref counts[idx]);
                        }
                        if (x == 42) Console.WriteLine(x);
                    }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
                    threads.Add(t); t.Start();
                }
                // Reads every counter atomically and adds them; rates come from the difference of
                // two sums taken 15 seconds apart.
                Func<long> sum = () => { long s = 0; for (int j = 0; j < counts.Length; j++) s += Interlocked.Read(ref counts[j]); return s; };
                string tempStart = Temp();
                // A 5 second warm-up before the first sample, then a 15 second window measures the
                // starting rate.
                Thread.Sleep(5000);
                long a0 = sum();
                Thread.Sleep(15000);
                long a1 = sum();
                double startRate = (a1 - a0) / 15.0;
                // Time left after the warm-up, first window and final window. Example: 3 minutes
                // gives 180 - 35 = 145 seconds, slept as 30, 30, 30, 30 and 25.
                int remaining = mins * 60 - 20 - 15;
                for (int done = 0; done < remaining; done += 30)
                {
                    // Sleeps in 30 second steps so a progress line can be logged between them; the
                    // last step is shortened to the remainder.
                    Thread.Sleep(Math.Min(30, remaining - done) * 1000);
                    Log("  진행 중… " + ((20 + done + 30) / 60) + "분 경과");
                }
                long b0 = sum();
                // Second 15 second window, measured at the very end, gives the final rate to
                // compare against the start.
                Thread.Sleep(15000);
                long b1 = sum();
                double lastRate = (b1 - b0) / 15.0;
                string tempEnd = Temp();
                // Stops the workers, then waits up to 2 seconds for each one.
                Volatile.Write(ref stop, true);
                foreach (Thread t in threads) t.Join(2000);
                // Percentage loss of throughput. Example: start 100 batches/s and end 85 gives 15,
                // which passes; end 75 gives 25, which fails. A zero starting rate counts as no
                // drop.
                double drop = startRate > 0 ? (1 - lastRate / startRate) * 100 : 0;
                // Negative drops are clamped to 0 here, so a faster finish reads as 100%; the
                // temperature part is added only when the final reading succeeded.
                string verdict = "성능 유지 " + (100 - Math.Max(0, drop)).ToString("0") + "%" + (tempEnd.Length > 0 ? ", 온도 " + tempStart + "→" + tempEnd : "");
                // The pass threshold is a loss of under 20 percent between the starting and final
                // rates.
                bool ok = drop < 20;
                Log((ok ? "✓ " : "✗ ") + "부하 테스트 완료: 시작 대비 마지막 성능 " + (100 - drop).ToString("0") + "%" + (ok ? " — 정상" : " — 발열로 성능이 떨어집니다. 쿨러·써멀구리스·먼지 청소 점검 필요")
                    + (tempEnd.Length > 0 ? "  (온도 " + tempStart + " → " + tempEnd + ")" : "  (온도 센서는 이 PC에서 읽을 수 없음)"));
                SetResult("CPU 부하·발열", ok, verdict);
            });
        }

        /// <summary>
        /// Reads the first ACPI thermal zone, which reports tenths of a kelvin, and converts to
        /// whole Celsius. Example: 3132 becomes 313.2 - 273.15 = 40 after rounding, giving "40°C".
        /// </summary>
        private static string Temp()
        {
            CmdResult r = Sys.PowerShell(
                "$t = Get-CimInstance -Namespace root/wmi MSAcpi_ThermalZoneTemperature -EA SilentlyContinue | Select-Object -First 1; if($t){ [math]::Round($t.CurrentTemperature/10 - 273.15) }", 20000);
            int v;
            // Returns an empty string when there is no output, it is not an integer, or it falls
            // outside 1 to 119; callers use an empty string to mean that no sensor is available.
            return int.TryParse(r.Output.Trim(), out v) && v > 0 && v < 120 ? v + "°C" : "";
        }

        private void DiskTest()
        {
            RunBusy("디스크 속도 측정 중 (1~2분, 관리자 확인 창이 뜹니다)", () =>
            {
                // Runs three WinSAT disk passes on C (sequential read, sequential write, random
                // read) in one elevated PowerShell call, with a 10 minute timeout.
                CmdResult r = Sys.PowerShellElevated("winsat disk -seq -read -drive c; winsat disk -seq -write -drive c; winsat disk -ran -read -drive c", 600000);
                List<string> outs = new List<string>();
                double seqRead = 0;
                foreach (string raw in r.Output.Split('\n'))
                {
                    string line = raw.Trim();
                    // Only lines that begin with "> Disk" and mention MB/s are treated as result
                    // lines; everything else in the output is ignored.
                    if (!(line.StartsWith("> Disk") && line.Contains("MB/s"))) continue;
                    string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // The speed is the token just before "MB/s"; a line where "MB/s" is missing or
                    // is the first token is skipped.
                    int i = Array.IndexOf(p, "MB/s");
                    if (i < 1) continue;
                    double v;
                    // Invariant culture so a decimal point parses the same on any locale; if
                    // parsing fails v stays 0 and the entry is still listed.
                    double.TryParse(p[i - 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
                    // A Sequential line is labeled read or write by whether it contains Read; any
                    // non-sequential result line is labeled random read.
                    string what = line.Contains("Sequential") ? (line.Contains("Read") ? "연속 읽기" : "연속 쓰기") : "랜덤 읽기";
                    if (what == "연속 읽기") seqRead = v;
                    outs.Add(what + " " + v.ToString("0") + "MB/s");
                }
                // No result line found (for example, declined elevation) logs the raw output and
                // leaves the row unchanged.
                if (outs.Count == 0) { Log("✗ 측정하지 못했습니다: " + r.Output); return; }
                // Grading uses sequential read only. Example: 520 MB/s is at least 350 but below
                // 1500, so it is graded as SATA SSD level; below 80 is flagged for checking.
                string grade = seqRead >= 1500 ? "NVMe SSD 수준" : (seqRead >= 350 ? "SATA SSD 수준" : (seqRead >= 80 ? "HDD 수준" : "매우 느림 (점검 필요)"));
                string result = String.Join(", ", outs.ToArray()) + " (" + grade + ")";
                Log("✓ 디스크: " + result);
                // The row passes at 80 MB/s or more sequential read, matching the lowest
                // non-failing grade.
                SetResult("디스크 속도", seqRead >= 80, result);
            });
        }

        private void NetTest()
        {
            RunBusy("인터넷 확인 중", () =>
            {
                bool ok = false; long ms = -1;
                try { using (Ping p = new Ping()) { PingReply rep = p.Send(System.Configuration.ConfigurationManager.AppSettings["InternetTestHost1"] ?? "8.8.8.8", 2000); ok = rep.Status == IPStatus.Success; if (ok) ms = rep.RoundtripTime; } } catch { }
                // Falls back to a DNS lookup when ping fails, since ICMP can be blocked while the
                // connection works; in that case ms stays -1 and no latency is shown.
                if (!ok) { try { ok = Dns.GetHostAddresses("www.naver.com").Length > 0; } catch { } }
                // Describes every non-loopback adapter that is up, as Wi-Fi or wired, with
                // duplicates removed and joined by "+". The list does not say which adapter
                // carried the ping.
                string how = String.Join("+", NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "와이파이" : "유선").Distinct().ToArray())
                    + (ms >= 0 ? " " + ms + "ms" : "");
                Log(ok ? "✓ 인터넷 연결 정상 (" + how + ")" : "✗ 인터넷 연결 안 됨");
                SetResult("인터넷 (랜/와이파이)", ok, how);
            });
        }

        private void ScreenTest()
        {
            // Shown in order; the index starts at 0, matching the initial BackColor.
            Color[] colors = { Color.Black, Color.White, Color.Red, Color.Lime, Color.Blue, Color.Gray };
            int i = 0;
            using (Form f = new Form { FormBorderStyle = FormBorderStyle.None, WindowState = FormWindowState.Maximized, BackColor = colors[0], TopMost = true, KeyPreview = true, Cursor = Cursors.Hand })
            {
                Label tip = new Label { Text = "클릭 또는 스페이스 = 다음 색   ·   Esc = 끝", AutoSize = true, ForeColor = Color.Gray, BackColor = Color.Transparent, Location = new Point(20, 20), Font = Brand.F(11f) };
                f.Controls.Add(tip);
                // Advances to the next color and hides the hint after the first change; stepping
                // past the last color closes the form.
                Action next = () => { i++; if (i >= colors.Length) f.Close(); else { f.BackColor = colors[i]; tip.Visible = false; } };
                f.Click += (s, e) => next();
                tip.Click += (s, e) => next();
                // KeyPreview lets the form see keys first: Escape ends the test at once and any
                // other key advances.
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); else next(); };
                // Modal, so the log line below appears only after the color test is closed.
                f.ShowDialog(FindForm());
            }
            Log("화면 테스트를 마쳤습니다. 점(불량 화소)이나 빛샘이 있었으면 '불량'으로 고르고 비고에 위치를 적으세요.");
        }

        // 키보드 테스트: 6줄(79키)을 큼직하게. 제품별 차이(한/영 단일 키, 영한 한/영+한자,
        // 방향키 묶음형 등)는 확인한 키만 초록으로 바뀌므로 칸을 줘도 혼동이 없다.
        static readonly string[][] KeyRows = {
            new[] { "Escape","F1","F2","F3","F4","F5","F6","F7","F8","F9","F10","F11","F12","Delete" },
            new[] { "Oemtilde","D1","D2","D3","D4","D5","D6","D7","D8","D9","D0","OemMinus","Oemplus","Back" },
            new[] { "Tab","Q","W","E","R","T","Y","U","I","O","P","OemOpenBrackets","Oem6","Oem5" },
            new[] { "Capital","A","S","D","F","G","H","J","K","L","Oem1","Oem7","Return" },
            new[] { "LShiftKey","Z","X","C","V","B","N","M","Oemcomma","OemPeriod","OemQuestion","RShiftKey" },
            new[] { "LControlKey","LWin","LMenu","Space","HanjaMode","HangulMode","RMenu","RControlKey","Left","Up","Down","Right" }
        };
        /// <summary>
        /// Turns a Keys enum name into a short caption. Names not listed keep their text, except
        /// two-character names starting with D, so "D1" becomes "1" while "F1" and "Q" stay as they
        /// are.
        /// </summary>
        static string KeyLabel(string k)
        {
            switch (k)
            {
                case "Escape": return "Esc";
                case "Delete": return "Del";
                case "Oemtilde": return "`";
                case "OemMinus": return "-";
                case "Oemplus": return "=";
                case "Back": return "←Back";
                case "OemOpenBrackets": return "[";
                case "Oem6": return "]";
                case "Oem5": return "\\";
                case "Capital": return "Caps";
                case "Oem1": return ";";
                case "Oem7": return "'";
                case "Return": return "Enter";
                case "LShiftKey": case "RShiftKey": return "Shift";
                case "Oemcomma": return ",";
                case "OemPeriod": return ".";
                case "OemQuestion": return "/";
                case "LControlKey": case "RControlKey": return "Ctrl";
                case "LWin": return "Win";
                case "LMenu": case "RMenu": return "Alt";
                case "Space": return "Space";
                case "HanjaMode": return "한자";
                case "HangulMode": return "한/영";
                case "Left": return "◀";
                case "Up": return "▲";
                case "Down": return "▼";
                case "Right": return "▶";
            }
            return k.StartsWith("D") && k.Length == 2 ? k.Substring(1) : k;
        }

        private void KeyboardTest()
        {
            // Maps each virtual-key code to its on-screen cells; total counts distinct codes, and
            // pressed holds codes already seen.
            Dictionary<int, List<Label>> map = new Dictionary<int, List<Label>>();
            int total = 0;
            HashSet<int> pressed = new HashSet<int>();
            using (Form f = new Form { Text = "키보드 테스트 — 모든 키를 눌러보세요 (닫기: 창의 X)", StartPosition = FormStartPosition.CenterParent, Size = new Size(1000, 420), BackColor = Color.White, KeyPreview = true, Font = Brand.F(10), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false })
            {
                int y = 20;
                foreach (var row in KeyRows)
                {
                    int x = 20;
                    foreach (string key in row)
                    {
                        Keys kk;
                        // Names that are not valid Keys members are skipped, so they neither get a
                        // cell nor count toward the total.
                        if (!Enum.TryParse(key, out kk)) continue;
                        // Cell width: Space 220, the wide modifier and edit keys 90, others 60; x
                        // advances by width plus a 6 px gap.
                        int w = key == "Space" ? 220 : (key == "Back" || key == "Return" || key.Contains("Shift") || key == "Capital" || key == "Tab" ? 90 : 60);
                        Label l = new Label { Text = KeyLabel(key), TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle, Location = new Point(x, y), Size = new Size(w, 44), BackColor = Brand.BgAlt };
                        f.Controls.Add(l);
                        int code = (int)kk;
                        // The first cell for a code creates its list and adds one to total; a
                        // repeated code only adds another cell.
                        if (!map.ContainsKey(code)) { map[code] = new List<Label>(); total++; }
                        map[code].Add(l);
                        x += w + 6;
                    }
                    y += 52;
                }
                Label status = new Label { AutoSize = true, Location = new Point(20, y + 6), ForeColor = Brand.Muted, Text = "0 / " + total + " 키 확인" };
                f.Controls.Add(status);
                // Marks a code once: unknown codes and repeats are ignored, so the counter never
                // goes above total.
                Action<int> mark = (code) =>
                {
                    List<Label> labels;
                    if (!map.TryGetValue(code, out labels)) return;
                    if (!pressed.Add(code)) return;
                    foreach (Label l in labels) { l.BackColor = Brand.AccentLight; l.ForeColor = Brand.AccentDark; }
                    status.Text = pressed.Count + " / " + total + " 키 확인";
                };
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30 };
                // Every 30 ms it polls the physical state of each mapped key; the 0x8000 bit means
                // the key is down now. Polling the specific codes lets left and right Shift, Ctrl
                // and Alt cells be checked separately, which KeyDown reports only as generic keys.
                timer.Tick += (s, e) => { foreach (int c in map.Keys.ToList()) if ((GetAsyncKeyState(c) & 0x8000) != 0) mark(c); };
                // Swallows every key press so keys such as Enter, Space or Alt do not act on the
                // test window.
                f.KeyDown += (s, e) => { e.Handled = true; e.SuppressKeyPress = true; };
                // Polling runs only while the window is shown and is stopped on close; the timer
                // is disposed once ShowDialog returns.
                f.Shown += (s, e) => timer.Start();
                f.FormClosed += (s, e) => timer.Stop();
                f.ShowDialog(FindForm());
                timer.Dispose();
            }
            // Any code never seen down is listed by its caption in the log; the row note shows at
            // most the first 12.
            List<string> missing = map.Keys.Where(c => !pressed.Contains(c)).Select(c => KeyLabel(((Keys)c).ToString())).ToList();
            bool ok = missing.Count == 0;
            Log(ok ? "✓ 키보드: 모든 키 확인" : "키보드: 확인 안 된 키 " + missing.Count + "개 — " + String.Join(" ", missing.ToArray()));
            SetResult("키보드", ok, ok ? "전체 키 정상" : "미확인: " + String.Join(" ", missing.Take(12).ToArray()));
        }

        // ---------- 스피커: 좌/우 테스트톤 직접 생성 ----------
        private static byte[] Tone(bool left, bool right, int freq, double seconds)
        {
            // Writes a 16-bit stereo PCM WAV at 44,100 Hz: each frame holds 4 bytes, so the data
            // size is n*4 and the RIFF size is 36 plus that. Example: 1.2 seconds gives n = 52,920
            // frames and 211,680 data bytes.
            int rate = 44100, n = (int)(rate * seconds);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 4);
            // fmt chunk: length 16, format 1 (PCM), 2 channels.
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)2);
            // Byte rate is rate*4 and block align is 4, matching two 16-bit channels.
            w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 4);
            for (int i = 0; i < n; i++)
            {
                // Linear fade over 20 ms (882 samples) at both ends to avoid clicks; the middle of
                // the tone plays at full level.
                double env = Math.Min(1, Math.Min(i, n - i) / (rate * 0.02));
                // The peak of 12000 stays well below the 16-bit limit of 32767.
                short v = (short)(Math.Sin(2 * Math.PI * freq * i / rate) * 12000 * env);
                // The muted channel gets a zero sample, so the tone is heard on one side only.
                w.Write(left ? v : (short)0);
                w.Write(right ? v : (short)0);
            }
            return ms.ToArray();
        }

        private void SpeakerTest()
        {
            Log("스피커: 왼쪽 소리 → 오른쪽 소리 → 양쪽 소리 순서로 재생합니다.");
            // Runs on a background thread because PlaySync blocks until each tone ends.
            new Thread(() =>
            {
                try
                {
                    // Left at 440 Hz, then right at 660 Hz, then both at 550 Hz, each 1.2 seconds
                    // long with a 300 ms gap.
                    Tuple<bool, bool, int>[] plan = { Tuple.Create(true, false, 440), Tuple.Create(false, true, 660), Tuple.Create(true, true, 550) };
                    foreach (Tuple<bool, bool, int> p in plan)
                    {
                        using (MemoryStream ms = new MemoryStream(Tone(p.Item1, p.Item2, p.Item3, 1.2)))
                        using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(ms)) { player.PlaySync(); Thread.Sleep(300); }
                    }
                    // The yes/no question and the row update go through UI once playback is
                    // finished; the user's answer is the test result.
                    UI(() =>
                    {
                        DialogResult d = MessageBox.Show("왼쪽 → 오른쪽 → 양쪽 순서로 소리가 들렸나요?", "오로라PC 유틸리티", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        SetResult("스피커 (좌/우)", d == DialogResult.Yes, d == DialogResult.Yes ? "좌/우 정상" : "소리 이상");
                        Log(d == DialogResult.Yes ? "✓ 스피커 정상" : "✗ 스피커 이상 — 소리 장치 설정·드라이버·스피커 연결 확인");
                    });
                }
                catch (Exception ex) { Log("✗ 소리를 재생하지 못했습니다: " + ex.Message); }
            }) { IsBackground = true }.Start();
        }

        // ---------- 검수 리포트 ----------
        private static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// Used by the keyboard tester to read a key's current physical state by virtual-key code.
        /// </summary>
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Asks for an optional memo, gathers PC specifications with PowerShell inside RunBusy,
        /// then builds the HTML report, saves it to the desktop and opens it.
        /// </summary>
        private void SaveReport()
        {
            Form owner = FindForm();
            string memo = InputBox(owner, "검수 리포트", "메모 (고객명·매입가·특이사항 등, 비워도 됩니다)", "");
            // A null memo means the input box was cancelled, so no report is made; an empty memo
            // is allowed.
            if (memo == null) return;
            string purpose = cboPurpose.Text;
            // Copies the purpose and every row's name, result text and note before the busy work
            // starts, so later steps do not read the controls.
            List<string[]> items = rows.Select(r => new[] { r.Name, r.Result.Text, r.Note.Text }).ToList();
            string specText = "";
            // The second delegate reads specText, which the first assigns, so it relies on running
            // after the first finishes.
            RunBusy("검수 리포트 만드는 중", () =>
            {
                // Each output line is "label|value"; the leading blank line and any line without a
                // '|' are skipped when the table is built.
                specText = Sys.PowerShell(
                    "\n" +
                    "$cs = Get-CimInstance Win32_ComputerSystem; $os = Get-CimInstance Win32_OperatingSystem\n" +
                    "'모델|' + $cs.Manufacturer + ' ' + $cs.Model\n" +
                    "'시리얼|' + (Get-CimInstance Win32_BIOS).SerialNumber\n" +
                    "'CPU|' + ((Get-CimInstance Win32_Processor | ForEach-Object { $_.Name.Trim() }) -join ', ')\n" +
                    "'메모리|' + ('{0:N0} GB' -f ($cs.TotalPhysicalMemory/1GB))\n" +
                    "'그래픽|' + ((Get-CimInstance Win32_VideoController | ForEach-Object { $_.Name }) -join ', ')\n" +
                    "'저장장치|' + ((Get-PhysicalDisk -EA SilentlyContinue | ForEach-Object { $_.FriendlyName + ' ' + [math]::Round($_.Size/1GB) + 'GB' }) -join ', ')\n" +
                    "'윈도우|' + $os.Caption\n", 60000).Output;
            }, () =>
            {
                string logoData = "";
                // Embeds the logo as a base64 PNG data URI so the file works on its own; if saving
                // the image fails, the header has no image.
                try { using (MemoryStream ms = new MemoryStream()) { Brand.LogoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png); logoData = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray()); } } catch { }
                // These counts compare against the result item texts, so they depend on the
                // wording set in AddRow.
                int bad = items.Count(i => i[1] == "불량");
                int none = items.Count(i => i[1] == "미검사");
                StringBuilder html = new StringBuilder();
                html.Append("<!doctype html><html lang=ko><head><meta charset=utf-8><title>").Append(H(purpose)).Append(" 리포트</title>");
                html.Append("<style>body{font-family:'Malgun Gothic',sans-serif;color:#0f172a;background:#f3f7fb;margin:0;padding:24px}main{max-width:860px;margin:auto;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:28px}header{display:flex;align-items:center;gap:14px;border-bottom:3px solid #129EA8;padding-bottom:14px;margin-bottom:18px}header img{width:52px;height:52px}h1{font-size:22px;margin:0}header p{margin:2px 0 0;color:#5b6b82;font-size:13px}h2{font-size:15px;color:#0B7F89;margin:22px 0 6px}table{width:100%;border-collapse:collapse;font-size:13.5px}td,th{padding:7px 8px;border-bottom:1px solid #eef2f6;text-align:left;vertical-align:top}th{color:#5b6b82;font-weight:normal}td:first-child{width:170px}.ok{color:#0B7F89;font-weight:bold}.bad{color:#dc2626;font-weight:bold}.na{color:#94a3b8}.sum{font-size:16px;font-weight:bold}.memo{background:#dff6f8;border-radius:8px;padding:12px 14px;white-space:pre-wrap}.sign{margin-top:28px;display:flex;gap:40px;font-size:13px;color:#5b6b82}.sign div{flex:1;border-top:1px solid #cbd5e1;padding-top:6px}footer{margin-top:22px;color:#5b6b82;font-size:12.5px;border-top:1px solid #e2e8f0;padding-top:12px}@media print{body{background:#fff;padding:0}main{border:0}}</style></head><body><main>");
                html.Append("<header>" + (logoData.Length > 0 ? "<img src='" + logoData + "' alt=''>" : "") + "<div><h1>" + H(purpose) + " 리포트</h1><p>오로라PC · " + H(DateTime.Now.ToString("yyyy년 M월 d일 HH:mm")) + "</p></div></header>");
                // Defects take priority: any defective item makes the summary red; otherwise
                // untested items make it amber; otherwise it shows that every item is normal.
                html.Append("<p class=sum style='color:" + (bad > 0 ? "#dc2626" : (none > 0 ? "#b45309" : "#0B7F89")) + "'>" + (bad > 0 ? "불량 " + bad + "건" : (none > 0 ? "미검사 " + none + "건 (나머지 정상)" : "모든 항목 정상")) + "</p>");
                if (memo.Length > 0) html.Append("<div class=memo>" + H(memo) + "</div>");
                html.Append("<h2>PC 사양</h2><table>");
                foreach (string line in specText.Split('\n'))
                {
                    // Splits at the first '|' only, so a value that contains '|' stays whole.
                    string[] kv = line.Trim().Split(new[] { '|' }, 2);
                    if (kv.Length == 2) html.Append("<tr><td>" + H(kv[0]) + "</td><td>" + H(kv[1]) + "</td></tr>");
                }
                html.Append("</table>");
                html.Append("<h2>검수 결과</h2><table><tr><th>항목</th><th>결과</th><th>비고</th></tr>");
                foreach (string[] i in items)
                {
                    // Results map to CSS classes: normal gives ok, defective gives bad, and
                    // untested or not applicable gives na; all user text is escaped through H.
                    html.Append("<tr><td>" + H(i[0]) + "</td><td class=" + (i[1] == "정상" ? "ok" : (i[1] == "불량" ? "bad" : "na")) + ">" + H(i[1]) + "</td><td>" + H(i[2]) + "</td></tr>");
                }
                html.Append("</table><div class=sign><div>검수자</div><div>고객 확인</div></div>");
                html.Append("<footer><b>오로라PC</b> · " + "010-0000-0000" + " · " + "shop.example" + "<br>" + H("서울 예시구 예시로 1, 101호") + "</footer></main></body></html>");
                try
                {
                    // The name is the purpose without spaces, the machine name and a
                    // minute-resolution timestamp, so a second save within the same minute
                    // overwrites the first file.
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), purpose.Replace(" ", "") + "_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html");
                    // UTF8Encoding(true) writes a byte order mark along with the charset meta tag,
                    // so Korean text is read correctly.
                    File.WriteAllText(path, html.ToString(), new UTF8Encoding(true));
                    Log("✓ 리포트 저장: " + path);
                    Sys.OpenShell(path);
                }
                catch (Exception ex) { Log("✗ 저장 실패: " + ex.Message); }
            });
        }
    }
}
