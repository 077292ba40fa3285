/*
 * Lists this PC's local accounts in a grid and carries out account changes as PowerShell scripts.
 * Reload runs a read-only listing script. Its pipe-separated U, A, ME, CON and PD lines refill the
 * accts cache and the fields that identify the current user, and Fill redraws the grid from that
 * cache. Each change action checks the selected account against the cache and asks for
 * confirmation. It then passes a script built with Wrap and Lit to Elevated, which reads back the
 * OK, ERR and DONE lines and calls Reload. FolderSizes walks the profiles folder and stores byte
 * counts on Acct objects, and Reload carries those counts over by SID.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NorneRia
{
    // 계정 관리: 이 PC의 로컬 계정을 보고, 만들고, 관리자로 지정/해제하고, 끄고, 비밀번호를
    // 바꾸는 뷰. 마이크로소프트 계정은 비밀번호를 이 PC에서 바꿀 수 없어
    // 안내 페이지를 엽니다. 모든 변경 작업은 PowerShell로 하고, 이 프로그램이 관리자
    // 권한이 아니면 그 작업만 UAC 창이 한 번 뜹니다. 비밀번호가 든 임시 스크립트는
    // 처리 후 지우고, 기록에는 비밀번호를 가려서 남긴다.
    public class AccountsView : ToolView
    {
        /// <summary>
        /// One account from a U line of the listing script. Sid is the key that keeps the selection
        /// and the measured folder size across reloads.
        /// </summary>
        private class Acct
        {
            public string Name, Sid, LastLogon, Source, FullName, Profile;
            public bool Enabled, Admin, PwRequired;
            /// <summary>
            /// -1 means the folder has not been measured yet, and SizeText then shows an empty
            /// cell.
            /// </summary>
            public long Size = -1;
            public bool Microsoft { get { return string.Equals(Source, "MicrosoftAccount", StringComparison.OrdinalIgnoreCase); } }
            /// <summary>
            /// An empty Source also counts as local, so such an account is offered the local
            /// password change.
            /// </summary>
            public bool Local { get { return string.IsNullOrEmpty(Source) || string.Equals(Source, "Local", StringComparison.OrdinalIgnoreCase); } }
            /// <summary>
            /// Fill uses BuiltIn to sort and hide rows. Sel refuses only the SystemOnly suffixes,
            /// so -500 and -501 accounts can still be changed, under the extra checks in
            /// ToggleAdmin and ToggleEnabled.
            /// </summary>
            public bool BuiltIn { get { return Sid.EndsWith("-500") || Sid.EndsWith("-501") || SystemOnly; } }
            public bool SystemOnly { get { return Sid.EndsWith("-503") || Sid.EndsWith("-504"); } }
        }

        /// <summary>
        /// Well-known SIDs of the built-in Administrators and Users groups, passed to the group
        /// cmdlets with -SID.
        /// </summary>
        private const string AdminSid = "S-1-5-32-544";
        private const string UsersSid = "S-1-5-32-545";

        /// <summary>
        /// The column order must match the string array that Fill builds for each ListViewItem.
        /// </summary>
        private readonly ListView list = MakeList(
            "계정 이름", 170, "종류", 80, "상태", 90, "로그인 방식", 130,
            "비밀번호 필수", 100, "마지막 로그인", 140, "폴더 크기", 90,
            "비고", 300);
        private readonly Label summary = new Label
        {
            AutoSize = true, Font = Brand.F(10.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6)
        };
        private readonly CheckBox chkAll = new CheckBox
        {
            Text = "기본 제공(시스템) 계정도 보기", AutoSize = true, Margin = new Padding(14, 7, 0, 0)
        };
        private readonly Button btnStop = Brand.MakeButton("크기 계산 중지", false);

        /// <summary>
        /// Reload replaces this list as a whole instead of editing it, which keeps FolderSizes'
        /// snapshot valid while it runs.
        /// </summary>
        private List<Acct> accts = new List<Acct>();
        /// <summary>
        /// Stays false until the listing prints A|1. It blocks ToggleAdmin and disabling, because
        /// the last-admin checks depend on Admin flags.
        /// </summary>
        private bool adminKnown;
        /// <summary>
        /// Filled from the ME, CON and PD lines. These fields are not cleared on reload, so a
        /// missing line keeps the previous value.
        /// </summary>
        private string meSid = string.Empty,
                       consoleUser = string.Empty, profilesDir = string.Empty;
        /// <summary>
        /// Volatile because the stop button sets it while the size loop in FolderSizes' work
        /// delegate reads it.
        /// </summary>
        private volatile bool cancelSize;

        public AccountsView()
        {
            // The grid takes 58% of the height, the action card a fixed 184 px, and the log the
            // remaining 42%.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 184f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));

            var mid = new TableLayoutPanel { ColumnCount = 1, RowCount = 2 };
            mid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var sumBar = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0)
            };
            sumBar.Controls.Add(summary);
            sumBar.Controls.Add(chkAll);
            mid.Controls.Add(sumBar, 0, 0);
            mid.Controls.Add(list, 0, 1);

            // Capping the width at 900 px makes the button row wrap onto several lines.
            var acts = new FlowLayoutPanel { AutoSize = true, Width = 900, MaximumSize = new Size(900, 0), WrapContents = true };
            Action<Button> add = b => { b.Margin = new Padding(0, 0, 8, 6); acts.Controls.Add(b); };
            add(Btn("새로 고침", false, Reload));
            add(Btn("새 로컬 계정 만들기", true, CreateAccount));
            add(Btn("관리자로 지정/해제", false, ToggleAdmin));
            add(Btn("계정 사용/사용 안 함", false, ToggleEnabled));
            add(Btn("비밀번호 변경/초기화", false, ResetPassword));
            add(Btn("자동 로그인 설정", false, AutoLogin));
            add(Btn("로그인 PIN/암호 설정 열기", false, () => Sys.OpenShell("ms-settings:signinoptions")));
            add(Btn("Windows 계정 설정 열기", false, () => Sys.OpenShell("ms-settings:otherusers")));
            add(Btn("계정 폴더 크기 보기", false, FolderSizes));
            btnStop.Enabled = false;
            // Only raises the flag. DirSize checks it before each directory it pops, so stopping
            // takes effect after the directory currently being listed.
            btnStop.Click += (s, e) => { cancelSize = true; btnStop.Enabled = false; };
            add(btnStop);
            var actBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            actBox.Controls.Add(acts);
            actBox.Controls.Add(Hint("목록에서 계정을 고른 뒤 버튼을 누르세요. 바꾸는 작업은 모두 먼저 물어보고, 관리자 권한 확인 창(UAC)이 뜹니다. 계정 삭제 기능은 없습니다(실수 방지) — 안 쓰는 계정은 [사용 안 함]으로 두세요. Microsoft 계정의 비밀번호는 여기서 바꿀 수 없습니다.", 900));

            root.Controls.Add(Card("이 PC의 계정", mid), 0, 0);
            root.Controls.Add(Card("계정 작업", actBox), 0, 1);
            root.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(root);

            // Only re-renders from the cached list; no script runs.
            chkAll.CheckedChanged += (s, e) => Fill();
            Load += (s, e) => { Log("사용자 계정 관리: 이 PC의 계정을 확인합니다."); Reload(); };
        }

        private void Reload()
        {
            string output = string.Empty;
            // A null output becomes empty so that the DONE check below can't throw.
            RunBusy("계정 목록 확인 중", () => { output = Sys.PowerShell(PsList, 60000).Output ?? string.Empty; },
            () =>
            {
                // DONE is the listing script's last line. Without it, the previous list and sizes
                // stay as they were.
                if (!output.Contains("DONE"))
                {
                    summary.Text = "✗ 계정 목록을 확인하지 못했습니다.";
                    summary.ForeColor = Brand.Error;
                    Log("✗ 계정 목록을 확인하지 못했습니다.\n" + output);
                    return;
                }
                // Keeps measured sizes by SID, so the refresh after each change does not blank the
                // size column.
                var oldSize = accts.ToDictionary(a => a.Sid, a => a.Size);
                accts = new List<Acct>();
                adminKnown = false;
                foreach (var line in output.Split('\n'))
                {
                    var f = line.TrimEnd('\r').Split('|');
                    // The profile path is the tenth field. The script replaces pipes and line
                    // breaks in the full name so that the fields do not shift.
                    if (f[0] == "U" && f.Length >= 10)
                    {
                        var a = new Acct
                        {
                            Name = f[1], Sid = f[2], Enabled = f[3] == "1", Admin = f[4] == "1",
                            LastLogon = f[5], PwRequired = f[6] == "1", Source = f[7], FullName = f[8],
                            Profile = Environment.ExpandEnvironmentVariables(f[9])
                        };
                        long old;
                        if (oldSize.TryGetValue(a.Sid, out old)) a.Size = old;
                        accts.Add(a);
                    }
                    else if (f[0] == "A" && f.Length >= 2) adminKnown = f[1] == "1";
                    else if (f[0] == "ME" && f.Length >= 2) meSid = f[1].Trim();
                    else if (f[0] == "CON" && f.Length >= 2)
                    {
                        var cu = f[1].Trim();
                        int bs = cu.LastIndexOf('\\');
                        consoleUser = bs >= 0 ? cu.Substring(bs + 1) : cu;
                    }
                    else if (f[0] == "PD" && f.Length >= 2) profilesDir = Environment.ExpandEnvironmentVariables(f[1].Trim());
                }
                if (!adminKnown) Log("⚠ 관리자 그룹 구성원을 확인하지 못했습니다. 안전을 위해 관리자 지정/해제와 계정 사용 안 함은 막아 둡니다.");
                Fill();
            });
        }

        /// <summary>
        /// Matches the process identity from the ME line, or the console user name from CON. That
        /// name comparison applies only when CON gave a non-empty name.
        /// </summary>
        private bool IsMe(Acct a)
        {
            return a.Sid == meSid
                || (consoleUser.Length > 0 && string.Equals(a.Name, consoleUser, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Counted from the cached list. The elevated scripts repeat the check through
        /// NeedOtherAdmin just before they make a change.
        /// </summary>
        private int OtherEnabledAdmins(Acct except)
        {
            return accts.Count(a => a.Admin && a.Enabled && a.Sid != except.Sid);
        }
        /// <summary>
        /// 1610612736 bytes (1.5 × 1073741824) gives "1.5 GB". 524288000 bytes gives "500 MB", and
        /// anything under 1 GB is shown in whole MB.
        /// </summary>
        private static string SizeText(long b)
        {
            if (b < 0) return string.Empty;
            if (b >= 1073741824L) return (b / 1073741824.0).ToString("0.0") + " GB";
            return (b / 1048576.0).ToString("0") + " MB";
        }

        private void Fill()
        {
            // The selection is remembered by SID, because Items.Clear drops the items.
            var selSid = list.SelectedItems.Count > 0 ? ((Acct)list.SelectedItems[0].Tag).Sid : null;
            list.BeginUpdate();
            list.Items.Clear();
            int hidden = 0;
            // false sorts before true, so regular accounts come first, each group ordered by name.
            foreach (var a in accts.OrderBy(x => x.BuiltIn).ThenBy(x => x.Name))
            {
                // Only built-in accounts that are also disabled are hidden. An enabled
                // Administrator or Guest always stays visible with its warning note.
                if (!chkAll.Checked && a.BuiltIn && !a.Enabled) { hidden++; continue; }
                var notes = new List<string>();
                if (IsMe(a)) notes.Add("지금 로그인한 사용자");
                if (a.Sid.EndsWith("-500")) notes.Add(a.Enabled ? "⚠ 기본 Administrator 계정이 켜져 있음" : "기본 Administrator 계정");
                else if (a.Sid.EndsWith("-501")) notes.Add(a.Enabled ? "⚠ 손님(Guest) 계정이 켜져 있음" : "손님(Guest) 계정");
                else if (a.SystemOnly) notes.Add("Windows 시스템 계정 (그대로 두기)");
                if (a.Enabled && !a.PwRequired && a.Local && !a.BuiltIn) notes.Add("비밀번호 없이도 쓸 수 있음");
                if (!string.IsNullOrEmpty(a.FullName) && a.FullName != a.Name) notes.Add(a.FullName);
                // Any other source, such as a work or school one, is shown as its raw
                // PrincipalSource text.
                string source = a.Microsoft ? "Microsoft 계정" : (a.Local ? "로컬 계정" : a.Source);
                var item = new ListViewItem(new[]
                {
                    a.Name, adminKnown ? (a.Admin ? "관리자" : "표준") : "확인 불가", a.Enabled ? "사용" : "사용 안 함",
                    source, a.PwRequired ? "예" : "아니오", a.LastLogon.Length > 0 ? a.LastLogon : "기록 없음",
                    SizeText(a.Size), string.Join(" · ", notes.ToArray())
                }) { Tag = a };
                item.ForeColor = !a.Enabled ? Brand.Muted : (a.BuiltIn ? Brand.Warn : Brand.Text);
                if (IsMe(a)) item.Font = Brand.F(9.5f, FontStyle.Bold);
                list.Items.Add(item);
                // Restores the earlier selection when that SID is still in the list.
                if (a.Sid == selSid) item.Selected = true;
            }
            list.EndUpdate();
            var me = accts.FirstOrDefault(IsMe);
            // Counts enabled administrators, built-in ones included. The summary turns to the
            // warning color when exactly one remains.
            int adminCount = accts.Count(a => a.Admin && a.Enabled);
            summary.Text = "계정 " + accts.Count(a => !a.BuiltIn) + "개 · 사용 중인 관리자 " + (adminKnown ? adminCount + "명" : "확인 불가") + (me != null ? " · 지금 사용자: " + me.Name : string.Empty);
            summary.ForeColor = adminKnown && adminCount == 1 ? Brand.Warn : Brand.Text;
            Log(summary.Text + (hidden > 0 ? "  (꺼져 있는 기본 제공 계정 " + hidden + "개는 숨김)" : string.Empty));
        }

        // 목록에서 고른 일반 계정. 고르지 않았거나 시스템 계정이면 안내하고 null.
        private Acct Sel(string what)
        {
            // Rows are tagged with their Acct, so the cast always succeeds for items that Fill
            // added.
            if (list.SelectedItems.Count == 0) { Info("목록에서 " + what + " 계정을 먼저 고르세요."); return null; }
            var a = (Acct)list.SelectedItems[0].Tag;
            if (a.SystemOnly)
            {
                Info("'" + a.Name + "' 은(는) Windows가 스스로 쓰는 시스템 계정이라 바꾸지 않습니다.");
                return null;
            }
            return a;
        }

        // 작은따옴표 리터럴로 감싸기. PowerShell이 작은따옴표로 보는 ‘ ’ ‚ ‛ 도 두 개로 겹친다
        private static string Lit(string s)
        {
            return Sys.PsLiteral(s);
        }

        // 오류는 ERR| 줄로 받고, 끝까지 실행되면 DONE을 찍는다
        private static string Wrap(string body)
        {
            // With ErrorActionPreference set to Stop, cmdlet errors jump to the catch. The catch
            // writes a single ERR| line with its line breaks flattened, so Elevated can parse it.
            // 'DONE' comes after try/catch, so it means the script ran to the end, not that it
            // succeeded.
            return "$ErrorActionPreference = 'Stop'\r\n" + PsGuard + @"
try {
" + body + @"
} catch { 'ERR|' + (('' + $_.Exception.Message) -replace '[\r\n]+', ' ') }
'DONE'";
        }

        // 비밀번호가 들어간 임시 스크립트가 남지 않도록 본인 것만 지운다
        private static void WipeLeftovers(string marker)
        {
            try
            {
                // Matches only scripts that contain this password's quoted literal, so other
                // scripts in the folder are left alone. Files that can't be read or deleted are
                // skipped without error.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "scripts");
                foreach (var p in Directory.GetFiles(dir, "drasario_*.ps1"))
                {
                    try { if (File.ReadAllText(p).Contains(marker)) File.Delete(p); } catch { }
                }
            }
            catch { }
        }

        // 변경 스크립트 실행(UAC). 출력의 OK/ERR/DONE을 풀어 로그에 남기고 목록을 새로 읽는다
        private void Elevated(string title, string script, string secret)
        {
            // The title gains the UAC hint only when the program is not already running as admin.
            string output = string.Empty;
            RunBusy(title + (Sys.IsAdmin() ? string.Empty : " — 관리자 권한 확인 창이 뜨면 [예]를 누르세요"),
            () =>
            {
                // The wipe sits in finally, so it also runs when elevation throws or times out.
                try { output = Sys.PowerShellElevated(script, 90000).Output ?? string.Empty; }
                finally { if (!string.IsNullOrEmpty(secret)) WipeLeftovers(Lit(secret)); }
            },
            () =>
            {
                // 로그에는 비밀번호가 남지 않게
                if (!string.IsNullOrEmpty(secret)) output = output.Replace(Lit(secret), "'****'").Replace(secret, "****");
                // A script that failed inside try still prints DONE. In that case only its ERR
                // line reports the failure, and the "not finished" message is not shown.
                bool sawDone = false;
                var others = new List<string>();
                foreach (var line in output.Split('\n'))
                {
                    string s = line.Trim();
                    if (s == "DONE") sawDone = true;
                    else if (s.StartsWith("OK|")) Log("✓ " + s.Substring(3));
                    else if (s.StartsWith("ERR|")) Log("✗ 실패: " + s.Substring(4));
                    else if (s.Length > 0) others.Add(s);
                }
                // A missing DONE means the script never reached its end; unrecognized lines are
                // added to the log to help explain why.
                if (!sawDone) Log("✗ 작업을 끝내지 못했습니다. (관리자 권한 요청을 취소했거나 시간이 초과되었습니다)" + (others.Count > 0 ? "\n" + string.Join("\n", others.ToArray()) : string.Empty));
                // Reload runs after both success and failure, so the grid shows the real state
                // rather than the expected one.
                Reload();
            });
        }

        /// <summary>
        /// Example: "user." and ". ." are rejected by the last rule. "a|b" is rejected by the
        /// character list, which also covers the curly quotes that Lit has to double.
        /// </summary>
        private static string CheckName(string n)
        {
            if (n.Length == 0) return "계정 이름을 입력하세요.";
            if (n.Length > 20) return "계정 이름은 20자까지 쓸 수 있습니다.";
            if (n.IndexOfAny("\"/\\[]:;|=,+*?<>@'`$%".ToCharArray()) >= 0 || n.Any(c => c < 32 || c == '\u2018' || c == '\u2019' || c == '\u201a' || c == '\u201b'))
                return "계정 이름에 쓸 수 없는 문자가 있습니다.\n( \" / \\ [ ] : ; | = , + * ? < > @ ' ` $ % 는 쓸 수 없습니다 )";
            if (n.EndsWith(".") || n.Trim('.', ' ').Length == 0) return "계정 이름은 마침표로 끝나거나 마침표·공백만으로 만들 수 없습니다.";
            return null;
        }
        /// <summary>
        /// An empty password passes, on purpose, because it creates or sets an account with no
        /// password. 127 is also the text box MaxLength.
        /// </summary>
        private static string CheckPassword(string p, string p2)
        {
            if (p != p2) return "비밀번호와 확인 칸이 서로 다릅니다. 다시 입력해 주세요.";
            if (p.Length > 127) return "비밀번호는 127자까지 쓸 수 있습니다.";
            if (p.Any(c => c < 32 || c == 127)) return "비밀번호에 쓸 수 없는 문자(줄바꿈 등)가 있습니다.";
            return null;
        }

        // 비밀번호 입력(표시/숨기기 토글). 확인을 누르면 true
        private bool AskPassword(string title, string prompt, bool withName, out string name, out string pw, out bool admin)
        {
            name = string.Empty; pw = string.Empty; admin = false;
            using (var f = new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                Font = Brand.F(9.5f), BackColor = Color.White
            })
            {
                // y is the running top edge of the next control, and the field lambda below
                // captures and advances it.
                int y = 14;
                var lb = new Label { Text = prompt, AutoSize = true, Location = new Point(16, y), MaximumSize = new Size(408, 0) };
                f.Controls.Add(lb);
                y += lb.GetPreferredSize(new Size(408, 0)).Height + 12;
                Func<string, bool, TextBox> field = (caption, masked) =>
                {
                    f.Controls.Add(new Label { Text = caption, AutoSize = true, Location = new Point(16, y + 3) });
                    // The MaxLength values match the 127-character password check and the
                    // 20-character name check.
                    var tb = new TextBox { Location = new Point(130, y), Width = 294, UseSystemPasswordChar = masked, MaxLength = masked ? 127 : 20 };
                    f.Controls.Add(tb);
                    y += 34;
                    return tb;
                };
                var tbName = withName ? field("계정 이름", false) : null;
                var tb1 = field("비밀번호", true);
                var tb2 = field("비밀번호 확인", true);
                var show = new CheckBox { Text = "입력한 비밀번호 보기", AutoSize = true, Location = new Point(130, y) };
                show.CheckedChanged += (s, e) => tb1.UseSystemPasswordChar = tb2.UseSystemPasswordChar = !show.Checked;
                f.Controls.Add(show);
                y += 28;
                CheckBox cbAdmin = null;
                if (withName)
                {
                    cbAdmin = new CheckBox { Text = "관리자 계정으로 만들기 (체크하지 않으면 표준 사용자)", AutoSize = true, Location = new Point(130, y) };
                    f.Controls.Add(cbAdmin);
                    y += 28;
                }
                var note = Hint("비밀번호를 비워 두면 비밀번호 없는 계정이 됩니다. 입력한 비밀번호는 기록에 남지 않습니다.", 408);
                note.Location = new Point(16, y + 4);
                f.Controls.Add(note);
                y += note.GetPreferredSize(new Size(408, 0)).Height + 16;
                var ok = Brand.MakeButton("확인", true);
                ok.Location = new Point(270, y);
                var cancel = Brand.MakeButton("취소", false);
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Location = new Point(354, y);
                f.Controls.Add(ok); f.Controls.Add(cancel);
                f.ClientSize = new Size(440, y + 48);
                f.AcceptButton = ok; f.CancelButton = cancel;
                // The OK button has no DialogResult of its own. Only this handler closes the
                // dialog, and only after validation, so a warning leaves the form open with what
                // was typed.
                ok.Click += (s, e) =>
                {
                    // The name is trimmed before checking, and the same trimmed value is returned
                    // through name.
                    string err = withName ? CheckName(tbName.Text.Trim()) : null;
                    // Duplicate names are checked case-insensitively against the cached list only.
                    if (err == null && withName && accts.Any(a => string.Equals(a.Name, tbName.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
                        err = "같은 이름의 계정이 이미 있습니다.";
                    if (err == null) err = CheckPassword(tb1.Text, tb2.Text);
                    if (err != null) { MessageBox.Show(f, err, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    f.DialogResult = DialogResult.OK;
                };
                bool ok2 = f.ShowDialog(this) == DialogResult.OK;
                if (ok2) { name = withName ? tbName.Text.Trim() : string.Empty; pw = tb1.Text; admin = cbAdmin != null && cbAdmin.Checked; }
                // The boxes are cleared before the form is disposed; the password is kept only in
                // pw.
                tb1.Text = tb2.Text = string.Empty;
                return ok2;
            }
        }

        /// <summary>
        /// Collects the name, password and admin choice, builds a creation script, and runs it
        /// elevated with the password as the secret to mask and wipe.
        /// </summary>
        private void CreateAccount()
        {
            string name, pw; bool admin;
            if (!AskPassword("새 로컬 계정 만들기", "이 PC에서만 쓰는 로컬 계정을 새로 만듭니다. (Microsoft 계정은 [Windows 계정 설정 열기]에서 추가하세요)", true, out name, out pw, out admin)) return;
            // The second Confirm argument is true for admin or passwordless accounts.
            if (!Confirm("새 계정을 만들까요?\n\n  이름: " + name + "\n  종류: " + (admin ? "관리자" : "표준 사용자") + "\n  비밀번호: " + (pw.Length > 0 ? "설정함" : "없음 (누구나 로그인 가능)"), admin || pw.Length == 0)) return;
            // The password goes in as a Lit-quoted plain string converted in the script, and it is
            // set never to expire. An empty password uses -NoPassword instead.
            string mk = pw.Length > 0
                ? "$p = ConvertTo-SecureString " + Lit(pw) + " -AsPlainText -Force\r\n$u = New-LocalUser -Name " + Lit(name) + " -Password $p -PasswordNeverExpires"
                : "$u = New-LocalUser -Name " + Lit(name) + " -NoPassword";
            // The OK line is printed right after creation, so a failure in the group steps is
            // logged after the account already exists. Every new account joins Users, and admins
            // also join Administrators.
            string body = mk + "\r\n'OK|계정을 만들었습니다: ' + $u.Name\r\n"
                        + "Add-LocalGroupMember -SID '" + UsersSid + "' -Member $u\r\n"
                        + (admin ? "Add-LocalGroupMember -SID '" + AdminSid + "' -Member $u\r\n'OK|관리자로 지정했습니다.'\r\n" : "'OK|표준 사용자로 등록했습니다.'\r\n");
            Elevated("새 계정 '" + name + "' 만드는 중", Wrap(body), pw);
        }

        /// <summary>
        /// Moves the selected account in or out of Administrators, with the removal guarded against
        /// leaving the PC with no enabled admin.
        /// </summary>
        private void ToggleAdmin()
        {
            var a = Sel("관리자 여부를 바꿀");
            if (a == null) return;
            if (!adminKnown)
            {
                Info("관리자 그룹 구성원을 확인하지 못해 이 작업을 막아 두었습니다.\n[새로 고침] 후 다시 해 보세요.");
                return;
            }
            // Members are addressed by their Lit-quoted SID, not by name.
            string sid = Lit(a.Sid);
            if (a.Admin)
            {
                // The -500 account is never taken out of Administrators here; it can only be
                // disabled.
                if (a.Sid.EndsWith("-500"))
                {
                    Info("기본 Administrator 계정은 관리자에서 뺄 수 없습니다. 쓰지 않으려면 [계정 사용/사용 안 함]으로 꺼 두세요.");
                    return;
                }
                // A disabled admin may be demoted even if it is the only one, because the count
                // covers only enabled admins.
                if (a.Enabled && OtherEnabledAdmins(a) == 0)
                {
                    Info("'" + a.Name + "' 은(는) 이 PC의 마지막 관리자입니다.\n관리자가 한 명도 없으면 프로그램 설치·설정 변경을 할 수 없게 되므로 해제하지 않습니다.\n\n먼저 다른 계정을 관리자로 지정하세요.");
                    return;
                }
                if (!Confirm("'" + a.Name + "' 계정을 관리자에서 해제하고 표준 사용자로 바꿀까요?" + (IsMe(a) ? "\n\n⚠ 지금 로그인한 계정입니다. 다음 로그인부터 프로그램 설치 등에 다른 관리자 계정의 비밀번호가 필요합니다." : string.Empty) + "\n\n(언제든 다시 관리자로 지정할 수 있습니다)", true)) return;
                // The account is added to Users first, and the error is ignored if it is already a
                // member, so it keeps standard membership after removal. NeedOtherAdmin runs
                // before any change.
                Elevated("'" + a.Name + "' 관리자 해제 중", Wrap("NeedOtherAdmin " + sid + "\r\ntry { Add-LocalGroupMember -SID '" + UsersSid + "' -Member " + sid + " } catch { }\r\nRemove-LocalGroupMember -SID '" + AdminSid + "' -Member " + sid + "\r\n'OK|관리자에서 해제했습니다 (표준 사용자). 다음 로그인부터 적용됩니다.'"), null);
            }
            else
            {
                if (!Confirm("'" + a.Name + "' 계정을 관리자로 지정할까요?\n\n관리자는 프로그램 설치와 모든 설정 변경을 할 수 있습니다.\n(언제든 다시 해제할 수 있습니다)", false)) return;
                Elevated("'" + a.Name + "' 관리자 지정 중", Wrap("Add-LocalGroupMember -SID '" + AdminSid + "' -Member " + sid + "\r\n'OK|관리자로 지정했습니다. 다음 로그인부터 적용됩니다.'"), null);
            }
        }

        /// <summary>
        /// Disables or re-enables the selected account.
        /// </summary>
        private void ToggleEnabled()
        {
            var a = Sel("켜거나 끌");
            if (a == null) return;
            string sid = Lit(a.Sid);
            if (a.Enabled)
            {
                // The current account is refused even before adminKnown is checked.
                if (IsMe(a)) { Info("지금 로그인해서 쓰고 있는 계정은 사용 안 함으로 바꿀 수 없습니다."); return; }
                if (!adminKnown)
                {
                    Info("관리자 그룹 구성원을 확인하지 못해 이 작업을 막아 두었습니다.\n[새로 고침] 후 다시 해 보세요.");
                    return;
                }
                // The cached check stops the common case early, and the script repeats it with
                // NeedOtherAdmin for admins only.
                if (a.Admin && OtherEnabledAdmins(a) == 0)
                {
                    Info("'" + a.Name + "' 은(는) 이 PC의 마지막 관리자라서 사용 안 함으로 바꾸지 않습니다.");
                    return;
                }
                if (!Confirm("'" + a.Name + "' 계정을 [사용 안 함]으로 바꿀까요?\n\n로그인 화면에서 사라지고 로그인할 수 없게 됩니다.\n계정의 파일은 그대로 남아 있고, 언제든 다시 [사용]으로 되돌릴 수 있습니다.", true)) return;
                Elevated("'" + a.Name + "' 사용 안 함으로 변경 중", Wrap((a.Admin ? "NeedOtherAdmin " + sid + "\r\n" : string.Empty) + "Disable-LocalUser -SID " + sid + "\r\n'OK|계정을 사용 안 함으로 바꿨습니다. (파일은 그대로 있습니다)'"), null);
            }
            else
            {
                // Re-enabling the -500 or -501 account adds a warning and passes true as Confirm's
                // second argument.
                string more = a.Sid.EndsWith("-500") ? "\n\n⚠ 기본 Administrator 계정입니다. 수리가 끝나면 다시 꺼 두는 것이 안전하고, 켜 두려면 반드시 비밀번호를 설정하세요." : (a.Sid.EndsWith("-501") ? "\n\n⚠ 손님(Guest) 계정입니다. 보안상 꺼 두는 것을 권장합니다." : string.Empty);
                if (!Confirm("'" + a.Name + "' 계정을 다시 [사용]으로 바꿀까요?" + more, more.Length > 0)) return;
                Elevated("'" + a.Name + "' 사용으로 변경 중", Wrap("Enable-LocalUser -SID " + sid + "\r\n'OK|계정을 다시 사용할 수 있게 했습니다.'"), null);
            }
        }

        /// <summary>
        /// Microsoft accounts only get the reset web page, and other non-local sources are refused.
        /// Local accounts get a new or empty password through Set-LocalUser.
        /// </summary>
        private void ResetPassword()
        {
            var a = Sel("비밀번호를 바꿀");
            if (a == null) return;
            if (a.Microsoft)
            {
                if (Confirm("'" + a.Name + "' 은(는) Microsoft 계정으로 로그인하는 계정입니다.\n비밀번호는 이 PC가 아니라 Microsoft 웹사이트에서만 바꿀 수 있습니다.\n\n  account.live.com/password/reset\n\n계정 주인이 본인 확인(문자·이메일)을 해야 합니다. 지금 이 사이트를 열까요?", false))
                    Sys.OpenShell("https://account.live.com/password/reset");
                return;
            }
            if (!a.Local)
            {
                Info("'" + a.Name + "' 은(는) 회사·학교(" + a.Source + ") 계정이라 여기서 비밀번호를 바꿀 수 없습니다. 해당 기관의 관리자에게 문의하세요.");
                return;
            }
            string pw; bool admin;
            string name;
            if (!AskPassword("비밀번호 변경/초기화", "'" + a.Name + "' 계정의 새 비밀번호를 입력하세요. 계정 주인이 직접 입력하는 것이 가장 좋습니다.", false, out name, out pw, out admin)) return;
            var verb = pw.Length > 0 ? "새 비밀번호로 바꿀까요?" : "없앨까요? (비밀번호 없이 누구나 로그인할 수 있게 됩니다)";
            if (!Confirm("'" + a.Name + "' 계정의 비밀번호를 " + verb + "\n\n⚠ 꼭 확인하세요\n· 계정 주인의 동의를 받았나요?\n· 이전 비밀번호로는 되돌릴 수 없습니다.\n· 이 계정에 저장된 웹·네트워크 비밀번호와 Windows 암호화(EFS) 파일은 다시 열지 못할 수 있습니다." + (IsMe(a) ? string.Empty : "\n· 다른 사람의 계정입니다. 주인이 없는 자리에서는 진행하지 마세요."), true)) return;
            string sid = Lit(a.Sid);
            // An empty SecureString sets no password, which matches the "remove password" choice.
            string set = pw.Length > 0 ? "$p = ConvertTo-SecureString " + Lit(pw) + " -AsPlainText -Force"
                                       : "$p = New-Object System.Security.SecureString";
            // pw is passed as the secret, so it is masked in the log and the temporary script is
            // wiped.
            Elevated("'" + a.Name + "' 비밀번호 변경 중", Wrap(set + "\r\nSet-LocalUser -SID " + sid + " -Password $p\r\n'OK|" + (pw.Length > 0 ? "비밀번호를 바꿨습니다." : "비밀번호를 없앴습니다.") + "'"), pw);
        }

        /// <summary>
        /// Changes nothing itself; it only explains the steps and opens netplwiz.
        /// </summary>
        private void AutoLogin()
        {
            if (!Confirm("자동 로그인은 Windows의 [사용자 계정] 창(netplwiz)에서 설정합니다. 이 방법은 비밀번호를 Windows가 암호화해서 보관하므로 안전합니다.\n\n① 창이 열리면 자동으로 로그인할 계정을 고릅니다.\n② 「사용자 이름과 암호를 입력해야 이 컴퓨터를 사용할 수 있음」 체크를 풉니다.\n③ [확인]을 누르고 그 계정의 비밀번호를 두 번 입력합니다.\n   (해제할 때는 ②의 체크를 다시 켜면 됩니다)\n\n※ ②의 체크 칸이 안 보이면: [로그인 PIN/암호 설정 열기] → 「Microsoft 계정에 Windows Hello 로그인만 허용」을 끈 뒤 다시 여세요.\n⚠ 자동 로그인을 켜면 PC를 켜는 누구나 바로 쓸 수 있습니다. 노트북이나 여러 사람이 드나드는 곳의 PC에는 권하지 않습니다.\n\n지금 창을 열까요?", false)) return;
            Log("자동 로그인 설정 창(netplwiz)을 엽니다.");
            Sys.OpenShell("netplwiz.exe");
        }

        // 폴더 아래 크기(읽을 수 없는 폴더는 건너뛰며 개수를 센다). 숨김·시스템 속성의
        // 연결 지점(예전 호환용 폴더)은 따라가지 않는다
        private static long DirSize(string root, ref int denied, Func<bool> stop)
        {
            long total = 0;
            // An explicit stack is used instead of recursion, so deep folder trees can't overflow
            // the call stack.
            var stack = new Stack<string>();
            stack.Push(root);
            // stop is checked once per directory, and on cancel the partial total is returned.
            while (stack.Count > 0 && !stop())
            {
                string dir = stack.Pop();
                try
                {
                    foreach (var fi in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        var fileInfo = fi as FileInfo;
                        if (fileInfo != null) { total += fileInfo.Length; continue; }
                        // Only reparse points marked hidden or system are skipped. Other junctions
                        // and links are followed.
                        if ((fi.Attributes & FileAttributes.ReparsePoint) != 0 && (fi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                        stack.Push(fi.FullName);
                    }
                }
                catch { denied++; }
            }
            return total;
        }

        /// <summary>
        /// Measures each folder under the profiles directory and matches it to an account by
        /// profile path. It logs each result, and the completion delegate redraws the grid with the
        /// new sizes.
        /// </summary>
        private void FolderSizes()
        {
            string dir = profilesDir;
            // The snapshot isolates the loop from a Reload replacing accts while it runs.
            var snapshot = accts.ToList();
            cancelSize = false;
            RunBusy("계정 폴더 크기 계산 중 (파일이 많으면 몇 분 걸립니다)",
            () =>
            {
                // The button is switched on through UI, because this delegate also reads the
                // volatile cancelSize flag that the button sets.
                UI(() => btnStop.Enabled = true);
                // Without a PD value, the parent of the current user's profile folder is used.
                if (string.IsNullOrEmpty(dir)) dir = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                int deniedAll = 0;
                foreach (var di in new DirectoryInfo(dir).GetDirectories())
                {
                    if (cancelSize) break;
                    // Top-level junctions are skipped entirely rather than measured.
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    int denied = 0;
                    long bytes = DirSize(di.FullName, ref denied, () => cancelSize);
                    if (cancelSize) break;    // 중단된 폴더는 기록하지 않는다
                    deniedAll += denied;
                    var owner = snapshot.FirstOrDefault(a =>
                        !string.IsNullOrEmpty(a.Profile) && string.Equals(a.Profile.TrimEnd('\\'), di.FullName.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                    if (owner != null) owner.Size = bytes;
                    // Folders without an owner are labelled Public/Default, or else flagged as
                    // having no local account.
                    string who = owner != null ? "계정: " + owner.Name
                               : (di.Name.Equals("Public", StringComparison.OrdinalIgnoreCase) || di.Name.StartsWith("Default", StringComparison.OrdinalIgnoreCase)
                                  ? "Windows 공용·기본 폴더" : "⚠ 연결된 로컬 계정 없음 (지워진 예전 계정의 폴더이거나 회사·학교 계정일 수 있음)");
                    Log("  " + di.FullName + "  →  " + SizeText(bytes) + "  (" + who + ")" + (denied > 0 ? "  ※ 권한이 없어 못 본 폴더 " + denied + "개" : string.Empty));
                }
                if (cancelSize) Log("크기 계산을 중지했습니다.");
                else Log("✓ 폴더 크기 계산 완료." + (deniedAll > 0 ? " ⚠ 권한이 없어 못 본 폴더가 있어 실제보다 작게 나올 수 있습니다" + (Sys.IsAdmin() ? "." : " — 이 프로그램을 관리자 권한으로 실행하면 더 정확합니다.") : string.Empty) + " (OneDrive '온라인 전용' 파일도 크기에 포함됩니다)");
            },
            () => { btnStop.Enabled = false; Fill(); });
        }

        // 목록: U|name|sid|enabled|admin|last|pwRequired|source|fullname|profile
        // 관리자 그룹은 이름이 아니라 SID로 찾는다 (언어판과 무관)
        private const string PsList = @"
$adm = @{}
$admOk = 1
try { Get-LocalGroupMember -SID 'S-1-5-32-544' -EA Stop | ForEach-Object { $adm[$_.SID.Value] = 1 } }
catch {
  try {
    $gn = (Get-LocalGroup -SID 'S-1-5-32-544' -EA Stop).Name
    $g = [ADSI]('WinNT://' + $env:COMPUTERNAME + '/' + $gn + ',group')
    foreach ($m in @($g.psbase.Invoke('Members'))) {
      $b = $m.GetType().InvokeMember('objectSid', 'GetProperty', $null, $m, $null)
      $adm[(New-Object System.Security.Principal.SecurityIdentifier($b, 0)).Value] = 1
    }
  } catch { $admOk = 0 }
}
'A|' + $admOk
$pl = 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList'
Get-LocalUser | ForEach-Object {
  $sid = $_.SID.Value
  $ll = ''; if ($_.LastLogon) { $ll = $_.LastLogon.ToString('yyyy-MM-dd HH:mm') }
  $pp = ''; $pk = Get-ItemProperty ($pl + '\' + $sid) -EA SilentlyContinue; if ($pk) { $pp = '' + $pk.ProfileImagePath }
  $fn = ('' + $_.FullName) -replace '[|\r\n]', ' '
  'U|' + $_.Name + '|' + $sid + '|' + [int]$_.Enabled + '|' + [int]$adm.ContainsKey($sid) + '|' + $ll + '|' + [int]$_.PasswordRequired + '|' + $_.PrincipalSource + '|' + $fn + '|' + $pp
}
'ME|' + [Security.Principal.WindowsIdentity]::GetCurrent().User.Value
$cs = Get-CimInstance Win32_ComputerSystem -EA SilentlyContinue
if ($cs) { 'CON|' + $cs.UserName }
$pd = Get-ItemProperty $pl -EA SilentlyContinue
if ($pd) { 'PD|' + $pd.ProfilesDirectory }
'DONE'
";

        /// <summary>
        /// Shared functions placed at the start of every Wrap script. NeedOtherAdmin throws, which
        /// sends control to Wrap's catch, only when the recount from live group membership is
        /// exactly 0. If counting itself fails, $c stays at -1 and the step goes ahead.
        /// </summary>
        private const string PsGuard = @"
function EnabledAdmins($except) {
  $n = 0
  foreach ($m in @(Get-LocalGroupMember -SID 'S-1-5-32-544' -EA Stop)) {
    $s = $m.SID.Value
    if ($s -eq $except) { continue }
    $u = Get-LocalUser -SID $s -EA SilentlyContinue
    if ($u -and $u.Enabled) { $n++ }
  }
  $n
}
function NeedOtherAdmin($except) {
  $c = -1
  try { $c = EnabledAdmins $except } catch { }
  if ($c -eq 0) { throw '이 계정이 마지막 관리자라서 중단했습니다.' }
}
";
    }
}
