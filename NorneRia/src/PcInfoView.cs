/*
 * Runs one embedded PowerShell script that prints tagged lines, parses them into group/key/value
 * rows, and shows them in a grouped list colored by a severity check. The script writes S|name to
 * start a section and K|key|value for each item. Collect turns those lines into rows, and Fill,
 * the clipboard text and the HTML report all walk the same rows in the same order. Level is the
 * one rule that sets warning and error colors for both the list and the report, so the summary
 * label and the report agree. Copy and save do nothing until a scan has produced rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace NorneRia
{
    // PC 점검/정보표. 한 번의 PowerShell 호출로 하드웨어·저장장치·네트워크·라이선스를 모은다.
    public class PcInfoView : ToolView
    {
        /// <summary>
        /// The C# side only reads this script's output. Lines starting with S| switch the current
        /// group, and lines starting with K| carry a key and a value, so a value may contain more |
        /// characters but a key may not. Most probes sit in try/catch or use SilentlyContinue, so a
        /// failing query drops or replaces its own line instead of ending the run. Several print a
        /// fallback text saying admin mode shows more.
        /// </summary>
        private const string Ps =
@"
function S($n){ 'S|' + $n }
function K($k,$v){ 'K|' + $k + '|' + $v }
$os = Get-CimInstance Win32_OperatingSystem; $cs = Get-CimInstance Win32_ComputerSystem
S '기본 정보'
K '컴퓨터 이름' $env:COMPUTERNAME
K '사용자' $env:USERNAME
K '윈도우' ($os.Caption + ' ' + $os.OSArchitecture)
try { $dv = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion'; K '버전' ([string]$dv.DisplayVersion + ' (빌드 ' + $dv.CurrentBuild + '.' + $dv.UBR + ')') } catch {}
try { K '윈도우 설치일' $os.InstallDate.ToString('yyyy-MM-dd') } catch {}
try { $up = (Get-Date) - $os.LastBootUpTime; K '켜진 시간' ('{0}일 {1}시간 (마지막 부팅 {2})' -f $up.Days, $up.Hours, $os.LastBootUpTime.ToString('MM-dd HH:mm')) } catch {}
try {
  $lic = Get-CimInstance SoftwareLicensingProduct -Filter ""PartialProductKey IS NOT NULL AND ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f'"" | Select-Object -First 1
  $map = @{0='정품 인증 안 됨';1='정품 인증됨';2='유예 기간';3='추가 유예 기간';4='비정품 유예';5='알림 모드(인증 필요)';6='연장 유예'}
  K '정품 인증' ($map[[int]$lic.LicenseStatus] + '  (' + $lic.Description.Split(',')[0] + ')')
} catch { K '정품 인증' '확인 불가' }
try { $ok = (Get-CimInstance SoftwareLicensingService).OA3xOriginalProductKey; if ($ok) { K 'BIOS 내장 제품 키' $ok } } catch {}
K '제조사 / 모델' ($cs.Manufacturer + ' ' + $cs.Model)
try { K '시리얼 번호' (Get-CimInstance Win32_BIOS).SerialNumber } catch {}
S 'CPU · 메인보드'
Get-CimInstance Win32_Processor | ForEach-Object { K 'CPU' ($_.Name.Trim() + '  (' + $_.NumberOfCores + '코어 ' + $_.NumberOfLogicalProcessors + '스레드)') }
try { $bb = Get-CimInstance Win32_BaseBoard; K '메인보드' ($bb.Manufacturer + ' ' + $bb.Product) } catch {}
try { $bios = Get-CimInstance Win32_BIOS; K 'BIOS' ($bios.SMBIOSBIOSVersion + '  (' + $bios.ReleaseDate.ToString('yyyy-MM-dd') + ')') } catch {}
try { $fw = if ((Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\SecureBoot\State' -EA Stop).UEFISecureBootEnabled -eq 1) {'UEFI, 보안 부팅 켜짐'} else {'UEFI, 보안 부팅 꺼짐'}; K '부팅 방식' $fw } catch { K '부팅 방식' 'Legacy(BIOS) 또는 확인 불가' }
try { $tpm = Get-CimInstance -Namespace root\cimv2\security\microsofttpm Win32_Tpm -EA Stop; K 'TPM' ($tpm.SpecVersion.Split(',')[0] + ' ' + $(if($tpm.IsEnabled_InitialValue){'사용'}else{'꺼짐'})) } catch { K 'TPM' '확인 불가(관리자 모드에서 표시)' }
S '메모리'
K '전체 메모리' ('{0:N1} GB' -f ($cs.TotalPhysicalMemory/1GB))
$slots = (Get-CimInstance Win32_PhysicalMemoryArray | Measure-Object MemoryDevices -Sum).Sum
$mods = @(Get-CimInstance Win32_PhysicalMemory)
K '슬롯' ('' + $mods.Count + '개 사용 / 전체 ' + $slots + '개')
foreach($m in $mods){ K ('  ' + $m.DeviceLocator) ('{0} GB  {1} MHz  {2}  {3}' -f ($m.Capacity/1GB), $m.ConfiguredClockSpeed, $m.Manufacturer, ([string]$m.PartNumber).Trim()) }
S '그래픽'
Get-CimInstance Win32_VideoController | ForEach-Object { K '그래픽카드' ($_.Name + '  (드라이버 ' + $_.DriverVersion + ')') }
S '저장장치'
Get-PhysicalDisk -EA SilentlyContinue | Sort-Object DeviceId | ForEach-Object {
  $rc = $_ | Get-StorageReliabilityCounter -EA SilentlyContinue
  $x = ''
  if (-not $rc) { $x = '  (온도·수명은 관리자 모드에서 표시)' }
  if ($rc) { if ($rc.Temperature) { $x += '  온도 ' + $rc.Temperature + '°C' }; if ($rc.Wear -ne $null) { $x += '  수명 소모 ' + $rc.Wear + '%' }; if ($rc.PowerOnHours) { $x += '  사용 ' + $rc.PowerOnHours + '시간' } }
  $h = switch ([string]$_.HealthStatus) { 'Healthy' {'정상'} 'Warning' {'주의'} 'Unhealthy' {'위험'} default {$_} }
  $t = switch ([string]$_.MediaType) { 'SSD' {'SSD'} 'HDD' {'HDD'} default {''} }
  K ('디스크 ' + $_.DeviceId) ('{0}  {1:N0} GB  {2} {3}  상태: {4}{5}' -f $_.FriendlyName, ($_.Size/1GB), $t, $_.BusType, $h, $x) }
Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | ForEach-Object { if ($_.Size -gt 0) { K ('드라이브 ' + $_.DeviceID) ('{0:N0} GB 중 {1:N0} GB 남음 ({2:N0}% 여유)' -f ($_.Size/1GB), ($_.FreeSpace/1GB), (100*$_.FreeSpace/$_.Size)) } }
$fc = Get-CimInstance -Namespace root\wmi BatteryFullChargedCapacity -EA SilentlyContinue | Select-Object -First 1
if ($fc) {
  S '배터리'
  $sd = Get-CimInstance -Namespace root\wmi BatteryStaticData -EA SilentlyContinue | Select-Object -First 1
  if (-not $sd) { K '배터리 수명' '관리자 모드에서 표시 (또는 [배터리 상세 리포트])' }
  if ($sd -and $sd.DesignedCapacity -gt 0) { K '배터리 수명' ('{0:N0}%  (새것 {1:N0} mWh → 현재 {2:N0} mWh)' -f (100*$fc.FullChargedCapacity/$sd.DesignedCapacity), $sd.DesignedCapacity, $fc.FullChargedCapacity) }
  $cc = Get-CimInstance -Namespace root\wmi BatteryCycleCount -EA SilentlyContinue | Select-Object -First 1
  if ($cc -and $cc.CycleCount -gt 0) { K '충전 횟수' ('' + $cc.CycleCount + '회') }
}
S '네트워크'
Get-NetIPConfiguration -EA SilentlyContinue | Where-Object { $_.IPv4Address -and $_.IPv4DefaultGateway } | ForEach-Object {
  K $_.InterfaceAlias ('IP ' + $_.IPv4Address[0].IPAddress + '   게이트웨이 ' + $_.IPv4DefaultGateway.NextHop + '   DNS ' + ((@($_.DNSServer) | Where-Object { $_.AddressFamily -eq 2 } | ForEach-Object { $_.ServerAddresses }) -join ', ')) }
Get-NetAdapter -Physical -EA SilentlyContinue | Where-Object { [string]$_.Status -ne 'Not Present' } | ForEach-Object { K ('어댑터: ' + $_.Name) ($_.InterfaceDescription + '   ' + $_.Status + '   ' + $_.LinkSpeed + '   MAC ' + $_.MacAddress) }
S '보안'
try { $av = Get-CimInstance -Namespace root\SecurityCenter2 AntiVirusProduct -EA Stop; foreach($a in $av){ K '백신' $a.displayName } } catch {}
";
        private readonly ListView list = MakeList("항목", 200, "내용", 640);
        /// <summary>
        /// Holds the one-line verdict set by Fill. SaveReport also reads its text and color to
        /// style the report's summary line.
        /// </summary>
        private readonly Label summary = new Label { AutoSize = true, Font = Brand.F(10f, FontStyle.Bold), ForeColor = Brand.Text, Margin = new Padding(12, 8, 0, 0) };
        // 데이터 행: {그룹, 항목, 값} (그룹별 순서 보존)
        private readonly List<string[]> rows = new List<string[]>();

        public PcInfoView()
        {
            // Three rows: a fixed-height button bar, the list filling the remaining height, and a
            // fixed-height log card.
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 90f));

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12, 12, 12, 8), Margin = new Padding(0, 0, 10, 10), WrapContents = false };
            actions.Controls.Add(Btn("다시 점검", true, Collect));
            actions.Controls.Add(Btn("점검 리포트 저장 (HTML)", false, SaveReport));
            actions.Controls.Add(Btn("내용 복사", false, CopyText));
            actions.Controls.Add(Btn("배터리 상세 리포트", false, BatteryReport));
            // The elevate button appears only when not already running as admin. It restarts the
            // program for the module whose type is PcInfoModule, so the lines that need elevation
            // (TPM, disk temperature and wear, battery design capacity) can be read.
            if (!Sys.IsAdmin()) actions.Controls.Add(Btn("관리자 모드로 정밀 점검", false, () => Program.RestartAsAdmin(Program.Modules.Find(m => m is PcInfoModule))));
            actions.Controls.Add(summary);
            main.Controls.Add(actions, 0, 0);

            list.ShowGroups = true;
            main.Controls.Add(Card("PC 정보", list), 0, 1);
            main.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(main);
            // The first scan runs when the view loads, and the first button repeats it.
            Load += (s, e) => Collect();
        }

        private void Collect()
        {
            // Earlier results are cleared before the run, so a failed run leaves an empty list and
            // copy/save report that there is nothing yet.
            rows.Clear(); list.Items.Clear(); list.Groups.Clear(); summary.Text = string.Empty;
            string output = string.Empty;
            // The script call and the parsing are passed to RunBusy as two separate actions, with
            // a limit of 120000 ms. The output variable is shared between them through the
            // closure.
            RunBusy("PC 정보를 확인하는 중 (5~20초)", () => { output = Sys.PowerShell(Ps, 120000).Output; }, () =>
            {
                // Lines before any S| marker fall into this default group, which matches the name
                // of the script's first section.
                string group = "기본 정보";
                foreach (string ln in output.Split('\n'))
                {
                    // Output is split on \n only, so a trailing \r left by Windows line endings is
                    // trimmed here.
                    string line = ln.TrimEnd('\r');
                    if (line.StartsWith("S|")) { group = line.Substring(2).Trim(); continue; }
                    if (line.StartsWith("K|"))
                    {
                        // Splitting into at most three parts keeps any | inside the value. A K|
                        // line with a single | gives two parts and is dropped. Example: K|CPU|name
                        // (4코어 8스레드) becomes key CPU with the rest as the value.
                        string[] f = line.Split(new char[] { '|' }, 3);
                        if (f.Length == 3) rows.Add(new[] { group, f[1], f[2].Trim() });
                    }
                }
                Fill();
                // With no rows the raw output is logged, so any error text PowerShell printed
                // becomes visible.
                if (rows.Count == 0) Log("✗ 정보를 읽지 못했습니다: " + output);
                else Log("✓ 점검 완료. [점검 리포트 저장]을 누르면 고객에게 줄 수 있는 리포트가 바탕화면에 저장됩니다.");
            });
        }

        // 0=정상, 1=주의, 2=위험(점검 필요)
        private static int Level(string key, string val)
        {
            // The text checks run first, so a value containing the health or licensing words the
            // script emits wins over the numeric thresholds below. Unhealthy disks and the
            // unlicensed or non-genuine license states give level 2.
            if (val.Contains("위험") || val.Contains("인증 안 됨") || val.Contains("비정품")) return 2;
            // Disk Warning, any grace-period state and notification mode give level 1.
            if (val.Contains("주의") || val.Contains("유예") || val.Contains("알림 모드")) return 1;
            // Drive values end in (NN% 여유). The number between the last ( before that marker and
            // the marker is the free percentage. Example: (12% 여유) gives 12, which is under 15 but
            // not under 5, so the level is 1.
            if (key.StartsWith("드라이브"))
            {
                int pct = val.IndexOf("% 여유");
                int open = val.LastIndexOf('(', pct < 0 ? 0 : pct);
                int free;
                if (pct > 0 && open >= 0 && int.TryParse(val.Substring(open + 1, pct - open - 1).Replace(",", ""), out free))
                    return free < 5 ? 2 : (free < 15 ? 1 : 0);
            }
            // The battery value starts with the health percentage. Example: 64%  (새것 … parses to
            // 64, giving level 1. Below 50 the level is 2.
            if (key == "배터리 수명")
            {
                int pct = val.IndexOf('%'); int life;
                if (pct > 0 && int.TryParse(val.Substring(0, pct).Replace(",", ""), out life))
                    return life < 50 ? 2 : (life < 70 ? 1 : 0);
            }
            // Disk values carry wear as 수명 소모 N%, and the offset 6 skips that marker text.
            // Example: wear 75 gives level 1, and 90 or more gives 2.
            int wear = val.IndexOf("수명 소모 ");
            if (wear >= 0)
            {
                string rest = val.Substring(wear + 6);
                int pct = rest.IndexOf('%'); int w;
                if (pct > 0 && int.TryParse(rest.Substring(0, pct), out w)) return w >= 90 ? 2 : (w >= 70 ? 1 : 0);
            }
            // Any value that matches none of the checks above, or fails to parse, counts as
            // normal.
            return 0;
        }

        private void Fill()
        {
            // BeginUpdate and EndUpdate suspend redrawing while all items are added.
            list.BeginUpdate();
            var groups = new Dictionary<string, ListViewGroup>();
            int warn = 0, bad = 0;
            foreach (string[] r in rows)
            {
                ListViewGroup g;
                // Each group is created the first time its name appears, so sections show in the
                // order the script printed them.
                if (!groups.TryGetValue(r[0], out g)) { g = new ListViewGroup(r[0]); groups[r[0]] = g; list.Groups.Add(g); }
                var item = new ListViewItem(new[] { r[1], r[2] }, g);
                int lv = Level(r[1], r[2]);
                if (lv == 2) { item.ForeColor = Brand.Error; bad++; }
                else if (lv == 1) { item.ForeColor = Brand.Warn; warn++; }
                list.Items.Add(item);
            }
            list.EndUpdate();
            // With no rows the summary stays empty, as Collect left it.
            if (rows.Count > 0)
            {
                // Example: 1 error and 2 warnings gives ● 점검 필요 1건, 주의 2건 in the error color.
                // Warnings alone give the warning text and color.
                summary.Text = bad > 0 ? "● 점검 필요 " + bad + "건" + (warn > 0 ? ", 주의 " + warn + "건" : string.Empty)
                                       : (warn > 0 ? "● 주의 " + warn + "건" : "● 특이사항 없음");
                summary.ForeColor = bad > 0 ? Brand.Error : (warn > 0 ? Brand.Warn : Brand.AccentDark);
            }
        }

        /// <summary>
        /// A bracketed heading starts whenever the group changes. This relies on rows of one group
        /// being consecutive, as Collect produces them.
        /// </summary>
        private string AsText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("한빛PC센터 PC 점검 결과  (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ")");
            string g = null;
            foreach (string[] r in rows)
            {
                if (r[0] != g) { g = r[0]; sb.AppendLine(); sb.AppendLine("[" + g + "]"); }
                // Keys are trimmed because memory-slot keys begin with two spaces that indent them
                // in the list.
                sb.AppendLine(r[1].Trim() + ": " + r[2]);
            }
            sb.AppendLine();
            sb.AppendLine("한빛PC센터 010-0000-0000 · pcshop.example");
            return sb.ToString();
        }

        private void CopyText()
        {
            if (rows.Count == 0) { Info("먼저 점검을 실행하세요."); return; }
            // A clipboard failure is caught and logged instead of propagating.
            try { Clipboard.SetText(AsText()); Log("점검 내용을 복사했습니다. 문자·카톡에 붙여넣을 수 있습니다."); }
            catch (Exception ex) { Log("복사 실패: " + ex.Message); }
        }

        /// <summary>
        /// Every value from rows, the memo and the machine name passes through this before going
        /// into the HTML. Null becomes an empty string.
        /// </summary>
        private static string H(string s) { return WebUtility.HtmlEncode(s ?? string.Empty); }

        private void SaveReport()
        {
            if (rows.Count == 0) { Info("먼저 점검을 실행하세요."); return; }
            string memo = InputBox(FindForm(), "점검 리포트", "리포트에 넣을 메모 (고객명, 점검 내용 등 · 비워도 됩니다)", string.Empty);
            // A null memo means the dialog was cancelled, which stops the save. An empty memo
            // still saves, just without a memo block.
            if (memo == null) return;

            // 로고를 파일 옆에 두지 않고 HTML에 직접 넣어 <파일 하나>로 마무리한다(이동해도 로고가 유지됨)
            string logo = string.Empty;
            try
            {
                using (var logoMs = new MemoryStream())
                {
                    // The logo is encoded as PNG into a base64 data URI.
                    Brand.LogoImage.Save(logoMs, System.Drawing.Imaging.ImageFormat.Png);
                    logo = "data:image/png;base64," + Convert.ToBase64String(logoMs.ToArray());
                }
            }
            catch { /* 로고는 리포트에 필수가 아님 */ }

            var sb = new StringBuilder();
            sb.Append("<!doctype html><html lang=ko><head><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'>");
            sb.Append("<title>PC 점검 리포트 - " + H(Environment.MachineName) + "</title>");
            sb.Append("<style>");
            sb.Append("body{font-family:'Malgun Gothic',sans-serif;color:#0f172a;background:#f3f7fb;margin:0;padding:24px}main{max-width:860px;margin:auto;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:28px}");
            sb.Append("header{display:flex;align-items:center;gap:14px;border-bottom:3px solid #129EA8;padding-bottom:14px;margin-bottom:18px}header img{width:52px;height:52px}h1{font-size:22px;margin:0}header p{margin:2px 0 0;color:#5b6b82;font-size:13px}");
            sb.Append("h2{font-size:15px;color:#0B7F89;margin:22px 0 6px}table{width:100%;border-collapse:collapse;font-size:13.5px}td{padding:7px 8px;border-bottom:1px solid #eef2f6;vertical-align:top}td:first-child{width:190px;color:#5b6b82}");
            sb.Append(".bad{color:#dc2626;font-weight:bold}.warn{color:#b45309;font-weight:bold}.memo{background:#dff6f8;border-radius:8px;padding:12px 14px;white-space:pre-wrap}.sum{font-weight:bold;font-size:15px}footer{margin-top:26px;color:#5b6b82;font-size:12.5px;border-top:1px solid #e2e8f0;padding-top:12px}@media print{body{background:#fff;padding:0}main{border:0}}");
            sb.Append("</style></head><body><main>");
            // The img tag is written only when the logo was encoded, so a failed encode leaves the
            // header with just the title.
            sb.Append("<header>" + (logo.Length > 0 ? "<img src='" + logo + "' alt=''>" : string.Empty) + "<div><h1>PC 점검 리포트</h1><p>한빛PC센터 · " + H(DateTime.Now.ToString("yyyy년 M월 d일 HH:mm")) + " · " + H(Environment.MachineName) + "</p></div></header>");
            // The label's current color is mapped to fixed hex values that match the .bad and
            // .warn styles. Any other color uses the teal heading color.
            sb.Append("<p class=sum style='color:" + (summary.ForeColor == Brand.Error ? "#dc2626" : (summary.ForeColor == Brand.Warn ? "#b45309" : "#0B7F89")) + "'>" + H(summary.Text) + "</p>");
            if (memo.Length > 0) sb.Append("<div class=memo>" + H(memo) + "</div>");
            string g = null;
            foreach (string[] r in rows)
            {
                // Each group change closes the previous table (there is none before the first) and
                // opens a heading and a new table. The last table is closed after the loop.
                if (r[0] != g)
                {
                    if (g != null) sb.Append("</table>");
                    g = r[0]; sb.Append("<h2>" + H(g) + "</h2><table>");
                }
                // This is the same Level rule the list uses, so report colors match the screen.
                int lv = Level(r[1], r[2]);
                sb.Append("<tr><td>" + H(r[1].Trim()) + "</td><td" + (lv == 2 ? " class=bad" : (lv == 1 ? " class=warn" : string.Empty)) + ">" + H(r[2]) + "</td></tr>");
            }
            if (g != null) sb.Append("</table>");
            sb.Append("<footer><b>한빛PC센터</b> · 컴퓨터 수리·조립·업그레이드·네트워크 · " + "010-0000-0000" + " · " + "pcshop.example");
            sb.Append("<br>" + H("서울 예시구 예시로 1, 101호") + "</footer>");
            sb.Append("</main></body></html>");
            try
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The file name is the machine name plus the time to the minute. WriteAllText
                // replaces an existing file with the same name.
                string path = Path.Combine(desk, "PC점검리포트_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html");
                // UTF8Encoding(true) writes a byte-order mark. Together with the meta charset tag,
                // this makes the Korean text read as UTF-8.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                Log("✓ 리포트 저장: " + path + "  (브라우저에서 열려요. 인쇄 → PDF로 저장도 가능)");
                // Opens the saved file with its associated program, usually a browser.
                Sys.OpenShell(path, null);
            }
            catch (Exception ex) { Log("✗ 저장 실패: " + ex.Message); }
        }

        private void BatteryReport()
        {
            RunBusy("배터리 상세 리포트 만드는 중", () =>
            {
                // powercfg writes to a fixed name in the temp folder, replacing any earlier
                // report.
                string reportPath = Path.Combine(Path.GetTempPath(), "battery-report.html");
                // Success needs both an OK result and the output file to exist. No completion
                // action is passed, so all logging happens inside the work action.
                CmdResult r = Sys.Run("powercfg.exe", "/batteryreport /output \"" + reportPath + "\"", 60000);
                if (r.Ok && File.Exists(reportPath)) { Log("✓ 윈도우 배터리 리포트를 엽니다."); Sys.OpenShell(reportPath, null); }
                else Log("배터리가 없는 PC이거나 리포트를 만들지 못했습니다. " + r.Output);
            }, null);
        }
    }
}
