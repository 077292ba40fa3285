/*
 * Runs a read-only PowerShell check of this PC's security settings, turns its output into graded
 * findings, shows them in a list, and offers a few confirmed, elevated fixes plus a printable HTML
 * report. Scan runs the embedded script, which prints one '|'-separated record per line and ends
 * with DONE. Evaluate groups those records by their first field and grades each topic as BAD,
 * WARN, OK or INFO. Fill sorts and displays the findings. The fix buttons run elevated scripts
 * through RunFix, and most of them rescan afterwards. The items, osText and checkedAt fields carry
 * the latest scan's results to Report, which only works after one successful scan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace NorneRia
{
    // 보안 점검 (v2.3.1)
    // ─ 현장에서 눈으로 확인하던 '보안 가시성' 항목
    //   (1)백신 (2)OS 지원 기간·버전 (3)로컬 계정 (4)윈도우 업데이트 여부 (5)브라우저 버전
    //   + 방화벽·UAC·BitLocker·옛날 방식 파일 공유·원격 데스크톱·자동실행·보안 부팅
    // ─ 점검은 설정을 읽기만 합니다. 되돌릴 수 있는 조치는
    //   모두 확인창과 UAC를 거치며, 고객과 합의가 필요한 항목은 안내만 합니다.
    public class SecurityView : ToolView
    {
        /// <summary>
        /// Severity codes stored in Item.Level. Fill and Report sort them as BAD, WARN, OK, INFO,
        /// and the number also becomes the report's CSS class (l0–l3) that sets the colour.
        /// </summary>
        const int OK = 0, WARN = 1, BAD = 2, INFO = 3;

        /// <summary>
        /// Column titles and pixel widths are given in pairs: status, item, result and advice.
        /// </summary>
        readonly ListView list = MakeList("상태", 62, "점검 항목", 170, "결과", 400, "권장 조치", 520);
        /// <summary>
        /// Headline above the list. Fill rewrites it with the counts per level and Scan rewrites it
        /// when a scan fails, so the starting text only shows before the first scan.
        /// </summary>
        readonly Label summary = new Label { AutoSize = true, Font = Brand.F(10.5f, FontStyle.Bold), ForeColor = Brand.Text,
            Margin = new Padding(0, 0, 0, 6), Text = "[보안 점검 시작]을 누르면 이 PC의 보안 상태를 확인합니다. (점검만으로는 아무것도 바뀌지 않습니다)" };
        /// <summary>
        /// Shows the full text of the selected finding, because the list columns can cut long
        /// results and advice short.
        /// </summary>
        readonly Label detail = new Label { AutoSize = true, ForeColor = Brand.Muted, Font = Brand.F(9f),
            Margin = new Padding(0, 4, 0, 0), Text = "항목을 누르면 자세한 설명이 여기에 나옵니다." };

        /// <summary>
        /// Findings from the last successful scan. Scan replaces the whole list only when Evaluate
        /// succeeds, so a failed scan leaves the previous findings in place. Report refuses to run
        /// while the list is empty.
        /// </summary>
        List<Item> items = new List<Item>();
        /// <summary>
        /// Filled by Evaluate as a side effect while it grades the OS, so it stays empty if the
        /// scan returned no OS record.
        /// </summary>
        string osText = string.Empty;   // 보고서용
        /// <summary>
        /// Stamped by Scan after Evaluate succeeds and copied into the report header.
        /// </summary>
        string checkedAt = string.Empty;

        public SecurityView()
        {
            list.ShowItemToolTips = true;

            // Three stacked cards: findings take 68% of the leftover height, the action buttons
            // get a fixed 176 px, and the log gets the remaining 32%.
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 68));
            split.RowStyles.Add(new RowStyle(SizeType.Absolute, 176));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 32));

            // Summary and detail labels size to their text, and the list in the middle row takes
            // all the height that is left.
            var statusPanel = new TableLayoutPanel { ColumnCount = 1, RowCount = 3 };
            statusPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            statusPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            statusPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            statusPanel.Controls.Add(summary, 0, 0);
            statusPanel.Controls.Add(list, 0, 1);
            statusPanel.Controls.Add(detail, 0, 2);

            var buttons = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            // Each Btn gets a label, a flag and the handler to run. The first and last buttons
            // pass true and the fix buttons pass false.
            buttons.Controls.Add(Btn("보안 점검 시작", true, Scan));
            buttons.Controls.Add(Btn("방화벽 켜기", false, FixFirewall));
            buttons.Controls.Add(Btn("실시간 보호 켜기", false, FixRealtime));
            buttons.Controls.Add(Btn("백신 업데이트 + 빠른 검사", false, QuickScan));
            buttons.Controls.Add(Btn("SMBv1 끄기", false, FixSmb1));
            // The two "open" buttons only launch the Windows Security and Windows Update pages
            // through their URI schemes and change nothing themselves.
            buttons.Controls.Add(Btn("Windows 보안 열기", false, () => Sys.OpenShell("windowsdefender:")));
            buttons.Controls.Add(Btn("윈도우 업데이트 열기", false, () => Sys.OpenShell("ms-settings:windowsupdate")));
            buttons.Controls.Add(Btn("점검 결과 인쇄", true, Report));

            var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            actions.Controls.Add(buttons);
            actions.Controls.Add(Hint("조치 버튼은 되돌릴 수 있는 안전한 항목만 있습니다. 누르면 먼저 확인 창이 뜨고, 관리자 권한 창(UAC)이 나오면 [예]를 눌러 주세요. 계정·원격 데스크톱·암호화처럼 고객과 상의가 필요한 항목은 안내만 합니다.", 900));

            split.Controls.Add(Card("보안 상태", statusPanel), 0, 0);
            split.Controls.Add(Card("조치", actions), 0, 1);
            split.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(split);

            list.SelectedIndexChanged += (s, e) =>
            {
                // Changing the selection fires once with nothing selected, so this guard keeps
                // that empty state from clearing or breaking the detail text.
                if (list.SelectedItems.Count == 0) return;
                var it = list.SelectedItems[0].Tag as Item;
                // Tag holds the Item that Fill attached. The arrow line is added only when the
                // finding has advice, so OK items, whose advice is empty, show a single line.
                if (it != null) detail.Text = "[" + LevelText(it.Level) + "] " + it.Name + " : " + it.Result + (it.Advice.Length > 0 ? "\r\n→ " + it.Advice : string.Empty);
            };
            // A MaximumSize with height 0 limits only the width, which makes the auto-sized label
            // wrap to the list width. The 300 px floor keeps it readable while the list is very
            // narrow.
            list.Resize += (s, e) => detail.MaximumSize = new Size(Math.Max(300, list.Width - 10), 0);

            Load += (s, e) => Log("보안 점검: [보안 점검 시작]을 누르세요. 점검은 설정을 읽기만 하며 20초~1분쯤 걸립니다.");
        }

        /// <summary>
        /// Any value other than BAD, WARN or OK, INFO included, maps to the "reference" label and
        /// the muted colour.
        /// </summary>
        static string LevelText(int l) { return l == BAD ? "위험" : l == WARN ? "주의" : l == OK ? "양호" : "참고"; }
        static readonly Color OkColor = Color.FromArgb(0x16, 0x80, 0x3d);
        static Color LevelColor(int l) { return l == BAD ? Brand.Error : l == WARN ? Brand.Warn : l == OK ? OkColor : Brand.Muted; }

        /// <summary>
        /// Reads PowerShell booleans as they come out as text. "True" in any case or "1" gives
        /// true, while null, "", "False" and "0" give false.
        /// </summary>
        static bool T(string s) { return s != null && (s.Equals("True", StringComparison.OrdinalIgnoreCase) || s == "1"); }

        /// <summary>
        /// Parses a trimmed integer and falls back to def on null, empty or non-numeric text.
        /// </summary>
        static int N(string s, int def)
        {
            long v;
            // It parses as long first and then clamps to the int range. For example "  42 " gives
            // 42, "abc" with def -1 gives -1, and "99999999999" gives int.MaxValue instead of
            // failing.
            return long.TryParse((s ?? string.Empty).Trim(), out v) ? (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, v)) : def;
        }

        /// <summary>
        /// Returns field i trimmed, or "" when the record is too short. Callers can index freely,
        /// and a missing record (an empty array) reads as "" everywhere.
        /// </summary>
        static string F(string[] a, int i) { return i < a.Length ? a[i].Trim() : string.Empty; }

        // ───────────────────────── 점검 ─────────────────────────

        // 결과는 한 줄에 '|'로 구분해 출력한다. 점검은 설정을 읽기만 한다.
        const string PsCheck = @"
$ErrorActionPreference = 'Stop'
function L { ($args | ForEach-Object { ([string]$_) -replace '[|\r\n]', ' ' }) -join '|' }
function Reg($path, $name) { try { $p = Get-ItemProperty -Path $path -ErrorAction Stop; return $p.$name } catch { return $null } }

try {
  $os = Get-CimInstance Win32_OperatingSystem
  $cv = 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion'
  L 'OS' $os.Caption $os.BuildNumber $os.ProductType (Reg $cv 'DisplayVersion') (Reg $cv 'EditionID') $env:COMPUTERNAME
} catch { L 'ERR' 'OS' $_.Exception.Message }

try {
  $mp = Get-MpComputerStatus
  $age = -1
  if ($mp.AntivirusSignatureLastUpdated) { $age = [int]((Get-Date) - $mp.AntivirusSignatureLastUpdated).TotalDays }
  L 'MP' $mp.AntivirusEnabled $mp.RealTimeProtectionEnabled $age $mp.QuickScanAge $mp.AMRunningMode
} catch { L 'MP' 'ERR' }

try {
  Get-CimInstance -Namespace 'root/SecurityCenter2' -ClassName AntiVirusProduct | ForEach-Object {
    $s = [int]$_.productState
    L 'AV' $_.displayName ((($s -shr 12) -band 15) -eq 1) ((($s -shr 4) -band 15) -ne 0)
  }
} catch { L 'AV' 'ERR' }

try {
  Get-NetFirewallProfile | ForEach-Object { L 'FW' $_.Name $_.Enabled }
} catch {
  $fp = 'HKLM:\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\'
  L 'FW' 'Domain' ((Reg ($fp + 'DomainProfile') 'EnableFirewall') -eq 1)
  L 'FW' 'Private' ((Reg ($fp + 'StandardProfile') 'EnableFirewall') -eq 1)
  L 'FW' 'Public' ((Reg ($fp + 'PublicProfile') 'EnableFirewall') -eq 1)
}
try {
  Get-CimInstance -Namespace 'root/SecurityCenter2' -ClassName FirewallProduct | ForEach-Object {
    $s = [int]$_.productState
    L 'FWP' $_.displayName ((($s -shr 12) -band 15) -eq 1)
  }
} catch { }

$pol = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System'
L 'UAC' (Reg $pol 'EnableLUA') (Reg $pol 'ConsentPromptBehaviorAdmin')

$wuDate = $null
try {
  Get-HotFix | ForEach-Object {
    $d = $null; try { $d = $_.InstalledOn } catch { }
    if ($d -and (-not $wuDate -or $d -gt $wuDate)) { $wuDate = $d }
  }
} catch { }
try {
  $q = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
  $n = $q.GetTotalHistoryCount()
  if ($n -gt 0) {
    if ($n -gt 80) { $n = 80 }
    foreach ($h in $q.QueryHistory(0, $n)) {
      if ($h.ResultCode -eq 2 -and $h.Operation -eq 1 -and $h.Title -notmatch 'Defender|Security Intelligence|KB2267602|KB890830') {
        $d = $h.Date.ToLocalTime()
        if (-not $wuDate -or $d -gt $wuDate) { $wuDate = $d }
      }
    }
  }
} catch { }
if ($wuDate) { L 'WU' $wuDate.ToString('yyyy-MM-dd') ([int]((Get-Date) - $wuDate).TotalDays) } else { L 'WU' '' (-1) }
$rb = (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') -or (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending')
L 'RB' $rb

try {
  $bl = (New-Object -ComObject Shell.Application).NameSpace($env:SystemDrive).Self.ExtendedProperty('System.Volume.BitLockerProtection')
  L 'BL' $bl $env:SystemDrive
} catch { L 'BL' '' $env:SystemDrive }

try {
  $drv = Join-Path $env:windir 'System32\drivers'
  $s1 = Reg 'HKLM:\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters' 'SMB1'
  $server = (Test-Path (Join-Path $drv 'srv.sys')) -and ($s1 -ne 0)
  $c1 = Reg 'HKLM:\SYSTEM\CurrentControlSet\Services\mrxsmb10' 'Start'
  $client = (Test-Path (Join-Path $drv 'mrxsmb10.sys')) -and ($c1 -ne $null) -and ($c1 -ne 4)
  L 'SMB1' $server $client
} catch { L 'ERR' 'SMB1' }

try {
  $ts = 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server'
  $deny = Reg $ts 'fDenyTSConnections'
  $nla = Reg ($ts + '\WinStations\RDP-Tcp') 'UserAuthentication'
  $port = Reg ($ts + '\WinStations\RDP-Tcp') 'PortNumber'
  $pubNet = $false; $pubIp = $false
  try { if (@(Get-NetConnectionProfile | Where-Object { [string]$_.NetworkCategory -eq 'Public' }).Count -gt 0) { $pubNet = $true } } catch { }
  try {
    Get-NetIPAddress -AddressFamily IPv4 | ForEach-Object {
      $ip = [string]$_.IPAddress
      if ($ip -notmatch '^(10\.|127\.|169\.254\.|192\.168\.|172\.(1[6-9]|2[0-9]|3[01])\.|100\.(6[4-9]|[7-9][0-9]|1[01][0-9]|12[0-7])\.)') { $pubIp = $true }
    }
  } catch { }
  L 'RDP' $deny $nla $port $pubNet $pubIp
} catch { L 'ERR' 'RDP' }

$me = [Security.Principal.WindowsIdentity]::GetCurrent()
L 'ME' $me.Name $me.User.Value
try {
  Get-LocalUser | ForEach-Object { L 'U' $_.Name $_.Enabled $_.SID.Value ($_.PasswordLastSet -eq $null) $_.PasswordRequired }
} catch {
  try { Get-CimInstance Win32_UserAccount -Filter 'LocalAccount=True' | ForEach-Object { L 'U' $_.Name (-not $_.Disabled) $_.SID '' $_.PasswordRequired } } catch { L 'ERR' 'U' }
}
try {
  Get-LocalGroupMember -SID 'S-1-5-32-544' | ForEach-Object { L 'ADM' $_.Name $_.SID.Value $_.ObjectClass }
} catch {
  try {
    $g = (New-Object Security.Principal.SecurityIdentifier 'S-1-5-32-544').Translate([Security.Principal.NTAccount]).Value.Split('\')[1]
    foreach ($m in ([ADSI]('WinNT://./' + $g + ',group')).Invoke('Members')) {
      $nm = $m.GetType().InvokeMember('Name', 'GetProperty', $null, $m, $null)
      $sid = ''
      try { $sid = (New-Object Security.Principal.SecurityIdentifier($m.GetType().InvokeMember('objectSid', 'GetProperty', $null, $m, $null), 0)).Value } catch { }
      L 'ADM' $nm $sid ''
    }
  } catch { L 'ERR' 'ADM' }
}

$ex = '\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer'
L 'AR' (Reg ('HKLM:' + $ex) 'NoDriveTypeAutoRun') (Reg ('HKCU:' + $ex) 'NoDriveTypeAutoRun') (Reg 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers' 'DisableAutoplay')

L 'SB' (Reg 'HKLM:\SYSTEM\CurrentControlSet\Control\SecureBoot\State' 'UEFISecureBootEnabled')
try {
  $tpm = @(Get-CimInstance Win32_PnPEntity -Filter ""PNPClass='SecurityDevices'"" | ForEach-Object { $_.Name }) -join ', '
  L 'TPM' $tpm
} catch { L 'TPM' '' }

foreach ($b in @(@('Chrome', 'chrome.exe'), @('Edge', 'msedge.exe'), @('Firefox', 'firefox.exe'), @('Whale', 'whale.exe'))) {
  try {
    $k = '\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\' + $b[1]
    $path = Reg ('HKLM:' + $k) '(default)'
    if (-not $path) { $path = Reg ('HKCU:' + $k) '(default)' }
    if ($path) {
      $path = ([string]$path).Trim('""')
      if (Test-Path -LiteralPath $path) {
        $f = Get-Item -LiteralPath $path
        L 'BR' $b[0] $f.VersionInfo.ProductVersion ([int]((Get-Date) - $f.LastWriteTime).TotalDays)
      }
    }
  } catch { }
}
'DONE'
";

        /// <summary>
        /// The embedded script first sets ErrorActionPreference to Stop so that cmdlet errors land
        /// in each try's catch, and each failing section prints an ERR marker or empty fields
        /// instead of stopping the run. Its L helper joins arguments with '|' after turning '|', CR
        /// and LF inside values into spaces, so every record stays on one line with stable field
        /// positions. The trailing 'DONE' is printed only if the script reaches its end.
        /// </summary>
        void Scan()
        {
            // Filled by the work delegate and read by the completion delegate, so the completion
            // step depends on running after the script returns.
            string output = string.Empty;
            // Allows the script up to 180000 ms. A null Output becomes "" so the DONE test below
            // works.
            RunBusy("보안 상태를 점검하는 중 (최대 1~2분)", () => output = Sys.PowerShell(PsCheck, 180000).Output ?? string.Empty, () =>
            {
                // Missing DONE means the script was cut off or never ran. In that case only the
                // first 400 characters are logged, and the old findings stay on screen.
                if (!output.Contains("DONE"))
                {
                    summary.Text = "점검을 끝내지 못했습니다. 다시 시도해 주세요.";
                    summary.ForeColor = Brand.Error;
                    Log("✗ 점검 실패: " + (output.Length > 400 ? output.Substring(0, 400) : output));
                    return;
                }
                // If parsing throws, items keeps its previous findings and checkedAt is not
                // updated.
                try { items = Evaluate(output); }
                catch (Exception ex) { Log("✗ 결과를 해석하지 못했습니다: " + ex.Message); return; }
                checkedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                Fill();
            });
        }

        void Fill()
        {
            list.BeginUpdate();
            list.Items.Clear();
            // Worst findings come first. OrderBy is a stable sort, so items of the same level keep
            // the topic order that Evaluate produced them in.
            foreach (var it in items.OrderBy(x => x.Level == BAD ? 0 : x.Level == WARN ? 1 : x.Level == OK ? 2 : 3))
            {
                // UseItemStyleForSubItems = false confines the colour and bold font to the status
                // cell, leaving the other columns in the normal style.
                var li = new ListViewItem(LevelText(it.Level)) { Tag = it, UseItemStyleForSubItems = false,
                    ForeColor = LevelColor(it.Level), Font = Brand.F(9.5f, FontStyle.Bold), ToolTipText = it.Advice };
                li.SubItems.Add(it.Name);
                li.SubItems.Add(it.Result);
                li.SubItems.Add(it.Advice);
                list.Items.Add(li);
            }
            list.EndUpdate();

            // INFO items are left out of all three counts, so a scan with only INFO findings still
            // reads as good.
            int bad = items.Count(x => x.Level == BAD), warn = items.Count(x => x.Level == WARN), ok = items.Count(x => x.Level == OK);
            summary.Text = "위험 " + bad + "건 · 주의 " + warn + "건 · 양호 " + ok + "건   "
                + (bad > 0 ? "→ 빨간 항목부터 조치해 주세요." : warn > 0 ? "→ 큰 문제는 없지만 주황 항목을 확인해 주세요." : "→ 보안 상태가 좋습니다.");
            // The headline colour follows the worst level present: red if any BAD, amber if any
            // WARN, otherwise green.
            summary.ForeColor = bad > 0 ? Brand.Error : warn > 0 ? Brand.Warn : OkColor;
            Log((bad > 0 ? "⚠ " : "✓ ") + "점검 완료: 위험 " + bad + " / 주의 " + warn + " / 양호 " + ok);
            // Only BAD and WARN findings are copied into the log, in the sorted order shown above.
            foreach (var it in items.Where(x => x.Level == BAD || x.Level == WARN))
                Log((it.Level == BAD ? "  ✗ " : "  ⚠ ") + it.Name + " - " + it.Result);
        }

        // ───────────────────────── 결과 해석 ─────────────────────────

        List<Item> Evaluate(string output)
        {
            // Groups the script output by record key (OS, MP, AV, FW, U and so on). The graded
            // topics below then read these groups in a fixed order. For example, "OS|Windows 11
            // Pro|26100|1|24H2|Professional|PC1" is stored under "OS", with the caption at index 1
            // and the build at index 2.
            var rows = new Dictionary<string, List<string[]>>();
            // Stripping CR first keeps the last field of every line free of a trailing '\r', which
            // would break exact matches such as "0" or "1".
            foreach (var line in output.Replace("\r", string.Empty).Split('\n'))
            {
                var f = line.Split('|');
                // Lines without a '|' are skipped, so DONE, blank lines and stray text never
                // become records.
                if (f.Length < 2) continue;
                if (!rows.ContainsKey(f[0])) rows[f[0]] = new List<string[]>();
                rows[f[0]].Add(f);
            }
            // one returns only the first record for a key, for single-line records like OS or UAC.
            // all returns every record, for repeated keys like AV, FW, U and ADM. Both return
            // empty on a missing key rather than null.
            Func<string, string[]> one = k => rows.ContainsKey(k) ? rows[k][0] : new string[0];
            Func<string, List<string[]>> all = k => rows.ContainsKey(k) ? rows[k] : new List<string[]>();

            var r = new List<Item>();
            // Findings are appended in topic order, and that order becomes the tie-break inside
            // each severity level in Fill and Report.
            Action<int, string, string, string> add = (lv, n, res, adv) => r.Add(new Item { Level = lv, Name = n, Result = res, Advice = adv });
            var now = DateTime.Now;

            // 백신 (바이러스 검사)
            {
                // The MP record's second field is "ERR" when the Defender status query threw, and
                // that case counts as Defender being unavailable.
                var mp = one("MP");
                bool mpOk = mp.Length > 1 && F(mp, 1) != "ERR";
                // Keeps only the antivirus products that report a name and did not fail.
                var avs = all("AV").Where(a => F(a, 1) != "ERR" && F(a, 1).Length > 0).ToList();
                // Third-party products are the names that do not contain "Defender" and whose
                // first flag from the script's bit test reads true. These products take precedence
                // over Defender's own state in the grading below.
                var others = avs.Where(a => F(a, 1).IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0 && T(F(a, 2))).ToList();
                bool defOn = mpOk && T(F(mp, 2));
                if (others.Count > 0)
                {
                    string names = string.Join(", ", others.Select(a => F(a, 1)).Distinct().ToArray());
                    // The result is marked outdated only when every third-party product has the
                    // second flag set. One product without the flag is enough for OK.
                    bool stale = others.All(a => T(F(a, 3)));
                    if (stale)
                        add(WARN, "백신 (바이러스 검사)", names + " 사용 중 · 업데이트가 오래됨", "백신 프로그램을 열어 최신 버전으로 업데이트하세요.");
                    else
                        add(OK, "백신 (바이러스 검사)", names + " 실시간 보호 켜짐", string.Empty);
                    // Counting distinct names catches two different products even when the same
                    // product is reported more than once.
                    if (others.Select(a => F(a, 1)).Distinct().Count() > 1)
                        add(WARN, "백신 중복 설치", "백신이 여러 개 켜져 있습니다: " + names, "백신은 하나만 쓰는 것이 좋습니다. 여러 개면 PC가 느려지고 서로 충돌할 수 있습니다.");
                }
                else if (defOn)
                {
                    // Days since the signatures were last updated, where -1 means no date was
                    // reported. For example, 3 days gives OK, 7 gives WARN and 15 gives BAD. 0
                    // shows as "today", and -1 falls into OK without an age text.
                    int sigAge = N(F(mp, 3), -1);
                    if (sigAge > 14)
                    { add(BAD, "백신 (바이러스 검사)", "Windows Defender 켜짐 · 바이러스 정의가 " + sigAge + "일 전 것", "[백신 업데이트 + 빠른 검사]를 눌러 최신으로 올려 주세요."); }
                    else if (sigAge > 5)
                    { add(WARN, "백신 (바이러스 검사)", "Windows Defender 켜짐 · 바이러스 정의가 " + sigAge + "일 전 것", "[백신 업데이트 + 빠른 검사]를 눌러 최신으로 올려 주세요."); }
                    else
                    { add(OK, "백신 (바이러스 검사)", "Windows Defender 실시간 보호 켜짐" + (sigAge >= 0 ? " · 정의 업데이트 " + (sigAge == 0 ? "오늘" : sigAge + "일 전") : string.Empty), string.Empty); }
                    // QuickScanAge values that are negative or above 3650 days are treated as
                    // "never scanned". 31 to 3650 days gives a reminder, and 30 days or fewer adds
                    // nothing. Both reminders are INFO, so they never change the summary counts.
                    int qa = N(F(mp, 4), -1);
                    if (qa > 3650 || qa < 0) add(INFO, "최근 바이러스 검사", "빠른 검사를 한 기록이 없습니다.", "[백신 업데이트 + 빠른 검사]를 한 번 실행해 보세요.");
                    else if (qa > 30) add(INFO, "최근 바이러스 검사", "마지막 빠른 검사가 " + qa + "일 전입니다.", "[백신 업데이트 + 빠른 검사]를 한 번 실행해 보세요.");
                }
                else if (mpOk || avs.Count > 0)
                {
                    // Reached when Defender answered or a product was listed, but none of them has
                    // real-time protection on. If neither answered, the result falls to the "could
                    // not check" WARN below.
                    add(BAD, "백신 (바이러스 검사)", "실시간 보호가 꺼져 있습니다" + (avs.Count > 0 ? " (" + string.Join(", ", avs.Select(a => F(a, 1)).Distinct().ToArray()) + ")" : string.Empty),
                        "[실시간 보호 켜기]를 누르거나 [Windows 보안 열기]에서 ‘바이러스 및 위협 방지’를 켜세요.");
                }
                else add(WARN, "백신 (바이러스 검사)", "백신 상태를 확인하지 못했습니다.", "[Windows 보안 열기]에서 직접 확인해 주세요.");
            }

            // 방화벽
            {
                // Each FW record is a profile name and its Enabled value. When the firewall cmdlet
                // is unavailable, the script reads the three profile flags from the registry
                // instead.
                var fws = all("FW");
                // Profiles are converted to their display names. Anything that does not read as
                // true, such as an empty value, counts as off.
                var off = fws.Where(a => !T(F(a, 2))).Select(a => ProfileName(F(a, 1))).ToList();
                // A third-party firewall that reports itself as enabled downgrades disabled
                // Windows profiles from BAD to OK.
                var thirdProducts = all("FWP").Where(a => T(F(a, 2))).Select(a => F(a, 1)).Distinct().ToList();
                // No FW records at all means the firewall state is unknown. In that case the
                // result is WARN, never a false OK.
                if (fws.Count == 0) add(WARN, "방화벽", "방화벽 상태를 확인하지 못했습니다.", "[Windows 보안 열기] → ‘방화벽 및 네트워크 보호’에서 확인해 주세요.");
                else if (off.Count == 0) add(OK, "방화벽", "모든 네트워크(도메인·개인·공용)에서 켜짐", string.Empty);
                else if (thirdProducts.Count > 0) add(OK, "방화벽", "Windows 방화벽 일부 꺼짐(" + string.Join("·", off.ToArray()) + ") · 대신 " + string.Join(", ", thirdProducts.ToArray()) + " 방화벽 사용 중", string.Empty);
                else add(BAD, "방화벽", "꺼져 있는 네트워크: " + string.Join("·", off.ToArray()), "[방화벽 켜기]를 눌러 주세요. 외부에서 들어오는 접속을 막아 줍니다.");
            }

            // UAC
            {
                // Fields are EnableLUA and ConsentPromptBehaviorAdmin. Only an explicit "0"
                // counts. A value missing from the registry arrives as "" and grades as OK.
                var u = one("UAC");
                if (F(u, 1) == "0") add(BAD, "사용자 계정 컨트롤(UAC)", "꺼져 있습니다 (프로그램이 묻지 않고 관리자 권한을 얻음)", "제어판 → ‘사용자 계정 컨트롤 설정 변경’에서 기본값(위에서 두 번째)으로 올리고 다시 시작하세요.");
                else if (F(u, 2) == "0") add(WARN, "사용자 계정 컨트롤(UAC)", "‘알리지 않음’으로 설정됨", "제어판 → ‘사용자 계정 컨트롤 설정 변경’에서 기본값(위에서 두 번째)으로 올려 주세요.");
                else add(OK, "사용자 계정 컨트롤(UAC)", "켜짐 (프로그램이 시스템을 바꾸려 할 때 물어봄)", string.Empty);
            }

            // Windows 11 지원 종료일 (Microsoft 발표 기준)
            // 24H2=2026-10-13 · 25H2=2027-10-12
            var os = one("OS");
            // Without at least three fields there is no usable build, so the support-period
            // finding is skipped and osText stays empty.
            if (os.Length > 2)
            {
                // ProductType "1" marks a workstation. Any other value is treated as a server
                // edition.
                bool client = F(os, 3) == "1";
                var displayVersion = F(os, 4);   // 24H2 · 25H2 같은 버전 표기
                var edition = F(os, 5);          // Enterprise · IoTEnterpriseS 같은 에디션
                // A build that fails to parse becomes 0 and so lands in the "support ended long
                // ago" branch below.
                int build = N(F(os, 2), 0);
                osText = F(os, 1).Replace("Microsoft ", string.Empty) + (displayVersion.Length > 0 ? " " + displayVersion : string.Empty) + " (빌드 " + build + ")";
                // Enterprise·Education 에디션은 지원 기간이 더 길다.
                bool enterpriseLike = edition.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0
                                   || edition.IndexOf("Education", StringComparison.OrdinalIgnoreCase) >= 0;
                // The branches are checked in order: server editions first, then long-term and IoT
                // editions, then builds below the first Windows 10 build, then Windows 10 builds,
                // and finally Windows 11 builds graded by support date.
                if (!client)
                    add(INFO, "윈도우 지원 기간", osText + " · 서버용 윈도우", "서버 제품은 지원 기간이 따로 있으니 Microsoft 수명 주기 페이지에서 확인하세요.");
                else if (edition.IndexOf("EnterpriseS", StringComparison.OrdinalIgnoreCase) >= 0
                         || edition.IndexOf("IoT", StringComparison.OrdinalIgnoreCase) >= 0)
                    add(INFO, "윈도우 지원 기간", osText + " · 장기 지원(LTSC/IoT) 에디션", "장기 지원 에디션은 지원 종료일이 따로 있으니 Microsoft 수명 주기 페이지에서 확인하세요.");
                else if (build < 10240)
                    add(BAD, "윈도우 지원 기간", osText + " · 지원이 오래전에 끝난 윈도우", "보안 업데이트가 더 이상 나오지 않습니다. 윈도우 11 PC로 교체·업그레이드를 권합니다. (새솔PC 상담 010-0000-0000)");
                else if (build < 22000)
                    add(BAD, "윈도우 지원 기간", osText + " · 윈도우 10 지원 종료 (2025년 10월 14일)", "보안 업데이트가 끊겨 새 취약점에 무방비입니다. 윈도우 11 업그레이드 또는 PC 교체를 권합니다. (새솔PC 상담 010-0000-0000)");
                else
                {
                    // End dates are picked by build range, with a later date for Enterprise or
                    // Education editions. The version label replaces the reported DisplayVersion
                    // for the older ranges. For example, build 26100 on a Pro edition falls in the
                    // fourth range with label 24H2.
                    DateTime end = DateTime.MaxValue; string ver = displayVersion;
                    if (build < 22621) { end = enterpriseLike ? new DateTime(2024, 10, 8) : new DateTime(2023, 10, 10); ver = "21H2"; }
                    else if (build < 22631) { end = enterpriseLike ? new DateTime(2025, 10, 14) : new DateTime(2024, 10, 8); ver = "22H2"; }
                    else if (build < 26100) { end = enterpriseLike ? new DateTime(2026, 11, 10) : new DateTime(2025, 11, 11); ver = "23H2"; }
                    else if (build < 26200) { end = enterpriseLike ? new DateTime(2027, 10, 12) : new DateTime(2026, 10, 13); ver = "24H2"; }
                    else if (build == 26200) { end = enterpriseLike ? new DateTime(2028, 10, 10) : new DateTime(2027, 10, 12); ver = "25H2"; }
                    // A build above 26200 matches no range and keeps MaxValue, so it is reported
                    // as a current, supported version.
                    if (end == DateTime.MaxValue) add(OK, "윈도우 지원 기간", osText + " · 지원 중인 최신 버전", string.Empty);
                    else if (end < now) add(BAD, "윈도우 지원 기간", osText + " · 윈도우 11 " + ver + " 버전 지원 종료 (" + end.ToString("yyyy-MM-dd") + ")",
                        "[윈도우 업데이트 열기]에서 최신 버전(기능 업데이트)으로 올려 주세요. 무료이며 자료는 그대로 유지됩니다.");
                    else if ((end - now).TotalDays < 120) add(WARN, "윈도우 지원 기간", osText + " · " + end.ToString("yyyy-MM-dd") + "에 이 버전 지원 종료 예정",
                        "[윈도우 업데이트 열기]에서 최신 버전(기능 업데이트)으로 미리 올려 주세요.");
                    else add(OK, "윈도우 지원 기간", osText + " · 지원 중 (" + end.ToString("yyyy-MM-dd") + "까지)", string.Empty);
                }
            }

            // 윈도우 업데이트
            {
                // WU fields are the newest install date and its age in days. The script takes the
                // later of the newest hotfix InstalledOn date and the newest successful install
                // from the last 80 update-history entries. It skips titles for Defender
                // definitions and the malicious software removal tool, so those daily updates do
                // not hide missing monthly ones.
                var wu = one("WU");
                int days = N(F(wu, 2), -1);
                // An age of -1, which is what the script prints when neither source gave a date,
                // is reported as unknown. Otherwise 0–45 days gives OK, 46–90 gives WARN and above
                // 90 gives BAD. For example, 50 days gives WARN.
                if (days < 0) add(WARN, "윈도우 업데이트", "마지막 업데이트 설치 날짜를 확인하지 못했습니다.", "[윈도우 업데이트 열기]에서 ‘업데이트 확인’을 눌러 주세요.");
                else if (days > 90) add(BAD, "윈도우 업데이트", "마지막 설치 " + F(wu, 1) + " (" + days + "일 전)", "석 달 넘게 보안 업데이트가 없었습니다. [윈도우 업데이트 열기]에서 ‘업데이트 확인’을 눌러 주세요.");
                else if (days > 45) add(WARN, "윈도우 업데이트", "마지막 설치 " + F(wu, 1) + " (" + days + "일 전)", "[윈도우 업데이트 열기]에서 ‘업데이트 확인’을 눌러 주세요. (매달 한 번 보안 업데이트가 나옵니다)");
                else add(OK, "윈도우 업데이트", "마지막 설치 " + F(wu, 1) + " (" + days + "일 전)", string.Empty);
                // RB is true when either of the two pending-reboot registry keys exists. It adds
                // an extra WARN next to the update finding.
                if (T(F(one("RB"), 1))) add(WARN, "다시 시작 대기", "업데이트를 마무리하려면 PC를 다시 시작해야 합니다.", "작업을 저장한 뒤 PC를 다시 시작해 주세요. 다시 시작해야 업데이트가 실제로 적용됩니다.");
            }

            // BitLocker (읽기 전용 — BitLocker 설정은 고객 자료와 연결되므로 켜거나 복구하지 않음)
            {
                // Fields are the shell's BitLocker protection value for the system drive and the
                // drive letter. The value is empty when the property could not be read.
                var bl = one("BL");
                string ps = F(bl, 1), vol = F(bl, 2);
                // These values, which the code treats as on, in progress or suspended, all give
                // INFO with recovery-key advice. Every BitLocker outcome is INFO because this view
                // never changes encryption.
                if (ps == "1" || ps == "3" || ps == "5" || ps == "6")
                    add(INFO, "드라이브 암호화(BitLocker)", vol + " 드라이브 암호화 " + (ps == "3" ? "진행 중" : (ps == "5" ? "일시 중지됨" : "켜짐")),
                        "복구 키(48자리)를 꼭 백업해 두세요. 메인보드 교체·바이오스 업데이트 뒤 복구 키를 물으면 키 없이는 자료를 살릴 수 없습니다. (Microsoft 계정: account.microsoft.com/devices/recoverykey)");
                else if (ps == "8")
                    add(INFO, "드라이브 암호화(BitLocker)", vol + " 드라이브 장치 암호화 준비됨 (Microsoft 계정으로 로그인하면 자동으로 켜짐)",
                        "켜지면 복구 키가 Microsoft 계정에 저장됩니다. 그 계정의 아이디·암호를 잊지 않도록 꼭 적어 두세요.");
                else if (ps == "2" || ps == "4")
                    add(INFO, "드라이브 암호화(BitLocker)", vol + " 드라이브 암호화 꺼짐", "노트북처럼 분실 위험이 있는 PC는 암호화를 권합니다. 켜기 전에 복구 키 보관 방법부터 정하세요.");
                else add(INFO, "드라이브 암호화(BitLocker)", "암호화 상태를 확인하지 못했습니다.", "설정 → 개인 정보 및 보안 → 장치 암호화에서 확인할 수 있습니다.");
            }

            // SMBv1
            {
                // SMB1 has two flags. The server flag is set when srv.sys exists and the SMB1
                // value is anything but 0, a missing value included. The client flag is set when
                // mrxsmb10.sys exists and its Start value is present and not 4.
                var s = one("SMB1");
                // When the script's SMB1 section failed it printed an ERR record under another
                // key, so no SMB finding is added at all.
                if (s.Length > 2)
                {
                    bool server = T(F(s, 1)), client = T(F(s, 2));
                    if (server) add(BAD, "SMBv1 (옛날 파일 공유)", "SMBv1 서버가 켜져 있습니다" + (client ? " (클라이언트도 켜짐)" : string.Empty),
                        "워너크라이 같은 랜섬웨어가 퍼지는 통로입니다. [SMBv1 끄기]를 권합니다. 단, 오래된 복합기의 ‘스캔→PC 폴더’나 옛날 NAS는 안 될 수 있습니다.");
                    else if (client) add(WARN, "SMBv1 (옛날 파일 공유)", "SMBv1 클라이언트가 켜져 있습니다", "옛날 NAS·공유기 USB 공유에 접속할 때만 필요합니다. 쓰지 않으면 [SMBv1 끄기]를 권합니다.");
                    else add(OK, "SMBv1 (옛날 파일 공유)", "꺼짐", string.Empty);
                }
            }

            // RDP
            {
                // RDP fields are fDenyTSConnections, UserAuthentication (NLA), PortNumber, a
                // public network-profile flag and a public-IPv4 flag.
                var s = one("RDP");
                // Only the explicit value "0" means remote connections are allowed. Any other
                // value, a missing one included, is reported as off.
                if (s.Length > 2)
                {
                    // 원격 데스크톱이 꺼져 있으면 양호
                    if (F(s, 1) != "0") add(OK, "원격 데스크톱(RDP)", "꺼짐", string.Empty);
                    else
                    {
                        // An empty port value is shown as 3389, the default RDP port.
                        string port = F(s, 3).Length > 0 ? F(s, 3) : "3389";
                        bool noNla = F(s, 2) == "0", pub = T(F(s, 4)), pubIp = T(F(s, 5));
                        var why = new List<string>();
                        if (pubIp) why.Add("PC가 공인 IP로 인터넷에 직접 연결됨");
                        if (pub) why.Add("‘공용’ 네트워크에 연결됨");
                        if (noNla) why.Add("네트워크 수준 인증(NLA) 꺼짐");
                        // Any single exposure reason is enough for BAD. RDP that is on with none
                        // of these reasons is still a WARN.
                        if (why.Count > 0) add(BAD, "원격 데스크톱(RDP)", "켜짐 (포트 " + port + ") · 노출 위험: " + string.Join(", ", why.ToArray()),
                            "쓰지 않으면 설정 → 시스템 → 원격 데스크톱에서 끄세요. 꼭 써야 하면 강한 암호 + NLA를 켜고, 공유기에서 포트를 직접 열지 마세요.");
                        else add(WARN, "원격 데스크톱(RDP)", "켜짐 (포트 " + port + ", 내부 네트워크)", "쓰지 않으면 설정 → 시스템 → 원격 데스크톱에서 끄세요. 공유기에 포트포워딩(" + port + ")이 걸려 있지 않은지도 확인하세요.");
                    }
                }
            }

            // 계정 · Guest / 기본 관리자 / 관리자 소속 / 암호 없는 계정
            {
                // U fields are name, enabled, SID, "password never set" and PasswordRequired. The
                // CIM fallback writes an empty "never set" field, which the check for accounts
                // without a password handles below.
                var users = all("U");
                var me = one("ME");
                string meSid = F(me, 2);
                // Looks up a local user by exact SID. SIDs that belong to domain or group members
                // find no match here.
                Func<string, string[]> userBySid = sid => users.FirstOrDefault(u => F(u, 3) == sid);
                // The built-in Guest account is found by the well-known RID 500 series suffix
                // -501, not by name, so renamed or localized accounts are still caught.
                var guest = users.FirstOrDefault(u => F(u, 3).EndsWith("-501"));
                // A disabled Guest account, or none at all, reads as OK, but only when user
                // records exist. If no users were listed at all, no Guest finding is added.
                if (guest != null && T(F(guest, 2))) add(BAD, "Guest(손님) 계정", "켜져 있습니다 (" + F(guest, 1) + ")", "누구나 암호 없이 들어올 수 있는 계정입니다. 컴퓨터 관리 → 로컬 사용자 및 그룹에서 ‘계정 사용 안 함’으로 바꾸세요.");
                else if (users.Count > 0) add(OK, "Guest(손님) 계정", "꺼짐", string.Empty);

                // ADM records list members of the Administrators group, which the script looks up
                // by its well-known SID S-1-5-32-544 so the group's localized name does not
                // matter.
                var admins = all("ADM");
                if (admins.Count > 0)
                {
                    var named = new List<string>();
                    var otherAdmins = new List<string>();
                    bool defaultAdminOn = false;
                    foreach (var a in admins)
                    {
                        string raw = F(a, 1);
                        string sid = F(a, 2);
                        // Drops a "PC\" or "DOMAIN\" prefix. For example "PC1\kim" becomes "kim".
                        string shortName = raw.Contains("\\") ? raw.Substring(raw.LastIndexOf('\\') + 1) : raw;
                        // Matching uses the SID when the member record has one, and falls back to
                        // a case-insensitive short-name match when the ADSI fallback gave no SID.
                        var matchedUser = sid.Length > 0 ? userBySid(sid) : users.FirstOrDefault(x => F(x, 1).Equals(shortName, StringComparison.OrdinalIgnoreCase));
                        // Admins whose matching local account is disabled are skipped, so a
                        // disabled built-in Administrator does not count. Members with no matching
                        // local user are kept.
                        if (matchedUser != null && !T(F(matchedUser, 2))) continue;
                        // RID 500 is the built-in Administrator, which is detected even after a
                        // rename.
                        bool isDefaultAdmin = sid.EndsWith("-500") || (matchedUser != null && F(matchedUser, 3).EndsWith("-500"));
                        // Without a SID, the current user is recognized by the "\name" ending of
                        // the identity the script printed in its ME record.
                        bool isCurrentUser = sid.Length > 0 ? (sid == meSid) : F(me, 1).EndsWith("\\" + shortName, StringComparison.OrdinalIgnoreCase);
                        named.Add(shortName + (isCurrentUser ? "(현재 사용자)" : (isDefaultAdmin ? "(기본 관리자)" : string.Empty)));
                        if (isDefaultAdmin) defaultAdminOn = true;
                        else if (!isCurrentUser) otherAdmins.Add(shortName);
                    }
                    string who = string.Join(", ", named.ToArray());
                    // WARN if any admin exists besides the current user and the built-in account.
                    // Otherwise WARN if the built-in admin is enabled alongside other admins.
                    // Otherwise OK, which also covers a lone built-in admin.
                    if (otherAdmins.Count > 0)
                        add(WARN, "관리자 계정", "관리자 " + named.Count + "개: " + who,
                            "현재 사용자 말고도 관리자 권한 계정이 있습니다(" + string.Join(", ", otherAdmins.ToArray()) + "). 고객이 아는 계정인지 확인하고, 모르는 계정이면 삭제·점검이 필요합니다.");
                    else if (defaultAdminOn && named.Count > 1)
                        add(WARN, "관리자 계정", "관리자 " + named.Count + "개: " + who, "숨겨져 있어야 할 기본 Administrator 계정이 켜져 있습니다. 쓰지 않으면 꺼 두는 것이 안전합니다.");
                    else add(OK, "관리자 계정", "관리자: " + who, string.Empty);
                }
                else add(INFO, "관리자 계정", "관리자 목록을 확인하지 못했습니다.", "컴퓨터 관리 → 로컬 사용자 및 그룹 → 그룹 → Administrators에서 확인하세요.");

                // Counts enabled, non-Guest accounts. When the "never set" field is filled in it
                // decides the result. When it is empty, which happens with the CIM fallback,
                // PasswordRequired "False" decides instead.
                var naked = users.Where(u => T(F(u, 2)) && !F(u, 3).EndsWith("-501") && (F(u, 4).Length > 0 ? T(F(u, 4)) : F(u, 5).Equals("False", StringComparison.OrdinalIgnoreCase))).Select(u => F(u, 1)).ToList();
                if (naked.Count > 0)
                    add(WARN, "암호 없는 계정", "암호가 없는 것으로 보이는 계정: " + string.Join(", ", naked.ToArray()),
                        "설정 → 계정 → 로그인 옵션에서 암호나 PIN을 만들어 주세요. 특히 원격 접속·파일 공유를 쓰는 PC는 꼭 필요합니다. (암호를 한 번도 설정한 적 없는 계정 기준)");
                else if (users.Count > 0) add(OK, "암호 없는 계정", "켜져 있는 계정 모두 암호가 설정되어 있습니다.", string.Empty);
            }

            // USB 자동 실행
            {
                // AR fields are the machine and user NoDriveTypeAutoRun values and the user's
                // DisableAutoplay value. Missing values arrive as "".
                var a = one("AR");
                if (a.Length > 1)
                {
                    // AutoPlay counts as off when either NoDriveTypeAutoRun value is at least 255
                    // or DisableAutoplay is "1". Empty values parse to 0 here and count as on.
                    bool autoPlayOff = N(F(a, 1), 0) >= 255 || N(F(a, 2), 0) >= 255 || F(a, 3) == "1";
                    if (autoPlayOff) add(OK, "USB 자동 실행(AutoPlay)", "꺼짐", string.Empty);
                    else add(INFO, "USB 자동 실행(AutoPlay)", "켜짐 (윈도우 기본값)", "모르는 USB를 자주 꽂는 PC라면 설정 → Bluetooth 및 장치 → 자동 실행에서 끄는 것을 권합니다.");
                }
            }

            // 보안 부팅 · TPM (윈도우 11 설치 요건이자 부팅 단계 악성코드를 막는 기능)
            {
                // UEFISecureBootEnabled is "1" when on and "0" when off. It is empty when the key
                // is missing, which is reported as no support.
                string sb = F(one("SB"), 1);
                string tpm = F(one("TPM"), 1);
                // The TPM field is the comma-joined names of security-class devices. It is judged
                // only by whether that text contains "2.0".
                bool tpmOk = tpm.Contains("2.0");
                string tpmText = tpm.Length == 0 ? "TPM 없음(또는 바이오스에서 꺼짐)" : (tpmOk ? "TPM 2.0 있음" : "TPM 있음(2.0 아님)");
                // OK needs both Secure Boot on and a TPM 2.0. Every other mix is INFO, never WARN
                // or BAD.
                if (sb == "1" && tpmOk)
                    add(OK, "보안 부팅 · TPM", "보안 부팅 켜짐 · " + tpmText, string.Empty);
                else add(INFO, "보안 부팅 · TPM", "보안 부팅 " + (sb == "1" ? "켜짐" : (sb == "0" ? "꺼짐" : "지원 안 함(레거시 BIOS)")) + " · " + tpmText,
                    "윈도우 11 설치 조건이자 부팅 단계 악성코드를 막는 기능입니다. 바이오스(UEFI) 설정에서 켤 수 있는 경우가 많으니 새솔PC에 문의하세요.");
            }

            // 브라우저 버전
            {
                // BR fields are name, ProductVersion and days since the executable was last
                // written. The script checks up to four browsers via App Paths, HKLM first and
                // then HKCU, and only the ones whose file exists produce a record.
                var brs = all("BR");
                // More than 90 days since the executable last changed counts as old. An unparsable
                // age reads as 0, which counts as recent.
                var old = brs.Where(b => N(F(b, 3), 0) > 90).ToList();
                if (brs.Count > 0)
                {
                    // Only the major version is shown. For example "126.0.6478.127" becomes "126",
                    // with the age appended just for the old ones.
                    string versions = string.Join(", ", brs.Select(b => BrowserName(F(b, 1)) + " " + F(b, 2).Split('.')[0] + (N(F(b, 3), 0) > 90 ? "(" + N(F(b, 3), 0) + "일 전 버전)" : string.Empty)).ToArray());
                    if (old.Count > 0) add(WARN, "인터넷 브라우저", versions, "석 달 넘게 업데이트되지 않은 브라우저가 있습니다. 브라우저 메뉴 → 도움말 → 정보에서 업데이트하세요. 쓰지 않는 브라우저는 지워도 됩니다.");
                    else add(OK, "인터넷 브라우저", versions + " · 최근 버전", string.Empty);
                }
            }
            // The view's state is not changed here apart from osText. Scan assigns the returned
            // list to items.
            return r;
        }

        /// <summary>
        /// Unknown profile names are passed through unchanged.
        /// </summary>
        static string ProfileName(string p)
        {
            if (p.Equals("Domain", StringComparison.OrdinalIgnoreCase)) return "도메인";
            if (p.Equals("Private", StringComparison.OrdinalIgnoreCase)) return "개인";
            if (p.Equals("Public", StringComparison.OrdinalIgnoreCase)) return "공용";
            return p;
        }

        /// <summary>
        /// Names outside the four probed browsers are returned unchanged.
        /// </summary>
        static string BrowserName(string b)
        {
            return b == "Chrome" ? "크롬" : b == "Edge" ? "엣지" : b == "Firefox" ? "파이어폭스" : b == "Whale" ? "웨일" : b;
        }

        // ───────────────────────── 조치 ─────────────────────────
        // 되돌릴 수 있는 안전한 항목만.

        void RunFix(string title, string script, int timeoutMs, string okMsg, bool rescan)
        {
            // Runs a script elevated and reports the outcome from its text. The script is expected
            // to print "MSG|" lines for progress, "FAIL|" for failure and "DONE" at the end.
            string o = string.Empty;
            // Prefixing ErrorActionPreference = 'Stop' turns cmdlet errors into exceptions, so
            // each fix script's catch blocks, and its FAIL lines, actually run.
            RunBusy(title, () => o = Sys.PowerShellElevated("$ErrorActionPreference = 'Stop'\r\n" + script, timeoutMs).Output ?? string.Empty, () =>
            {
                // Every MSG line is logged without its prefix and in order, whether or not the fix
                // succeeded.
                foreach (var m in o.Replace("\r", string.Empty).Split('\n').Where(l => l.StartsWith("MSG|")))
                    Log("  " + m.Substring(4));
                // Success needs DONE and no FAIL line. A fix script that catches its error prints
                // both, so DONE alone is not enough.
                if (o.Contains("DONE") && !o.Contains("FAIL|"))
                {
                    Log("✓ " + okMsg);
                }
                else
                {
                    // Only the first FAIL message is shown. Without one, the raw output is shown
                    // cut to 300 characters, or, if the output is empty, a note that elevation was
                    // cancelled or nothing answered.
                    string fail = o.Replace("\r", string.Empty).Split('\n').Where(l => l.StartsWith("FAIL|")).Select(l => l.Substring(5)).FirstOrDefault();
                    Log("✗ " + title + " 실패: " + (fail ?? (o.Length > 300 ? o.Substring(0, 300) : (o.Length > 0 ? o : "관리자 권한이 취소되었거나 응답이 없습니다."))));
                }
                // The rescan depends only on DONE, so a fix that reported FAIL but finished still
                // refreshes the findings.
                if (rescan && o.Contains("DONE")) Scan();
            });
        }

        void FixFirewall()
        {
            // Nothing runs if the user declines. The later UAC prompt is a second chance to stop.
            if (!Confirm("Windows 방화벽을 모든 네트워크(도메인·개인·공용)에서 켭니다.\n\n허용 규칙은 그대로 두므로 기존에 쓰던 프로그램·공유는 계속 됩니다.\n(되돌리기: Windows 보안 → 방화벽 및 네트워크 보호)\n\n계속할까요?")) return;
            // After turning all three profiles on, the script re-reads them and reports FAIL if
            // any profile is still off, because another product or a policy can keep it off
            // without an error.
            RunFix("방화벽 켜기", @"
try {
  Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled True
  $off = @(Get-NetFirewallProfile | Where-Object { [string]$_.Enabled -ne 'True' }).Count
  if ($off -gt 0) { 'FAIL|일부 프로필이 켜지지 않았습니다. 백신 프로그램이나 회사 정책이 방화벽을 관리하고 있을 수 있습니다.' }
} catch { 'FAIL|' + $_.Exception.Message }
'DONE'", 60000, "방화벽을 켰습니다.", rescan: true);
        }

        void FixRealtime()
        {
            // When another antivirus is registered, the script's check below is expected to report
            // a FAIL.
            if (!Confirm("Windows Defender 실시간 보호를 켭니다.\n\n다른 백신(V3, 알약 등)을 쓰고 있다면 그 백신이 대신 보호하므로 켜지지 않는 것이 정상입니다.\n\n계속할까요?")) return;
            // The three-second pause gives Defender time to change state before the status is read
            // back.
            RunFix("실시간 보호 켜기", @"
try {
  Set-MpPreference -DisableRealtimeMonitoring $false
  Start-Sleep -Seconds 3
  $s = Get-MpComputerStatus
  if (-not $s.RealTimeProtectionEnabled) { 'FAIL|실시간 보호가 켜지지 않았습니다. 다른 백신이 설치되어 있거나 정책으로 막혀 있습니다. [Windows 보안 열기]에서 직접 확인해 주세요.' }
} catch { 'FAIL|' + $_.Exception.Message }
'DONE'", 60000, "Windows Defender 실시간 보호를 켰습니다.", rescan: true);
        }

        void QuickScan()
        {
            // Defender only. A failed signature update is logged as MSG and the scan still runs.
            if (!Confirm("Windows Defender 바이러스 정의를 최신으로 업데이트한 뒤 ‘빠른 검사’를 실행합니다.\n\n보통 3~15분 걸리며, 그동안 다른 버튼은 잠시 눌리지 않습니다. PC는 계속 써도 됩니다.\n\n계속할까요?")) return;
            // Allows up to 1800000 ms (30 minutes) for the update and scan, and does not rescan,
            // since the scan result is only logged. Up to five active threat names are listed.
            RunFix("백신 업데이트 + 빠른 검사 (3~15분)", @"
try { Update-MpSignature; 'MSG|바이러스 정의를 업데이트했습니다.' } catch { 'MSG|정의 업데이트는 건너뜁니다: ' + $_.Exception.Message }
try {
  Start-MpScan -ScanType QuickScan
  $t = @(Get-MpThreat -ErrorAction SilentlyContinue | Where-Object { $_.IsActive })
  if ($t.Count -gt 0) {
    'MSG|처리가 필요한 위협 ' + $t.Count + '건: ' + (($t | Select-Object -First 5 | ForEach-Object { $_.ThreatName }) -join ', ')
    'MSG|[Windows 보안 열기] - 바이러스 및 위협 방지 - 보호 기록에서 조치해 주세요.'
  } else { 'MSG|빠른 검사에서 위협이 발견되지 않았습니다.' }
} catch { 'FAIL|검사를 실행하지 못했습니다. 다른 백신을 쓰고 있다면 그 백신에서 검사해 주세요. (' + $_.Exception.Message + ')' }
'DONE'", 1800000, "빠른 검사를 마쳤습니다.", rescan: false);
        }

        void FixSmb1()
        {
            // The warning lists the devices that may stop working, because turning off SMBv1
            // affects old file-sharing peers.
            if (!Confirm("SMBv1(옛날 방식 파일 공유)을 끕니다.\n\n" +
                         "⚠ 아래 기기를 쓰고 있다면 안 될 수 있습니다:\n" +
                         "  · 오래된 복합기의 ‘스캔 → PC 공유 폴더’\n" +
                         "  · 오래된 NAS, 공유기 USB 공유, 윈도우 XP PC와의 공유\n\n" +
                         "되돌리기: ‘Windows 기능 켜기/끄기’ → ‘SMB 1.0/CIFS 파일 공유 지원’ 체크\n" +
                         "완전히 적용하려면 PC를 다시 시작해야 합니다.\n\n계속할까요?", true)) return;
            // Two independent steps. Failing to turn off the server protocol is only logged as
            // MSG. Removing the optional feature is what decides FAIL. The feature is removed with
            // -NoRestart, so the change only fully applies after a reboot.
            RunFix("SMBv1 끄기", @"
try { Set-SmbServerConfiguration -EnableSMB1Protocol $false -Force -Confirm:$false; 'MSG|SMBv1 서버를 껐습니다.' } catch { 'MSG|SMBv1 서버 설정: ' + $_.Exception.Message }
try {
  $f = Get-WindowsOptionalFeature -Online -FeatureName SMB1Protocol
  if ($f -and [string]$f.State -eq 'Enabled') {
    Disable-WindowsOptionalFeature -Online -FeatureName SMB1Protocol -NoRestart | Out-Null
    'MSG|SMB 1.0 기능을 제거했습니다. PC를 다시 시작하면 완전히 적용됩니다.'
  } else { 'MSG|SMB 1.0 기능은 이미 꺼져 있습니다.' }
} catch { 'FAIL|' + $_.Exception.Message }
'DONE'", 600000, "SMBv1을 껐습니다. (다시 시작 후 완전히 적용)", rescan: true);
        }

        // ───────────────────────── 보고 ─────────────────────────

        static string H(string s)
        {
            // HTML-encodes text for the report and turns both CRLF and LF into <br>. Null becomes
            // "".
            return WebUtility.HtmlEncode(s ?? string.Empty).Replace("\r\n", "<br>").Replace("\n", "<br>");
        }

        /// <summary>
        /// Writes the current findings to an HTML file in the user's documents folder and opens it
        /// with the shell. The page contains its own print button, which is hidden when printed.
        /// </summary>
        void Report()
        {
            // Requires at least one finding, which only a successful Scan provides.
            if (items.Count == 0) { Info("먼저 [보안 점검 시작]을 눌러 점검해 주세요."); return; }
            // Snapshots and sorts the findings, and copies the machine name, check time and OS
            // line into locals before the work delegate starts. The report therefore stays
            // consistent even if a scan replaces these fields while it is being built.
            var snap = items.OrderBy(x => x.Level == BAD ? 0 : x.Level == WARN ? 1 : x.Level == OK ? 2 : 3).ToList();
            string pc = Environment.MachineName, when = checkedAt, osLine = osText;
            // path doubles as the success flag. It stays null when writing failed, and err then
            // carries the reason.
            string path = null, err = null;
            RunBusy(null, () =>
            {
                string logoUri = string.Empty;
                // The logo is embedded as a base64 PNG data URI so the HTML file stands alone. If
                // encoding fails, logoUri stays empty and the header has no image.
                try { using (var ms = new System.IO.MemoryStream()) { Brand.LogoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png); logoUri = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray()); } } catch { }
                // As in Fill, INFO items are not counted in the three summary boxes.
                int bad = snap.Count(x => x.Level == BAD), warn = snap.Count(x => x.Level == WARN), good = snap.Count(x => x.Level == OK);
                var sb = new StringBuilder();
                sb.Append("<!doctype html><html lang=ko><head><meta charset=utf-8><title>").Append(H("보안 점검 결과 " + pc)).Append("</title><style>");
                sb.Append("@page{size:A4;margin:14mm}body{font-family:'Pretendard','Malgun Gothic',sans-serif;color:#0f172a;margin:0;padding:24px;background:#f3f7fb}main{max-width:820px;margin:auto;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:30px}");
                sb.Append("header{display:flex;align-items:center;gap:14px;border-bottom:3px solid #129EA8;padding-bottom:14px}header img{width:54px;height:54px}h1{font-size:24px;margin:0}header p{margin:3px 0 0;color:#5b6b82;font-size:13px}.no{margin-left:auto;text-align:right;font-size:13px;color:#5b6b82}.no b{display:block;font-size:16px;color:#0f172a}");
                sb.Append(".sum{display:flex;gap:12px;margin-top:18px}.sum div{flex:1;border:1px solid #e2e8f0;border-radius:10px;padding:12px;text-align:center;font-size:13px;color:#5b6b82}.sum b{display:block;font-size:26px}.bad b,.l2{color:#dc2626}.warn b,.l1{color:#b45309}.ok b,.l0{color:#16803d}.l3{color:#5b6b82}");
                sb.Append(".verdict{margin-top:14px;padding:11px 14px;border-radius:8px;background:#dff6f8;font-size:14px;font-weight:600}");
                sb.Append("table{width:100%;border-collapse:collapse;margin-top:16px;font-size:13px}th,td{border:1px solid #e2e8f0;padding:8px 9px;text-align:left;vertical-align:top}th{background:#f3f7fb;color:#334155;font-weight:600}td.s{width:44px;font-weight:700;white-space:nowrap}td.n{width:150px;font-weight:600}td small{display:block;color:#5b6b82;margin-top:3px;font-size:12px;line-height:1.5}tr{page-break-inside:avoid}");
                sb.Append(".terms{font-size:12px;color:#5b6b82;line-height:1.7;margin-top:16px}footer{margin-top:22px;color:#5b6b82;font-size:12.5px;border-top:1px solid #e2e8f0;padding-top:12px}.btn{position:fixed;right:20px;top:20px;background:#129EA8;color:#fff;border:0;border-radius:8px;padding:10px 18px;font-size:14px;cursor:pointer}@media print{body{background:#fff;padding:0}main{border:0;padding:0}.btn{display:none}}</style></head><body>");
                // The logo tag is built from the data URI without H, since the URI holds only
                // base64 characters.
                sb.Append("<button class=btn onclick='window.print()'>인쇄 / PDF 저장</button><main><header>").Append(logoUri.Length > 0 ? "<img src='" + logoUri + "' alt=''>" : string.Empty);
                sb.Append("<div><h1>보안 점검 결과</h1><p>새솔PC · ").Append(H("010-0000-0000")).Append(" · ").Append(H("saesolpc.example")).Append("</p></div>");
                sb.Append("<div class=no>PC 이름<b>").Append(H(pc)).Append("</b>점검 ").Append(H(when)).Append("<br>").Append(H(osLine)).Append("</div></header>");
                sb.Append("<div class=sum><div class=bad><b>").Append(bad).Append("</b>위험</div><div class=warn><b>").Append(warn).Append("</b>주의</div><div class=ok><b>").Append(good).Append("</b>양호</div></div>");
                sb.Append("<div class=verdict>").Append(bad > 0 ? "빨간색(위험) 항목은 빠른 조치가 필요합니다." : warn > 0 ? "큰 문제는 없지만 주황색(주의) 항목을 확인해 주세요." : "점검한 항목 모두 양호합니다.").Append("</div>");
                sb.Append("<table><tr><th>상태</th><th>점검 항목</th><th>결과 · 권장 조치</th></tr>");
                // Every finding becomes a table row. The level number forms the l0–l3 class that
                // picks the colour defined in the style sheet above.
                foreach (var it in snap)
                {
                    sb.Append("<tr><td class='s l").Append(it.Level).Append("'>").Append(H(LevelText(it.Level))).Append("</td><td class=n>").Append(H(it.Name)).Append("</td><td>").Append(H(it.Result));
                    // Advice is shown as a small second line only when present, as in the detail
                    // label.
                    if (it.Advice.Length > 0) sb.Append("<small>→ ").Append(H(it.Advice)).Append("</small>");
                    sb.Append("</td></tr>");
                }
                sb.Append("</table><p class=terms>· 이 결과는 점검 시점의 윈도우 설정을 기준으로 한 간이 점검이며, 악성코드 감염 여부를 보증하지는 않습니다.<br>· ‘참고’ 항목은 문제는 아니지만 알아 두시면 좋은 내용입니다.<br>· 조치가 어렵거나 궁금한 점은 새솔PC로 연락 주세요.</p>");
                sb.Append("<footer><b>새솔PC</b> · 컴퓨터 수리·조립·업그레이드·네트워크 · ").Append(H("010-0000-0000")).Append(" · ").Append(H("saesolpc.example")).Append("<br>").Append(H("서울 예시구 예시로 1, 101호")).Append("</footer></main></body></html>");
                try
                {
                    // Environment.SpecialFolder.Personal is the user's Documents folder.
                    // CreateDirectory does nothing if the folder already exists.
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "새솔PC 보안점검");
                    System.IO.Directory.CreateDirectory(dir);
                    // Keeps only letters, digits, '-' and '_' from the machine name so the file
                    // name is valid. For example "PC-01" stays "PC-01".
                    string safeName = new string(pc.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
                    // A minute-level timestamp keeps earlier reports. Two reports written in the
                    // same minute overwrite each other.
                    path = System.IO.Path.Combine(dir, "보안점검_" + safeName + "_" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".html");
                    // UTF8Encoding(true) writes a byte-order mark, which helps browsers detect the
                    // Korean text even without the meta charset.
                    System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                }
                catch (Exception ex) { path = null; err = ex.Message; }
            }, () =>
            {
                // Logs the reason and does not open anything when the write failed.
                if (path == null) { Log("✗ 보고서 저장 실패: " + err); return; }
                Log("✓ 보안 점검 결과를 열었습니다. 오른쪽 위 [인쇄 / PDF 저장]을 누르세요.  " + path);
                Sys.OpenShell(path);
            });
        }

        /// <summary>
        /// One graded finding: Level is one of the severity constants, and Advice is "" when
        /// nothing needs doing. Fill, the detail label and Report all read these four fields.
        /// </summary>
        class Item
        {
            public int Level;
            public string Name;
            public string Result;
            public string Advice;
        }
    }
}
