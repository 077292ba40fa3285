/*
 * Reads the Windows license state through a PowerShell script and activates Windows with either
 * the key stored in firmware or a key the user types. The status script prints tagged lines of the
 * form "X|value". CheckStatus parses them into the list view and into the fields oa3Key, oa3Desc
 * and installedEdition, which ShowOa3 and ActivateOa3 read later, so those actions depend on an
 * earlier status check. Activation runs an elevated script that installs the key and activates,
 * then reruns CheckStatus to refresh the view. Edition names from the embedded key's description
 * and from the installed EditionID are mapped to shared labels so the two can be compared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// Module entry that supplies the title and description text, and a new ActivationView from
    /// each CreateView call.
    /// </summary>
    public class ActivationModule : IToolModule
    {
        public string Title { get { return "윈도우 정품 인증"; } }
        public string Description { get { return "정품 인증 상태를 확인하고, 메인보드 내장 키나 구매한 제품 키로 인증합니다. 중고 매입 시 비정품(KMS·크랙) 흔적도 검사합니다."; } }
        public Control CreateView() { return new ActivationView(); }
    }

    /// <summary>
    /// View laid out as three cards stacked top to bottom: the status list, the action buttons with
    /// hints, and the work log.
    /// </summary>
    public class ActivationView : ToolView
    {
        /// <summary>
        /// Each CheckStatus run clears all rows of this list and rebuilds them from the script
        /// output.
        /// </summary>
        private readonly ListView info = MakeList("항목", 170, "내용", 520);
        /// <summary>
        /// Embedded key and its description from the last successful status parse. Both are reset
        /// before each parse, so they stay empty when the firmware reports no key.
        /// </summary>
        private string oa3Key = string.Empty;
        private string oa3Desc = string.Empty;
        /// <summary>
        /// Set only when an "E|" line arrives. Unlike the embedded key fields, it is not reset
        /// before a parse.
        /// </summary>
        private string installedEdition = string.Empty;

        private const string PsStatus =
            "\n" +
            "$cv = Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion'\n" +
            "$p = Get-CimInstance SoftwareLicensingProduct -Filter \"ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL\" -EA SilentlyContinue | Where-Object { $_.Name -like 'Windows*' } | Select-Object -First 1\n" +
            "$s = Get-CimInstance SoftwareLicensingService -EA SilentlyContinue\n" +
            "$spp = Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SoftwareProtectionPlatform' -EA SilentlyContinue\n" +
            "'I|에디션|' + $cv.ProductName + ' (' + $cv.EditionID + ') ' + $cv.DisplayVersion\n" +
            "'E|' + $cv.EditionID\n" +
            "if ($p) {\n" +
            "  'L|' + $p.LicenseStatus\n" +
            "  'I|인증 채널|' + $p.Description\n" +
            "  'C|' + $p.ProductKeyChannel\n" +
            "  'I|설치된 키 끝자리|' + $p.PartialProductKey\n" +
            "  'G|' + $p.GracePeriodRemaining\n" +
            "} else { 'L|-1' }\n" +
            "if ($s.OA3xOriginalProductKey) { 'K|' + $s.OA3xOriginalProductKey; 'D|' + $s.OA3xOriginalProductKeyDescription } else { 'K|' }\n" +
            "$kms = @()\n" +
            "if ($spp.KeyManagementServiceName) { $kms += 'KMS 서버 지정: ' + $spp.KeyManagementServiceName }\n" +
            "if ($s.KeyManagementServiceMachine) { $kms += 'KMS 서버 지정: ' + $s.KeyManagementServiceMachine }\n" +
            "foreach ($d in @(\"$env:windir\\KMSAutoS\", \"$env:windir\\AAct_Tools\", \"$env:ProgramData\\KMSAutoS\", \"$env:ProgramData\\KMSAuto\", \"$env:windir\\SECOH-QAD.exe\", \"$env:windir\\System32\\SECOH-QAD.exe\", \"$env:ProgramFiles\\KMSpico\", \"${env:ProgramFiles(x86)}\\KMSpico\", \"$env:windir\\Setup\\Scripts\\Activation\")) { if (Test-Path $d) { $kms += '파일: ' + $d } }\n" +
            "try { Get-ScheduledTask -EA SilentlyContinue | Where-Object { $_.TaskName -match 'KMS|AutoPico|AAct|Activat' -and $_.TaskPath -notlike '\\Microsoft\\*' } | ForEach-Object { $kms += '예약 작업: ' + $_.TaskName } } catch {}\n" +
            "foreach ($k in $kms) { 'T|' + $k }\n" +
            "'DONE'\n";

        public ActivationView()
        {
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            // Row heights are 55% for the status list, a fixed 160 pixels for the actions and 45%
            // for the log.
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 45));

            var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            btns.Controls.Add(Btn("상태 다시 확인", false, CheckStatus));
            btns.Controls.Add(Btn("내장 키로 인증", true, ActivateOa3));
            btns.Controls.Add(Btn("제품 키 입력해서 인증", true, ActivateKey));
            btns.Controls.Add(Btn("내장 키 보기", false, ShowOa3));
            btns.Controls.Add(Btn("윈도우 인증 설정 열기", false, delegate { Sys.OpenShell("ms-settings:activation", null); }));

            var hint = Hint("• 노트북·완제품 PC는 메인보드(바이오스)에 정품 키가 들어 있어 [내장 키로 인증]만 누르면 됩니다. 에디션(Home/Pro)이 맞아야 합니다.\r\n" +
                "• 예전에 인증됐던 PC를 포맷·부품 교체했다면, 인증 설정에서 '문제 해결' → '최근에 이 장치의 하드웨어를 변경했습니다'로 MS 계정 디지털 라이선스를 다시 연결하세요.\r\n" +
                "• 인증할 때 관리자 권한 확인 창이 뜹니다. 인터넷이 연결되어 있어야 합니다.", 900);

            // 버튼 줄 + 안내: 줄 수가 바뀌어도 잘리지 않게 카드 높이를 내용에 맞춤
            var actPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            // Undocking the button row and fixing its width makes the buttons wrap within 900
            // pixels, while AutoSize lets its height follow the number of wrapped lines.
            btns.AutoSize = true; btns.Dock = DockStyle.None; btns.Width = 900;
            actPanel.Controls.Add(btns);
            actPanel.Controls.Add(hint);

            main.Controls.Add(Card("정품 인증 상태", info), 0, 0);
            main.Controls.Add(Card("인증하기", actPanel), 0, 1);
            main.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(main);

            // Checking on Load fills the key and edition fields before the user can press the
            // activation buttons.
            Load += delegate { Log("윈도우 정품 인증: 상태를 확인합니다."); CheckStatus(); };
        }

        /// <summary>
        /// Appends one row. The colour is applied only when given, otherwise the list's default
        /// colour is used.
        /// </summary>
        private void Add(string k, string v, Color? c = null)
        {
            var item = new ListViewItem(new string[] { k, v });
            if (c.HasValue) item.ForeColor = c.Value;
            info.Items.Add(item);
        }

        /// <summary>
        /// Values 2, 3 and 6 share the grace-period text. Any unlisted value, including the
        /// script's -1 marker, is shown as having no product key.
        /// </summary>
        private static string StatusText(int s)
        {
            switch (s)
            {
                case 1: return "정품 인증됨";
                case 0: return "인증 안 됨";
                case 2: case 3: case 6: return "인증 유예 기간 (아직 인증 안 됨)";
                case 4: return "비정품으로 판정됨";
                case 5: return "인증 필요 (알림 모드 — 바탕화면에 워터마크가 보임)";
                default: return "제품 키 없음";
            }
        }

        private void CheckStatus()
        {
            string output = string.Empty;
            RunBusy(null, delegate
            {
                // The script gets a 60-second limit. Its output is captured for the completion
                // delegate below.
                output = Sys.PowerShell(PsStatus, 60000).Output;
            }, delegate
            {
                info.Items.Clear();
                // Without DONE the script did not finish. The method returns before the key fields
                // are reset, so they keep their previous values.
                if (!output.Contains("DONE"))
                {
                    Add("오류", "인증 정보를 읽지 못했습니다.", Brand.Error);
                    Log("✗ 인증 정보를 읽지 못했습니다: " + output);
                    return;
                }
                // When no "L|" line arrives, lstat stays -1. If TryParse fails, it sets lstat to
                // 0, which shows as not activated.
                int lstat = -1;
                string chan = string.Empty;
                long graceMin = 0;
                var traces = new List<string>();
                oa3Key = string.Empty; oa3Desc = string.Empty;
                foreach (string lineRaw in output.Split('\n'))
                {
                    string line = lineRaw.TrimEnd('\r');
                    // Skips blank lines, DONE and anything else not shaped like a single letter
                    // followed by '|'.
                    if (line.Length < 2 || line[1] != '|') continue;
                    string rest = line.Substring(2);
                    switch (line[0])
                    {
                        case 'I':
                            // The split has a limit of two, so a value may itself contain '|'. For
                            // example, "I|A|b|c" gives the label "A" and the value "b|c".
                            string[] kv = rest.Split(new char[] { '|' }, 2);
                            if (kv.Length == 2) Add(kv[0], kv[1]);
                            break;
                        case 'E': installedEdition = rest.Trim(); break;
                        case 'L': int.TryParse(rest, out lstat); break;
                        case 'C': chan = rest.Trim(); break;
                        case 'G': long.TryParse(rest, out graceMin); break;
                        case 'K': oa3Key = rest.Trim(); break;
                        case 'D': oa3Desc = rest.Trim(); break;
                        case 'T': traces.Add(rest); break;
                    }
                }
                bool activated = lstat == 1;
                info.Items.Insert(0, new ListViewItem(new string[] { "인증 상태", (activated ? "✓ " : "✗ ") + StatusText(lstat) }) { ForeColor = activated ? Color.FromArgb(22, 128, 61) : Brand.Error });

                string oaEd = Oa3Edition(oa3Desc);
                if (oa3Key.Length > 0)
                {
                    // Shows only the last five characters. Math.Max keeps Substring valid for keys
                    // shorter than five.
                    Add("메인보드 내장 키", "있음 — " + (oaEd.Length > 0 ? oaEd + "용" : oa3Desc) + "  (끝자리 " + oa3Key.Substring(Math.Max(0, oa3Key.Length - 5)) + ")");
                }
                else
                {
                    Add("메인보드 내장 키", "없음 (조립 PC는 보통 없음 — 디지털 라이선스나 구매한 키로 인증)", Brand.Muted);
                }

                // Both sides must map to a known family. For example, a description with
                // "Professional" gives "Pro" and the EditionID "Core" gives "Home", which is a
                // mismatch. An unknown family on either side produces no warning.
                bool mismatch = oaEd.Length > 0 && EditionFamily(installedEdition) != string.Empty && EditionFamily(installedEdition) != oaEd;
                if (mismatch)
                {
                    Add("주의", "설치된 윈도우는 " + EditionFamily(installedEdition) + "인데 내장 키는 " + oaEd + "용입니다. 내장 키로 인증하려면 " + oaEd + "로 다시 설치하거나, " + EditionFamily(installedEdition) + " 키를 따로 구매해야 합니다.", Brand.Warn);
                }

                // Either substring in the key channel marks it as volume licensing.
                bool isMas = chan.IndexOf("Volume:GVLK", StringComparison.OrdinalIgnoreCase) >= 0 || chan.IndexOf("KMS", StringComparison.OrdinalIgnoreCase) >= 0;
                // G is read as minutes here: 525600 = 365 × 1440. An activated volume channel
                // beyond that gets the long-term label, and every other volume channel gets the
                // generic note.
                if (isMas && activated && graceMin > 525600) // 1년을 넘는 유예 기간
                {
                    traces.Add("KMS38 방식 (기업용 KMS 키로 2038년까지 인증된 상태)");
                }
                else if (isMas)
                {
                    traces.Add("볼륨(KMS) 인증 채널 — 회사 PC가 아니라면 비정품 인증 도구를 쓴 경우가 대부분입니다");
                }

                // The count covers the script's traces plus at most one entry added from the
                // channel.
                if (traces.Count > 0)
                {
                    Add("비정품 인증 흔적", traces.Count + "건 발견", Brand.Error);
                    foreach (string t in traces)
                    {
                        Add(string.Empty, "  " + t, Brand.Error);
                    }
                }
                else
                {
                    Add("비정품 인증 흔적", "발견되지 않음", Color.FromArgb(22, 128, 61));
                }
                Log((activated ? "✓ " : "✗ ") + StatusText(lstat) + (oa3Key.Length > 0 ? " / 내장 키 있음(" + (oaEd.Length > 0 ? oaEd : oa3Desc) + ")" : " / 내장 키 없음") + (traces.Count > 0 ? " / 비정품 흔적 " + traces.Count + "건" : string.Empty));
                // Only one hint is logged. Traces take priority, and the embedded-key hint appears
                // only when that key exists and its edition does not conflict.
                if (traces.Count > 0)
                {
                    Log("  ⚠ 비정품 흔적이 있으면 고객에게 안내하고, 정품 키로 다시 인증하는 것을 권합니다. (KMS 서버 지정은 slmgr /ckms 로 해제됩니다)");
                }
                else if (!activated && oa3Key.Length > 0 && !mismatch)
                {
                    Log("  → [내장 키로 인증]을 누르세요.");
                }
                else if (!activated)
                {
                    Log("  → 디지털 라이선스가 있던 PC라면 [윈도우 인증 설정 열기] → 문제 해결, 아니면 [제품 키 입력해서 인증]을 쓰세요.");
                }
            });
        }

        // 내장 키 설명을 UI용 에디션명으로 정리한다
        private static string Oa3Edition(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return string.Empty;
            // Order matters. Pro is tested first, and SingleLanguage comes before plain Core
            // because "CoreSingleLanguage" also contains "Core". The word boundaries keep words
            // like "Product" from matching Pro.
            if (Regex.IsMatch(desc, "Professional|\\bPro\\b", RegexOptions.IgnoreCase)) return "Pro";
            if (Regex.IsMatch(desc, "CoreSingleLanguage|SingleLanguage", RegexOptions.IgnoreCase)) return "Home 단일 언어";
            if (Regex.IsMatch(desc, "Core", RegexOptions.IgnoreCase)) return "Home";
            return string.Empty;
        }

        // 설치된 윈도우의 에디션 계열 판정
        private static string EditionFamily(string ed)
        {
            // Prefix tests let variants map to the same family, so "ProfessionalN" gives Pro and
            // "CoreN" gives Home. Any other edition returns empty, which turns off the edition
            // comparisons.
            if (string.IsNullOrEmpty(ed)) return string.Empty;
            if (ed.StartsWith("Professional", StringComparison.OrdinalIgnoreCase)) return "Pro";
            if (ed.Equals("CoreSingleLanguage", StringComparison.OrdinalIgnoreCase)) return "Home 단일 언어";
            if (ed.StartsWith("Core", StringComparison.OrdinalIgnoreCase)) return "Home";
            return string.Empty;
        }

        private static string Mask(string key)
        {
            // Keeps only the last group, so a key ending in "VWXYZ" shows as
            // "XXXXX-XXXXX-XXXXX-XXXXX-VWXYZ". Strings shorter than five characters are returned
            // unchanged.
            return key.Length >= 5 ? "XXXXX-XXXXX-XXXXX-XXXXX-" + key.Substring(key.Length - 5) : key;
        }

        private void ShowOa3()
        {
            // Relies on the key stored by the last successful CheckStatus.
            if (oa3Key.Length == 0) { Info("이 PC의 메인보드에는 내장 키가 없습니다."); return; }
            if (MessageBox.Show("메인보드 내장 키 (" + (Oa3Edition(oa3Desc).Length > 0 ? Oa3Edition(oa3Desc) : oa3Desc) + ")\n\n" + oa3Key +
                "\n\n클립보드에 복사할까요? (이 PC에서만 쓸 수 있는 키입니다)", "PC 점검 도구", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // A clipboard failure is ignored, and the dialog has already shown the key.
                try { Clipboard.SetText(oa3Key); } catch { }
            }
        }

        private void ActivateOa3()
        {
            if (oa3Key.Length == 0)
            {
                Info("이 PC에는 메인보드 내장 키가 없습니다.\n조립 PC라면 [제품 키 입력해서 인증]을 쓰거나, 인증 설정의 '문제 해결'로 디지털 라이선스를 연결하세요."); return;
            }
            string oaEd = Oa3Edition(oa3Desc);
            string fam = EditionFamily(installedEdition);
            // The user is asked only when both editions are known and differ. An unknown edition
            // on either side goes straight to activation.
            if (oaEd.Length > 0 && fam.Length > 0 && oaEd != fam &&
                !Confirm("내장 키는 " + oaEd + "용인데 설치된 윈도우는 " + fam + "입니다. 대부분 인증에 실패합니다.\n그래도 시도할까요?", true)) return;
            Activate(oa3Key, "내장 키");
        }

        private void ActivateKey()
        {
            string input = InputBox(FindForm(), "제품 키 입력", "구매한 윈도우 제품 키 25자리를 입력하세요.\n예) XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", string.Empty);
            if (input == null) return;
            // Uppercasing and removing every non-alphanumeric character makes dashes and spaces
            // irrelevant. It also means only letters and digits reach the quoted key in the
            // activation script.
            string key = Regex.Replace(input.ToUpperInvariant(), "[^A-Z0-9]", string.Empty);
            if (key.Length != 25) { Info("제품 키는 영문·숫자 25자리입니다. 다시 확인해 주세요."); return; }
            // Rebuilds the standard five groups of five, separated by dashes.
            key = key.Substring(0, 5) + "-" + key.Substring(5, 5) + "-" + key.Substring(10, 5) + "-" + key.Substring(15, 5) + "-" + key.Substring(20, 5);
            Activate(key, "입력한 키");
        }

        private void Activate(string key, string label)
        {
            // The confirmation shows the masked key, never the full one.
            if (!Confirm(label + " (" + Mask(key) + ")로 윈도우를 인증합니다.\n관리자 권한 확인 창이 뜨면 '예'를 누르세요. 진행할까요?", false)) return;
            // cscript runs slmgr to install the key, then to activate. 2>&1 captures error text,
            // and -join flattens each result onto one prefixed line. The status is then read again
            // using the same query as the status script.
            string script =
                "\n" +
                "$slmgr = \"$env:windir\\System32\\slmgr.vbs\"\n" +
                "'IPK:' + ((cscript //nologo $slmgr /ipk '" + key + "' 2>&1) -join ' ')\n" +
                "'ATO:' + ((cscript //nologo $slmgr /ato 2>&1) -join ' ')\n" +
                "$p = Get-CimInstance SoftwareLicensingProduct -Filter \"ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL\" | Where-Object { $_.Name -like 'Windows*' } | Select-Object -First 1\n" +
                "'STATUS:' + $p.LicenseStatus\n";
            // The first delegate does the elevated work with a three-minute limit. The second
            // delegate refreshes the status however the attempt ended.
            RunBusy(label + "로 인증 중 (1분 정도)", delegate
            {
                CmdResult r = Sys.PowerShellElevated(script, 180000);
                string output = r.Output ?? string.Empty;
                if (output.Length == 0)
                {
                    // An exit code of -1 with no output is reported as a cancelled elevation
                    // prompt or a timeout.
                    Log("✗ " + (r.ExitCode == -1 ? "관리자 권한 요청이 취소되었거나 시간이 초과되었습니다." : "결과를 읽지 못했습니다."));
                    return;
                }
                // The full key is replaced by its masked form before any output is logged.
                output = output.Replace(key, Mask(key));
                // Success means the re-read LicenseStatus is 1, the same value StatusText treats
                // as activated.
                bool ok = output.Contains("STATUS:1");
                if (ok) Log("✓ 정품 인증이 완료되었습니다.");
                else
                {
                    // Takes the first eight-digit hex code in the output.
                    var m = Regex.Match(output, @"0x[0-9A-Fa-f]{8}");
                    // Uppercasing and then restoring the "0x" prefix turns "0xc004f050" into
                    // "0xC004F050", matching the case labels in Explain.
                    string code = m.Success ? m.Value.ToUpperInvariant().Replace("0X", "0x") : string.Empty;
                    Log("✗ 인증 실패" + (code.Length > 0 ? " (오류 " + code + ")" : string.Empty) + ": " + Explain(code));
                    // Whitespace runs are collapsed so the whole slmgr output fits on one log
                    // line.
                    Log("  상세: " + Regex.Replace(output, "\\s+", " ").Trim());
                }
            }, delegate { CheckStatus(); });
        }

        /// <summary>
        /// Several codes share one message. An empty string means no code was found in the output,
        /// and any unlisted code falls through to the generic advice after the switch.
        /// </summary>
        private static string Explain(string code)
        {
            switch (code)
            {
                case "0xC004F050":
                    return "제품 키가 올바르지 않습니다. 오타가 없는지, 이 에디션(Home/Pro)용 키가 맞는지 확인하세요.";
                case "0xC004F069":
                case "0xC004E016":
                case "0xC004F015":
                    return "키와 설치된 윈도우 에디션(Home/Pro)이 맞지 않습니다.";
                case "0xC004C003":
                    return "차단된 키입니다. 판매처에 문의하세요.";
                case "0xC004C008":
                    return "이미 다른 PC에서 최대 횟수만큼 사용된 키입니다. (재사용 불가 키)";
                case "0xC004C060":
                case "0xC004C4CE":
                    return "더 이상 사용할 수 없는 키입니다.";
                case "0x803F7001":
                    return "이 PC의 디지털 라이선스를 찾지 못했습니다. 인증 설정 → 문제 해결 → '하드웨어를 변경했습니다'로 MS 계정을 연결하거나 키를 입력하세요.";
                case "0xC004F213":
                    return "하드웨어에 연결된 라이선스를 찾지 못했습니다(메인보드 교체 등). 인증 설정의 '문제 해결'을 실행하세요.";
                case "0xC004F074":
                case "0x8007232B":
                    return "회사용(KMS) 키라서 회사 인증 서버가 필요합니다. 일반 PC는 정품 리테일/OEM 키를 쓰세요.";
                case "0x80072EE7":
                case "0x80072EFD":
                case "0x80072F8F":
                    return "인증 서버에 연결하지 못했습니다. 인터넷 연결과 PC 날짜·시간이 맞는지 확인하세요.";
                case "0x8007007B":
                    return "키 형식이 잘못되었거나 KMS 설정이 남아 있습니다. 정품 키를 다시 입력해 보세요.";
                case "0xC004F012":
                    return "라이선스 저장소가 손상되었습니다. [빠른 정리·복구] → 시스템 파일 검사를 먼저 실행하세요.";
                case "":
                    return "원인을 알 수 없습니다. 인증 설정의 '문제 해결'을 실행해 보세요.";
            }
            return "인증 설정의 '문제 해결'을 실행하거나, 이 오류 코드로 검색해 보세요.";
        }
    }
}
