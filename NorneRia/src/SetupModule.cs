/*
 * Builds the "새 PC 세팅" tab: SetupModule gives the host a SetupView, which shows two checklists
 * over a shared log card. One checklist holds Windows settings backed by PowerShell snippets; the
 * other holds apps named by winget package IDs. Each button handler reads the checked items and
 * does its work inside RunBusy, reporting through Log. Settings run as at most two PowerShell
 * batches, one plain and one elevated, chosen by each entry's Admin flag. Apps install with one
 * winget call each, and Explain turns each exit code into a ✓ or ✗ line.
 */
using System.Linq;
using System.Windows.Forms;

namespace NorneRia
{
    // ------------------------------------------------------------------
    // 새 PC 세팅 (윈도우 설치 직후 하는 일: 기본 설정 + 자주 쓰는 프로그램 설치)
    // 프로그램 설치는 윈도우 10/11 에 기본 탑재된 winget(Microsoft 공식 설치 도구) 사용
    // ------------------------------------------------------------------
    public class SetupModule : IToolModule
    {
        public string Title { get { return "새 PC 세팅"; } }
        public string Description { get { return "윈도우 설치 직후 하는 기본 설정과 자주 쓰는 프로그램 설치를 한 번에 끝냅니다."; } }
        public Control CreateView() { return new SetupView(); }
    }

    public class SetupView : ToolView
    {
        /// <summary>
        /// Spliced into Opt scripts between single quotes, so the path must never contain a single
        /// quote.
        /// </summary>
        const string Adv = @"HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        const string Cdm = @"HKCU:\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
        /// <summary>
        /// CheckOnClick toggles an item with one click, and IntegralHeight off lets the list fill
        /// its docked panel exactly instead of snapping to whole rows.
        /// </summary>
        private readonly CheckedListBox lstOpts = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None, Font = Brand.F(9.5f), IntegralHeight = false };
        private readonly CheckedListBox lstApps = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None, Font = Brand.F(9.5f), IntegralHeight = false, MultiColumn = false };

        // ---- 윈도우 기본 설정 항목 ----
        class Opt
        {
            /// <summary>
            /// Name is both the list text, through ToString, and the label in the ✓/✗ lines the
            /// batch prints.
            /// </summary>
            public string Name;
            /// <summary>
            /// Script is placed between "try {" and "; if ($LASTEXITCODE)", so it must be a
            /// complete PowerShell statement sequence on its own.
            /// </summary>
            public string Script;
            /// <summary>
            /// Admin routes the entry to the elevated batch; On is read only once, as the initial
            /// check state in the constructor.
            /// </summary>
            public bool Admin;
            public bool On;
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Array order is list order, and CheckedItems follows list order, so it is also the order
        /// scripts run within each batch. The Admin entries are the ones writing under HKLM or
        /// calling powercfg, vssadmin and service cmdlets.
        /// </summary>
        static readonly Opt[] Opts = new[] {
            new Opt{ Name="파일 확장자 표시 (.exe .pdf 등)", On=true, Script="Set-ItemProperty '"+Adv+"' HideFileExt 0" },
            new Opt{ Name="숨김 파일 표시", Script="Set-ItemProperty '"+Adv+"' Hidden 1" },
            new Opt{ Name="탐색기를 '내 PC'로 열기", On=true, Script="Set-ItemProperty '"+Adv+"' LaunchTo 1" },
            new Opt{ Name="바탕화면에 내 PC·네트워크·제어판 아이콘", On=true,
                Script=@"$k='HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel'; New-Item $k -Force | Out-Null; foreach($g in '{20D04FE0-3AEA-1069-A2D8-08002B30309D}','{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}','{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}','{59031a47-3f72-44a7-89c5-5595fe6b30ee}'){ New-ItemProperty $k -Name $g -Value 0 -PropertyType DWord -Force | Out-Null }" },
            new Opt{ Name="윈도우 11: 작업표시줄 왼쪽 정렬", Script="Set-ItemProperty '"+Adv+"' TaskbarAl 0" },
            new Opt{ Name="윈도우 11: 예전 오른쪽 클릭 메뉴", Script=@"New-Item 'HKCU:\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32' -Value '' -Force | Out-Null" },
            new Opt{ Name="광고·추천 앱 자동 설치 끄기", On=true, Script=@"foreach($n in 'SilentInstalledAppsEnabled','SystemPaneSuggestionsEnabled','SubscribedContent-338388Enabled','SubscribedContent-338389Enabled','SubscribedContent-353694Enabled','SoftLandingEnabled','OemPreInstalledAppsEnabled','PreInstalledAppsEnabled'){ Set-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager' $n 0 -EA SilentlyContinue }" },
            new Opt{ Name="절전 모드 끄기 (전원 연결 시) · 화면 끄기 30분", On=true, Admin=true, Script="powercfg /change standby-timeout-ac 0; powercfg /change monitor-timeout-ac 30; powercfg /change hibernate-timeout-ac 0" },
            new Opt{ Name="빠른 시작 끄기 (공유·업데이트·멀티부팅 문제 예방)", On=true, Admin=true, Script=@"Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power' HiberbootEnabled 0" },
            new Opt{ Name="고성능 전원 관리 (데스크톱 권장)", Admin=true, Script="powercfg /setactive SCHEME_MIN" },
            new Opt{ Name="시스템 복원 켜기 (C 드라이브)", On=true, Admin=true, Script=@"Enable-ComputerRestore -Drive ""$env:SystemDrive\"" -EA SilentlyContinue; vssadmin resize shadowstorage /for=$env:SystemDrive /on=$env:SystemDrive /maxsize=5% | Out-Null" },
            new Opt{ Name="원격 데스크톱 켜기 (Pro 이상)", Admin=true, Script=@"Set-ItemProperty 'HKLM:\System\CurrentControlSet\Control\Terminal Server' fDenyTSConnections 0; Get-NetFirewallRule -Group '@FirewallAPI.dll,-28752' -EA SilentlyContinue | Enable-NetFirewallRule" },
            new Opt{ Name="인터넷 시간 지금 맞추기", On=true, Admin=true, Script="Set-Service W32Time -StartupType Automatic; Start-Service W32Time -EA SilentlyContinue; w32tm /resync /force | Out-Null" },
        };

        // ---- 프로그램 카탈로그 (winget ID. 공식 배포처에서 최신 버전으로 설치됩니다) ----
        class App
        {
            /// <summary>
            /// Id is inserted unquoted after --id with -e, so it must be an exact winget ID with no
            /// spaces.
            /// </summary>
            public string Name;
            public string Id;
            public bool On;
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Order sets the list order and thus the install order; On sets which apps start checked.
        /// </summary>
        static readonly App[] Apps = new[] {
            new App{ Name="크롬 (Chrome)", Id="Google.Chrome", On=true },
            new App{ Name="네이버 웨일", Id="NAVER.Whale" },
            new App{ Name="카카오톡", Id="Kakao.KakaoTalk", On=true },
            new App{ Name="반디집 (압축)", Id="Bandisoft.Bandizip", On=true },
            new App{ Name="7-Zip (압축)", Id="7zip.7zip" },
            new App{ Name="팟플레이어 (동영상)", Id="Daum.PotPlayer", On=true },
            new App{ Name="VLC (동영상)", Id="VideoLAN.VLC" },
            new App{ Name="아크로뱃 리더 (PDF)", Id="Adobe.Acrobat.Reader.64-bit", On=true },
            new App{ Name="Visual C++ 런타임 (게임·프로그램 필수)", Id="Microsoft.VCRedist.2015+.x64", On=true },
            new App{ Name=".NET 데스크톱 런타임 8", Id="Microsoft.DotNet.DesktopRuntime.8" },
            new App{ Name="줌 (Zoom)", Id="Zoom.Zoom" },
            new App{ Name="애니데스크 (원격 지원)", Id="AnyDesk.AnyDesk" },
            new App{ Name="노트패드++", Id="Notepad++.Notepad++" },
            new App{ Name="파이어폭스", Id="Mozilla.Firefox" },
            new App{ Name="디스코드", Id="Discord.Discord" },
            new App{ Name="스팀", Id="Valve.Steam" },
        };

        public SetupView()
        {
            // Two columns split 52/48 for the checklists; row 0 takes all remaining height and row
            // 1 is a fixed 110 for the log.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));

            // The Opt and App objects themselves are stored as items, so the handlers can cast
            // CheckedItems straight back to them.
            foreach (var o in Opts) lstOpts.Items.Add(o, o.On);
            foreach (var a in Apps) lstApps.Items.Add(a, a.On);

            // 좌: 윈도우 기본 설정
            var pL = new Panel();
            var barL = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            barL.Controls.Add(Btn("선택한 설정 적용", true, ApplyOpts));
            barL.Controls.Add(Btn("윈도우 업데이트 열기", false, delegate { Sys.OpenShell("ms-settings:windowsupdate"); }));
            // The bar is added after the list, so WinForms docks it to the bottom first and the
            // Fill list takes only the space above it.
            pL.Controls.Add(lstOpts); pL.Controls.Add(barL);
            root.Controls.Add(ToolView.Card("윈도우 기본 설정", pL), 0, 0);

            // 우: 프로그램 설치
            var pR = new Panel();
            var barR = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            barR.Controls.Add(Btn("선택한 프로그램 설치", true, InstallApps));
            barR.Controls.Add(Btn("설치된 프로그램 모두 업데이트", false, UpgradeAll));
            pR.Controls.Add(lstApps); pR.Controls.Add(barR);
            root.Controls.Add(ToolView.Card("프로그램 설치 (공식 배포처에서 최신 버전)", pR), 1, 0);

            // 아래: 로그
            var logCard = ToolView.Card("작업 기록", LogBox);
            // The log card sits in the bottom row and spans both columns.
            root.Controls.Add(logCard, 0, 1); root.SetColumnSpan(logCard, 2);
            Controls.Add(root);

            Load += delegate { Log("새 PC 세팅: 필요한 항목을 체크하고 버튼을 누르세요. 프로그램 설치는 윈도우 기본 앱 설치 도구(winget)를 사용하며 인터넷이 필요합니다."); };
        }

        // ---- 기본 설정 적용 ----
        private void ApplyOpts()
        {
            // CheckedItems keeps list order, so the selection follows the order of Opts.
            var sel = lstOpts.CheckedItems.Cast<Opt>().ToList();
            // With nothing checked, only a message is shown and RunBusy is never started.
            if (sel.Count == 0) { Info("적용할 설정을 체크하세요."); return; }
            RunBusy("기본 설정 " + sel.Count + "개 적용 중", delegate
            {
                // Steps run as plain batch, then elevated batch, then Explorer restart. For
                // example, checking file extensions and sleep gives one plain PowerShell call, one
                // elevated call, then the restart.
                var user = sel.Where(o => !o.Admin).ToList();
                var adm = sel.Where(o => o.Admin).ToList();
                if (user.Count > 0)
                {
                    // Each setting gets its own try/catch line, so one failing setting still lets
                    // the others run and each prints its own ✓ or ✗ line. Errors stop, and a
                    // program's nonzero exit code throws, so either reaches the catch. Single quotes
                    // in the name are doubled so the name stays inside its PowerShell string.
                    var script = "$ErrorActionPreference = 'Stop'\n" + string.Join("\n", user.Select(o => "try { $global:LASTEXITCODE = 0; " + o.Script + "; if ($LASTEXITCODE) { throw '종료 코드 ' + $LASTEXITCODE }; '✓ " + o.Name.Replace("'", "''") + "' } catch { '✗ " + o.Name.Replace("'", "''") + ": ' + $_ }").ToArray());
                    // The batch prints only its ✓/✗ lines, so its whole output goes straight to
                    // the log.
                    Log(Sys.PowerShell(script, 90000).Output);
                }
                if (adm.Count > 0)
                {
                    // Same wrapper as the plain batch but built only from Admin entries, so one
                    // elevated call, with a longer limit of 300000, covers all of them.
                    var script = "$ErrorActionPreference = 'Stop'\n" + string.Join("\n", adm.Select(o => "try { $global:LASTEXITCODE = 0; " + o.Script + "; if ($LASTEXITCODE) { throw '종료 코드 ' + $LASTEXITCODE }; '✓ " + o.Name.Replace("'", "''") + "' } catch { '✗ " + o.Name.Replace("'", "''") + ": ' + $_ }").ToArray());
                    Log(Sys.PowerShellElevated(script, 300000).Output);
                }
                if (user.Count > 0)
                {
                    // Runs only when some non-Admin entry ran. The script kills Explorer, waits a
                    // second, and starts it only if Windows has not already relaunched it, so no
                    // second instance appears.
                    Sys.PowerShell("Stop-Process -Name explorer -Force; Start-Sleep 1; if(-not (Get-Process explorer -EA SilentlyContinue)){ Start-Process explorer.exe }", 90000);
                    Log("탐색기를 다시 시작해서 설정을 반영했습니다. 일부는 재부팅 후 적용됩니다.");
                }
            }, null);
        }

        // ---- 프로그램 설치 ----
        private bool HasWinget()
        {
            // Used as a presence check at the start of both winget actions; any non-Ok result from
            // "--version" counts as no winget.
            return Sys.Run("winget.exe", "--version", 30000).Ok;
        }

        /// <summary>
        /// Exit codes arrive as signed ints, so they are cast to uint to compare with the hex
        /// constants. Only the leading ✓ or ✗ is relied on by InstallApps.
        /// </summary>
        private static string Explain(int code, string output)
        {
            if (code == 0) return "✓ 설치 완료";
            uint u = (uint)code;
            if (u == 0x8A15002B) return "✓ 이미 최신 버전";            // APPINSTALLER_RESULT_UPDATE_NOT_APPLICABLE
            // The output-text check also catches the already-installed case when winget prints
            // English or Korean text.
            if (u == 0x8A150061 || output.Contains("already installed") || output.Contains("이미 설치")) return "✓ 이미 설치됨";
            if (u == 0x8A150014) return "✗ 패키지를 찾을 수 없음";          // NO_PACKAGE_FOUND
            if (u == 0x8A150011 || u == 0x8A150010) return "✗ 설치 프로그램 오류";
            // Any other code is shown in hex; for example, exit code 1 gives "✗ 실패 (코드
            // 0x00000001)".
            return "✗ 실패 (코드 0x" + u.ToString("X8") + ")";
        }

        private void InstallApps()
        {
            // Nothing checked means a message and no winget call at all.
            var sel = lstApps.CheckedItems.Cast<App>().ToList();
            if (sel.Count == 0) { Info("설치할 프로그램을 체크하세요."); return; }
            RunBusy("프로그램 " + sel.Count + "개 설치 (프로그램마다 1~3분, 중간에 확인 창이 뜨면 '예')", delegate
            {
                // Without winget, it logs how to get it, opens the Store page through UI, and
                // returns before any install.
                if (!HasWinget())
                {
                    Log("✗ 이 PC에 앱 설치 도구(winget)가 없습니다. Microsoft Store에서 '앱 설치 관리자(App Installer)'를 설치·업데이트한 뒤 다시 시도하세요.");
                    UI(delegate { Sys.OpenShell("ms-windows-store://pdp/?productid=9NBLGGH4NNS1"); });
                    return;
                }
                // ok counts every ✓ result, including "already installed" and "already latest";
                // idx numbers the progress lines.
                int ok = 0, idx = 0;
                foreach (var a in sel)
                {
                    idx++;
                    Log("  [" + idx + "/" + sel.Count + "] " + a.Name + " 설치 중…");
                    // Apps install one at a time in list order. --disable-interactivity and the
                    // accept flags keep winget from waiting for input; each call gets a 900000
                    // limit, ten times the plain settings batch.
                    var r = Sys.Run("winget.exe", "install --id " + a.Id + " -e --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", 900000);
                    string res = Explain(r.ExitCode, r.Output);
                    if (res.StartsWith("✓")) ok++;
                    Log("     " + res);
                }
                // For example, 5 checked with 4 ✓ logs "설치 완료: 4 / 5" followed by the retry hint.
                Log("설치 완료: " + ok + " / " + sel.Count + (ok < sel.Count ? "  (실패한 항목은 인터넷 연결 확인 후 다시 시도하세요)" : ""));
            }, null);
        }

        private void UpgradeAll()
        {
            // Declining the confirmation returns before RunBusy, so nothing runs.
            if (!Confirm("winget으로 설치·관리 가능한 모든 프로그램을 최신 버전으로 업데이트합니다.\n프로그램 수에 따라 10분 이상 걸릴 수 있고, 업데이트되는 프로그램은 잠시 꺼질 수 있습니다.\n진행할까요?")) return;
            RunBusy("설치된 프로그램 전체 업데이트 중 (시간이 걸립니다)", delegate
            {
                if (!HasWinget()) { Log("✗ winget이 없습니다. Microsoft Store에서 '앱 설치 관리자'를 설치하세요."); return; }
                // One winget call covers every upgradable package, including those with
                // --include-unknown, under a 3600000 limit.
                var r = Sys.Run("winget.exe", "upgrade --all --silent --include-unknown --accept-package-agreements --accept-source-agreements --disable-interactivity", 3600000);
                // Only exit code 0 counts as full success; any other code is passed through
                // Explain and shown in parentheses.
                Log(r.ExitCode == 0 ? "✓ 업데이트를 마쳤습니다." : "⚠ 일부 프로그램은 업데이트하지 못했습니다 (" + Explain(r.ExitCode, r.Output) + "). 해당 프로그램을 직접 업데이트하세요.");
            }, null);
        }
    }
}
