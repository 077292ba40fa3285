/*
 * Builds a Windows Forms page that runs an embedded PowerShell script over the System and
 * Application event logs for a chosen number of days and shows what it finds. The script prints
 * one pipe-delimited line per event, then a minidump count line and a final DONE marker. Analyze
 * runs the script and parses those lines into the shared rows list. Summarize then groups rows
 * into one summary line per category, and ShowDetail lists the rows for whichever summary line is
 * selected. CopyText reads only the summary list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace NorneRia {
    // 윈도우에 기록된 최근 문제(블루스크린·전원 강제 꺼짐·디스크/드라이버 오류)를 모아 정리하고, 원인을 풀어서 설명합니다.
    public class EventsView : ToolView {
        /// <summary>
        /// The script takes the day count as $days. Q queries each provider name separately and
        /// drops any provider that throws, so a missing log source yields no lines instead of
        /// failing the run. O writes "E|category|time|text", with CR, LF and '|' in the text
        /// replaced by spaces, so the text can never add fields. When no text block is given, the
        /// text is the message's first line.
        /// </summary>
        const string Ps = @"
param($days)
$d = (Get-Date).AddDays(-$days)
function Q($h){ $out = @(); foreach($p in @($h.ProviderName)){ $x = $h.Clone(); $x.ProviderName = $p; $x.StartTime = $d; try { $out += @(Get-WinEvent -FilterHashtable $x -ErrorAction Stop) } catch {} }; $out }
function O($cat,$ev,$text){ foreach($e in $ev){ $t = if($text){ & $text $e } else { ($e.Message -split ""`n"")[0] }; 'E|' + $cat + '|' + $e.TimeCreated.ToString('yyyy-MM-dd HH:mm') + '|' + ($t -replace '[\r\n|]',' ') } }
O 'BSOD' (Q @{LogName='System'; ProviderName='Microsoft-Windows-WER-SystemErrorReporting'; Id=1001}) { param($e) if($e.Message -match '0x[0-9a-fA-F]{8}'){ $matches[0] } else { '' } }
O 'BSOD' (Q @{LogName='System'; ProviderName='EventLog'; Id=1001}) { param($e) if($e.Message -match '0x[0-9a-fA-F]{8}'){ $matches[0] } else { '' } }
O 'POWER' (Q @{LogName='System'; ProviderName='Microsoft-Windows-Kernel-Power'; Id=41}) { param($e) 'bug=' + ('0x{0:x8}' -f [int64]$e.Properties[0].Value) }
O 'DISK' (Q @{LogName='System'; ProviderName='disk'; Id=7,51,153; Level=1,2,3}) $null
O 'DISK' (Q @{LogName='System'; ProviderName='Ntfs','Microsoft-Windows-Ntfs'; Id=55; Level=1,2}) $null
O 'DISK' (Q @{LogName='System'; ProviderName='stornvme','storahci','iaStorA','iaStorAC'; Id=129,11; Level=1,2,3}) $null
O 'WHEA' (Q @{LogName='System'; ProviderName='Microsoft-Windows-WHEA-Logger'; Level=1,2,3}) $null
O 'GPU' (Q @{LogName='System'; ProviderName='Display'; Id=4101}) $null
O 'APP' (Q @{LogName='Application'; ProviderName='Application Error'; Id=1000}) { param($e) [string]$e.Properties[0].Value }
O 'APPHANG' (Q @{LogName='Application'; ProviderName='Application Hang'; Id=1002}) { param($e) [string]$e.Properties[0].Value }
O 'UPDATE' (Q @{LogName='System'; ProviderName='Microsoft-Windows-WindowsUpdateClient'; Id=20}) { param($e) [string]$e.Properties[0].Value }
try { $md = @(Get-ChildItem ""$env:SystemRoot\Minidump\*.dmp"" -EA Stop | Where-Object { $_.LastWriteTime -gt $d }); 'M|' + $md.Count } catch {}
'DONE'
";

        /// <summary>
        /// Summary rows carry their category code in Tag; ShowDetail uses that Tag to pull matching
        /// rows.
        /// </summary>
        readonly ListView list = MakeList("구분", 170, "횟수", 60, "최근 발생", 130, "내용 / 추정 원인", 520);
        readonly ListView detail = MakeList("시각", 140, "구분", 140, "내용", 600);
        readonly ComboBox cboDays = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        /// <summary>
        /// Cleared at the start of each Analyze and read later by Summarize and ShowDetail; the
        /// time string is "yyyy-MM-dd HH:mm", so sorting it as text also sorts by time.
        /// </summary>
        readonly List<string[]> rows = new List<string[]>();     // cat, time, text

        public EventsView() {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            cboDays.Items.AddRange(new object[] { "최근 7일", "최근 30일", "최근 90일" });
            // Index 1 (30 days) is the default; Analyze maps index 0 to 7, index 2 to 90 and
            // anything else to 30.
            cboDays.SelectedIndex = 1;

            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White,
                Padding = new Padding(12, 12, 12, 8), Margin = new Padding(0, 0, 10, 10), WrapContents = false };
            cboDays.Margin = new Padding(0, 5, 10, 0); top.Controls.Add(cboDays);
            top.Controls.Add(Btn("기록 분석", true, Analyze));
            top.Controls.Add(Btn("결과 복사", false, CopyText));
            top.Controls.Add(Btn("메모리 진단 예약", false, MemTest));
            top.Controls.Add(Btn("이벤트 뷰어", false,
                () => Sys.OpenShell("eventvwr.msc", null)));
            layout.Controls.Add(top, 0, 0);

            layout.Controls.Add(Card("요약 (항목을 누르면 아래에 상세 기록)", list), 0, 1);
            layout.Controls.Add(Card("상세 기록", detail), 0, 2);
            layout.Controls.Add(Card("작업 기록", LogBox), 0, 3);
            Controls.Add(layout);

            list.SelectedIndexChanged += delegate { ShowDetail(); };
            // Opening the view starts an analysis, so results appear without pressing the button.
            Load += delegate { Analyze(); };
        }

        static string CatName(string c) {
            switch (c) {
                case "BSOD": return "블루스크린";
                case "POWER": return "갑작스런 꺼짐/재부팅";
                case "DISK": return "디스크 오류";
                case "WHEA": return "하드웨어 오류";
                case "GPU": return "그래픽 드라이버 멈춤";
                case "APP": return "프로그램 충돌";
                case "APPHANG": return "프로그램 응답 없음";
                case "UPDATE": return "윈도우 업데이트 실패";
                default: return c;
            }
        }

        void Analyze() {
            // For example, SelectedIndex 2 gives days = 90, which becomes both the script argument
            // and the label text.
            int days = cboDays.SelectedIndex == 0 ? 7 : cboDays.SelectedIndex == 2 ? 90 : 30;
            rows.Clear(); list.Items.Clear(); detail.Items.Clear();
            // 로그(Get-WinEvent)는 컴퓨터·기간에 따라 5~40초 걸릴 수 있어, 지나치게 짧은 시간 제한으로 잘리지 않게 넉넉히 둡니다.
            string output = string.Empty;
            RunBusy("최근 " + days + "일 윈도우 기록 분석 중 (10~30초)", delegate {
                // 지정한 일수를 파라미터로 넘겨, 설정된 기간에 맞춰 실제 로그를 모두 읽습니다.
                output = Sys.PowerShell("& { " + Ps + " } " + days, 180000).Output; }, delegate {
                // Stays -1 when no "M|" line arrives, for example when the Minidump folder cannot
                // be read; Summarize only shows a dump row for a count above 0.
                int dumps = -1;
                foreach (string line in output.Split('\n')) {
                    string t = line.TrimEnd('\r');
                    // Splitting into at most 4 parts keeps the text intact; lines with fewer
                    // fields are skipped.
                    if (t.StartsWith("E|")) { string[] p = t.Split(new[] { '|' }, 4); if (p.Length == 4) rows.Add(new[] { p[1], p[2], p[3].Trim() }); }
                    else if (t.StartsWith("M|")) int.TryParse(t.Substring(2), out dumps);
                }
                // Without the DONE marker the raw output is logged and no summary is built, even
                // if some rows were parsed.
                if (!output.Contains("DONE")) { Log("✗ 윈도우 기록을 읽지 못했습니다: " + output); return; }
                Summarize(days, dumps); });
        }

        void Summarize(int days, int dumps) {
            list.BeginUpdate();
            int problems = 0;
            string[] order = new[] { "BSOD", "POWER", "WHEA", "DISK", "GPU", "UPDATE", "APP", "APPHANG" };
            foreach (string cat in order) {
                // Newest first, so ev[0][1] is the most recent time shown in the summary.
                var ev = rows.Where(x => x[0] == cat).OrderByDescending(x => x[1]).ToList();
                if (ev.Count == 0) continue;
                string desc = Describe(cat, ev);
                // APP, APPHANG and UPDATE are warnings (1); other categories are errors (2),
                // except a single POWER event, which is downgraded. For example, 3 BSOD, 1 POWER
                // and 5 APP events give problems = 1, because problems counts categories, not
                // events.
                int severity = (cat == "APP" || cat == "APPHANG" || cat == "UPDATE") ? 1 : 2;
                if (cat == "POWER" && ev.Count < 2) severity = 1;
                if (severity == 2) problems++;
                var it = new ListViewItem(new[] { CatName(cat), ev.Count.ToString(), ev[0][1], desc }) {
                    Tag = cat, ForeColor = severity == 2 ? Brand.Error : Brand.Warn
                };
                list.Items.Add(it);
            }
            // The dump row has no Tag, so selecting it leaves the detail list empty.
            if (dumps > 0)
                list.Items.Add(new ListViewItem(new[] { "블루스크린 덤프 파일", dumps.ToString(), "",
                    @"C:\Windows\Minidump 에 저장됨 — 정밀 분석(WinDbg·BlueScreenView)에 사용" }) { ForeColor = Brand.Muted });
            // Shown only when no category matched and there is no dump row.
            if (list.Items.Count == 0)
                list.Items.Add(new ListViewItem(new[] { "문제 없음", "", "",
                    "최근 " + days + "일 동안 기록된 심각한 오류가 없습니다." }) { ForeColor = Brand.AccentDark });
            list.EndUpdate();
            Log(problems > 0 ? "✗ 점검이 필요한 항목 " + problems + "개를 찾았습니다. 빨간 줄을 눌러 상세 기록을 확인하세요."
                             : "✓ 분석 완료. 심각한 하드웨어/시스템 오류 기록은 없습니다.");
            // Selecting the first row raises SelectedIndexChanged, which fills the detail list.
            if (list.Items.Count > 0) list.Items[0].Selected = true;
        }

        static string Describe(string cat, List<string[]> r) {
            switch (cat) {
                case "BSOD":
                    // Codes are lowercased, empty ones dropped, and the three most frequent kept;
                    // a count suffix appears only above 1. For example, three "0x0000001a" and one
                    // "0x00000050" give "0x0000001a <Stop text> (3회)  /  0x00000050 <Stop text>".
                    var stops = r.Select(x => x[2].ToLower()).Where(c => c.Length > 0).GroupBy(c => c).OrderByDescending(g => g.Count()).Take(3)
                        .Select(g => g.Key + (Stop.ContainsKey(g.Key) ? " " + Stop[g.Key] : "") + (g.Count() > 1 ? " (" + g.Count() + "회)" : ""));
                    return string.Join("  /  ", stops.ToArray());
                case "POWER":
                    // Texts ending in "0x00000000" count as power cuts and the rest as reboots
                    // after a blue screen. For example, 3 events with 2 zeros give "…끊김 2회 …
                    // 블루스크린 후 재부팅 1회".
                    int hard = r.Count(x => x[2].EndsWith("0x00000000"));
                    return (hard > 0 ? "전원이 갑자기 끊김 " + hard + "회 (정전·파워서플라이·전원 버튼 강제 종료·발열 확인)  " : "")
                         + (r.Count - hard > 0 ? "블루스크린 후 재부팅 " + (r.Count - hard) + "회" : "");
                case "WHEA":
                    return "CPU·메모리·메인보드·PCIe 장치가 보고한 하드웨어 오류. 오버클럭 해제, 파워·발열 점검 필요";
                case "DISK":
                    return "디스크 읽기/쓰기 오류 또는 응답 지연. 데이터 백업 후 디스크 교체·SATA 케이블 점검 권장";
                case "GPU":
                    return "그래픽 드라이버가 멈췄다 복구됨. 그래픽 드라이버 재설치, 그래픽카드 발열·파워 점검";
                case "UPDATE":
                    return "업데이트 설치 실패. '빠른 정리·복구 → 윈도우 업데이트 오류 복구' 권장";
                case "APP": case "APPHANG":
                    // Groups by the script's first event property and keeps the top four, as "name
                    // N회".
                    var apps = r.GroupBy(x => x[2]).OrderByDescending(g => g.Count()).Take(4).Select(g => g.Key + " " + g.Count() + "회");
                    return string.Join(", ", apps.ToArray());
            }
            return string.Empty;
        }

        void ShowDetail() {
            detail.Items.Clear();
            // Ignores rows without a string Tag, such as the dump row.
            if (list.SelectedItems.Count == 0 || !(list.SelectedItems[0].Tag is string)) return;
            string cat = (string)list.SelectedItems[0].Tag;
            // Shows at most the 200 newest rows of the selected category.
            foreach (string[] x in rows.Where(x => x[0] == cat).OrderByDescending(x => x[1]).Take(200)) {
                string text = x[2];
                if (cat == "BSOD" && Stop.ContainsKey(text.ToLower())) text = text + "  " + Stop[text.ToLower()];
                // Replaces the "bug=" text with a label, using the same zero-code rule as
                // Describe.
                if (cat == "POWER") text = text.EndsWith("0x00000000") ? "전원 끊김 / 강제 종료" : "블루스크린 후 재부팅 (" + text.Replace("bug=", "") + ")";
                detail.Items.Add(new ListViewItem(new[] { x[1], CatName(cat), text }));
            }
        }

        void CopyText() {
            if (list.Items.Count == 0) { Info("먼저 분석을 실행하세요."); return; }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[누리PC 문제 기록 분석] " + Environment.MachineName + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  (" + cboDays.Text + ")");
            foreach (ListViewItem it in list.Items)
                sb.AppendLine("- " + it.SubItems[0].Text + (it.SubItems[1].Text.Length > 0 ? " " + it.SubItems[1].Text + "회" : "")
                    + (it.SubItems[2].Text.Length > 0 ? " (최근 " + it.SubItems[2].Text + ")" : "") + ": " + it.SubItems[3].Text);
            try { Clipboard.SetText(sb.ToString()); Log("결과를 복사했습니다."); }
            catch (Exception e) { Log("복사 실패: " + e.Message); }
        }

        void MemTest() {
            if (!Confirm("윈도우 메모리 진단을 실행합니다. '지금 다시 시작하여 문제 확인'을 고르면 재부팅 후 10~20분간 램을 검사합니다.\n" +
                         "결과는 다음 로그인 때 알림으로 표시됩니다.\n진행할까요?", false)) return;
            // Runs only after the user confirms.
            Sys.OpenShell("mdsched.exe", null);
        }

        // 자주 나오는 블루스크린 정지 코드의 한국어 풀이
        static readonly Dictionary<string, string> Stop = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"0x0000001a", "메모리 관리 오류 → 램 불량 가능성 높음 (메모리 진단 권장)"},
            {"0x00000050", "잘못된 메모리 접근 → 램 또는 드라이버"},
            {"0x0000000a", "드라이버/램 문제 (IRQL)"},
            {"0x000000d1", "드라이버 문제 (랜·와이파이·USB 드라이버 등)"},
            {"0x0000007e", "드라이버·시스템 예외"},
            {"0x0000008e", "드라이버·램 예외"},
            {"0x0000003b", "시스템 서비스 예외 → 그래픽/백신 드라이버"},
            {"0x00000124", "하드웨어 오류(WHEA) → CPU·파워·오버클럭·발열"},
            {"0x00000133", "DPC 감시 시간 초과 → 드라이버·SSD 펌웨어"},
            {"0x00000116", "그래픽 드라이버 응답 없음 → 그래픽 드라이버/그래픽카드"},
            {"0x00000117", "그래픽 드라이버 응답 없음 → 그래픽 드라이버/그래픽카드"},
            {"0x000000ef", "중요 프로세스 종료 → 시스템 파일 손상·디스크"},
            {"0x0000007a", "페이지 파일 읽기 실패 → 디스크·SATA 케이블 불량"},
            {"0x000000f4", "중요 프로세스 종료 → 디스크 불량 가능성"},
            {"0x00000139", "커널 보안 검사 실패 → 드라이버·램"},
            {"0x0000009f", "전원 상태 드라이버 오류 → 절전 관련 드라이버"},
            {"0x000000c2", "잘못된 메모리 할당 → 드라이버"},
            {"0x00000101", "CPU 응답 없음 → CPU·메인보드·오버클럭"},
            {"0x0000009c", "하드웨어 검사 오류 → CPU·메인보드"},
        };
    }
}
