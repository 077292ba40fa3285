/*
 * Scans Plug and Play devices, video adapters, sound devices and physical network adapters with
 * one PowerShell script. That script prints pipe-separated lines tagged by their first field, and
 * Scan turns them into the problem-device list and the summary line. Searching runs a Windows
 * Update query script whose U lines fill a checkbox list, and each item keeps its update ID in
 * Tag. Installing builds a second, elevated script from the checked IDs; folder installs count
 * .inf files first and then run pnputil elevated. Scan stores the system maker and graphics vendor
 * in fields that the link buttons read, so those buttons rely on an earlier scan.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace NorneRia
{
    /// <summary>
    /// Module entry that supplies the tool's title and description and builds a new DriverView on
    /// every CreateView call.
    /// </summary>
    public class DriverModule : IToolModule
    {
        public string Title { get { return "드라이버·장치 점검"; } }
        public string Description { get { return "드라이버가 없거나 오류가 난 장치, 오래된 그래픽 드라이버를 찾고, 마이크로소프트 공식 드라이버(윈도우 업데이트)나 드라이버 폴더에서 바로 설치합니다."; } }
        public Control CreateView() { return new DriverView(); }
    }

    public class DriverView : ToolView
    {
        /// <summary>
        /// Rows built from P lines keep the device's first hardware ID in Tag, which CopyId reads;
        /// graphics rows and the added sound or network rows have no Tag.
        /// </summary>
        readonly ListView list = MakeList(new object[] { "장치", 300, "상태", 230, "분류", 110, "하드웨어 ID", 260 });
        readonly Label summary = new Label { AutoSize = true, Font = Brand.F(10.5f, FontStyle.Bold), ForeColor = Brand.Text, Margin = new Padding(0, 0, 0, 6) };
        /// <summary>
        /// System manufacturer from the M line of the last scan; it stays empty until a scan reads
        /// one, and OpenMakerTool and OpenGpuDriver both read it.
        /// </summary>
        string maker = string.Empty;

        public DriverView()
        {
            // CopyId only looks at the first selected item, so selection is limited to one row.
            list.MultiSelect = false;
            // Three rows: device tabs take 62% of the height, the button area a fixed 150, and the
            // log the remaining 38%.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 38));

            var head = new TableLayoutPanel { ColumnCount = 1, RowCount = 2 };
            head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            head.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            head.Controls.Add(summary, 0, 0);
            head.Controls.Add(list, 0, 1);

            var btns = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            btns.Controls.Add(Btn("다시 검사", false, Scan));
            btns.Controls.Add(Btn("제조사 드라이버 도구", false, OpenMakerTool));
            btns.Controls.Add(Btn("그래픽 드라이버 받기", false, OpenGpuDriver));
            btns.Controls.Add(Btn("공식 드라이버 찾기", true, SearchWu));
            btns.Controls.Add(Btn("선택 드라이버 설치", true, InstallWu));
            btns.Controls.Add(Btn("폴더에서 드라이버 설치", false, InstallFromFolder));
            btns.Controls.Add(Btn("장치 다시 검색", false, Rescan));
            btns.Controls.Add(Btn("선택 장치 ID 복사", false, CopyId));
            btns.Controls.Add(Btn("장치 관리자", false, delegate { Sys.OpenShell("devmgmt.msc"); }));

            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            body.Controls.Add(btns);
            body.Controls.Add(Hint("드라이버 없음(코드 28)은 ① [공식 드라이버 찾기] → 체크 후 [선택 드라이버 설치] ② 제조사 드라이버 도구 ③ 제조사에서 받은 드라이버 폴더나 백업 폴더로 [폴더에서 드라이버 설치] 순서로 해결하세요. 설치는 관리자 권한 확인 창이 뜨며, 마이크로소프트·제조사 공식 드라이버만 사용합니다.", 900));

            // wuList and tabs are declared further down, but field initializers run before the
            // constructor body, so both already exist here. Checkboxes are what InstallWu reads
            // through CheckedItems.
            wuList.CheckBoxes = true;
            wuList.MultiSelect = false;
            var t1 = new TabPage("문제 장치") { BackColor = Color.White, Padding = new Padding(6) };
            t1.Controls.Add(head);
            head.Dock = DockStyle.Fill;
            var t2 = new TabPage("설치 가능한 드라이버") { BackColor = Color.White, Padding = new Padding(6) };
            t2.Controls.Add(wuList);
            tabs.TabPages.Add(t1);
            tabs.TabPages.Add(t2);

            grid.Controls.Add(Card("장치 상태", tabs), 0, 0);
            grid.Controls.Add(Card("드라이버 설치", body), 0, 1);
            grid.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(grid);

            // The first scan runs when the view loads, not while it is being constructed.
            Load += delegate
            {
                Log("드라이버·장치 점검을 시작합니다.");
                Scan();
            };
        }

        /// <summary>
        /// Turns a device error code into status text for the list. An unlisted code falls back to
        /// its number, so 19 gives "오류 코드 19". Codes 24 and 45 have labels, but Scan skips those
        /// devices before they reach this method.
        /// </summary>
        static string CodeText(int c)
        {
            switch (c)
            {
                case 28: return "드라이버 없음";
                case 22: return "사용 안 함 (꺼져 있음)";
                case 10: return "시작할 수 없음 (드라이버 문제)";
                case 43: return "장치가 오류를 보고함 (USB·그래픽 불량 의심)";
                case 1: case 18: return "드라이버 재설치 필요";
                case 3: return "드라이버 손상 또는 메모리 부족";
                case 12: return "자원 충돌";
                case 14: return "재부팅 필요";
                case 24: return "연결 안 됨 (분리된 장치)";
                case 31: return "드라이버를 불러올 수 없음";
                case 39: return "드라이버 손상 또는 없음";
                case 45: return "현재 연결되어 있지 않음";
                case 52: return "드라이버 서명 문제";
                default: return "오류 코드 " + c;
            }
        }

        /// <summary>
        /// Output format: one M|maker|model line, then a P|code|name|class|first-hardware-ID line
        /// per device with a nonzero error code, and a G|name|version|date|compatibility line per
        /// video controller. After those come A|sound-device count and N|count of physical
        /// non-Bluetooth adapters. DONE is printed last, so its presence shows the script ran to
        /// the end. Unnamed devices get a placeholder name.
        /// </summary>
        const string Ps = @"
$cs = Get-CimInstance Win32_ComputerSystem
'M|' + $cs.Manufacturer + '|' + $cs.Model
Get-CimInstance Win32_PnPEntity -Filter 'ConfigManagerErrorCode <> 0' -EA SilentlyContinue | ForEach-Object {
  $hw = ''; if ($_.HardwareID) { $hw = $_.HardwareID[0] }
  'P|' + $_.ConfigManagerErrorCode + '|' + ($(if($_.Name){$_.Name}else{'(이름 없는 장치)'})) + '|' + $_.PNPClass + '|' + $hw
}
Get-CimInstance Win32_VideoController -EA SilentlyContinue | ForEach-Object {
  $d = ''; if ($_.DriverDate) { $d = $_.DriverDate.ToString('yyyy-MM-dd') }
  'G|' + $_.Name + '|' + $_.DriverVersion + '|' + $d + '|' + $_.AdapterCompatibility
}
'A|' + @(Get-CimInstance Win32_SoundDevice -EA SilentlyContinue).Count
'N|' + @(Get-NetAdapter -Physical -EA SilentlyContinue | Where-Object { $_.InterfaceDescription -notmatch 'Bluetooth' }).Count
'DONE'
";

        /// <summary>
        /// Graphics vendor key picked from G lines ("NVIDIA", "AMD", "Intel" or empty). Scan never
        /// resets it, so it carries over between scans.
        /// </summary>
        string gpuMaker = string.Empty;

        void Scan()
        {
            string o = string.Empty;
            // o is captured so the work delegate can hand the script output to the follow-up
            // delegate that parses it.
            RunBusy("장치 검사 중", () => { o = Sys.PowerShell(Ps, 90000).Output; }, () =>
            {
                // The list is cleared before the DONE check, so a failed read leaves it empty and
                // the raw output goes to the log.
                list.Items.Clear();
                if (!o.Contains("DONE"))
                {
                    summary.Text = "✗ 장치 정보를 읽지 못했습니다.";
                    summary.ForeColor = Brand.Error;
                    Log("✗ " + o);
                    return;
                }
                // audio and net start at -1. Without an A or N line nothing is added; only a count
                // of 0 adds the missing-device rows below.
                int bad = 0, weak = 0, audio = -1, net = -1;
                foreach (var line in o.Split('\n'))
                {
                    // Trailing carriage returns are removed so CRLF output splits the same as LF
                    // output. Lines with fewer than two fields, such as DONE or blank lines, are
                    // skipped.
                    var f = line.TrimEnd('\r').Split('|');
                    if (f.Length < 2) continue;
                    switch (f[0])
                    {
                        case "M":
                            maker = f[1].Trim();
                            if (f.Length > 2) Log("PC: " + maker + " " + f[2].Trim());
                            break;
                        case "P":
                            if (f.Length < 5) break;
                            // If the code does not parse it stays 0, and the row reads "오류 코드 0".
                            int code; int.TryParse(f[1], out code);
                            // Devices reported as not connected or detached are left out, so
                            // unplugged hardware is neither listed nor counted.
                            if (code == 45 || code == 24) break;
                            // Only code 22 (disabled) counts as a warning in Warn color; every
                            // other listed code counts as a problem.
                            bool low = (code == 22);
                            var item = new ListViewItem(new[] { f[2], CodeText(code), f[3], f[4] });
                            item.ForeColor = low ? Brand.Warn : Brand.Error;
                            item.Tag = f[4];
                            list.Items.Add(item);
                            if (low) weak++; else bad++;
                            break;
                        case "G":
                            if (f.Length < 5) break;
                            // The vendor comes from the adapter name plus its compatibility field.
                            // Only an empty value or "Intel" can be replaced, so with one Intel
                            // adapter and one adapter of another recognized vendor, the other
                            // vendor wins in either order.
                            gpuMaker = gpuMaker.Length == 0 || gpuMaker == "Intel" ? GpuVendor(f[1] + " " + f[4]) : gpuMaker;
                            string note = "정상"; Color nc = Color.FromArgb(22, 128, 61);
                            // An adapter running the basic display driver, matched by its English
                            // or Korean name, is counted as a missing graphics driver.
                            if (f[1].IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                f[1].IndexOf("기본 디스플레이", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                note = "그래픽 드라이버 없음 (기본 드라이버)"; nc = Brand.Error; bad++;
                            }
                            else
                            {
                                DateTime d;
                                // A driver date more than two years before now counts as a
                                // warning. An empty or unparsable date takes the else branch and
                                // shows as normal.
                                if (DateTime.TryParse(f[3], out d) && d < DateTime.Now.AddYears(-2))
                                {
                                    note = "드라이버가 오래됨 (" + f[3] + ") — 게임·영상 문제 시 업데이트 권장";
                                    nc = Brand.Warn; weak++;
                                }
                                else note = "정상 (드라이버 " + f[3] + ")";
                            }
                            var gi = new ListViewItem(new[] { f[1], note, "그래픽", "버전 " + f[2] });
                            gi.ForeColor = nc;
                            list.Items.Add(gi);
                            break;
                        case "A":
                            int.TryParse(f[1], out audio);
                            break;
                        case "N":
                            int.TryParse(f[1], out net);
                            break;
                    }
                }
                // An A line with a count of 0 makes the machine count as having no sound devices
                // at all. That adds a warning row.
                if (audio == 0)
                {
                    list.Items.Add(new ListViewItem(new[] { "사운드 장치", "사운드 장치가 하나도 없음 — 오디오 드라이버 확인", "사운드", "" }) { ForeColor = Brand.Warn });
                    weak++;
                }
                // Having no network adapter counts as a problem, not a warning, because other
                // drivers cannot be downloaded without one.
                if (net == 0)
                {
                    list.Items.Add(new ListViewItem(new[] { "네트워크 어댑터", "랜·와이파이 장치가 없음 — 네트워크 드라이버 먼저 설치 필요", "네트워크", "" }) { ForeColor = Brand.Error });
                    bad++;
                }
                if (bad + weak == 0)
                {
                    summary.Text = "✓ 모든 장치의 드라이버가 정상입니다.";
                    summary.ForeColor = Color.FromArgb(22, 128, 61);
                }
                else
                {
                    // With bad=2 and weak=1 this reads "✗ 문제 장치 2개, 확인 필요 1개". With warnings only,
                    // there is no ✗ part and the text is in Warn color.
                    summary.Text = (bad > 0 ? "✗ 문제 장치 " + bad + "개" : "") + (bad > 0 && weak > 0 ? ", " : "") + (weak > 0 ? "확인 필요 " + weak + "개" : "");
                    summary.ForeColor = bad > 0 ? Brand.Error : Brand.Warn;
                }
                Log(summary.Text);
                if (net == 0) Log("  ⚠ 네트워크 드라이버가 없으면 인터넷으로 다른 드라이버를 받을 수 없습니다. 다른 PC에서 제조사 사이트의 랜 드라이버를 USB로 옮겨 설치하세요.");
            });
        }

        /// <summary>
        /// Case-insensitive substring checks in a fixed order, where the first match wins. A name
        /// containing both "NVIDIA" and "AMD" yields "NVIDIA". No match returns empty, which
        /// OpenGpuDriver treats as unknown.
        /// </summary>
        static string GpuVendor(string s)
        {
            if (s.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) return "NVIDIA";
            if (s.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Advanced Micro", StringComparison.OrdinalIgnoreCase) >= 0) return "AMD";
            if (s.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) return "Intel";
            return string.Empty;
        }

        /// <summary>
        /// Opens the driver download page for the stored vendor key. An empty or unknown key only
        /// shows a message and logs nothing.
        /// </summary>
        void OpenGpuDriver()
        {
            switch (gpuMaker)
            {
                case "NVIDIA": Sys.OpenShell("https://www.nvidia.com/ko-kr/drivers/"); break;
                case "AMD": Sys.OpenShell("https://www.amd.com/ko/support/download/drivers.html"); break;
                case "Intel": Sys.OpenShell("https://www.intel.co.kr/content/www/kr/ko/support/detect.html"); break;
                default: Info("그래픽 카드 제조사를 확인하지 못했습니다. [다시 검사] 후 시도하거나 장치 관리자에서 확인하세요."); return;
            }
            // The hint to prefer the PC maker's driver is added whenever a system maker is known
            // and the vendor key is anything except "NVIDIA".
            Log("그래픽 드라이버 페이지를 엽니다: " + gpuMaker + (maker.Length > 0 && gpuMaker != "NVIDIA" ? "  (노트북은 제조사 드라이버를 먼저 권장)" : ""));
        }

        /// <summary>
        /// Matches the lower-cased maker against substrings in order, and the first hit wins, so a
        /// maker string that matches two entries gets the earlier one. With no hit, or no scan yet,
        /// the message shows the maker name or "unknown".
        /// </summary>
        void OpenMakerTool()
        {
            string m = maker.ToLowerInvariant();
            string url = null, name = null;
            if (m.Contains("lenovo")) { name = "Lenovo 지원 (Lenovo Vantage / 드라이버)"; url = "https://pcsupport.lenovo.com/kr/ko"; }
            else if (m.Contains("samsung")) { name = "삼성 노트북 드라이버 (Samsung Update)"; url = "https://www.samsung.com/sec/support/"; }
            else if (m.Contains("lg")) { name = "LG전자 드라이버 (LG Update)"; url = "https://www.lge.co.kr/support/software-firmware"; }
            else if (m.Contains("hp") || m.Contains("hewlett")) { name = "HP 지원 (HP Support Assistant)"; url = "https://support.hp.com/kr-ko/drivers"; }
            else if (m.Contains("dell")) { name = "Dell 지원 (SupportAssist)"; url = "https://www.dell.com/support/home/ko-kr"; }
            else if (m.Contains("asus")) { name = "ASUS 지원 (MyASUS)"; url = "https://www.asus.com/kr/support/download-center/"; }
            else if (m.Contains("acer")) { name = "Acer 드라이버"; url = "https://www.acer.com/kr-ko/support/drivers-and-manuals"; }
            else if (m.Contains("micro-star") || m.Contains("msi")) { name = "MSI 지원 (MSI Center)"; url = "https://kr.msi.com/support/download"; }
            else if (m.Contains("gigabyte")) { name = "GIGABYTE 드라이버"; url = "https://www.gigabyte.com/kr/Support"; }
            else if (m.Contains("asrock")) { name = "ASRock 드라이버"; url = "https://www.asrock.com/support/index.kr.asp"; }
            else if (m.Contains("microsoft")) { name = "Surface 드라이버"; url = "https://support.microsoft.com/ko-kr/surface/download-drivers-and-firmware-for-surface-09bb2e09-2a4b-cb69-0951-078a7739e120"; }

            if (url == null)
            {
                Info("제조사(" + (maker.Length > 0 ? maker : "알 수 없음") + ") 드라이버 사이트를 찾지 못했습니다.\n조립 PC라면 메인보드 제조사 사이트에서 칩셋·랜·사운드 드라이버를 받으세요.");
                return;
            }
            Log("제조사 드라이버 페이지를 엽니다: " + name);
            Sys.OpenShell(url);
        }

        /// <summary>
        /// Runs pnputil /scan-devices elevated, then passes Scan as the follow-up so the list shows
        /// any devices the rescan found. The log shows pnputil's output if there is any; otherwise
        /// it reports success or failure based on the exit code.
        /// </summary>
        void Rescan()
        {
            RunBusy("장치 다시 검색 (관리자 권한 확인 창이 뜹니다)", () =>
            {
                var res = Sys.PowerShellElevated("pnputil /scan-devices", 120000);
                Log(res.Output.Length > 0 ? res.Output : (res.ExitCode == 0 ? "✓ 검색 완료" : "✗ 실패 또는 취소"));
            }, Scan);
        }

        /// <summary>
        /// Uses the Windows Update Agent COM session to search for uninstalled, non-hidden drivers.
        /// It first searches with the service settings in the inner try, and if that search throws,
        /// it repeats the search with the fallback settings. Each U line is
        /// UpdateID|title|class|date|size in MB (rounded to one decimal)|model, with pipes in the
        /// title and model replaced by '/' so the fields stay aligned. Any other exception prints
        /// ERR|message and no DONE.
        /// </summary>
        const string WuSearchPs = @"
try {
  $s = New-Object -ComObject Microsoft.Update.Session
  $s.ClientApplicationID = 'NorneRia'
  $se = $s.CreateUpdateSearcher()
  try { $se.ServerSelection = 3; $se.ServiceID = '7971f918-a847-4430-9279-4a52d1efe18d' } catch { }
  try { $r = $se.Search(""IsInstalled=0 and Type='Driver' and IsHidden=0"") } catch { $se.ServerSelection = 0; $se.ServiceID = '00000000-0000-0000-0000-000000000000'; $r = $se.Search(""IsInstalled=0 and Type='Driver' and IsHidden=0"") }
  foreach ($u in $r.Updates) {
    $d = ''; try { $d = ([datetime]$u.DriverVerDate).ToString('yyyy-MM-dd') } catch { }
    $mb = [math]::Round($u.MaxDownloadSize / 1MB, 1)
    'U|' + $u.Identity.UpdateID + '|' + ($u.Title -replace '\|','/') + '|' + $u.DriverClass + '|' + $d + '|' + $mb + '|' + ($u.DriverModel -replace '\|','/')
  }
  'DONE'
} catch { 'ERR|' + $_.Exception.Message }
";

        readonly ListView wuList = MakeList(new object[] { "드라이버 (윈도우 업데이트)", 380, "분류", 110, "날짜", 100, "크기", 80, "장치 모델", 220 });
        /// <summary>
        /// Tab index 0 holds the problem devices and index 1 the installable drivers; SearchWu
        /// switches to index 1.
        /// </summary>
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = Brand.F(9.5f, FontStyle.Regular) };

        void SearchWu()
        {
            Log("윈도우 업데이트에서 이 PC용 공식 드라이버를 찾습니다. (1~3분 걸릴 수 있습니다)");
            string o = string.Empty;
            RunBusy("공식 드라이버 검색 중", () => { o = Sys.PowerShell(WuSearchPs, 300000).Output; }, () =>
            {
                tabs.SelectedIndex = 1;
                // BeginUpdate and EndUpdate stop the list from redrawing after each added row.
                wuList.BeginUpdate();
                wuList.Items.Clear();
                int n = 0;
                foreach (var line in o.Split('\n'))
                {
                    var f = line.TrimEnd('\r').Split('|');
                    // The ERR text is logged here, which is why the missing-DONE branch below
                    // stays silent when ERR| is present.
                    if (f[0] == "ERR")
                    {
                        Log("✗ 검색 실패: " + (f.Length > 1 ? f[1] : "") + " (윈도우 업데이트 서비스가 꺼져 있거나 인터넷 연결을 확인하세요)");
                        continue;
                    }
                    // Each U row starts checked, so InstallWu installs every result unless the
                    // user unchecks some. Tag keeps the UpdateID that InstallWu matches on.
                    if (f[0] != "U" || f.Length < 7) continue;
                    var item = new ListViewItem(new[] { f[2], f[3], f[4], f[5] + " MB", f[6] });
                    item.Tag = f[1];
                    item.Checked = true;
                    wuList.Items.Add(item);
                    n++;
                }
                wuList.EndUpdate();
                if (!o.Contains("DONE"))
                {
                    if (!o.Contains("ERR|")) Log("✗ 검색이 끝나지 않았습니다. 잠시 후 다시 시도하세요.");
                    return;
                }
                Log(n == 0
                    ? "✓ 윈도우 업데이트에 새로 설치할 드라이버가 없습니다. 문제 장치가 있다면 제조사 드라이버 도구나 [폴더에서 드라이버 설치]를 이용하세요."
                    : "✓ 설치 가능한 공식 드라이버 " + n + "개를 찾았습니다. 필요한 것만 체크한 뒤 [선택 드라이버 설치]를 누르세요.");
            });
        }

        /// <summary>
        /// True only for a non-empty string that parses as a GUID.
        /// </summary>
        static bool IsGuid(string s) { Guid g; return !string.IsNullOrEmpty(s) && Guid.TryParse(s, out g); }

        void InstallWu()
        {
            // Only checked rows whose Tag is GUID-shaped are kept, so nothing but hex digits and
            // dashes is pasted into the script below.
            var ids = wuList.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag as string).Where(IsGuid).ToList();
            if (ids.Count == 0) { Info("먼저 [공식 드라이버 찾기]를 누르고, 설치할 드라이버를 체크하세요."); return; }
            if (!Confirm("체크한 공식 드라이버 " + ids.Count + "개를 내려받아 설치할까요?\n\n" +
                          "· 마이크로소프트 윈도우 업데이트에서 받습니다.\n" +
                          "· 관리자 권한 확인 창이 뜹니다.\n" +
                          "· 설치 중 화면이 잠깐 깜빡이거나 네트워크가 끊길 수 있습니다.\n" +
                          "· 문제가 생기면 장치 관리자 › 드라이버 › [이전 드라이버로 되돌리기]로 되돌릴 수 있습니다.", false)) return;

            // Two IDs become 'id1','id2', which the script reads as the array @('id1','id2').
            string arr = string.Join(",", ids.Select(delegate(string x) { return "'" + x + "'"; }).ToArray());
            // Only the IDs are passed from the search script, so this script runs its own search
            // and keeps the updates whose UpdateID is in $ids. It accepts any unaccepted EULA,
            // downloads and installs the collection, and prints COUNT, one R|result code|title
            // line per update, and REBOOT.
            string ps = @"
$ids = @(" + arr + @")
$s = New-Object -ComObject Microsoft.Update.Session
$s.ClientApplicationID = 'NorneRia'
$se = $s.CreateUpdateSearcher()
try { $se.ServerSelection = 3; $se.ServiceID = '7971f918-a847-4430-9279-4a52d1efe18d'; $r = $se.Search(""IsInstalled=0 and Type='Driver'"") } catch { $se.ServerSelection = 0; $se.ServiceID = '00000000-0000-0000-0000-000000000000'; $r = $se.Search(""IsInstalled=0 and Type='Driver'"") }
$col = New-Object -ComObject Microsoft.Update.UpdateColl
foreach ($u in $r.Updates) { if ($ids -contains $u.Identity.UpdateID) { if (-not $u.EulaAccepted) { $u.AcceptEula() }; $null = $col.Add($u) } }
'COUNT|' + $col.Count
if ($col.Count -gt 0) {
  $dl = $s.CreateUpdateDownloader(); $dl.Updates = $col; $null = $dl.Download()
  $ins = $s.CreateUpdateInstaller(); $ins.Updates = $col
  $res = $ins.Install()
  for ($i = 0; $i -lt $col.Count; $i++) { 'R|' + $res.GetUpdateResult($i).ResultCode + '|' + $col.Item($i).Title }
  'REBOOT|' + $res.RebootRequired
}
'DONE'
";
            Log("드라이버 " + ids.Count + "개 설치를 시작합니다. 관리자 권한 확인 창에서 [예]를 누르세요.");
            // The follow-up clears the search results, whose IDs may now be installed, and then
            // rescans the devices.
            RunBusy("공식 드라이버 설치 중 (몇 분 걸릴 수 있습니다)", () =>
            {
                var res = Sys.PowerShellElevated(ps, 1800000);
                // Missing DONE means the elevation prompt was declined or the run did not finish.
                // Short keeps only the tail of the output for the log.
                if (!res.Output.Contains("DONE"))
                {
                    Log("✗ 설치를 끝내지 못했습니다. (취소했거나 시간 초과) " + Short(res.Output));
                    return;
                }
                foreach (var line in res.Output.Split('\n'))
                {
                    // The split stops at three parts so an update title that contains '|' stays
                    // whole in f[2].
                    var f = line.TrimEnd('\r').Split(new char[] { '|' }, 3);
                    // COUNT|0 means none of the chosen IDs matched in the fresh search.
                    if (f[0] == "COUNT" && f.Length > 1 && f[1] == "0") { Log("⚠ 고른 드라이버가 이미 설치되었거나 목록에서 사라졌습니다. 다시 찾아 보세요."); }
                    if (f[0] == "R" && f.Length == 3)
                    {
                        string code = f[1];
                        // Result code "2" is logged as installed, "3" as partly installed, and any
                        // other code as a failure with the code shown.
                        Log((code == "2" ? "✓ 설치됨: " : code == "3" ? "⚠ 일부만 설치됨: " : "✗ 설치 실패(" + code + "): ") + f[2]);
                    }
                    if (f[0] == "REBOOT" && f.Length > 1 && f[1].Trim() == "True")
                    {
                        Log("⚠ 재부팅해야 새 드라이버가 적용됩니다.");
                    }
                }
            }, () => { ClearWuList(); Scan(); });
        }

        void ClearWuList()
        {
            // Clears the Windows Update result list; an empty list is left as it is.
            if (wuList.Items.Count > 0) wuList.Items.Clear();
        }

        /// <summary>
        /// Trims the text and keeps at most its last 200 characters; null becomes empty. A
        /// 500-character output keeps characters 300 to 499.
        /// </summary>
        static string Short(string s) { s = (s ?? string.Empty).Trim(); return s.Length > 200 ? s.Substring(s.Length - 200) : s; }

        /// <summary>
        /// Lets the user pick a folder, counts .inf files under it, asks for confirmation, then
        /// runs pnputil elevated. After that it rescans the devices.
        /// </summary>
        void InstallFromFolder()
        {
            string folder;
            using (var d = new FolderBrowserDialog { Description = "드라이버 폴더를 고르세요. (제조사에서 받아 압축을 푼 폴더, 또는 '자료 백업'에서 백업한 드라이버 폴더 · .inf 파일이 들어 있어야 합니다)", ShowNewFolderButton = false })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                folder = d.SelectedPath;
            }
            // Rejects an empty path, a path containing CR, LF, NUL, a single or double quote or a
            // backtick, and any path starting with \\.
            if (string.IsNullOrEmpty(folder) || folder.IndexOfAny(new char[] { '\r', '\n', '\0', '\'', '`', '"' }) >= 0 || folder.StartsWith(@"\\"))
            {
                Info("이 폴더는 사용할 수 없습니다. 내 PC 안(또는 USB)의 일반 폴더를 고르세요.");
                return;
            }
            // Counted through all subfolders. A read error is logged and leaves 0, which then
            // shows the no-.inf message.
            int infCount = 0;
            RunBusy("드라이버 파일 확인 중", () =>
            {
                try { infCount = System.IO.Directory.GetFiles(folder, "*.inf", System.IO.SearchOption.AllDirectories).Length; }
                catch (Exception ex) { Log("✗ 폴더를 읽지 못했습니다: " + ex.Message); }
            }, () =>
            {
                if (infCount == 0)
                {
                    Info("이 폴더에는 드라이버 설치 정보(.inf) 파일이 없습니다.\n\n제조사 드라이버가 .exe 설치 파일이면 그 파일을 직접 실행하거나, 압축을 푼 폴더를 고르세요.");
                    return;
                }
                if (!Confirm("‘" + folder + "’ 폴더의 드라이버 " + infCount + "개(.inf)를 윈도우 드라이버 저장소에 추가하고, 맞는 장치에 설치할까요?\n\n" +
                              "· 관리자 권한 확인 창이 뜹니다.\n" +
                              "· 서명된 드라이버만 설치되며, 맞는 장치가 없으면 저장소에만 추가됩니다.", false)) return;
                // Single quotes, and the curly ones PowerShell also takes as quotes, are doubled to
                // fit the PowerShell single-quoted literal. For example, D:\drv becomes pnputil
                // /add-driver 'D:\drv\*.inf' /subdirs /install. The EXIT line carries pnputil's
                // exit code after it returns.
                string ps = "pnputil /add-driver " + Sys.PsLiteral(folder + "\\*.inf") + " /subdirs /install\n'EXIT|' + $LASTEXITCODE\n'DONE'";
                RunBusy("폴더 드라이버 설치 중", () =>
                {
                    var res = Sys.PowerShellElevated(ps, 900000);
                    if (!res.Output.Contains("DONE"))
                    {
                        Log("✗ 설치를 끝내지 못했습니다. (취소했거나 시간 초과) " + Short(res.Output));
                        return;
                    }
                    // Counts pnputil output lines by English or Korean phrases. The if/else chain
                    // counts each line at most once, checking "added" first, then "installed",
                    // then "failed".
                    int added = 0, installed = 0, failed = 0;
                    string exit = string.Empty;
                    foreach (var line in res.Output.Split('\n'))
                    {
                        string t = line.Trim();
                        // This is the EXIT|code line appended by the script, and it is kept out of
                        // the phrase counting.
                        if (t.StartsWith("EXIT|")) { exit = t.Substring(5); continue; }
                        if (t.IndexOf("Driver package added successfully", StringComparison.OrdinalIgnoreCase) >= 0 || t.Contains("드라이버 패키지를 추가했습니다")) added++;
                        else if (t.IndexOf("installed on", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("Driver package installed", StringComparison.OrdinalIgnoreCase) >= 0 || t.Contains("설치했습니다")) installed++;
                        else if (t.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0 || t.Contains("실패")) failed++;
                    }
                    // Exit code 3010 is reported as needing a reboot; any other code is only
                    // logged.
                    Log("pnputil 결과 코드 " + exit + (exit == "3010" ? " (재부팅 필요)" : ""));
                    Log((failed == 0 ? "✓ " : "⚠ ") + "추가 " + added + "개 · 장치에 설치 " + installed + "개" + (failed > 0 ? " · 실패 " + failed + "개 (서명 안 됨 또는 이 PC에 맞지 않음)" : ""));
                    if (exit == "3010") Log("⚠ 재부팅해야 새 드라이버가 적용됩니다.");
                }, Scan);
            });
        }

        /// <summary>
        /// Only rows with a non-empty string Tag qualify, which means only problem-device rows from
        /// P lines. If the clipboard throws, the copy is skipped without logging.
        /// </summary>
        void CopyId()
        {
            if (list.SelectedItems.Count == 0 || string.IsNullOrEmpty(list.SelectedItems[0].Tag as string))
            {
                Info("목록에서 문제 장치를 먼저 고르세요."); return;
            }
            string id = Convert.ToString(list.SelectedItems[0].Tag);
            try { Clipboard.SetText(id); Log("복사했습니다: " + id + "  → 인터넷에서 이 ID로 검색하면 맞는 드라이버를 찾을 수 있습니다."); }
            catch { }
        }
    }
}
