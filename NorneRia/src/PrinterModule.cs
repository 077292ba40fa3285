/*
 * Provides a tool page that lists this PC's printers and acts on the selected one: share, unshare,
 * set as default, print a test page or remove it. It also connects to printers shared by other PCs
 * and repairs spooler and RPC settings. Most actions build a PowerShell script, run it through Sys
 * (elevated when it changes machine-wide state), and judge success by an 'ok' or return-code line
 * in the output, logging the raw output on failure. Work goes through RunBusy, and actions that
 * change printers pass RefreshList as the follow-up step so the list is rebuilt from a fresh
 * query. The selected row's Tag carries the parsed printer record each action reads.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace NorneRia {
    /// <summary>
    /// Registers the printer page with the host, giving its title and description and building a
    /// new PrinterView on each CreateView call.
    /// </summary>
    public class PrinterModule : IToolModule {
        public string Title { get { return "프린터 공유"; } }
        public string Description { get { return "이 PC의 프린터를 공유하거나, 다른 PC에 공유된 프린터를 연결합니다. 0x0000011b·0x00000709 오류도 복구합니다."; } }
        public Control CreateView() { return new PrinterView(); }
    }

    public class PrinterView : ToolView {
        /// <summary>
        /// Columns are name, kind, share, port and default mark, and RefreshList fills each row in
        /// exactly this order.
        /// </summary>
        readonly ListView printers = MakeList("프린터", 280, "종류", 90, "공유", 160, "포트", 160, "기본", 50);
        readonly TextBox txtRemote = new TextBox { Width = 320 };

        public PrinterView() {
            // The printer card takes all remaining height, while the connection card and the log
            // keep fixed heights of 150 and 90.
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 90f));

            var top = new Panel();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            buttons.Controls.Add(Btn("선택한 프린터 공유", true, ShareSelected));
            buttons.Controls.Add(Btn("공유 해제", false, UnshareSelected));
            buttons.Controls.Add(Btn("기본 프린터로", false, SetDefault));
            buttons.Controls.Add(Btn("테스트 인쇄", false, TestPage));
            buttons.Controls.Add(Btn("삭제", false, RemoveSelected));
            buttons.Controls.Add(Btn("새로고침", false, RefreshList));
            top.Controls.Add(printers);
            top.Controls.Add(buttons);
            main.Controls.Add(Card("이 PC의 프린터", top), 0, 0);

            var conn = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            var r1 = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            r1.Controls.Add(new Label { Text = "프린터 주소", AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(0, 7, 8, 0) });
            txtRemote.Margin = new Padding(0, 4, 8, 0);
            r1.Controls.Add(txtRemote);
            r1.Controls.Add(Btn("네트워크 프린터 연결", true, ConnectRemote));
            r1.Controls.Add(Btn("공유 프린터 찾기", false, BrowseRemote));
            conn.Controls.Add(r1);
            conn.Controls.Add(Hint("예) \\\\사무실PC\\HP-LaserJet   ·   프린터가 연결된 PC 이름만 넣고 [공유 프린터 찾기]를 누르면 목록 창이 열립니다.", 760));
            var r2 = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            r2.Controls.Add(Btn("연결 오류 복구 (0x11b · 0x709 · 0xbcb)", false, FixRpc));
            r2.Controls.Add(Btn("인쇄 대기열 비우기", false, ClearQueue));
            conn.Controls.Add(r2);
            main.Controls.Add(Card("다른 PC의 프린터 연결", conn), 0, 1);

            main.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(main);

            // The first list query runs when the view loads rather than in the constructor.
            Load += delegate { Log("프린터 공유: 공유할 PC에서 ①을, 사용할 PC에서 ②를 하세요."); RefreshList(); };
        }

        /// <summary>
        /// Emits one line per printer as P|name|type|shared|sharename|port|isDefault, and
        /// RefreshList depends on this field order. The default printer is found by a separate
        /// Win32_Printer query and compared by name, and PowerShell renders the booleans as True or
        /// False.
        /// </summary>
        const string PsList = @"
$def = (Get-CimInstance Win32_Printer -Filter 'Default=TRUE' -EA SilentlyContinue).Name
Get-Printer -EA SilentlyContinue | ForEach-Object { 'P|' + $_.Name + '|' + $_.Type + '|' + $_.Shared + '|' + $_.ShareName + '|' + $_.PortName + '|' + ($_.Name -eq $def) }
";

        /// <summary>
        /// Every printer name, share name and address is passed through Sys.PsLiteral before being
        /// spliced into script text.
        /// </summary>
        static string Q(string s) { return Sys.PsLiteral(s); }

        /// <summary>
        /// One parsed line of PsList output, stored in the Tag of its list row.
        /// </summary>
        class P { public string Name, Type, ShareName, Port; public bool Shared, Default; }

        P Selected() {
            // The placeholder row added for an empty list has no Tag, so selecting it also ends
            // here with null.
            if (printers.SelectedItems.Count == 0 || !(printers.SelectedItems[0].Tag is P)) { Info("목록에서 프린터를 먼저 선택하세요."); return null; }
            return (P)printers.SelectedItems[0].Tag;
        }

        void RefreshList() {
            string output = "";
            // The work delegate stores the script output in a local variable, and the second
            // delegate reads it to rebuild the rows.
            RunBusy(null, delegate { output = Sys.PowerShell(PsList, 90000).Output; },
                delegate {
                    printers.Items.Clear();
                    foreach (string line in output.Split('\n')) {
                        // Trailing '\r' is stripped before splitting, and lines with fewer than
                        // seven fields or without the leading P marker are skipped, so other
                        // output lines are ignored.
                        string[] f = line.TrimEnd('\r').Split('|');
                        if (f.Length < 7 || f[0] != "P") continue;
                        var p = new P { Name = f[1], Type = f[2], Shared = f[3] == "True", ShareName = f[4], Port = f[5], Default = f[6] == "True" };
                        // A printer counts as a network connection if its type is Connection or
                        // its name starts with \\. ShareSelected and RemoveSelected repeat the
                        // same test.
                        bool net = p.Type == "Connection" || p.Name.StartsWith(@"\\");
                        var it = new ListViewItem(new[] { p.Name, net ? "네트워크" : "이 PC", p.Shared ? "공유 중: " + p.ShareName : "", p.Port, p.Default ? "✓" : "" }) { Tag = p };
                        if (p.Shared) it.ForeColor = Brand.AccentDark;
                        printers.Items.Add(it);
                    }
                    // Shows a muted placeholder row without a Tag when no printer line was parsed.
                    if (printers.Items.Count == 0) printers.Items.Add(new ListViewItem(new[] { "(프린터 없음)", "", "", "", "" }) { ForeColor = Brand.Muted });
                });
        }

        void ShareSelected() {
            var p = Selected(); if (p == null) return;
            if (p.Type == "Connection" || p.Name.StartsWith(@"\\")) { Info("다른 PC에 연결된 네트워크 프린터는 다시 공유할 수 없습니다."); return; }
            // The suggested share name keeps only letters, digits, '-' and '_' and is cut to 30
            // characters. For example, "HP LaserJet Pro (M404)" becomes "HPLaserJetProM404".
            string suggested = new string(p.Name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            if (suggested.Length > 30) suggested = suggested.Substring(0, 30);
            string share = InputBox(FindForm(), "프린터 공유", "공유 이름 (다른 PC에서 보이는 이름, 띄어쓰기 없이)", suggested);
            // A cancelled or empty input leaves the printer unchanged.
            if (string.IsNullOrEmpty(share)) return;
            RunBusy("'" + p.Name + "' 공유 중", delegate {
                // Set-Printer uses ErrorAction Stop, so a failure ends the script before 'ok' is
                // printed. The firewall step enables rules in the given group whose profile
                // matches Private or Any, and it ignores errors, so it never blocks success.
                var r = Sys.PowerShellElevated(
                    "Set-Printer -Name " + Q(p.Name) + " -Shared $true -ShareName " + Q(share) + " -ErrorAction Stop\n" +
                    "Get-NetFirewallRule -Group '@FirewallAPI.dll,-28502' -EA SilentlyContinue | Where-Object { [string]$_.Profile -match 'Private|Any' } | Enable-NetFirewallRule -EA SilentlyContinue\n" +
                    "'ok'", 120000);
                // The logged address is built from this machine's name and the chosen share name,
                // so it reads \\MACHINE\share.
                if (Sys.HasLine(r.Output, "ok")) Log("✓ 공유 완료. 다른 PC에서 연결할 주소:  \\\\" + Environment.MachineName + "\\" + share);
                else Log("✗ 공유 실패: " + r.Output);
            }, RefreshList);
        }

        void UnshareSelected() {
            var p = Selected(); if (p == null) return;
            RunBusy("공유 해제 중", delegate {
                var r = Sys.PowerShellElevated("Set-Printer -Name " + Q(p.Name) + " -Shared $false -ErrorAction Stop; 'ok'", 120000);
                Log(Sys.HasLine(r.Output, "ok") ? "✓ 공유를 해제했습니다." : "✗ 실패: " + r.Output);
            }, RefreshList);
        }

        void SetDefault() {
            var p = Selected(); if (p == null) return;
            // The script prints 'ok' only when SetDefaultPrinter returns 0, and the call uses
            // ErrorAction Stop. This runs without elevation, since it writes only to HKCU.
            RunBusy(null, delegate {
                // LegacyDefaultPrinterMode=1은 Windows가 기본 프린터를 자동으로 바꾸지 못하게 합니다.
                var r = Sys.PowerShell(
                    "Set-ItemProperty 'HKCU:\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows' -Name LegacyDefaultPrinterMode -Value 1 -EA SilentlyContinue; " +
                    "$p = Get-CimInstance Win32_Printer | Where-Object { $_.Name -eq " + Q(p.Name) + " }; if ((Invoke-CimMethod -InputObject $p -MethodName SetDefaultPrinter -ErrorAction Stop).ReturnValue -eq 0) { 'ok' }", 90000);
                Log(Sys.HasLine(r.Output, "ok") ? "✓ 기본 프린터: " + p.Name + "  (윈도우가 기본 프린터를 자동으로 바꾸지 않도록 설정함)" : "✗ " + r.Output);
            }, RefreshList);
        }

        void TestPage() {
            var p = Selected(); if (p == null) return;
            RunBusy("테스트 페이지 인쇄 요청", delegate {
                // Success is judged by finding "rc=0" in the output. No refresh follows, because a
                // test page changes nothing in the list.
                var r = Sys.PowerShell("$p = Get-CimInstance Win32_Printer | Where-Object { $_.Name -eq " + Q(p.Name) + " }; $x = Invoke-CimMethod -InputObject $p -MethodName PrintTestPage; 'rc=' + $x.ReturnValue", 90000);
                Log(r.Output.Contains("rc=0") ? "✓ 테스트 페이지를 보냈습니다. 인쇄가 안 나오면 [인쇄 대기열 비우기]를 해보세요." : "✗ 테스트 인쇄 실패: " + r.Output);
            });
        }

        void RemoveSelected() {
            var p = Selected(); if (p == null) return;
            if (!Confirm("'" + p.Name + "' 프린터를 이 PC에서 삭제할까요?", false)) return;
            // Network connections are removed without elevation, while printers installed on this
            // PC are removed through the elevated runner with a longer timeout.
            bool conn = p.Type == "Connection" || p.Name.StartsWith(@"\\");
            RunBusy("프린터 삭제 중", delegate {
                var r = conn
                    ? Sys.PowerShell("Remove-Printer -Name " + Q(p.Name) + " -ErrorAction Stop; 'ok'", 90000)
                    : Sys.PowerShellElevated("Remove-Printer -Name " + Q(p.Name) + " -ErrorAction Stop; 'ok'", 120000);
                Log(Sys.HasLine(r.Output, "ok") ? "✓ 삭제했습니다." : "✗ 삭제 실패: " + r.Output);
            }, RefreshList);
        }

        /// <summary>
        /// Trims spaces and surrounding quotes and turns '/' into '\'. For example, "//office/HP"
        /// becomes \\office\HP.
        /// </summary>
        string RemoteText { get { return txtRemote.Text.Trim().Trim('"').Replace('/', '\\'); } }

        void ConnectRemote() {
            string addr = RemoteText;
            // Normalizes to exactly two leading backslashes, so "office\HP" and "\office\HP" both
            // become \\office\HP.
            if (!addr.StartsWith(@"\\")) addr = @"\\" + addr.TrimStart('\\');
            // Without a backslash after the leading pair the text is only a PC name, so browsing
            // is used instead. Empty input gives "\\", which also goes to BrowseRemote, and that
            // shows the prompt to enter a name.
            if (addr.Substring(2).IndexOf('\\') < 0) { BrowseRemote(); return; }
            RunBusy(addr + " 연결 중 (드라이버 설치로 1분 정도 걸릴 수 있음)", delegate {
                var r = Sys.PowerShell("Add-Printer -ConnectionName " + Q(addr) + " -ErrorAction Stop; 'ok'", 180000);
                if (Sys.HasLine(r.Output, "ok")) { Log("✓ 연결 완료: " + addr); return; }
                Log("✗ 연결 실패: " + r.Output);
                // Failure hints are chosen by lowercase substrings: error-code fragments or "rpc"
                // point to the repair button, access text or 1326 point to logging in first, and
                // anything else gets the general advice.
                string o = r.Output.ToLower();
                if (o.Contains("11b") || o.Contains("709") || o.Contains("bcb") || o.Contains("rpc"))
                    Log("  → [연결 오류 복구]를 이 PC와 프린터가 연결된 PC 양쪽에서 실행한 뒤 다시 시도하세요.");
                else if (o.Contains("액세스") || o.Contains("access") || o.Contains("1326"))
                    Log("  → 로그인이 필요합니다. '공유폴더 연결'에서 그 PC에 로그인(로그인 정보 기억)한 뒤 다시 시도하세요.");
                else
                    Log("  → 프린터 PC가 켜져 있는지, 주소가 맞는지 확인하세요. [공유 프린터 찾기]로 정확한 이름을 볼 수 있습니다.");
            }, RefreshList);
        }

        void BrowseRemote() {
            // Keeps only the first path segment as the PC name, so \\office\HP opens \\office in
            // Explorer.
            string pc = RemoteText.TrimStart('\\');
            int i = pc.IndexOf('\\');
            if (i >= 0) pc = pc.Substring(0, i);
            if (pc.Length == 0) { Info("프린터가 연결된 PC 이름이나 IP를 입력하세요."); return; }
            Log(@"\\" + pc + " 의 공유 목록을 탐색기로 엽니다. 프린터를 더블클릭하면 연결됩니다.");
            Sys.OpenShell("explorer.exe", @"\\" + pc);
        }

        /// <summary>
        /// Each policy key is created before its values, because New-ItemProperty needs an existing
        /// key. The -Force switches let repeated runs overwrite earlier values, and the spooler is
        /// restarted after all writes. FixRpc looks for the final 'ok'.
        /// </summary>
        const string PsRpcFix = @"
# 프린터를 공유하는 PC 쪽: RPC 개인정보 보호 수준 완화 (0x0000011b)
New-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Print' -Name RpcAuthnLevelPrivacyEnabled -Value 0 -PropertyType DWord -Force | Out-Null
# 연결하는 PC 쪽(윈도우 11 22H2+): 명명된 파이프로 RPC 연결 (0x00000709, 0x00000bcb)
New-Item 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC' -Force | Out-Null
New-ItemProperty 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC' -Name RpcUseNamedPipeProtocol -Value 1 -PropertyType DWord -Force | Out-Null
New-ItemProperty 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC' -Name RpcProtocols -Value 7 -PropertyType DWord -Force | Out-Null
New-Item 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint' -Force | Out-Null
# 드라이버 설치는 관리자만 (원격 코드 실행을 막는 보안 기본값 유지)
New-ItemProperty 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint' -Name RestrictDriverInstallationToAdministrators -Value 1 -PropertyType DWord -Force | Out-Null
Restart-Service Spooler -Force
'ok'
";

        void FixRpc() {
            if (!Confirm("윈도우 보안 업데이트 이후 생기는 공유 프린터 연결 오류(0x0000011b, 0x00000709, 0x00000bcb)를 복구합니다.\n프린터를 공유하는 PC와 연결하는 PC 양쪽에서 각각 한 번씩 실행하세요.\n\n인쇄 스풀러가 재시작됩니다. 진행할까요?", false)) return;
            RunBusy("프린터 연결 오류 복구 중", delegate {
                // The script runs elevated with no refresh afterward, since it changes settings
                // rather than printers.
                var r = Sys.PowerShellElevated(PsRpcFix, 120000);
                Log(Sys.HasLine(r.Output, "ok") ? "✓ 복구 설정을 적용했습니다. 다시 연결해 보세요. (안 되면 양쪽 PC 재부팅)" : "✗ 실패: " + r.Output);
            });
        }

        void ClearQueue() {
            RunBusy("인쇄 대기열 비우는 중", delegate {
                // The spooler is stopped before its spool files are deleted and started again
                // afterward. Stop and Start use ErrorAction Stop, so 'ok' needs both to succeed,
                // while deletion errors are ignored.
                var r = Sys.PowerShellElevated("Stop-Service Spooler -Force -ErrorAction Stop; Remove-Item \"$env:SystemRoot\\System32\\spool\\PRINTERS\\*\" -Force -EA SilentlyContinue; Start-Service Spooler -ErrorAction Stop; 'ok'", 120000);
                Log(Sys.HasLine(r.Output, "ok") ? "✓ 걸려 있던 인쇄 작업을 모두 지우고 스풀러를 재시작했습니다." : "✗ 실패: " + r.Output);
            });
        }
    }
}
