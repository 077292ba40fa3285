/*
 * Reads Windows Update status and lets the user change a few update settings. Scan runs one
 * PowerShell script that prints pipe-separated lines tagged V, R, P, A, D, E, H and F, followed by
 * a final DONE. Show parses those lines into the four status labels, the history list and the
 * installed-update list. Pause, Resume, SetActiveHours, ToggleDriver and Uninstall each ask the
 * user to confirm, build a script and pass it to Elevated, which logs the script's OK|, ERR| and
 * MSG| lines and rescans. ToggleDriver's direction comes from the driverOff field that Show sets,
 * and Uninstall reads the Fix stored in the selected row's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NorneRia {
    /// <summary>
    /// View laying out a status card, the history and installed-update lists, two action rows and
    /// the shared log box in a single four-row table.
    /// </summary>
    public class UpdateView : ToolView {
        const string UxKey = @"HKLM:\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
        const string PolKey = @"HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        /// <summary>
        /// Green used for the check-marked good states; Show also compares lblLast.ForeColor
        /// against it to decide whether a failure count should turn the label to the warning
        /// colour.
        /// </summary>
        static readonly Color Ok = Color.FromArgb(22, 128, 61);

        readonly Label lblVer = Line(true);
        readonly Label lblLast = Line(false);
        readonly Label lblReboot = Line(false);
        readonly Label lblState = Line(false);
        /// <summary>
        /// Column order is date, result, title, error code, hint; the double-click handler reads
        /// SubItems 0 to 4 by these positions and Show fills them in the same order.
        /// </summary>
        readonly ListView histList = MakeList("날짜", 118, "결과", 70, "업데이트", 330, "오류 코드", 92, "쉬운 설명", 420);
        /// <summary>
        /// Columns are KB, kind, install date; each row's Tag holds the Fix it was built from,
        /// which Uninstall reads back.
        /// </summary>
        readonly ListView fixList = MakeList("KB 번호", 96, "종류", 110, "설치일", 92);
        readonly ComboBox cbWeeks = Combo(78);
        readonly ComboBox cbStart = Combo(66);
        readonly ComboBox cbEnd = Combo(66);
        Button btnDriver;
        /// <summary>
        /// Mirrors the driver policy value from the last successful scan and decides whether the
        /// driver button turns the policy on or off.
        /// </summary>
        bool driverOff;

        public UpdateView() {
            // These week counts, in this order, must match the array Pause indexes with
            // cbWeeks.SelectedIndex.
            foreach (int weeks in new[] { 1, 2, 4, 5 }) cbWeeks.Items.Add(weeks + "주");
            cbWeeks.SelectedIndex = 0;
            // Each combo index equals its hour (0 to 23), so SetActiveHours uses SelectedIndex
            // directly as the hour and Show sets it straight from the registry values.
            for (int h = 0; h < 24; h++) { cbStart.Items.Add(h + "시"); cbEnd.Items.Add(h + "시"); }
            cbStart.SelectedIndex = 8;
            cbEnd.SelectedIndex = 23;

            var split = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            // A fixed 140 px status row, the two lists at 62% of the leftover height, a fixed 206
            // px action row, and the log at the remaining 38%.
            split.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            split.RowStyles.Add(new RowStyle(SizeType.Absolute, 206));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 38));

            var statusBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            statusBox.Controls.AddRange(new Control[] { lblVer, lblLast, lblReboot, lblState });

            var row1 = Row();
            row1.Controls.Add(Btn("다시 검사", false, () => Scan()));
            row1.Controls.Add(Btn("업데이트 확인", true, CheckNow));
            row1.Controls.Add(Btn("업데이트 기록 화면", false, () => Sys.OpenShell("ms-settings:windowsupdate-history", null)));
            row1.Controls.Add(Btn("선택한 업데이트 제거", false, Uninstall));
            btnDriver = Btn("드라이버 자동 업데이트 끄기", false, ToggleDriver);
            row1.Controls.Add(btnDriver);

            var row2 = Row();
            row2.Controls.Add(Cap("업데이트 일시 중지"));
            row2.Controls.Add(cbWeeks);
            row2.Controls.Add(Btn("일시 중지", false, Pause));
            row2.Controls.Add(Btn("일시 중지 해제", false, Resume));
            row2.Controls.Add(Cap("    사용 시간"));
            row2.Controls.Add(cbStart);
            row2.Controls.Add(Cap("부터"));
            row2.Controls.Add(cbEnd);
            row2.Controls.Add(Cap("까지"));
            row2.Controls.Add(Btn("사용 시간 적용", false, SetActiveHours));
            Actions.Add(cbWeeks); Actions.Add(cbStart); Actions.Add(cbEnd);

            var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            actions.Controls.Add(row1);
            actions.Controls.Add(row2);
            actions.Controls.Add(Hint("사용 시간에는 윈도우가 업데이트 때문에 저절로 다시 시작하지 않습니다(최대 18시간). 업데이트 제거는 오른쪽 '설치된 업데이트'에서 고른 뒤 누르세요. 일시 중지·제거·사용 시간·드라이버 설정은 관리자 권한 확인 창이 뜹니다.", 900));
            actions.Controls.Add(Hint("→ 업데이트가 계속 실패하거나 다운로드가 멈춰 있으면 왼쪽 메뉴 [빠른 정리·복구] 화면의 '윈도우 업데이트 오류 복구'를 실행해 보세요.", 900));

            split.Controls.Add(Card("현재 상태", statusBox), 0, 0);
            // GetControlFromPosition fetches the card just placed at column 0, row 0 so it can
            // span both columns.
            split.SetColumnSpan(split.GetControlFromPosition(0, 0), 2);
            split.Controls.Add(Card("최근 업데이트 기록 (최대 50개)", histList), 0, 1);
            split.Controls.Add(Card("설치된 업데이트 (제거할 때 선택)", fixList), 1, 1);
            var actCard = Card("업데이트 관리", actions);
            split.Controls.Add(actCard, 0, 2);
            split.SetColumnSpan(actCard, 2);
            var logCard = Card("작업 기록", LogBox);
            split.Controls.Add(logCard, 0, 3);
            split.SetColumnSpan(logCard, 2);
            Controls.Add(split);

            histList.ShowItemToolTips = true;
            // Builds a message with the title first, then date and result, adding the error code
            // and hint only when those cells are non-empty.
            histList.DoubleClick += (s, e) => {
                if (histList.SelectedItems.Count == 0) return;
                var it = histList.SelectedItems[0];
                Info(it.SubItems[2].Text + "\n\n날짜: " + it.SubItems[0].Text + "\n결과: " + it.SubItems[1].Text
                    + (it.SubItems[3].Text.Length > 0 ? "\n오류 코드: " + it.SubItems[3].Text : "")
                    + (it.SubItems[4].Text.Length > 0 ? "\n\n" + it.SubItems[4].Text : ""));
            };

            // Runs the read-only scan as soon as the view loads.
            Load += (s, e) => { Log("윈도우 업데이트 관리: 현재 상태를 확인합니다. (확인만 하며 아무것도 바꾸지 않습니다)"); Scan(); };
        }

        /// <summary>
        /// Only the version label is bold, and it shows the checking text until Show replaces it.
        /// </summary>
        static Label Line(bool bold) {
            return new Label {
                AutoSize = true, Font = Brand.F(bold ? 10.5f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = Brand.Text, Margin = new Padding(0, 0, 0, 4), Text = bold ? "검사 중…" : ""
            };
        }

        static ComboBox Combo(int width) {
            return new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = width,
                Font = Brand.F(9.5f, FontStyle.Regular), Margin = new Padding(0, 3, 6, 0)
            };
        }

        static Label Cap(string text) {
            return new Label {
                Text = text, AutoSize = true, Font = Brand.F(9.5f, FontStyle.Regular),
                ForeColor = Brand.Text, Margin = new Padding(0, 8, 6, 0)
            };
        }

        static FlowLayoutPanel Row() {
            return new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true, Margin = new Padding(0, 0, 0, 6) };
        }

        static void Set(Label l, string text, Color c) { l.Text = text; l.ForeColor = c; }

        // ── 검사 ──
        void Scan() {
            // o is captured by both delegates: the work delegate fills it with the script output,
            // or an empty string when Output is null, and the follow-up hands it to Show.
            string o = "";
            RunBusy("윈도우 업데이트 상태 확인 중", () => {
                // Helper C turns pipes, CR and LF into spaces so no value can break the one-line,
                // pipe-separated format. Each data source sits in its own try, so a failing source
                // prints an E line and the rest still run. History is capped at the 50 entries
                // QueryHistory returns from index 0, dates are printed in invariant local time,
                // and HResult is printed as 0x plus eight hex digits. The script runs with a
                // 120000 ms timeout.
                o = Sys.PowerShell(
@"
function C($s) { return ([string]$s) -replace '[\|\r\n]', ' ' }
try {
  $cv = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion' -EA Stop
  $cap = ''
  try { $cap = (Get-CimInstance Win32_OperatingSystem -EA Stop).Caption } catch { $cap = $cv.ProductName }
  $dv = $cv.DisplayVersion; if (-not $dv) { $dv = $cv.ReleaseId }
  'V|' + (C $cap) + '|' + (C $dv) + '|' + (C $cv.CurrentBuild) + '|' + (C $cv.UBR)
} catch { 'E|버전 정보: ' + (C $_.Exception.Message) }
$r1 = '0'; $r2 = '0'; $r3 = '0'
if (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') { $r1 = '1' }
if (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') { $r2 = '1' }
$pf = (Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager' -Name PendingFileRenameOperations -EA SilentlyContinue).PendingFileRenameOperations
if ($pf) { $r3 = '1' }
'R|' + $r1 + '|' + $r2 + '|' + $r3
$ux = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings' -EA SilentlyContinue
'P|' + (C $ux.PauseUpdatesExpiryTime)
'A|' + (C $ux.ActiveHoursStart) + '|' + (C $ux.ActiveHoursEnd)
$dp = (Get-ItemProperty 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate' -Name ExcludeWUDriversInQualityUpdate -EA SilentlyContinue).ExcludeWUDriversInQualityUpdate
if ($dp -eq 1) { 'D|1' } else { 'D|0' }
try {
  $s = New-Object -ComObject Microsoft.Update.Session
  $se = $s.CreateUpdateSearcher()
  $n = $se.GetTotalHistoryCount()
  if ($n -gt 50) { $n = 50 }
  if ($n -gt 0) {
    foreach ($h in $se.QueryHistory(0, $n)) {
      if (-not $h.Title) { continue }
      $d = ''
      try { $d = ([datetime]$h.Date).ToLocalTime().ToString('yyyy-MM-dd HH:mm', [Globalization.CultureInfo]::InvariantCulture) } catch { }
      $hx = ''
      try { $hx = '0x{0:X8}' -f ([int]$h.HResult) } catch { }
      'H|' + $d + '|' + [int]$h.ResultCode + '|' + $hx + '|' + [int]$h.Operation + '|' + (C $h.Title)
    }
  }
} catch { 'E|업데이트 기록: ' + (C $_.Exception.Message) }
try {
  Get-HotFix -EA Stop | ForEach-Object {
    $d = ''
    try { if ($_.InstalledOn) { $d = ([datetime]$_.InstalledOn).ToString('yyyy-MM-dd', [Globalization.CultureInfo]::InvariantCulture) } } catch { }
    'F|' + (C $_.HotFixID) + '|' + (C $_.Description) + '|' + $d
  }
} catch { 'E|설치된 업데이트 목록: ' + (C $_.Exception.Message) }
'DONE'
", 120000).Output ?? "";
            }, () => Show(o));
        }

        /// <summary>
        /// Output without DONE (empty, timed out or cut off) is treated as a failed scan: the
        /// labels are blanked, the raw text is logged, and driverOff keeps its previous value.
        /// </summary>
        void Show(string o) {
            histList.Items.Clear(); fixList.Items.Clear();
            if (!o.Contains("DONE")) {
                Set(lblVer, "✗ 업데이트 상태를 확인하지 못했습니다.", Brand.Error);
                lblLast.Text = lblReboot.Text = lblState.Text = "";
                Log("✗ 확인 실패: " + o);
                return;
            }
            var hists = new List<Hist>();
            var fixes = new List<Fix>();
            string pauseUntil = "", actStart = "", actEnd = "";
            bool reboot = false, cbsReboot = false, pendReboot = false;
            // Reset before parsing, so a scan with no D line reads as drivers on.
            driverOff = false;
            // Each line is split on '|'. Lines with an unknown tag or too few fields match no
            // branch and are skipped, which drops blank lines and stray text.
            foreach (var raw in o.Split('\n')) {
                var line = raw.TrimEnd('\r');
                var f = line.Split('|');
                if (f[0] == "V" && f.Length >= 5) {
                    // Joins build and UBR with a dot: "22631" and "3880" give "22631.3880", and an
                    // empty UBR leaves just "22631".
                    string bld = f[3] + (f[4].Trim().Length > 0 ? "." + f[4].Trim() : "");
                    Set(lblVer, f[1].Trim() + (f[2].Trim().Length > 0 ? "  ·  버전 " + f[2].Trim() : "") + "  ·  빌드 " + bld, Brand.Text);
                } else if (f[0] == "R" && f.Length >= 4) {
                    reboot = f[1] == "1"; cbsReboot = f[2] == "1"; pendReboot = f[3] == "1";
                } else if (f[0] == "P" && f.Length >= 2) {
                    pauseUntil = f[1].Trim();
                } else if (f[0] == "A" && f.Length >= 3) {
                    actStart = f[1].Trim(); actEnd = f[2].Trim();
                } else if (f[0] == "D" && f.Length >= 2) {
                    driverOff = f[1].Trim() == "1";
                } else if (f[0] == "E" && f.Length >= 2) {
                    Log("⚠ 일부 정보를 읽지 못했습니다 — " + f[1]);
                } else if (f[0] == "F" && f.Length >= 4) {
                    fixes.Add(new Fix { Kb = f[1].Trim(), Desc = f[2].Trim(), Date = f[3].Trim() });
                } else if (f[0] == "H" && f.Length >= 6) {
                    // The title is rejoined from field 5 onward, so any extra '|' in it does not
                    // cut the title short.
                    var h = new Hist { Hex = f[3].Trim(), Title = string.Join("|", f, 5, f.Length - 5).Trim() };
                    // A field that fails to parse leaves 0, which shows as unknown result and
                    // matches neither the install nor the removal operation.
                    int.TryParse(f[2], out h.Result); int.TryParse(f[4], out h.Op);
                    DateTime dt;
                    // When parsing fails, dt is DateTime.MinValue (year 1), so the year > 2000
                    // test also rejects it. Records without a date cannot take part in the
                    // repaired check or the last-install date.
                    h.HasDate = DateTime.TryParseExact(f[1].Trim(), "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt) && dt.Year > 2000;
                    h.Date = dt;
                    // Takes the first "KB" followed by 6 to 8 digits, ignoring case, and
                    // upper-cases it: a title containing "(kb1234567)" gives "KB1234567"; with no
                    // match Kb stays empty.
                    var m = Regex.Match(h.Title, @"KB\d{6,8}", RegexOptions.IgnoreCase);
                    h.Kb = m.Success ? m.Value.ToUpperInvariant() : "";
                    hists.Add(h);
                }
            }

            int failed = 0;
            histList.BeginUpdate();
            // Newest first; undated records sort as MinValue and end up at the bottom.
            foreach (var x in hists.OrderByDescending(x => x.HasDate ? x.Date : DateTime.MinValue)) {
                // Result 4 and 5 count as bad. The labels map 2 to success, 3 to partial, 1 to in
                // progress and anything else to unknown. Op 2 rows are relabelled as removals.
                bool bad = x.Result == 4 || x.Result == 5;
                string res = x.Result == 2 ? "성공" : x.Result == 3 ? "일부 성공" : x.Result == 4 ? "실패" : x.Result == 5 ? "중단됨" : x.Result == 1 ? "진행 중" : "알 수 없음";
                if (x.Op == 2) res = "제거 " + (bad ? "실패" : "됨");
                string hint = "";
                Color col = x.Result == 2 ? Brand.Text : x.Result == 3 ? Brand.Warn : Brand.Muted;
                if (bad) {
                    // 뒤에 같은 업데이트가 성공했으면 낡은 기록 — 실패로 보고하지 않음
                    string key = x.Kb.Length > 0 ? x.Kb : x.Title;
                    // A bad record is treated as repaired when another record for the same key and
                    // operation succeeded at the same time or later, with both dated. For example,
                    // a failure at 10:00 followed by a success at 14:00 for the same KB is shown
                    // muted with the no-action hint and is not counted in failed.
                    bool repaired = hists.Any(y => y.Result == 2 && y.Op == x.Op
                        && (y.Kb.Length > 0 ? y.Kb : y.Title) == key && y.HasDate && x.HasDate && y.Date >= x.Date);
                    if (repaired) { hint = "이후 다시 설치되어 성공했습니다. (조치 불필요)"; col = Brand.Muted; }
                    else { hint = HintFor(x.Hex); col = Brand.Error; failed++; }
                }
                // The error-code column is filled only for failed, aborted or partial results; the
                // hint also becomes the row's tooltip.
                var li = new ListViewItem(new[] { x.HasDate ? x.Date.ToString("yyyy-MM-dd HH:mm") : "", res, x.Title, (bad || x.Result == 3) ? x.Hex : "", hint });
                li.ForeColor = col; li.ToolTipText = hint;
                histList.Items.Add(li);
            }
            histList.EndUpdate();

            fixList.BeginUpdate();
            // Dates are yyyy-MM-dd strings, so descending string order is newest first, and empty
            // dates come last. Ties are broken by KB, also descending.
            foreach (var v in fixes.OrderByDescending(v => v.Date).ThenByDescending(v => v.Kb))
                fixList.Items.Add(new ListViewItem(new[] { v.Kb, KindKo(v.Desc), v.Date }) { Tag = v });
            fixList.EndUpdate();

            // 마지막 성공 설치일(업데이트 기록과 설치된 업데이트 목록 중 늦은 날짜)
            DateTime last = DateTime.MinValue;
            // Only install operations (Op 1) that succeeded or partly succeeded, and that have a
            // date, count toward the last install.
            foreach (var x in hists)
                if (x.HasDate && x.Op == 1 && (x.Result == 2 || x.Result == 3) && x.Date > last) last = x.Date;
            // A hotfix date parses to midnight, so it only replaces last when it falls on a later
            // calendar day. A history entry from the same day keeps its exact time.
            foreach (var v in fixes) {
                DateTime d;
                if (DateTime.TryParseExact(v.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) && d > last && d.Date > last.Date)
                    last = d;
            }
            // MinValue means neither list gave a usable date.
            if (last == DateTime.MinValue) {
                Set(lblLast, "마지막 업데이트 설치: 기록 없음", Brand.Muted);
            } else {
                // Calendar days from today, clamped at 0 for future dates. Anything over 60 days
                // warns, so 61 days warns and 60 still shows the check mark.
                int days = Math.Max(0, (int)(DateTime.Now.Date - last.Date).TotalDays);
                string s = "마지막 업데이트 설치: " + last.ToString("yyyy-MM-dd") + " (" + (days == 0 ? "오늘" : days + "일 전") + ")";
                if (days > 60) Set(lblLast, "⚠ " + s + " — 두 달 넘게 업데이트가 없습니다. [업데이트 확인]을 눌러 보세요.", Brand.Warn);
                else Set(lblLast, "✓ " + s, Ok);
            }
            if (failed > 0) lblLast.Text += "   ·   실패한 업데이트 " + failed + "건 (아래 빨간 줄)";
            // A failure count downgrades only a green label to the warning colour; a label already
            // in warning stays as it is.
            if (failed > 0 && lblLast.ForeColor == Ok) lblLast.ForeColor = Brand.Warn;

            // A Windows Update or component-servicing reboot flag gives a warning, tagged with the
            // update source when that flag is set. A pending file rename alone gives only a muted
            // note.
            if (reboot || cbsReboot) Set(lblReboot, "⚠ 다시 시작 필요: 업데이트 설치를 마치려면 PC를 다시 시작해야 합니다." + (reboot ? " (업데이트)" : " (윈도우 구성 요소)"), Brand.Warn);
            else if (pendReboot) Set(lblReboot, "다시 시작 대기: 파일 교체가 예약되어 있습니다. (프로그램 설치 뒤에 흔하며 급하지 않습니다)", Brand.Muted);
            else Set(lblReboot, "✓ 다시 시작 대기 없음", Ok);

            string pauseStr;
            // The expiry string is parsed in invariant culture as UTC and compared with UtcNow, so
            // an expired or unparsable value reads as not paused. The date shown is converted back
            // to local time.
            bool paused = pauseUntil.Length > 0 && DateTime.TryParse(pauseUntil, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime pu) && pu > DateTime.UtcNow;
            pauseStr = paused ? "⚠ 업데이트 일시 중지됨 (" + DateTime.Parse(pauseUntil, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).ToLocalTime().ToString("yyyy-MM-dd") + "까지)" : "업데이트 자동 설치 중";
            int hs, he;
            // Active hours are shown and copied into the combos only when both values parse and
            // lie in 0 to 23; otherwise the text says automatic and the combos keep their current
            // selection.
            if (int.TryParse(actStart, out hs) && int.TryParse(actEnd, out he) && hs >= 0 && hs < 24 && he >= 0 && he < 24) {
                pauseStr += "   ·   사용 시간 " + hs + "시~" + he + "시";
                cbStart.SelectedIndex = hs; cbEnd.SelectedIndex = he;
            } else pauseStr += "   ·   사용 시간 자동";
            pauseStr += "   ·   드라이버 자동 업데이트 " + (driverOff ? "꺼짐" : "켜짐");
            // Paused updates or disabled drivers both use the warning colour.
            Set(lblState, pauseStr, paused || driverOff ? Brand.Warn : Brand.Text);
            // The button caption always offers the opposite of the current driver state.
            btnDriver.Text = driverOff ? "드라이버 자동 업데이트 켜기" : "드라이버 자동 업데이트 끄기";

            Log("확인 완료: 업데이트 기록 " + hists.Count + "개, 설치된 업데이트 " + fixes.Count + "개"
                + (failed > 0 ? ", ✗ 실패 " + failed + "건" : ", 실패 없음")
                + (reboot || cbsReboot ? ", ⚠ 다시 시작 필요" : ""));
        }

        /// <summary>
        /// Checks keywords in priority order, so "Security Update" is labelled as security rather
        /// than as a plain update. Descriptions with no keyword are returned unchanged, and null
        /// becomes empty.
        /// </summary>
        static string KindKo(string d) {
            string s = (d ?? "").ToLowerInvariant();
            if (s.Contains("security")) return "보안 업데이트";
            if (s.Contains("hotfix")) return "핫픽스";
            if (s.Contains("service pack")) return "서비스 팩";
            if (s.Contains("update")) return "업데이트";
            return d ?? "";
        }

        // 자주 나오는 오류 코드의 쉬운 설명(WU_E_* / ERROR_* / 다운로드·설정 코드 묶음)
        static string HintFor(string hex) {
            // Upper-casing also turns the prefix into "0X", and Replace restores "0x" so the text
            // matches the case labels. Null or empty input falls through to the generic message.
            string h = (hex ?? "").ToUpperInvariant().Replace("0X", "0x");
            switch (h) {
                case "0x80070002": case "0x80070003": case "0x80070490": case "0x80073712": case "0x800F081F": case "0x800F0831": case "0x80070BC9":
                    return "업데이트 파일이 없거나 손상되었습니다. [빠른 정리·복구]의 '윈도우 업데이트 오류 복구'를 실행해 보세요.";
                case "0x80070005":
                    return "권한 문제로 설치하지 못했습니다. 백신 프로그램을 잠시 끄고 다시 시도해 보세요.";
                case "0x80070020": case "0x80070032":
                    return "다른 프로그램(주로 백신)이 파일을 쓰고 있어 설치하지 못했습니다. 다시 시작 후 재시도하세요.";
                case "0x80070070": case "0x80070008":
                    return "디스크 공간이나 메모리가 부족합니다. C 드라이브를 정리한 뒤 다시 시도하세요.";
                case "0x800705B4": case "0x8024000B": case "0x80240016": case "0x8024001E":
                    return "시간 초과 또는 중간에 취소되었습니다. 다시 시작 후 [업데이트 확인]을 눌러 보세요.";
                case "0x80072EE2": case "0x80072EFE": case "0x80072EE7": case "0x80072EFD": case "0x8024402C": case "0x80244022": case "0x8024401C": case "0x80072F8F": case "0x80244019":
                    return "인터넷 연결 문제로 받지 못했습니다. 인터넷과 PC 날짜·시간을 확인한 뒤 다시 시도하세요.";
                case "0x800F0922":
                    return "설치 마무리 단계에서 실패했습니다. VPN을 끄고 다시 시도하세요. 계속되면 시스템 예약 파티션 공간 부족일 수 있습니다.";
                case "0x80070643":
                    return "설치 프로그램 오류입니다. (복구 파티션 공간 부족·.NET·백신 정의 업데이트에서 흔함) 계속 반복되면 누리테크에 문의하세요.";
                case "0xC1900101": case "0x80240FFF":
                    return "드라이버나 장치 문제로 기능 업데이트가 되돌려졌습니다. 드라이버를 최신으로 바꾸고 USB 장치를 뺀 뒤 다시 시도하세요.";
                case "0x800F0845": case "0x800F0923":
                    return "현재 PC의 드라이버·프로그램과 맞지 않는 업데이트입니다. 드라이버 업데이트 후 다시 시도하세요.";
                case "0x80240017": case "0x80240022": case "0x8024002E":
                    return "이 PC에는 해당하지 않거나 정책으로 막힌 업데이트입니다. 대부분 무시해도 됩니다.";
                case "0x8024200B": case "0x80242016": case "0x8024200D": case "0x80246007": case "0x80246013": case "0x80248007": case "0x80248014": case "0x8024A105":
                    return "다운로드·설치 도중 업데이트 저장소에 문제가 생겼습니다. [빠른 정리·복구]의 '윈도우 업데이트 오류 복구'를 실행해 보세요.";
                case "0x800704C7": case "0x80240020":
                    return "사용자 작업이나 종료로 설치가 취소되었습니다. 다시 시도하면 대부분 해결됩니다.";
            }
            // Prefix groups are reached only when no exact code matched, and they are checked in
            // this order before the generic fallback.
            if (h.StartsWith("0x8024"))
                return "윈도우 업데이트 기능 자체의 오류입니다. [빠른 정리·복구]의 '윈도우 업데이트 오류 복구'를 실행해 보세요.";
            if (h.StartsWith("0x800F"))
                return "윈도우 구성 요소 저장소 문제입니다. [빠른 정리·복구]의 '윈도우 업데이트 오류 복구'를 실행해 보세요.";
            if (h.StartsWith("0xC19"))
                return "기능 업데이트(버전 올리기) 설치가 실패했습니다. 공간 확보·드라이버 업데이트 후 다시 시도하세요.";
            return "설치에 실패했습니다. 다시 시작 후 재시도하고, 반복되면 [빠른 정리·복구]의 '윈도우 업데이트 오류 복구'를 실행해 보세요.";
        }

        // ── 업데이트 확인 (설정 화면도 함께 엶) ──
        void CheckNow() {
            // Opens the Settings update page first, then asks UsoClient for a scan with a 20 s
            // limit. If the run is not OK, the log tells the user to press the button on the
            // opened page. No rescan follows.
            Sys.OpenShell("ms-settings:windowsupdate", null);
            RunBusy("업데이트 확인을 시작합니다 (윈도우 업데이트 화면이 열립니다)", () => {
                var r = Sys.Run("UsoClient.exe", "StartInteractiveScan", 20000);
                Log(r.Ok ? "✓ 업데이트 검색을 요청했습니다. 열린 설정 화면에서 진행 상황을 확인하세요."
                         : "→ 열린 설정 화면에서 [업데이트 확인] 버튼을 눌러 주세요.");
            }, null);
        }

        // ── 관리자 권한 조치 (UAC 상승 실행) ──
        // 상승된 자식 프로세스가 돌려준 OK|·ERR|·MSG| 줄을 이 화면에서 작업 기록에 남깁니다.
        void Elevated(string title, string script, string okMsg, int timeoutMs = 120000) {
            string o = "";
            // Appending 'DONE' makes it possible to tell a script that ran to the end from a run
            // that never happened or was declined at the elevation prompt.
            RunBusy(title + " (관리자 권한 확인 창이 뜹니다)", () => { o = Sys.PowerShellElevated(script + "\n'DONE'", timeoutMs).Output ?? ""; }, () => {
                // Without DONE nothing is parsed and no rescan happens.
                if (!o.Contains("DONE")) { Log("✗ 실행하지 못했습니다. 관리자 권한 확인 창에서 [예]를 눌러야 합니다. " + o); return; }
                var anyLine = false;
                foreach (var raw in o.Split('\n')) {
                    var t = raw.Trim();
                    // Any text after "OK|" (such as the pause end date) is appended to okMsg. ERR|
                    // lines are logged as failures and MSG| lines as they are.
                    if (t.StartsWith("OK|")) { Log("✓ " + okMsg + (t.Length > 3 ? " " + t.Substring(3) : "")); anyLine = true; }
                    else if (t.StartsWith("ERR|")) { Log("✗ 실패: " + t.Substring(4)); anyLine = true; }
                    else if (t.StartsWith("MSG|")) Log(t.Substring(4));
                }
                // A DONE with no OK or ERR line logs the leftover output. A rescan follows in
                // every case that reached DONE, so the labels show the new state.
                if (!anyLine) Log("✗ 결과를 확인하지 못했습니다. " + o.Replace("DONE", "").Trim());
                Scan();
            });
        }

        // ── 일시 중지 (1·2·4·5주, 최대 35일 범위) ──
        void Pause() {
            // A missing selection (-1) is clamped to index 0, one week.
            int weeks = new[] { 1, 2, 4, 5 }[Math.Max(0, cbWeeks.SelectedIndex)];
            if (!Confirm("윈도우 업데이트를 " + weeks + "주 동안 일시 중지할까요?\n\n· 그동안 보안 업데이트도 설치되지 않습니다.\n· 기간이 지나면 자동으로 다시 시작되며, [일시 중지 해제]로 언제든 되돌릴 수 있습니다.")) return;
            // Writes three start times as the current UTC time and three end times as that time
            // plus weeks × 7 days (4 weeks gives AddDays(28)), all as ISO strings ending in Z.
            // PauseUpdatesExpiryTime is the value Scan reads back. The OK line carries the local
            // end date.
            string ps = @"
try {
  $k = 'HKLM:\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings'
  if (-not (Test-Path $k)) { New-Item $k -Force | Out-Null }
  $ci = [Globalization.CultureInfo]::InvariantCulture
  $now = (Get-Date).ToUniversalTime()
  $s = $now.ToString('yyyy-MM-ddTHH:mm:ssZ', $ci)
  $e = $now.AddDays(" + weeks * 7 + @").ToString('yyyy-MM-ddTHH:mm:ssZ', $ci)
  foreach ($n in 'PauseUpdatesStartTime','PauseFeatureUpdatesStartTime','PauseQualityUpdatesStartTime') { Set-ItemProperty -Path $k -Name $n -Value $s -Type String -EA Stop }
  foreach ($n in 'PauseUpdatesExpiryTime','PauseFeatureUpdatesEndTime','PauseQualityUpdatesEndTime') { Set-ItemProperty -Path $k -Name $n -Value $e -Type String -EA Stop }
  'OK|(' + $now.AddDays(" + weeks * 7 + @").ToLocalTime().ToString('yyyy-MM-dd', $ci) + ' 까지)'
} catch { 'ERR|' + $_.Exception.Message }";
            Elevated("업데이트 " + weeks + "주 일시 중지", ps, "업데이트를 일시 중지했습니다.");
        }

        void Resume() {
            if (!Confirm("업데이트 일시 중지를 해제할까요?\n윈도우가 다시 자동으로 업데이트를 받습니다.")) return;
            // Removes each of the six pause values only if it exists. A missing key or missing
            // values still report OK.
            string ps = @"
try {
  $k = 'HKLM:\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings'
  if (Test-Path $k) {
    foreach ($n in 'PauseUpdatesStartTime','PauseUpdatesExpiryTime','PauseFeatureUpdatesStartTime','PauseFeatureUpdatesEndTime','PauseQualityUpdatesStartTime','PauseQualityUpdatesEndTime') {
      if ($null -ne (Get-ItemProperty -Path $k -Name $n -EA SilentlyContinue)) { Remove-ItemProperty -Path $k -Name $n -EA Stop }
    }
  }
  'OK|'
} catch { 'ERR|' + $_.Exception.Message }";
            Elevated("업데이트 일시 중지 해제", ps, "일시 중지를 해제했습니다. [업데이트 확인]을 누르면 바로 받기 시작합니다.");
        }

        // ── 사용 시간 (업데이트로 인한 자동 다시 시작 방지, 최대 18시간) ──
        void SetActiveHours() {
            int a = cbStart.SelectedIndex, b = cbEnd.SelectedIndex;
            if (a < 0 || b < 0 || a > 23 || b > 23) { Info("시작·종료 시간을 고르세요."); return; }
            // The length wraps past midnight: 22 to 6 gives (6 - 22 + 24) % 24 = 8 hours, and the
            // default 8 to 23 gives 15.
            int len = (b - a + 24) % 24;
            if (len == 0) { Info("시작 시간과 종료 시간이 같습니다. 다르게 골라 주세요."); return; }
            // For example, 8 to 3 gives 19 hours and is rejected.
            if (len > 18) { Info("사용 시간은 최대 18시간까지 정할 수 있습니다. (지금 " + len + "시간)\n범위를 줄여 주세요."); return; }
            if (!Confirm("사용 시간을 " + a + "시 ~ " + b + "시로 정할까요?\n이 시간에는 윈도우가 업데이트 때문에 저절로 다시 시작하지 않습니다.")) return;
            // Only ActiveHoursStart and ActiveHoursEnd must succeed (-EA Stop). The user-choice
            // copies and SmartActiveHoursState = 2 are written on a best-effort basis.
            string ps = @"
try {
  $k = 'HKLM:\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings'
  if (-not (Test-Path $k)) { New-Item $k -Force | Out-Null }
  Set-ItemProperty -Path $k -Name ActiveHoursStart -Value " + a + @" -Type DWord -EA Stop
  Set-ItemProperty -Path $k -Name ActiveHoursEnd -Value " + b + @" -Type DWord -EA Stop
  Set-ItemProperty -Path $k -Name UserChoiceActiveHoursStart -Value " + a + @" -Type DWord -EA SilentlyContinue
  Set-ItemProperty -Path $k -Name UserChoiceActiveHoursEnd -Value " + b + @" -Type DWord -EA SilentlyContinue
  Set-ItemProperty -Path $k -Name SmartActiveHoursState -Value 2 -Type DWord -EA SilentlyContinue
  'OK|'
} catch { 'ERR|' + $_.Exception.Message }";
            Elevated("사용 시간 설정", ps, "사용 시간을 " + a + "시 ~ " + b + "시로 정했습니다.");
        }

        // ── 드라이버 자동 업데이트 토글 (ExcludeWUDriversInQualityUpdate 정책) ──
        void ToggleDriver() {
            // The direction comes from the last successful scan, and Elevated's rescan afterwards
            // refreshes driverOff and the button caption.
            bool turningOff = !driverOff;
            if (turningOff) {
                if (!Confirm("윈도우 업데이트가 드라이버를 자동으로 바꾸지 않도록 할까요?\n\n· 잘 맞던 그래픽·사운드 드라이버가 업데이트로 바뀌어 문제가 생길 때 씁니다.\n· 보안·품질 업데이트는 그대로 설치됩니다.\n· 같은 버튼으로 언제든 다시 켤 수 있습니다.")) return;
            } else {
                if (!Confirm("드라이버 자동 업데이트를 다시 켤까요? (윈도우 기본 상태로 되돌립니다)")) return;
            }
            // Turning off creates the policy key if needed and sets the value to 1. Turning on
            // removes only that value, when present, and leaves the key in place.
            string ps = turningOff ? @"
try {
  $k = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate'
  if (-not (Test-Path $k)) { New-Item $k -Force | Out-Null }
  Set-ItemProperty -Path $k -Name ExcludeWUDriversInQualityUpdate -Value 1 -Type DWord -EA Stop
  'OK|'
} catch { 'ERR|' + $_.Exception.Message }" : @"
try {
  $k = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate'
  if ((Test-Path $k) -and ($null -ne (Get-ItemProperty -Path $k -Name ExcludeWUDriversInQualityUpdate -EA SilentlyContinue))) {
    Remove-ItemProperty -Path $k -Name ExcludeWUDriversInQualityUpdate -EA Stop
  }
  'OK|'
} catch { 'ERR|' + $_.Exception.Message }";
            Elevated(turningOff ? "드라이버 자동 업데이트 끄기" : "드라이버 자동 업데이트 켜기", ps,
                turningOff ? "드라이버 자동 업데이트를 껐습니다. (윈도우 업데이트에 드라이버가 포함되지 않습니다)" : "드라이버 자동 업데이트를 다시 켰습니다.");
        }

        // ── 선택한 업데이트 제거 (wusa /uninstall /kb:) ──
        void Uninstall() {
            if (fixList.SelectedItems.Count == 0) { Info("오른쪽 '설치된 업데이트' 목록에서 제거할 업데이트를 고르세요."); return; }
            var v = (Fix)fixList.SelectedItems[0].Tag;
            // Only "KB" followed by 6 to 8 digits passes, and only the captured digits are
            // inserted into the script.
            var m = Regex.Match(v.Kb ?? "", @"^KB(\d{6,8})$", RegexOptions.IgnoreCase);
            if (!m.Success) { Info("이 항목은 KB 번호를 알 수 없어 제거할 수 없습니다: " + v.Kb); return; }
            string kbNum = m.Groups[1].Value;
            // Security status is taken from the description text. Security updates get an extra
            // warning paragraph and a second confirmation.
            bool isSecurity = (v.Desc ?? "").ToLowerInvariant().Contains("security");
            string why = "KB" + kbNum + " (" + KindKo(v.Desc) + (v.Date.Length > 0 ? ", " + v.Date + " 설치" : "") + ") 을(를) 제거할까요?\n\n"
                + "· 이 업데이트를 설치한 뒤부터 문제가 생겼을 때만 제거하세요.\n"
                + "· 제거 후 PC를 다시 시작해야 적용됩니다.\n"
                + "· 윈도우 업데이트가 나중에 다시 설치할 수 있습니다. 막으려면 먼저 [일시 중지]를 해 두세요.";
            if (isSecurity) why += "\n\n⚠ 보안 업데이트입니다. 제거하면 해킹·악성코드에 대한 보호가 약해집니다. 꼭 필요한 경우에만 진행하세요.";
            if (!Confirm(why, true)) return;
            if (isSecurity && !Confirm("보안 업데이트 KB" + kbNum + " 을(를) 정말 제거할까요?", true)) return;
            // Runs wusa quietly first. Any exit code other than 0, 3010 or 2359303 logs a MSG line
            // and reruns wusa without /quiet so the user can answer the Windows prompt. The final
            // code then maps: 0 or 3010 to OK, 2359303 to not installed, 1223 to cancelled, and
            // -2145124329 or 2149842967 (the same 32-bit value read signed and unsigned) to not
            // applicable. Anything else reports that the update cannot be removed.
            string ps = @"
try {
  $kb = '" + kbNum + @"'
  $p = Start-Process -FilePath ""$env:SystemRoot\System32\wusa.exe"" -ArgumentList ('/uninstall /kb:' + $kb + ' /quiet /norestart') -Wait -PassThru -EA Stop
  $c = $p.ExitCode
  if ($c -ne 0 -and $c -ne 3010 -and $c -ne 2359303) {
    'MSG|자동 제거가 되지 않아(코드 ' + $c + ') 윈도우 제거 창을 띄웁니다. 창에서 [예]를 눌러 주세요.'
    $p = Start-Process -FilePath ""$env:SystemRoot\System32\wusa.exe"" -ArgumentList ('/uninstall /kb:' + $kb + ' /norestart') -Wait -PassThru -EA Stop
    $c = $p.ExitCode
  }
  if ($c -eq 0 -or $c -eq 3010) { 'OK|PC를 다시 시작하면 완전히 적용됩니다.' }
  elseif ($c -eq 2359303) { 'ERR|이 업데이트는 설치되어 있지 않습니다. (이미 제거되었을 수 있음)' }
  elseif ($c -eq 1223) { 'ERR|제거를 취소했습니다.' }
  elseif ($c -eq -2145124329 -or $c -eq 2149842967) { 'ERR|이 PC에 해당하지 않는 업데이트입니다.' }
  else { 'ERR|이 업데이트는 제거할 수 없습니다. (코드 ' + $c + ') 윈도우 필수 업데이트(서비스 스택 등)는 제거가 막혀 있습니다.' }
} catch { 'ERR|' + $_.Exception.Message }";
            // The timeout is raised to 1500000 ms (25 minutes) because the removal can run for
            // several minutes.
            Elevated("KB" + kbNum + " 제거 중 — 몇 분 걸릴 수 있습니다", ps, "KB" + kbNum + " 제거를 마쳤습니다.", 1500000);
        }

        /// <summary>
        /// One parsed H line. Result and Op hold the raw integers from the script, and Date is
        /// meaningful only when HasDate is true.
        /// </summary>
        class Hist { public DateTime Date; public bool HasDate; public int Result; public int Op; public string Hex, Title, Kb; }
        /// <summary>
        /// One parsed F line. Date stays a yyyy-MM-dd string, or empty, and is used both for
        /// sorting and for display.
        /// </summary>
        class Fix { public string Kb, Desc, Date; }
    }
}
