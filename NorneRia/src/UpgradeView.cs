/*
 * Runs one read-only PowerShell script that prints pipe-separated, tagged lines about the machine.
 * It parses those lines into spec rows and upgrade recommendations, shows both in list views, and
 * can turn them into a plain-text summary or an HTML customer report. Diagnose runs the script and
 * Analyze inside RunBusy's work delegate. Its completion delegate then swaps the results into the
 * specs, recs, pcName and headline fields and calls Fill to redraw. EditCost, CopyResult and Print
 * all read those fields, so they only have data after a successful diagnosis. Print writes a
 * self-contained HTML file under Documents and opens it with the shell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NorneRia
{
    // 업그레이드 진단 — 현재 사양을 분석해 "어떤 부품을 얼마만큼 올리면 체감이 큰지"를
    // 추천하고, 고객용 진단서(HTML → 인쇄·PDF)로 만든다. 설정(BIOS·Windows)은 바꾸지 않고
    // 읽기 전용 쿼리만 실행한다.
    //
    // ※ Windows 11 설치 가능 여부는 간이 확인이다.
    public class UpgradeView : ToolView
    {
        /// <summary>
        /// Each query sits in its own try block, so a failing query only drops its own line. Every
        /// output line has the form TAG|field|field. C strips pipes and line breaks from text
        /// values so a device name cannot add fields or lines; numeric fields are written as they
        /// come. The final DONE line tells Diagnose the script reached the end. Disks fall back to
        /// Win32_DiskDrive only when Get-PhysicalDisk produced nothing. A disk's boot flag is 1
        /// when its number equals the DiskNumber of the system drive's partition. TPM falls back to
        /// PnP security devices only when the WMI query threw.
        /// </summary>
        const string Ps = @"
function C($s) { if ($null -eq $s) { return '' }; return (([string]$s) -replace '[\|\r\n]', ' ').Trim() }
try { $cs = Get-CimInstance Win32_ComputerSystem -EA Stop; 'SYS|' + (C $cs.Manufacturer) + '|' + (C $cs.Model) + '|' + $cs.TotalPhysicalMemory } catch { }
try {
  $os = Get-CimInstance Win32_OperatingSystem -EA Stop
  $dv = ''
  try { $cv = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion' -EA Stop; $dv = $cv.DisplayVersion; if (-not $dv) { $dv = $cv.ReleaseId } } catch { }
  'OS|' + (C $os.Caption) + '|' + $os.BuildNumber + '|' + (C $dv)
} catch { }
try { Get-CimInstance Win32_Processor -EA Stop | Select-Object -First 1 | ForEach-Object { 'CPU|' + (C $_.Name) + '|' + $_.NumberOfCores + '|' + $_.NumberOfLogicalProcessors } } catch { }
try { Get-CimInstance Win32_PhysicalMemory -EA Stop | ForEach-Object { 'MEM|' + $_.Capacity + '|' + $_.SMBIOSMemoryType + '|' + $_.Speed + '|' + $_.ConfiguredClockSpeed } } catch { }
try { Get-CimInstance Win32_PhysicalMemoryArray -EA Stop | Where-Object { $null -eq $_.Use -or $_.Use -eq 3 } | ForEach-Object { 'MARR|' + $_.MaxCapacity + '|' + $_.MemoryDevices + '|' + $_.MaxCapacityEx } } catch { }
$bootNum = ''; $style = ''
try {
  $p = Get-Partition -DriveLetter ($env:SystemDrive.Substring(0,1)) -EA Stop | Select-Object -First 1
  $bootNum = [string]$p.DiskNumber
  $style = [string](Get-Disk -Number $p.DiskNumber -EA Stop).PartitionStyle
} catch { }
$gotDisk = $false
try {
  Get-PhysicalDisk -EA Stop | ForEach-Object {
    $gotDisk = $true
    $boot = '0'; if ($bootNum -ne '' -and ([string]$_.DeviceId) -eq $bootNum) { $boot = '1' }
    'DISK|' + (C $_.FriendlyName) + '|' + (C $_.MediaType) + '|' + (C $_.BusType) + '|' + $_.Size + '|' + (C $_.HealthStatus) + '|' + $boot
  }
} catch { }
if (-not $gotDisk) {
  try { Get-CimInstance Win32_DiskDrive -EA Stop | ForEach-Object {
    $boot = '0'; if ($bootNum -ne '' -and ([string]$_.Index) -eq $bootNum) { $boot = '1' }
    'DISK|' + (C $_.Model) + '|Unspecified|' + (C $_.InterfaceType) + '|' + $_.Size + '||' + $boot
  } } catch { }
}
try { $v = Get-CimInstance Win32_LogicalDisk -Filter (""DeviceID='"" + $env:SystemDrive + ""'"") -EA Stop; 'VOL|' + $env:SystemDrive + '|' + $v.Size + '|' + $v.FreeSpace } catch { }
$reg = @{}
try {
  Get-ChildItem 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}' -EA SilentlyContinue | ForEach-Object {
    try { $q = Get-ItemProperty $_.PSPath -EA Stop; $m = $q.'HardwareInformation.qwMemorySize'; if ($q.DriverDesc -and $m) { $reg[[string]$q.DriverDesc] = [int64]$m } } catch { }
  }
} catch { }
try { Get-CimInstance Win32_VideoController -EA Stop | ForEach-Object {
  $ram = [int64]0; if ($_.AdapterRAM) { $ram = [int64]$_.AdapterRAM }
  if ($_.Name -and $reg.ContainsKey([string]$_.Name)) { $ram = $reg[[string]$_.Name] }
  'GPU|' + (C $_.Name) + '|' + $ram
} } catch { }
$tpm = '?'; $tpmVer = ''; $tpmSrc = ''
try {
  $t = Get-CimInstance -Namespace 'root/cimv2/security/microsofttpm' -ClassName Win32_Tpm -EA Stop | Select-Object -First 1
  if ($t) { $tpmVer = C $t.SpecVersion; if ($tpmVer -match '^\s*2\.') { $tpm = '2' } else { $tpm = '1' } } else { $tpm = '0' }
  $tpmSrc = 'wmi'
} catch { }
if ($tpm -eq '?') {
  try {
    $devs = @(Get-CimInstance Win32_PnPEntity -Filter ""PNPClass='SecurityDevices'"" -EA Stop)
    $tpm = '0'; $tpmSrc = 'pnp'
    foreach ($d in $devs) {
      $ids = (@($d.HardwareID) + @($d.CompatibleID) + @($d.Name)) -join ' '
      if ($ids -match 'MSFT0101' -or ($ids -match 'Trusted Platform|TPM' -and $ids -match ' 2\.0')) { $tpm = '2' }
      elseif ($ids -match 'PNP0C31|Trusted Platform|TPM' -and $tpm -ne '2') { $tpm = '1' }
    }
  } catch { }
}
'TPM|' + $tpm + '|' + $tpmVer + '|' + $tpmSrc
$fw = ''; try { $fw = [string](Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control' -Name PEFirmwareType -EA Stop).PEFirmwareType } catch { }
$sb = '?'; try { $sb = [string](Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\SecureBoot\State' -Name UEFISecureBootEnabled -EA Stop).UEFISecureBootEnabled } catch { if ($fw -eq '1') { $sb = '0' } }
'FW|' + $fw + '|' + $sb + '|' + $style
try { $ch = Get-CimInstance Win32_SystemEnclosure -EA Stop | Select-Object -First 1; 'CHASSIS|' + (@($ch.ChassisTypes) -join ',') } catch { }
try {
  $b = @(Get-CimInstance Win32_Battery -EA Stop)
  if ($b.Count -gt 0) {
    $design = [int64]0; $full = [int64]0
    try { Get-WmiObject -Namespace 'root\wmi' -Class BatteryStaticData -EA Stop | ForEach-Object { $design += [int64]$_.DesignedCapacity } } catch { }
    try { Get-WmiObject -Namespace 'root\wmi' -Class BatteryFullChargedCapacity -EA Stop | ForEach-Object { $full += [int64]$_.FullChargedCapacity } } catch { }
    'BAT|' + $design + '|' + $full
  }
} catch { }
'DONE'
";

        /// <summary>
        /// Green used for spec tone 0 and for the summary when Analyze produced no recommendations.
        /// </summary>
        static readonly Color OkColor = Color.FromArgb(0x16, 0x80, 0x3D);
        /// <summary>
        /// Indexed by Rec.Level: 0 is top priority, 1 recommended, 2 optional; Analyze only ever
        /// creates levels 0 to 2.
        /// </summary>
        static readonly string[] LevelText = { "최우선", "권장", "선택" };

        /// <summary>
        /// Three columns that mirror Spec.Name, Spec.Value and Spec.Verdict in the order Fill
        /// writes them.
        /// </summary>
        readonly ListView specList = MakeList(
            "항목", 96, "현재 상태", 250, "판정", 150);
        /// <summary>
        /// Columns follow the subitem order built in Fill; EditCost writes the cost into
        /// SubItems[4], so the cost column has to stay fifth.
        /// </summary>
        readonly ListView recList = MakeList(
            "우선", 62, "추천 작업", 170, "이유", 250, "기대 효과", 220, "예상 비용", 90);
        /// <summary>
        /// Shows the headline from Analyze, or a failure text; Fill colours it by the level of the
        /// first recommendation.
        /// </summary>
        readonly Label summary = new Label
        {
            AutoSize = true,
            Font = Brand.F(10.5f, FontStyle.Bold),
            ForeColor = Brand.Text,
            Margin = new Padding(0, 0, 0, 6)
        };
        /// <summary>
        /// Customer name; Print uses it in the report title, the header and the file name.
        /// </summary>
        readonly TextBox txtCustomer = new TextBox { Width = 130, Margin = new Padding(0, 3, 10, 0) };

        /// <summary>
        /// Results of the last successful diagnosis. They are replaced together in Diagnose's
        /// completion delegate and left as they were when a run fails, so a failed re-run keeps the
        /// previous results on screen.
        /// </summary>
        List<Spec> specs = new List<Spec>();
        List<Rec> recs = new List<Rec>();
        string pcName = string.Empty;
        string headline = string.Empty;

        /// <summary>
        /// Builds the layout, wires the buttons, and starts the first diagnosis from the Load event
        /// rather than from the constructor itself.
        /// </summary>
        public UpgradeView()
        {
            // 추천 항목만 체크할 수 있다 — 모델별 호환이 다르므로 판매자가 고를 수 있게
            recList.CheckBoxes = true;
            recList.ShowItemToolTips = true;
            specList.ShowItemToolTips = true;

            // The top row splits 38/62 between the spec and recommendation cards. The fixed
            // 128-pixel middle row holds the report toolbar and the bottom row holds the log; both
            // span the two columns.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 128));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 30));

            // The summary label takes only its own height above the recommendation list, which
            // fills the rest of the card.
            var recPanel = new TableLayoutPanel { ColumnCount = 1, RowCount = 2 };
            recPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            recPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            recPanel.Controls.Add(summary, 0, 0);
            recPanel.Controls.Add(recList, 0, 1);

            // Buttons call Diagnose, EditCost, Print and CopyResult directly; the customer name
            // box sits between the cost and print buttons.
            var bar = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            bar.Controls.Add(Btn("다시 진단", false, Diagnose));
            bar.Controls.Add(Btn("예상 비용 입력", false, EditCost));
            bar.Controls.Add(new Label
            {
                Text = "고객명", AutoSize = true, ForeColor = Brand.Muted,
                Margin = new Padding(8, 8, 4, 0)
            });
            bar.Controls.Add(txtCustomer);
            bar.Controls.Add(Btn("진단서 인쇄", true, Print));
            bar.Controls.Add(Btn("결과 복사", false, CopyResult));

            var outerBar = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            outerBar.Controls.Add(bar);
            outerBar.Controls.Add(Hint(
                "추천 항목을 두 번 누르면 예상 비용을 적을 수 있습니다. 체크를 푼 항목은 진단서에 넣지 않습니다. " +
                "진단서 화면에서도 비용 칸을 눌러 바로 고칠 수 있습니다. " +
                "Windows 11 판정은 간이 확인이며, 부품 호환은 분해 점검 후 확정됩니다.", 900));

            root.Controls.Add(Card("현재 사양", specList), 0, 0);
            root.Controls.Add(Card("추천 업그레이드", recPanel), 1, 0);
            var resbox = Card("진단서", outerBar);
            root.Controls.Add(resbox, 0, 1);
            root.SetColumnSpan(resbox, 2);
            var log = Card("작업 기록", LogBox);
            root.Controls.Add(log, 0, 2);
            root.SetColumnSpan(log, 2);
            Controls.Add(root);

            // Double-clicking a row takes the same path as the cost button and edits the selected
            // recommendation.
            recList.DoubleClick += (s, e) => EditCost();
            Load += (s, e) =>
            {
                Log("업그레이드 진단: 이 PC의 사양을 읽습니다. (설정을 바꾸지 않습니다)");
                Diagnose();
            };
        }

        /// <summary>
        /// The work delegate runs the script with a 120000 ms limit and analyses the output into
        /// locals only. The completion delegate then either reports failure or publishes those
        /// locals to the fields. Output without DONE, or without any CPU| line, counts as a failed
        /// run: sp stays null, which is what the completion delegate tests.
        /// </summary>
        void Diagnose()
        {
            string o = string.Empty;
            List<Spec> sp = null; List<Rec> rc = null; string name = string.Empty; string head = string.Empty;
            RunBusy("사양 분석 중 (10~30초)", delegate
            {
                o = Sys.PowerShell(Ps, 120000).Output;
                if (!o.Contains("DONE") || !o.Contains("CPU|")) return;
                sp = new List<Spec>();
                rc = new List<Rec>();
                Analyze(o, sp, rc, out name, out head);
            }, delegate
            {
                if (sp == null)
                {
                    // Only the last 300 characters of whatever the script printed go into the log,
                    // which keeps the line short while still showing any trailing error text.
                    string tail = o.Length > 300 ? o.Substring(o.Length - 300) : o;
                    Log("✗ 사양을 읽지 못했습니다. [다시 진단]을 눌러 보세요. " + tail.Trim());
                    summary.Text = "진단하지 못했습니다.";
                    summary.ForeColor = Brand.Error;
                    return;
                }
                // All four fields are replaced at once so that Fill, Print and CopyResult never
                // mix results from two runs.
                specs = sp; recs = rc; pcName = name; headline = head;
                Fill();
                Log("✓ 진단 완료: " + head);
                // Recommendations arrive already sorted by Level from Analyze, so the log lists
                // them most urgent first.
                foreach (Rec r in recs) Log("→ [" + LevelText[r.Level] + "] " + r.Title + " — " + r.Reason);
            });
        }

        /// <summary>
        /// Rebuilds both lists from specs and recs; BeginUpdate and EndUpdate hold back redraws
        /// while the items are added.
        /// </summary>
        void Fill()
        {
            specList.BeginUpdate();
            specList.Items.Clear();
            foreach (Spec s in specs)
            {
                var it = new ListViewItem(new[] { s.Name, s.Value, s.Verdict });
                it.ToolTipText = s.Value + (s.Verdict.Length > 0 ? "  →  " + s.Verdict : string.Empty);
                // Tone 0 is green, 1 warning and 2 error; any other value, such as the 3 used for
                // neutral rows, gets normal text.
                it.ForeColor = s.Tone == 0 ? OkColor
                    : s.Tone == 1 ? Brand.Warn
                    : s.Tone == 2 ? Brand.Error : Brand.Text;
                specList.Items.Add(it);
            }
            specList.EndUpdate();

            recList.BeginUpdate();
            recList.Items.Clear();
            foreach (Rec r in recs)
            {
                var it = new ListViewItem(new[] { LevelText[r.Level], r.Title, r.Reason, r.Benefit, r.Cost });
                // The Rec instance itself is the tag, so EditCost changes the same object that
                // CopyResult and Print read later.
                it.Tag = r;
                // Every recommendation starts checked; unchecking only keeps it out of the printed
                // report.
                it.Checked = true;
                it.ToolTipText = r.Reason + "\r\n→ " + r.Benefit;
                it.ForeColor = r.Level == 0 ? Brand.Error : r.Level == 1 ? Brand.Warn : Brand.Text;
                recList.Items.Add(it);
            }
            recList.EndUpdate();

            // recs is sorted by Level, so recs[0] carries the most urgent level and sets the
            // colour.
            summary.Text = headline;
            summary.ForeColor = recs.Count == 0 ? OkColor
                : recs[0].Level == 0 ? Brand.Error
                : recs[0].Level == 1 ? Brand.Warn : Brand.Text;
        }

        // ───── 분석 ─────
        static long L(string s) { long v; return long.TryParse((s ?? string.Empty).Trim(), out v) ? v : 0L; }
        /// <summary>
        /// L returns 0 for null, empty or non-numeric text, so missing WMI values become 0. F
        /// returns an empty string past the end of a row, so the empty array from a missing tag
        /// yields empty fields instead of throwing.
        /// </summary>
        static string F(string[] a, int i) { return i < a.Length ? a[i].Trim() : string.Empty; }

        /// <summary>
        /// Uses decimal units: 512e9 bytes gives 512GB. Any value of 950e9 or more switches to TB
        /// with one decimal, so 960e9 shows as 1TB and 2e12 as 2TB.
        /// </summary>
        static string Gb(long bytes)
        {
            double g = bytes / 1.0e9;
            return g >= 950 ? (g / 1000).ToString("0.#") + "TB" : Math.Round(g) + "GB";
        }

        /// <summary>
        /// Maps the SMBIOSMemoryType code from MEM lines to a DDR or LPDDR name. Unknown codes,
        /// including 0, give an empty string, which Analyze skips when it picks the RAM type.
        /// </summary>
        static string MemType(long t)
        {
            switch ((int)t)
            {
                case 20: return "DDR";
                case 21:
                case 22: return "DDR2";
                case 24:
                case 25: return "DDR3";
                case 26: return "DDR4";
                case 34: return "DDR5";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return "LPDDR4";
                case 35: return "LPDDR5";
                default: return string.Empty;
            }
        }

        // CPU 세대, Windows 11 지원 여부(1=지원, 0=미지원, -1=확인 불가), 노후도(0~2)를 구한다.
        static void CpuInfo(string name, out string gen, out int w11, out int age)
        {
            // Defaults: no generation text, Windows 11 support unknown (-1), and not old (0).
            gen = string.Empty; w11 = -1; age = 0;
            string n = name ?? string.Empty;

            // Qualcomm and Snapdragon names are checked before any vendor test and count as
            // supported.
            if (Regex.IsMatch(n, "Snapdragon|Qualcomm", RegexOptions.IgnoreCase))
            {
                gen = "ARM 프로세서"; w11 = 1; return;
            }

            if (n.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A case-sensitive Ultra anywhere in an Intel name is taken as the newest series.
                if (n.Contains("Ultra"))
                {
                    gen = "인텔 코어 Ultra (최신)"; w11 = 1; return;
                }
                // Captures the model digits after i3-, i5-, i7- or i9-, for example 8550 from
                // i7-8550U.
                Match m = Regex.Match(n, @"i[3579]-(\d{3,5})");
                if (m.Success)
                {
                    string d = m.Groups[1].Value;
                    // 3자리는 1세대, 5자리이거나 1로 시작하면 앞 두 자리, 그 밖에는 첫 자리가 세대다.
                    int genNum = d.Length == 3 ? 1
                        : d.Length == 5 || d[0] == '1' ? int.Parse(d.Substring(0, 2))
                        : d[0] - '0';
                    // Traced through the rule above: 750 has three digits and gives 1; 10400 has
                    // five and gives 10; 1165 starts with 1 and gives 11; 8550 gives 8; 2100 gives
                    // 2.
                    gen = "인텔 " + genNum + "세대";
                    w11 = genNum >= 8 ? 1 : 0;  // 8세대부터 지원
                    // Generation 3 or lower is very old (2), 4 to 7 is old (1), and 8 and up is
                    // current (0). For example, 2100 gives generation 2, so age is 2 and w11 is 0.
                    age = genNum <= 3 ? 2 : genNum <= 7 ? 1 : 0;
                    return;
                }
                // Catches Core(TM) i3, i5 or i7 names followed directly by CPU with no dashed
                // model number, which this code treats as first generation.
                if (Regex.IsMatch(n, @"Core\(TM\)\s*i[357]\s+CPU"))
                {
                    gen = "인텔 1세대"; w11 = 0; age = 2;
                    return;
                }
                // Core(TM) followed by a single digit and a three-digit number, and Intel N-series
                // names, count as supported with age 0.
                if (Regex.IsMatch(n, @"Core\(TM\)\s*[3579]\s+\d{3}") || Regex.IsMatch(n, @"Intel\(R\)\s+N\d{2,3}\b"))
                {
                    gen = "인텔 최신 세대"; w11 = 1; return;
                }
                // Core 2, the older Pentium lines and Atom are marked unsupported and very old.
                if (Regex.IsMatch(n, @"Core\(TM\)\s*2|Core2|Pentium\(R\) (Dual|4|D)|Atom", RegexOptions.IgnoreCase))
                {
                    gen = "인텔 구형 (2010년 이전 설계)"; w11 = 0; age = 2;
                    return;
                }
                // The remaining Celeron and Pentium names get age 1 but keep w11 at -1, so Windows
                // 11 readiness later ends up as a store check.
                if (Regex.IsMatch(n, "Celeron|Pentium", RegexOptions.IgnoreCase))
                {
                    gen = "인텔 보급형 (세대 확인 필요)"; age = 1;
                    return;
                }
                // Any other Intel name leaves w11 at -1 and age at 0.
                gen = "인텔 (세대 확인 필요)";
                return;
            }

            if (n.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Ryzen AI names are taken as newest and supported before any model number is
                // read.
                if (Regex.IsMatch(n, @"Ryzen\s+AI", RegexOptions.IgnoreCase))
                {
                    gen = "AMD 라이젠 AI (최신)"; w11 = 1; return;
                }
                // Skips an optional tier digit and an optional PRO, then captures the model number
                // and its letter suffix. Ryzen 5 3600 gives 3600 with an empty suffix; Ryzen 7 PRO
                // 2700U gives 2700 and U.
                Match m = Regex.Match(n, @"Ryzen\s+(?:\d\s+)?(?:PRO\s+)?(\d{3,4})([A-Z]*)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    int num = int.Parse(m.Groups[1].Value);
                    string suf = m.Groups[2].Value.ToUpperInvariant();
                    // A three-digit model number is treated as the newest naming and counted as
                    // supported.
                    if (m.Groups[1].Value.Length == 3)
                    {
                        gen = "AMD 라이젠 최신 세대"; w11 = 1; return;
                    }
                    // The series comes from the thousands digit: 3600 gives 3000 시리즈.
                    gen = "AMD 라이젠 " + (num / 1000) + "000 시리즈";
                    // 3000 and above is supported. In the 2000 series, a U, H or G suffix stays
                    // unknown (-1) and other suffixes count as supported. Below 2000 is
                    // unsupported and old.
                    if (num >= 3000) w11 = 1;
                    else if (num >= 2000) w11 = suf.StartsWith("U") || suf.StartsWith("H") || suf.StartsWith("G") ? -1 : 1;
                    else { w11 = 0; age = 1; }
                    return;
                }
                // Older AMD families (FX, Phenom, Sempron, some Athlon names, A- and E-series
                // model patterns) are unsupported and very old.
                const string amdFamily = @"FX|Phenom|Sempron|Athlon\(tm\) (II|X)|\bA\d{1,2}-\d{4}|\bE\d-\d{4}";
                if (Regex.IsMatch(n, amdFamily, RegexOptions.IgnoreCase))
                {
                    gen = "AMD 구형"; w11 = 0; age = 2;
                    return;
                }
                // Other AMD names stay unknown; an Athlon not caught above is still marked old
                // (1).
                gen = "AMD (세대 확인 필요)";
                age = n.IndexOf("Athlon", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
                return;
            }

            // Names that match none of Qualcomm, Intel or AMD keep w11 at -1 and age at 0.
            gen = "세대 확인 필요";
        }

        /// <summary>
        /// Turns the script output into Spec rows in display order and into Rec rows, then sorts
        /// the recs by Level and builds the headline. It only reads its input and writes to sp, rc
        /// and the out values. Sections run in a fixed order because later ones reuse earlier
        /// values: laptop, age, cores, totalGb, pct, bootKind and upTone all feed the
        /// recommendation rules at the end.
        /// </summary>
        static void Analyze(string output, List<Spec> sp, List<Rec> rc, out string pcName, out string headline)
        {
            // Groups lines by their tag field. Lines with fewer than two fields, such as DONE or
            // blank lines, are skipped. Repeated tags (MEM, MARR, DISK, GPU) keep every row in
            // output order.
            var m = new Dictionary<string, List<string[]>>();
            foreach (string line in output.Replace("\r", string.Empty).Split('\n'))
            {
                string[] f = line.Split('|');
                if (f.Length < 2) continue;
                if (!m.ContainsKey(f[0])) m[f[0]] = new List<string[]>();
                m[f[0]].Add(f);
            }
            // 일부 OEM 기기는 쿼리에 실패한다 — 단일 행 항목은 비었어도 "확인 불가"로 처리한다.
            Func<string, string[]> one = k => m.ContainsKey(k) ? m[k][0] : new string[0];
            // all returns every row for a tag, or an empty list. S and R append in call order,
            // which is the order the specs appear on screen.
            Func<string, List<string[]>> all = k => m.ContainsKey(k) ? m[k] : new List<string[]>();
            Action<string, string, string, int> S = delegate(string n, string v, string verdict, int tone)
            {
                sp.Add(new Spec { Name = n, Value = v, Verdict = verdict, Tone = tone });
            };
            Action<int, string, string, string> R = delegate(int lv, string t, string why, string benefit)
            {
                rc.Add(new Rec { Level = lv, Title = t, Reason = why, Benefit = benefit });
            };

            // ── 본체 / 형태 ──
            string[] sys = one("SYS");
            // Parses the comma-separated chassis codes; an empty or missing CHASSIS line gives a
            // single 0.
            var chassis = F(one("CHASSIS"), 1).Split(',').Select(x => (int)L(x)).ToList();
            string[] bat = one("BAT");
            int[] laptopTypes = { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };
            // The machine counts as a laptop if any chassis code is in laptopTypes. When no
            // chassis code was read, a BAT line alone decides it; the script emits BAT only when
            // Win32_Battery returned at least one battery.
            bool laptop = chassis.Any(c => laptopTypes.Contains(c))
                || (chassis.All(c => c == 0) && bat.Length > 0);
            // Joins manufacturer and model; known placeholder firmware strings are replaced by the
            // custom-build label.
            pcName = (F(sys, 1) + " " + F(sys, 2)).Trim();
            if (Regex.IsMatch(pcName, @"System manufacturer|To Be Filled|Default string|O\.E\.M", RegexOptions.IgnoreCase))
                pcName = "조립 PC";
            S("본체", pcName.Length > 0 ? pcName : "알 수 없음", laptop ? "노트북" : "데스크톱", 3);

            // ── CPU ──
            string[] cpu = one("CPU");
            // Collapses repeated whitespace in the processor name before it is matched and shown.
            string cname = Regex.Replace(F(cpu, 1), @"\s+", " ");
            int cores = (int)L(F(cpu, 2));
            int threads = (int)L(F(cpu, 3));
            string gen; int w11, age;
            CpuInfo(cname, out gen, out w11, out age);
            // Verdict tone: very old gives 2 and old gives 1. Otherwise it is 0 when Windows 11 is
            // supported and 3 (neutral) when support is missing or unknown.
            S("CPU", cname + (cores > 0 ? " (" + cores + "코어 " + threads + "스레드)" : string.Empty),
                gen + (age == 2 ? " · 매우 오래됨" : age == 1 ? " · 구형" : string.Empty),
                age == 2 ? 2 : (age == 1 ? 1 : (w11 == 1 ? 0 : 3)));

            // ── 메모리 ──
            List<string[]> mods = all("MEM");
            // Total RAM is the sum of module capacities; if no module reported one, the computer
            // system's TotalPhysicalMemory is used instead.
            long memBytes = mods.Sum(x => L(F(x, 1)));
            if (memBytes == 0) memBytes = L(F(sys, 3));
            // Rounded binary GB: 8589934592 bytes gives 8 and 17179869184 gives 16.
            int totalGb = (int)Math.Round(memBytes / 1073741824.0);
            // The first module with a known type sets the type. Speed is the highest of Speed and
            // ConfiguredClockSpeed across all modules, or 0 when there are none.
            string ramType = mods.Select(x => MemType(L(F(x, 2)))).FirstOrDefault(x => x.Length > 0) ?? string.Empty;
            long maxSpeed = mods.Select(x => Math.Max(L(F(x, 3)), L(F(x, 4)))).DefaultIfEmpty(0).Max();

            // The slot count sums MemoryDevices over the arrays. A count of 0 means unknown and
            // makes slotsFree -1, which the memory advice later reads as slots still to be
            // checked.
            int memSlots = (int)all("MARR").Sum(x => L(F(x, 2)));
            int slotsUsed = mods.Count;
            int slotsFree = memSlots > 0 ? Math.Max(0, memSlots - slotsUsed) : -1;
            // Takes the larger of MaxCapacity and MaxCapacityEx per array; both are kilobyte
            // values, so dividing by 1024*1024 turns 33554432 into 32GB. The maximum is shown only
            // when it is at least the installed amount.
            int maxGb = (int)(all("MARR").Sum(x => Math.Max(L(F(x, 1)), L(F(x, 3)))) / (1024L * 1024));
            bool lowVoltage = ramType.StartsWith("LP");  // LPDDR = 메인보드 내장 땜질 메모리
            // Slot text is built only when the slot count is known; for example, 2 slots with 2
            // modules gives 빈 슬롯 없음.
            string slotInfo = memSlots > 0
                ? "슬롯 " + memSlots + "개 중 " + slotsUsed + "개 사용" + (slotsFree > 0 ? " (빈 슬롯 " + slotsFree + "개)" : " (빈 슬롯 없음)")
                : "슬롯 정보 없음";

            // Under 8GB is short (tone 2), 8 to 15GB is average (1), and 16GB and up is enough
            // (0); for example, 12GB gives 보통.
            if (totalGb == 0) S("메모리(RAM)", "정보를 읽지 못했습니다", "확인 불가", 3);
            else S("메모리(RAM)",
                totalGb + "GB" + (ramType.Length > 0 ? " " + ramType : string.Empty)
                + (maxSpeed > 0 ? " " + maxSpeed + "MHz" : string.Empty)
                + " · " + slotInfo + (maxGb >= totalGb && maxGb > 0 ? " · 최대 " + maxGb + "GB" : string.Empty),
                totalGb < 8 ? "부족" : totalGb < 16 ? "보통 (사무·인터넷용)" : "충분",
                totalGb < 8 ? 2 : (totalGb < 16 ? 1 : 0));

            // ── 저장 장치 ──
            List<string[]> disks = all("DISK").Where(x => !F(x, 3).Equals("USB", StringComparison.OrdinalIgnoreCase) && L(F(x, 4)) > 0).ToList();
            // Kind 1 is SSD (by media type, or by NVMe bus), 2 is HDD, and 0 is unknown. USB disks
            // and zero-size entries were already dropped in the line above.
            Func<string[], int> diskKind = x =>
                F(x, 2) == "SSD" || F(x, 3).Equals("NVMe", StringComparison.OrdinalIgnoreCase) ? 1
                : F(x, 2) == "HDD" ? 2 : 0;
            // The boot disk is the one the script flagged, or the only disk when there is just
            // one; otherwise it is null.
            string[] bootDisk = disks.FirstOrDefault(x => F(x, 6) == "1") ?? (disks.Count == 1 ? disks[0] : null);
            bool hasSsd = disks.Any(x => diskKind(x) == 1);
            bool hasHdd = disks.Any(x => diskKind(x) == 2);
            // Without an identified boot disk, the Windows disk is assumed to be an HDD only when
            // there is no SSD and at least one HDD; otherwise its kind stays unknown (0).
            int bootKind = bootDisk != null ? diskKind(bootDisk) : (!hasSsd && hasHdd ? 2 : 0);

            var sickList = new List<string>();
            foreach (string[] dk in disks)
            {
                int kind = diskKind(dk);
                bool boot = dk == bootDisk;
                string health = F(dk, 5);
                // An empty health value, which the Win32_DiskDrive fallback always gives, is not
                // treated as a problem; any value other than Healthy is.
                bool sick = health.Length > 0 && !health.Equals("Healthy", StringComparison.OrdinalIgnoreCase);
                if (sick) sickList.Add(F(dk, 1));
                string kindName = kind == 1
                    ? (F(dk, 3).Equals("NVMe", StringComparison.OrdinalIgnoreCase) ? "NVMe SSD" : "SATA SSD")
                    : kind == 2 ? "HDD (하드디스크)" : "종류 확인 필요";
                // Verdict precedence: bad health first, then an HDD holding Windows (tone 2), then
                // SSD, then a secondary HDD. Unknown kinds get an empty verdict and tone 3.
                S(boot ? "윈도우 디스크" : "추가 디스크",
                    F(dk, 1) + " " + Gb(L(F(dk, 4))) + " · " + kindName,
                    sick ? "상태 이상 (" + health + ")"
                    : kind == 2 && boot ? "느림 (HDD에 윈도우 설치)"
                    : kind == 1 ? (boot ? "빠름" : "정상")
                    : kind == 2 ? "자료 보관용" : string.Empty,
                    sick ? 2 : (kind == 2 && boot ? 2 : (kind == 1 ? 0 : 3)));
            }
            if (disks.Count == 0) S("저장 장치", "정보를 읽지 못했습니다", "확인 불가", 3);

            // ── 공간 ──
            string[] vol = one("VOL");
            // The free-space percentage is truncated to an integer: 74e9 free of 500e9 gives 14,
            // which is 부족 with tone 2. It is -1 when the size is unknown, and that also skips this
            // row and the space recommendation.
            long total = L(F(vol, 2)), free = L(F(vol, 3));
            int pct = total > 0 ? (int)(free * 100 / total) : -1;
            if (total > 0)
                S(F(vol, 1) + " 여유 공간",
                    Gb(free) + " 남음 / 전체 " + Gb(total) + " (" + pct + "%)",
                    pct < 15 ? "부족" : (pct < 25 ? "조금 부족" : "충분"),
                    pct < 15 ? 2 : (pct < 25 ? 1 : 0));

            // ── 그래픽 ──
            // 원격 제어용 가상 어댑터(Parsec·Remote Desktop 등)와 IddCx 가상 화면은 제외한다.
            List<string[]> gpuAll = all("GPU").Where(g => F(g, 1).Length > 0).ToList();
            List<string[]> gpus = gpuAll.Where(g => !Regex.IsMatch(F(g, 1),
                "Basic|Remote|Virtual|Mirror|Parsec|DisplayLink|IddCx|Citrix|VMware|Hyper-V|Meta ",
                RegexOptions.IgnoreCase)).ToList();
            if (gpus.Count > 0) gpuAll = gpus;  // 전부 가상이면 원본 목록을 보여준다
            // An adapter counts as integrated when it is Intel but not an Arc A- or B-series
            // three-digit card, or when its name matches the integrated Radeon patterns; anything
            // else is treated as discrete.
            Func<string, bool> integrated = n =>
                Regex.IsMatch(n, "Intel", RegexOptions.IgnoreCase) && !Regex.IsMatch(n, @"Arc\(TM\) [AB]\d{3}", RegexOptions.IgnoreCase)
                || Regex.IsMatch(n, @"Radeon(\(TM\))?\s+(Graphics|Vega|R\d Graphics|\d{3}M)|Vega \d", RegexOptions.IgnoreCase);
            // hasDiscrete only feeds the graphics card suggestion, which is made only when no
            // adapter is discrete.
            bool hasDiscrete = gpuAll.Any(g => !integrated(F(g, 1)));
            foreach (string[] g in gpuAll)
            {
                bool integ = integrated(F(g, 1));
                long vbytes = L(F(g, 2));
                // VRAM is shown only for discrete adapters that report at least 512 MiB, rounded
                // to GiB: 4294967296 gives 4GB.
                S("그래픽", F(g, 1) + (!integ && vbytes >= 512L * 1024 * 1024 ? " · VRAM " + Math.Round(vbytes / 1.073741824e9) + "GB" : string.Empty),
                    integ ? "내장 그래픽 (사무·영상 시청용)" : "외장 그래픽", 3);
            }

            // ── Windows / 업그레이드 가능 여부 ──
            string[] OS = one("OS");
            // Build 22000 or above counts as Windows 11; build 0 means the OS line was missing.
            int build = (int)L(F(OS, 2));
            bool win11 = build >= 22000;
            bool oldWindows = build > 0 && build < 10240;  // Windows 8.1 이하
            // The caption without the Microsoft prefix, followed by the DisplayVersion or
            // ReleaseId the script found.
            string osName = F(OS, 1).Replace("Microsoft ", string.Empty) + (F(OS, 3).Length > 0 ? " " + F(OS, 3) : string.Empty);
            // Any known build below 22000 is reported as out of support; an unknown build gets a
            // neutral row.
            S("윈도우", osName.Length > 0 ? osName : "알 수 없음",
                win11 ? "지원 중" : build > 0 ? "지원 종료 (보안 업데이트 중단)" : string.Empty,
                win11 ? 0 : (build > 0 ? 2 : 3));

            // TPM — WMI(권한 필요)가 막힌 기기가 있어 PnP 장치+버전 문자열로 보강해 감지한다
            string[] tpmR = one("TPM");
            string tpmState = F(tpmR, 1);
            // Missing TPM and Secure Boot fields become ? so they count as unknown rather than as
            // absent.
            if (tpmState.Length == 0) tpmState = "?";

            string[] fw = one("FW");
            string fwType = F(fw, 1);
            string sb = F(fw, 2);
            if (sb.Length == 0) sb = "?";

            // TPM state 2 means TPM 2.0, 1 means 1.2, 0 means off or not found, and ? means
            // unknown. Firmware type 2 is UEFI and 1 is legacy BIOS, matching the texts below.
            string tpmW = tpmState == "2" ? "TPM 2.0 있음" : tpmState == "1" ? "TPM 1.2 (구버전)"
                        : tpmState == "0" ? "TPM 꺼짐 또는 없음" : "TPM 확인 불가";
            string sbW = sb == "1" ? "보안 부팅 켜짐" : sb == "0" ? "보안 부팅 꺼짐" : "보안 부팅 확인 불가";
            string fwW = fwType == "2" ? "UEFI" : fwType == "1" ? "구형 BIOS(레거시) 방식" : "부팅 방식 확인 불가";

            // winFail holds reasons that block Windows 11 outright (CPU, TPM 1.2). winFix holds
            // reasons that a setting or part change might clear.
            var winFail = new List<string>();
            var winFix = new List<string>();
            // Readiness is unknown when the CPU result, TPM state, Secure Boot state or firmware
            // type could not be determined.
            bool winUnknown = w11 == -1 || tpmState == "?" || sb == "?" || fwType.Length == 0;
            if (w11 == 0) winFail.Add("CPU가 지원 목록보다 오래됨");
            if (tpmState == "1") winFail.Add("TPM이 1.2 버전");
            if (totalGb > 0 && totalGb < 4) winFix.Add("메모리 4GB 미만");
            // The 64GB check uses the system volume size from the VOL line, in decimal bytes.
            if (total > 0 && total < (long)64e9) winFix.Add("윈도우 디스크 64GB 미만");
            if (tpmState == "0") winFix.Add("TPM이 꺼져 있거나 없음");
            // Secure Boot being off is only listed when the firmware is not legacy BIOS, so a
            // legacy machine gets one entry rather than two.
            if (fwType == "1") winFix.Add("구형 BIOS 부팅 방식");
            else if (sb == "0") winFix.Add("보안 부팅 꺼짐");

            // 0 if anything blocks, 2 if only fixable items remain, -1 if nothing failed but
            // something is unknown, and 1 if every check passed. For example, a supported CPU with
            // TPM 2.0 on UEFI but Secure Boot off gives one winFix entry, so upTone is 2 and the
            // row reads 설정 변경 후 가능할 수 있음.
            int upTone = winFail.Count > 0 ? 0 : (winFix.Count > 0 ? 2 : (winUnknown ? -1 : 1));
            string upDetail = (w11 == 1 ? "CPU 지원" : w11 == 0 ? "CPU 미지원" : "CPU 확인 필요")
                + " · " + tpmW + " · " + sbW + " · " + fwW;
            // Readiness tone: ready gives 0, blocked gives 2, and fixable or unknown gives 1.
            if (win11)
                S("Windows 11", "이미 Windows 11 사용 중", string.Empty, 0);
            else
                S("Windows 11 준비", upDetail,
                    upTone == 1 ? "업그레이드 가능" : upTone == 0 ? "업그레이드 불가"
                    : (upTone == 2 ? "설정 변경 후 가능할 수 있음" : "매장 확인 필요"),
                    upTone == 1 ? 0 : (upTone == 0 ? 2 : 1));

            // ── 배터리 ──
            int batWear = -1;
            // The battery row is produced only for laptops whose script output included a BAT
            // line.
            if (laptop && bat.Length > 0)
            {
                long design = L(F(bat, 1)), full = L(F(bat, 2));
                if (design > 0 && full > 0)
                {
                    // Wear is 100 minus full*100/design in integer math, clamped at 0. With 50000
                    // designed and 35000 full, wear is 30%, which reads 조금 닳음. A full capacity
                    // above the design value gives 0.
                    batWear = (int)Math.Max(0, 100 - full * 100 / design);
                    S("배터리", "새 제품 대비 " + (100 - batWear) + "% 용량 (소모 " + batWear + "%)",
                        batWear >= 40 ? "교체 권장" : batWear >= 20 ? "조금 닳음" : "양호",
                        batWear >= 40 ? 2 : (batWear >= 20 ? 1 : 0));
                }
                else S("배터리", "소모 정도를 읽지 못했습니다", "확인 불가", 3);
            }

            // ─────────── 추천 산출 ───────────
            if (sickList.Count > 0)
                R(0, "자료 백업 후 디스크 교체",
                    "디스크(" + string.Join(", ", sickList.ToArray()) + ")가 스스로 ‘상태 이상’을 보고하고 있습니다. 갑자기 고장 나면 자료를 잃을 수 있습니다.",
                    "중요한 자료를 먼저 안전하게 옮기고 새 SSD로 교체합니다.");

            // An HDD holding Windows is top priority. An unknown disk kind only adds an optional
            // check item when at least one disk was read.
            if (bootKind == 2)
                R(0, "SSD로 교체 (가장 체감 큼)",
                    "윈도우가 하드디스크(HDD)에 설치되어 있어 부팅·프로그램 실행이 느립니다.",
                    "부팅과 프로그램 실행이 눈에 띄게 빨라집니다. (보통 몇 배) 기존 자료·프로그램은 그대로 옮겨 드립니다."
                    + (hasHdd && !laptop ? " 기존 HDD는 자료 보관용으로 계속 쓸 수 있습니다." : string.Empty));
            else if (bootKind == 0 && disks.Count > 0)
                R(2, "윈도우 디스크 종류 확인",
                    "윈도우가 설치된 디스크가 SSD인지 HDD인지 자동으로 확인하지 못했습니다.",
                    "HDD라면 SSD 교체가 가장 효과가 큽니다. 매장에서 확인해 드립니다.");

            // Memory advice is chosen in this order: soldered LPDDR, free slots (>0), no free
            // slots (0), then unknown slot count (-1).
            if (totalGb > 0 && totalGb < 16)
            {
                string memAdvice = lowVoltage
                    ? "메모리가 메인보드에 붙어 있는(온보드) 방식일 수 있어 분해 확인이 필요합니다."
                    : slotsFree > 0
                        ? "빈 슬롯이 " + slotsFree + "개 있어 같은 규격" + (ramType.Length > 0 ? "(" + ramType + ")" : string.Empty) + " 메모리를 추가하면 됩니다."
                        : slotsFree == 0 ? "빈 슬롯이 없어 기존 메모리를 더 큰 용량으로 교체합니다."
                        : "슬롯 수는 분해해서 확인합니다.";
                // For laptops with socketed memory, a note is added that some memory may still be
                // on board.
                if (laptop && !lowVoltage) memAdvice += " (노트북은 모델에 따라 일부가 온보드일 수 있습니다)";
                if (ramType == "DDR3" || ramType == "DDR2")
                    memAdvice += " " + ramType + "는 단종 규격이라 재고·중고 부품을 사용합니다.";

                // 4GB or less gives level 0, 5 to 7GB gives level 1, and 8 to 15GB gives a level-2
                // suggestion to reach 16GB.
                if (totalGb < 8)
                    R(totalGb <= 4 ? 0 : 1, "메모리 증설 (8~16GB로)",
                        "메모리가 " + totalGb + "GB라서 인터넷 창 몇 개만 열어도 부족합니다. " + memAdvice,
                        "여러 창·프로그램을 동시에 써도 멈칫거림이 크게 줄어듭니다.");
                else
                    R(2, "메모리 16GB로 증설",
                        "현재 " + totalGb + "GB는 사무·인터넷에는 쓸 만하지만 창을 많이 열거나 화상회의·편집 작업에는 빠듯합니다. " + memAdvice,
                        "여러 작업을 동시에 해도 여유가 생깁니다.");
            }

            // Added only when the system drive's free space is known and below 15%.
            if (pct >= 0 && pct < 15)
                R(1, "저장 공간 확보 (정리 또는 큰 SSD)",
                    F(vol, 1) + " 드라이브 여유가 " + pct + "%(" + Gb(free) + ")뿐입니다. 공간이 부족하면 윈도우 업데이트가 실패하고 PC가 느려집니다.",
                    "불필요한 파일 정리로 해결되면 정리만, 부족하면 더 큰 용량의 SSD로 옮겨 드립니다.");

            // noChat marks that a new-PC consultation is already recommended; it suppresses the
            // CPU-age and two-core advice further down.
            bool noChat = false;
            // Builds below 10240 get the new-PC consultation. Other builds below Windows 11 get
            // one of four items chosen by upTone.
            if (oldWindows)
            {
                R(1, "새 PC 상담 (구형 윈도우)",
                    "지원이 끝난 지 오래된 윈도우를 쓰고 있어 보안이 취약하고 최신 프로그램·인터넷뱅킹이 점점 안 됩니다.",
                    "사용 용도에 맞는 새 PC 또는 윈도우 새로 설치를 비교해서 안내해 드립니다.");
                noChat = true;
            }
            else if (!win11 && build > 0)
            {
                // upTone -1 falls through to the last branch, which asks for a store check and
                // attaches the readiness detail.
                if (upTone == 1)
                    R(1, "Windows 11로 업그레이드",
                        "Windows 10은 2025년 10월에 지원이 끝나 보안 업데이트가 더 이상 나오지 않습니다. 이 PC는 Windows 11 조건을 충족하는 것으로 보입니다.",
                        "자료·프로그램을 유지한 채 업그레이드하여 보안 업데이트를 계속 받습니다.");
                else if (upTone == 2)
                    R(1, "Windows 11 업그레이드 (설정 변경 필요)",
                        "Windows 10은 2025년 10월에 지원이 끝나 보안 업데이트가 더 이상 나오지 않습니다. " + (w11 == 1 ? "CPU는 지원되지만" : "CPU 지원 여부는 매장에서 확인해야 하고,") + " 다음 항목 때문에 지금은 설치가 안 됩니다: " + string.Join(", ", winFix.ToArray()) + ".",
                        "매장에서 BIOS 설정(TPM·보안 부팅) 변경이나 부품 보강 후 Windows 11로 올려 드립니다. 메인보드에 따라 불가능할 수도 있습니다.");
                else if (upTone == 0)
                {
                    R(1, "새 PC 상담 (Windows 11 불가)",
                        "Windows 10은 2025년 10월에 지원이 끝나 보안 업데이트가 더 이상 나오지 않습니다. 이 PC는 Windows 11을 설치할 수 없습니다: " + string.Join(", ", winFail.ToArray()) + ".",
                        "인터넷뱅킹·결제 등 보안이 중요한 용도라면 교체를 권합니다. 부품 업그레이드와 새 PC 비용을 비교해서 안내해 드립니다.");
                    // A blocked Windows 11 upgrade also counts as a consultation, so the CPU
                    // advice below is skipped.
                    noChat = true;
                }
                else
                    R(1, "Windows 11 가능 여부 확인",
                        "Windows 10은 2025년 10월에 지원이 끝나 보안 업데이트가 더 이상 나오지 않습니다. 이 PC가 Windows 11 조건을 충족하는지 자동으로 확정하지 못했습니다. (" + upDetail + ")",
                        "매장에서 정확히 확인한 뒤 업그레이드 또는 교체를 안내해 드립니다.");
            }

            // Very old CPUs get a replacement suggestion. Otherwise CPUs reporting 1 or 2 cores
            // get an optional item; a core count of 0 (unknown) adds nothing.
            if (age == 2 && !noChat)
                R(1, laptop ? "노트북 교체 권장 (CPU 노후)" : "본체 교체 권장 (CPU 노후)",
                    "CPU(" + gen + ")가 매우 오래되어 SSD·메모리를 바꿔도 성능 향상에 한계가 있습니다.",
                    laptop ? "새 노트북과 비교 상담을 권합니다."
                           : "CPU·메인보드·메모리를 함께 바꾸거나 새 PC로 교체하면 전체 속도가 크게 달라집니다. 기존 SSD·케이스는 재사용할 수 있는지 확인해 드립니다.");
            else if (age < 2 && cores > 0 && cores <= 2 && !noChat)
                R(2, laptop ? "성능 한계 안내 (2코어 CPU)" : "CPU 업그레이드 상담",
                    "CPU가 " + cores + "코어라서 여러 프로그램을 동시에 쓰면 느려질 수 있습니다.",
                    laptop ? "노트북은 CPU 교체가 안 되므로 SSD·메모리로 보완하고, 답답하면 교체를 상담해 드립니다."
                           : "메인보드가 지원하는 상위 CPU로 교체할 수 있는지 확인해 드립니다.");

            // batWear stays -1 unless a laptop battery was read, so this only fires for laptops.
            if (batWear >= 40)
                R(1, "노트북 배터리 교체",
                    "배터리가 새 제품 대비 " + (100 - batWear) + "% 용량만 남았습니다.",
                    "충전기 없이 쓰는 시간이 새것 수준으로 돌아옵니다. (모델별 부품 수급 확인 필요)");

            // Suggested only for desktops with at least one adapter, none of them discrete, and a
            // CPU whose age is 0.
            if (!laptop && !hasDiscrete && gpuAll.Count > 0 && age == 0)
                R(2, "그래픽카드 추가 (게임·영상 편집 시)",
                    "현재 내장 그래픽만 사용 중입니다. 사무·영상 시청에는 충분합니다.",
                    "게임, 영상 편집, 3D 작업을 하신다면 그래픽카드 추가로 큰 차이가 납니다. 파워 용량도 함께 확인해 드립니다.");

            // 추천은 중요도순으로 정렬한다
            var sorted = rc.OrderBy(r => r.Level).ToList(); rc.Clear(); rc.AddRange(sorted);
            // rc was sorted by Level just before this, and OrderBy keeps the call order within a
            // level, so rc[0] is the most urgent item. If even that item is optional, the headline
            // says nothing is required.
            headline = rc.Count == 0
                ? "✓ 현재 사양으로 충분합니다. 지금 꼭 필요한 업그레이드는 없습니다."
                : (rc[0].Level == 2 ? "✓ 꼭 필요한 업그레이드는 없습니다. 선택 항목 " + rc.Count + "개를 참고하세요."
                                    : "추천 " + rc.Count + "개 · 가장 효과가 큰 것: " + rc[0].Title);
        }

        /// <summary>
        /// Edits the cost of the first selected recommendation through InputBox, prefilled with its
        /// current cost. A null result changes nothing. The value is stored in the shared Rec and
        /// shown in the cost column.
        /// </summary>
        void EditCost()
        {
            if (recList.SelectedItems.Count == 0)
            {
                Info("예상 비용을 적을 추천 항목을 먼저 선택하세요.");
                return;
            }
            ListViewItem it = recList.SelectedItems[0];
            // The tag is the Rec placed there by Fill, so this is the same object that recs holds.
            var r = (Rec)it.Tag;
            string v = InputBox(this, "예상 비용",
                "‘" + r.Title + "’ 예상 비용을 적어 주세요.  예) 89,000원 / 5~7만원 / 상담 후 안내", r.Cost);
            if (v == null) return;          // 취소
            // Input longer than 40 characters is cut to its first 40.
            if (v.Length > 40) v = v.Substring(0, 40);
            r.Cost = v;
            it.SubItems[4].Text = v;
        }

        /// <summary>
        /// Builds a plain-text summary of every spec and every recommendation in recs, checked or
        /// not, with the cost in brackets when one is set, and places it on the clipboard.
        /// </summary>
        void CopyResult()
        {
            if (specs.Count == 0) { Info("먼저 진단을 해 주세요."); return; }
            var sb = new StringBuilder("[새봄PC 업그레이드 진단] " + DateTime.Now.ToString("yyyy-MM-dd") + "\r\n");
            foreach (Spec s in specs)
                sb.Append("· ").Append(s.Name).Append(": ").Append(s.Value)
                  .Append(s.Verdict.Length > 0 ? " → " + s.Verdict : string.Empty).Append("\r\n");
            sb.Append("\r\n[추천]\r\n");
            if (recs.Count == 0) sb.Append("지금 꼭 필요한 업그레이드는 없습니다.\r\n");
            // Recommendations are numbered from 1 in their sorted order.
            int no = 1;
            foreach (Rec r in recs)
                sb.Append(no++).Append(". [").Append(LevelText[r.Level]).Append("] ").Append(r.Title)
                  .Append(r.Cost.Length > 0 ? " (" + r.Cost + ")" : string.Empty).Append("\r\n   ")
                  .Append(r.Reason).Append("\r\n   → ").Append(r.Benefit).Append("\r\n");
            // A clipboard failure is caught and logged instead of being thrown.
            try { Clipboard.SetText(sb.ToString()); Log("✓ 진단 결과를 복사했습니다. 문자·카카오톡에 붙여 넣으세요."); }
            catch (Exception ex) { Log("✗ 복사 실패: " + ex.Message); }
        }

        // ───── 진단서 ─────
        static string H(string s)
        {
            // Encodes first and only then inserts <br> for CRLF and LF, so the inserted tags are
            // not escaped; null becomes an empty string.
            return WebUtility.HtmlEncode(s ?? string.Empty).Replace("\r\n", "<br>").Replace("\n", "<br>");
        }

        /// <summary>
        /// Gathers everything it needs before RunBusy: checked recommendations, customer, headline,
        /// PC name, a copy of specs and the logo. It then builds and writes the HTML in the work
        /// delegate and opens the file in the completion delegate. Nothing is written when no
        /// diagnosis has run.
        /// </summary>
        void Print()
        {
            if (specs.Count == 0) { Info("먼저 진단을 해 주세요."); return; }

            // 체크한 추천만 진단서에 넣는다 — 모델별 호환·가격에 따라 판매자가 고르는 용도
            var picked = recList.Items.Cast<ListViewItem>()
                .Where(li => li.Checked).Select(li => (Rec)li.Tag).ToList();
            // picked keeps list order, which is the Level order Fill used, so picked[0] is the
            // most urgent checked item.
            string customer = txtCustomer.Text.Trim();
            string head = headline;
            // When some items are unchecked, the headline is rebuilt from the picked items alone;
            // for example, three recs with one unchecked gives 추천 2개 and the first picked title.
            if (picked.Count != recs.Count)
                head = picked.Count == 0 ? "지금 꼭 필요한 업그레이드는 없습니다."
                    : "추천 " + picked.Count + "개 · 가장 효과가 큰 것: " + picked[0].Title;
            string pc = pcName;
            // A copy of specs, so a later diagnosis cannot change the list while the report is
            // being built.
            List<Spec> sp = specs.ToList();
            string path = null, err = null;

            // 진단서 로고 — 앱 로고 그림
            string logo = string.Empty;
            // Embeds the logo as a base64 PNG data URI so the saved HTML needs no separate image
            // file; any failure leaves logo empty and the header omits the image.
            try
            {
                using (var ms = new MemoryStream())
                {
                    Brand.LogoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    logo = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch { /* 로고 없이 진단서는 만든다 */ }

            RunBusy("진단서 만드는 중", delegate
            {
                // tone maps Spec.Tone 0 to 3 and ltone maps Rec.Level 0 to 2 onto the CSS classes
                // ok, warn and bad; tone 3 and level 2 get no class.
                string[] tone = { "ok", "warn", "bad", string.Empty };
                string[] ltone = { "bad", "warn", string.Empty };
                var h = new StringBuilder();
                h.Append("<!doctype html><html lang=ko><head><meta charset=utf-8><title>업그레이드 진단서 " + H(customer) + "</title><style>");
                h.Append("@page{size:A4;margin:14mm}body{font-family:'Pretendard','Malgun Gothic',sans-serif;color:#0f172a;margin:0;padding:24px;background:#f3f7fb}main{max-width:780px;margin:auto;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:30px}");
                h.Append("header{display:flex;align-items:center;gap:14px;border-bottom:3px solid #129EA8;padding-bottom:14px}header img{width:54px;height:54px}h1{font-size:24px;margin:0}header p{margin:3px 0 0;color:#5b6b82;font-size:13px}.no{margin-left:auto;text-align:right;font-size:13px;color:#5b6b82}.no b{display:block;font-size:16px;color:#0f172a}");
                h.Append("h2{font-size:16px;margin:24px 0 0;color:#0b7f89}.head{margin-top:18px;background:#dff6f8;border-radius:8px;padding:12px 14px;font-weight:700;font-size:15px}");
                h.Append("table{width:100%;border-collapse:collapse;margin-top:10px;font-size:13.5px}th,td{border:1px solid #e2e8f0;padding:8px 10px;text-align:left;vertical-align:top;line-height:1.55}th{background:#f3f7fb;color:#334155;font-weight:600;white-space:nowrap}");
                h.Append(".ok{color:#16803d;font-weight:600}.warn{color:#b45309;font-weight:600}.bad{color:#dc2626;font-weight:600}.rec b{font-size:14.5px}.rec small{display:block;color:#0b7f89;margin-top:3px;font-size:13px}.cost{width:110px;text-align:right;white-space:nowrap}.cost:empty:before{content:'상담 후 안내';color:#94a3b8}");
                h.Append(".total td{font-weight:700;background:#dff6f8}.terms{font-size:12px;color:#5b6b82;line-height:1.7;margin-top:16px}footer{margin-top:22px;color:#5b6b82;font-size:12.5px;border-top:1px solid #e2e8f0;padding-top:12px}");
                h.Append(".btn{position:fixed;right:20px;top:20px;background:#129EA8;color:#fff;border:0;border-radius:8px;padding:10px 18px;font-size:14px;cursor:pointer}.tip{position:fixed;right:20px;top:64px;font-size:12px;color:#5b6b82}tr{page-break-inside:avoid}");
                h.Append("@media print{body{background:#fff;padding:0}main{border:0;padding:0;max-width:none}.btn,.tip{display:none}.cost:empty:before{color:#5b6b82}}</style></head><body>");
                // The @media print rule hides the print button and the tip, so only the report
                // itself is printed.
                h.Append("<button class=btn onclick='window.print()'>인쇄 / PDF 저장</button><div class=tip>‘예상 비용’ 칸은 눌러서 고칠 수 있습니다</div><main><header>" + (logo.Length > 0 ? "<img src='" + logo + "' alt=''>" : string.Empty));
                h.Append("<div><h1>업그레이드 진단서</h1><p>새봄PC · " + H("010-0000-0000") + " · " + H("shop.example") + "</p></div>");
                // The customer name, diagnosis date and PC name are HTML-encoded; the customer
                // line and PC line are omitted when empty.
                h.Append("<div class=no>" + (customer.Length > 0 ? "<b>" + H(customer) + " 고객님</b>" : string.Empty)
                    + "진단일 " + H(DateTime.Now.ToString("yyyy-MM-dd")) + (pc.Length > 0 ? "<br>" + H(pc) : string.Empty) + "</div></header>");
                h.Append("<div class=head>" + H(head) + "</div>");
                h.Append("<h2>추천 업그레이드</h2>");
                // With nothing picked, a plain sentence replaces the table, and then no total row
                // exists either.
                if (picked.Count == 0)
                    h.Append("<p>현재 사양으로 충분합니다. 지금 꼭 필요한 업그레이드는 없습니다.</p>");
                else
                {
                    h.Append("<table><tr><th>우선</th><th>추천 작업 · 이유 · 기대 효과</th><th style='text-align:right'>예상 비용</th></tr>");
                    // 비용 칸은 편집 가능 — 판매자가 그 자리에서 적고, 아래 합계가 바로 따라온다
                    foreach (Rec r in picked)
                        h.Append("<tr><td class='" + ltone[r.Level] + "' style='white-space:nowrap'>" + H(LevelText[r.Level]) + "</td>")
                         .Append("<td class=rec><b>" + H(r.Title) + "</b><br>" + H(r.Reason) + "<small>→ " + H(r.Benefit) + "</small></td>")
                         .Append("<td class=cost contenteditable=true>" + H(r.Cost) + "</td></tr>");
                    // The total row starts hidden; the script below shows it once any cost cell
                    // parses as a number.
                    h.Append("<tr class=total id=tr style='display:none'><td colspan=2>합계 (예상)</td><td class=cost id=tot style='text-align:right'></td></tr></table>");
                }
                h.Append("<h2>현재 사양</h2><table><tr><th>항목</th><th>현재 상태</th><th>판정</th></tr>");
                // Each spec becomes a row whose verdict cell takes the CSS class matching its
                // tone.
                foreach (Spec s in sp)
                    h.Append("<tr><th>" + H(s.Name) + "</th><td>" + H(s.Value) + "</td><td class='" + tone[s.Tone] + "'>" + H(s.Verdict) + "</td></tr>");
                h.Append("</table>");
                h.Append("<p class=terms>· 이 진단서는 프로그램으로 읽은 정보를 바탕으로 한 안내이며, 부품 호환 여부와 최종 비용은 분해 점검 후 확정됩니다.<br>· Windows 11 가능 여부는 간이 확인 결과입니다. 정확한 판정은 매장에서 확인해 드립니다.<br>· 예상 비용은 부품 시세에 따라 달라질 수 있으며, 작업 전에 먼저 안내드립니다.</p>");
                h.Append("<footer><b>새봄PC</b> · 컴퓨터 수리·조립·업그레이드·네트워크 · " + H("010-0000-0000") + " · " + H("shop.example") + "<br>" + H("서울 예시구 예시로 1, 101호") + "</footer></main>");
                // sum strips commas, whitespace and 원 from each editable cost cell and adds only
                // the cells that are then all digits. So 89,000원 counts as 89000, while 5~7만원 or
                // an empty cell is ignored. It runs once on load and again on every input event.
                h.Append("<script>function sum(){var c=document.querySelectorAll('td.cost[contenteditable]'),t=0,n=0;for(var i=0;i<c.length;i++){var s=c[i].textContent.replace(/[,\\s원]/g,'');if(/^\\d+$/.test(s)){t+=parseInt(s,10);n++;}}");
                // Without a picked table there is no element with id tr and sum returns early;
                // otherwise the total uses ko-KR digit grouping.
                h.Append("var r=document.getElementById('tr');if(!r)return;r.style.display=n>0?'':'none';document.getElementById('tot').textContent=t.toLocaleString('ko-KR')+'원';}document.addEventListener('input',sum);sum();</script></body></html>");
                try
                {
                    // Reports go to a subfolder of the user's Documents folder, which is created
                    // if needed.
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "새봄PC 진단서");
                    Directory.CreateDirectory(folder);
                    // Path-invalid characters and dots are removed from the customer name before
                    // it joins the file name; for example, A/B.C becomes ABC.
                    string safe = Regex.Replace(customer, @"[\\/:*?""<>|\.]", string.Empty).Trim();
                    // The file name is a prefix, a yyMMdd-HHmmss timestamp, an optional customer
                    // part, and .html.
                    path = Path.Combine(folder,
                        "업그레이드진단서_" + DateTime.Now.ToString("yyMMdd-HHmmss") + (safe.Length > 0 ? "_" + safe : string.Empty) + ".html");
                    // Written as UTF-8 with a byte-order mark.
                    File.WriteAllText(path, h.ToString(), new UTF8Encoding(true));
                }
                catch (Exception ex) { err = ex.Message; path = null; }
            }, delegate
            {
                // A failed write leaves path null, so only the error is logged and nothing is
                // opened.
                if (path == null) { Log("✗ 진단서 저장 실패: " + err); return; }
                Log("✓ 진단서를 열었습니다. 오른쪽 위 [인쇄 / PDF 저장]을 누르세요.  " + path);
                // Opens the saved file through the shell once the work delegate has finished
                // writing it.
                Sys.OpenShell(path, null);
            });
        }

        /// <summary>
        /// One spec row. Tone 0 is good, 1 warning, 2 bad and 3 neutral; it indexes both the list
        /// colours and the report CSS classes.
        /// </summary>
        class Spec { public string Name; public string Value; public string Verdict; public int Tone; }
        /// <summary>
        /// Level 0 to 2 indexes LevelText and ltone. Cost starts empty so its length checks work
        /// before any edit.
        /// </summary>
        class Rec { public int Level; public string Title; public string Reason; public string Benefit; public string Cost = string.Empty; }
    }
}
