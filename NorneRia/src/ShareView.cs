/*
 * A Windows Forms panel for sharing local folders over SMB and for checking and changing the
 * network settings that sharing depends on. The constructor builds three cards and a log, wires
 * the buttons, and on Load fills in the address line, the share list and the status rows. Commands
 * that take time go through RunBusy, which runs them on a background thread while the action
 * buttons are disabled, then re-enables them and runs a follow-up refresh on the UI thread.
 * Network state is read and changed by PowerShell scripts held in constants; their key=value
 * output is parsed in RefreshStatus. Share creation calls icacls.exe and net.exe, and removal
 * calls NetApi.NetShareDel directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace NorneRia
{
    /// <summary>
    /// Builds its whole UI in code in the constructor. Any method that touches controls must run on
    /// the UI thread, so worker threads reach the screen only through Log or BeginInvoke.
    /// </summary>
    public class ShareView : UserControl
    {
        readonly TextBox txtPath, txtName;
        readonly RadioButton rbRead, rbWrite;
        readonly Button btnBrowse, btnShare;
        readonly Label lblProfile, lblDiscovery, lblFileShare, lblPassword, lblAddress;
        readonly Button btnNetwork, btnPwOff, btnPwOn, btnAdvanced;
        readonly ListView list;
        readonly Button btnCopy, btnOpen, btnRemove, btnRefresh;
        readonly TextBox log;
        /// <summary>
        /// True while a RunBusy job is running. It is read and written only on the UI thread, so a
        /// second command started before the first finishes is ignored.
        /// </summary>
        bool busy;
        /// <summary>
        /// Controls disabled during a RunBusy job. btnAdvanced is not in this list, so it stays
        /// usable while a job runs.
        /// </summary>
        List<Control> actionControls;
        /// <summary>
        /// True once the user has typed a share name. While it is true, changing the path no longer
        /// overwrites the name.
        /// </summary>
        bool nameEdited;
        /// <summary>
        /// Set around code that writes txtName, so its TextChanged handler does not take the
        /// written suggestion for user input.
        /// </summary>
        bool suppress;

        /// <summary>
        /// Characters CleanName strips from share names. CreateShare rejects a name that contains
        /// any of them.
        /// </summary>
        static readonly char[] BadChars = "\\/[]:|<>+=;,?*\"".ToCharArray();

        /// <summary>
        /// All fields are created before Build* places them, because the builders only arrange
        /// controls that already exist.
        /// </summary>
        public ShareView()
        {
            txtPath = new TextBox();
            txtName = new TextBox();
            rbRead = new RadioButton { Text = "읽기만 (보기·복사만 가능)", AutoSize = true };
            rbWrite = new RadioButton { Text = "읽기 + 쓰기 (추가·수정·삭제 가능)", AutoSize = true, Checked = true };
            btnBrowse = Brand.MakeButton("찾아보기…");
            btnShare = Brand.MakeButton("  이 폴더 공유하기  ", true);

            lblProfile = StatusLabel();
            lblDiscovery = StatusLabel();
            lblFileShare = StatusLabel();
            lblPassword = StatusLabel();
            btnNetwork = Brand.MakeButton("네트워크 공유 환경 한 번에 켜기", true);
            btnPwOff = Brand.MakeButton("암호 없이 접속 허용");
            btnPwOn = Brand.MakeButton("암호 보호 다시 켜기");
            btnAdvanced = Brand.MakeButton("윈도우 고급 공유 설정");

            list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                BorderStyle = BorderStyle.None,
                Dock = DockStyle.Fill,
            };
            btnCopy = Brand.MakeButton("주소 복사");
            btnOpen = Brand.MakeButton("폴더 열기");
            btnRemove = Brand.MakeButton("공유 해제");
            btnRefresh = Brand.MakeButton("새로고침");
            lblAddress = new Label
            {
                AutoSize = true,
                ForeColor = Brand.Text,
                Font = Brand.F(9.5f),
                Margin = new Padding(0, 6, 0, 0),
            };

            log = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Dock = DockStyle.Fill,
                Font = Brand.F(9f),
            };

            BackColor = Brand.BgAlt;
            Font = Brand.F(9.5f);

            // Top row is fixed at 300 px for the two input cards and the bottom row at 100 px for
            // the log. The list row takes all remaining height.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            grid.Controls.Add(Card("새 공유 만들기", BuildNewShare()), 0, 0);
            grid.Controls.Add(Card("네트워크 공유 환경", BuildNetwork()), 1, 0);
            var listCard = Card("현재 공유 중인 폴더", BuildList());
            grid.Controls.Add(listCard, 0, 1);
            grid.SetColumnSpan(listCard, 2);
            var logCard = Card("작업 기록", log);
            grid.Controls.Add(logCard, 0, 2);
            grid.SetColumnSpan(logCard, 2);
            Controls.Add(grid);

            // Without admin rights a warning bar is added above the grid. Viewing the list still
            // works, but creating shares or changing settings needs elevation.
            if (!Sys.IsAdmin())
            {
                var bar = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 48,
                    BackColor = Color.FromArgb(255, 247, 230),
                    Padding = new Padding(12, 8, 12, 8),
                    Margin = new Padding(0, 0, 0, 10),
                };
                var b = Brand.MakeButton("관리자 권한으로 전환", true);
                b.Dock = DockStyle.Right;
                // Restarts the program elevated and passes the module found in Program.Modules
                // whose type is ShareModule.
                b.Click += delegate { Program.RestartAsAdmin(Program.Modules.Find(m => m is ShareModule)); };
                bar.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Brand.Warn,
                    Font = Brand.F(9.5f, FontStyle.Bold),
                    Text = "공유를 만들거나 네트워크 설정을 바꾸려면 관리자 권한이 필요합니다.",
                });
                bar.Controls.Add(b);
                var spacer = new Panel { Dock = DockStyle.Top, Height = 8 };
                // WinForms docks children from the end of the Controls collection backwards. After
                // the two BringToFront calls the order is grid, spacer, bar, so the bar docks
                // first at the top, the spacer sits under it, and the Fill grid is laid out last
                // into the space left over.
                Controls.Add(spacer);
                Controls.Add(bar);
                spacer.BringToFront();
                grid.BringToFront();
            }

            // Every button here is disabled together in RunBusy and enabled again when its job
            // ends.
            actionControls = new List<Control> { btnBrowse, btnShare, btnNetwork, btnPwOff, btnPwOn, btnCopy, btnOpen, btnRemove, btnRefresh };

            btnBrowse.Click += delegate { Browse(); };
            btnShare.Click += delegate { CreateShare(); };
            btnNetwork.Click += delegate { EnableNetwork(); };
            btnPwOff.Click += delegate { SetPasswordProtection(false); };
            btnPwOn.Click += delegate { SetPasswordProtection(true); };
            btnAdvanced.Click += delegate { Sys.OpenShell("control.exe", "/name Microsoft.NetworkAndSharingCenter /page Advanced"); };
            btnCopy.Click += delegate { CopyAddress(); };
            btnOpen.Click += delegate
            {
                var item = Selected();
                if (item != null)
                    Sys.OpenShell("explorer.exe", "\"" + item.Path + "\"");
            };
            btnRemove.Click += delegate { RemoveShare(); };
            // Refresh updates the list synchronously and starts a status check in the background.
            // That check logs a failure because logFailure defaults to true.
            btnRefresh.Click += delegate { RefreshList(); RefreshStatus(); };
            list.DoubleClick += delegate { CopyAddress(); };

            // Fills the name from the last folder segment while the user has not edited it. For
            // example, typing D:\자료\사진 proposes 사진.
            txtPath.TextChanged += delegate
            {
                if (!nameEdited) { suppress = true; txtName.Text = SuggestName(txtPath.Text); suppress = false; }
            };
            // Clearing the name box sets nameEdited back to false, so the next path change fills
            // in a suggestion again.
            txtName.TextChanged += delegate
            {
                if (!suppress) nameEdited = txtName.Text.Length > 0;
            };

            // Runs once the control is first shown. The initial status check logs a failure if one
            // happens.
            Load += delegate
            {
                Log("누리PC 관리도구 - 공유폴더 설정을 시작합니다.");
                if (!Sys.IsAdmin())
                    Log("일반 모드입니다. 공유 목록은 볼 수 있고, 공유를 만들려면 위의 [관리자 권한으로 전환]을 누르세요.");
                lblAddress.Text = AddressText();
                RefreshList();
                RefreshStatus(true);
            };
        }

        /// <summary>
        /// Shared style for the four status values. They show the placeholder text until
        /// RefreshStatus overwrites them.
        /// </summary>
        static Label StatusLabel()
        {
            return new Label
            {
                AutoSize = true,
                Text = "확인 중…",
                ForeColor = Brand.Muted,
                Font = Brand.F(9.5f, FontStyle.Bold),
                Margin = new Padding(0, 3, 0, 3),
            };
        }

        static Control Card(string title, Control body)
        {
            return ToolView.Card(title, body);
        }

        /// <summary>
        /// Form for a new share: field labels go in column 0, inputs in column 1, and the Browse
        /// button in column 2. The name box, permission choice and hint span columns 1 and 2.
        /// </summary>
        Control BuildNewShare()
        {
            var t = new TableLayoutPanel { ColumnCount = 3, RowCount = 6, AutoSize = false };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 6; i++) t.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            txtPath.Dock = DockStyle.Fill;
            txtPath.Margin = new Padding(0, 3, 8, 6);
            txtName.Dock = DockStyle.Fill;
            txtName.Margin = new Padding(0, 3, 8, 6);
            // Matches the 80-character cut in CleanName, so a typed name cannot exceed what
            // CreateShare accepts as clean.
            txtName.MaxLength = 80;

            t.Controls.Add(FieldLabel("공유할 폴더"), 0, 0);
            t.Controls.Add(txtPath, 1, 0);
            t.Controls.Add(btnBrowse, 2, 0);

            t.Controls.Add(FieldLabel("공유 이름"), 0, 1);
            t.Controls.Add(txtName, 1, 1);
            t.SetColumnSpan(txtName, 2);

            var perm = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 4),
            };
            perm.Controls.Add(rbWrite);
            perm.Controls.Add(rbRead);
            t.Controls.Add(FieldLabel("권한 (모든 사용자)"), 0, 2);
            t.Controls.Add(perm, 1, 2);
            t.SetColumnSpan(perm, 2);

            var hint = new Label
            {
                AutoSize = true,
                ForeColor = Brand.Muted,
                Font = Brand.F(8.5f),
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 0, 0, 8),
                Text = "공유 이름은 다른 PC에서 보이는 이름입니다. 띄어쓰기 없이 짧게 쓰면 편합니다. (예: 사무실자료)",
            };
            t.Controls.Add(hint, 1, 3);
            t.SetColumnSpan(hint, 2);

            btnShare.Margin = new Padding(0, 2, 0, 0);
            t.Controls.Add(btnShare, 1, 4);
            return t;
        }

        static Label FieldLabel(string s)
        {
            return new Label
            {
                Text = s,
                AutoSize = true,
                ForeColor = Brand.Muted,
                Margin = new Padding(0, 6, 10, 0),
            };
        }

        /// <summary>
        /// Pairs each status label with a caption in rows 0–3. The enable button goes in row 4, and
        /// the password and advanced buttons wrap in row 5.
        /// </summary>
        Control BuildNetwork()
        {
            var t = new TableLayoutPanel { ColumnCount = 2, RowCount = 6 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Adds a muted caption in column 0 and the given status label in column 1 of row r.
            Action<string, Label, int> row = delegate(string name, Label lbl, int r)
            {
                t.Controls.Add(new Label
                {
                    Text = name,
                    AutoSize = true,
                    ForeColor = Brand.Muted,
                    Margin = new Padding(0, 3, 12, 3),
                }, 0, r);
                t.Controls.Add(lbl, 1, r);
            };
            row("네트워크 종류", lblProfile, 0);
            row("네트워크 검색", lblDiscovery, 1);
            row("파일 공유 (방화벽)", lblFileShare, 2);
            row("암호 보호 공유", lblPassword, 3);

            btnNetwork.Margin = new Padding(0, 10, 0, 6);
            t.Controls.Add(btnNetwork, 0, 4);
            t.SetColumnSpan(btnNetwork, 2);

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0),
                MaximumSize = new Size(420, 0),
            };
            var small = new Padding(0, 0, 6, 6);
            btnAdvanced.Margin = btnPwOn.Margin = btnPwOff.Margin = small;
            buttons.Controls.Add(btnPwOff);
            buttons.Controls.Add(btnPwOn);
            buttons.Controls.Add(btnAdvanced);
            t.Controls.Add(buttons, 0, 5);
            t.SetColumnSpan(buttons, 2);
            return t;
        }

        /// <summary>
        /// Lays out the share list with a bottom action strip. Column order must match the four
        /// strings built per item in RefreshList.
        /// </summary>
        Control BuildList()
        {
            var panel = new Panel();
            list.Columns.Add("공유 이름", 150);
            list.Columns.Add("폴더 위치", 300);
            list.Columns.Add("다른 PC에서 접속할 주소", 330);
            list.Columns.Add("접속 중", 60);
            list.Font = Brand.F(9.5f);

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                WrapContents = true,
                Padding = new Padding(0, 8, 0, 0),
            };
            actions.Controls.Add(btnCopy);
            actions.Controls.Add(btnOpen);
            actions.Controls.Add(btnRemove);
            actions.Controls.Add(btnRefresh);
            actions.Controls.Add(lblAddress);
            // Forces lblAddress onto its own line below the four buttons.
            actions.SetFlowBreak(btnRefresh, true);

            // list has no border of its own. The one-pixel padding on a Line-coloured frame draws
            // one around it, and actions is added after the frame so it docks at the bottom first
            // and the frame fills the rest.
            var listFrame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Brand.Line };
            listFrame.Controls.Add(list);
            panel.Controls.Add(listFrame);
            panel.Controls.Add(actions);
            return panel;
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns.
        /// </summary>
        void Log(string msg)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // BeginInvoke throws once the panel's handle is gone (closed); the line is dropped.
                try { BeginInvoke(new Action<string>(Log), msg); } catch (InvalidOperationException) { }
                return;
            }
            // Line endings are first folded to \n and then expanded, so both LF and CRLF become
            // CRLF without doubling. For example, "a\r\nb\nc" becomes "a\r\nb\r\nc", which the
            // multiline TextBox shows as three lines.
            log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n");
        }

        /// <summary>
        /// Runs work on a background thread with the action buttons disabled. A call made while
        /// busy is dropped without notice. An exception from work is logged rather than rethrown,
        /// and after then runs on the UI thread whether work succeeded or not.
        /// </summary>
        void RunBusy(string title, Action work, Action after = null)
        {
            if (busy) return;
            busy = true;
            foreach (var c in actionControls) c.Enabled = false;
            Cursor = Cursors.WaitCursor;
            Log(title + "…");

            var th = new Thread(delegate()
            {
                try { work(); }
                catch (Exception ex) { Log("✗ 오류: " + ex.Message); }
                // BeginInvoke marshals the re-enable back to the UI thread, because controls must
                // not be touched from the worker. It throws once the panel is closed, and then
                // there is nothing left to re-enable.
                try { BeginInvoke(new Action(delegate()
                {
                    busy = false;
                    foreach (var c in actionControls) c.Enabled = true;
                    Cursor = Cursors.Default;
                    if (after != null) after();
                })); } catch (InvalidOperationException) { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// NetBIOS machine name, used in every \\name\share address shown or copied.
        /// </summary>
        static string ComputerName { get { return Environment.MachineName; } }

        /// <summary>
        /// Collects IPv4 addresses of interfaces that are up, are not loopback and have a default
        /// gateway. Link-local 169.254.x.x addresses are skipped. An exception while enumerating
        /// returns whatever was gathered so far.
        /// </summary>
        static List<string> LocalIPv4()
        {
            var list = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = nic.GetIPProperties();
                    if (props.GatewayAddresses.Count == 0) continue;
                    foreach (var ip in props.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (ip.Address.ToString().StartsWith("169.254")) continue;
                        list.Add(ip.Address.ToString());
                    }
                }
            }
            catch { }
            // Removes repeats, for example when the same address is reported for more than one
            // interface.
            return list.Distinct().ToList();
        }

        static string AddressText()
        {
            var ips = LocalIPv4();
            return "이 PC 이름: \\\\" + ComputerName +
                   (ips.Count > 0 ? "     IP 주소: " + string.Join(", ", ips.Select(i => "\\\\" + i).ToArray()) : "     (IP 주소 확인 안 됨 - 네트워크 연결 확인)");
        }

        /// <summary>
        /// Trailing backslashes are trimmed first, so both "D:" and "D:\" fall into the drive case
        /// and give "D드라이브". Any other path yields its last segment passed through CleanName. An
        /// exception returns an empty name.
        /// </summary>
        static string SuggestName(string path)
        {
            try
            {
                path = (path ?? string.Empty).Trim().TrimEnd('\\');
                if (path.Length == 0) return string.Empty;
                if (path.Length <= 2 && path.EndsWith(":")) return path.Substring(0, 1).ToUpper() + "드라이브";
                // For "C:\Users\me\Docs" this is "Docs". A path with no separator is returned
                // whole.
                string leaf = Path.GetFileName(path);
                return CleanName(leaf);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Drops each BadChars character, trims, and cuts the result to 80 characters. CreateShare
        /// treats a name as invalid whenever this changes it.
        /// </summary>
        static string CleanName(string n)
        {
            var sb = new StringBuilder();
            foreach (var ch in n)
                if (Array.IndexOf(BadChars, ch) < 0) sb.Append(ch);
            var s = sb.ToString().Trim();
            return s.Length > 80 ? s.Substring(0, 80) : s;
        }

        /// <summary>
        /// Starts the dialog at the current path only when that folder exists.
        /// </summary>
        void Browse()
        {
            using (var d = new FolderBrowserDialog { Description = "공유할 폴더를 선택하세요", ShowNewFolderButton = true })
            {
                if (Directory.Exists(txtPath.Text)) d.SelectedPath = txtPath.Text;
                if (d.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    // A folder chosen in the dialog resets nameEdited, so the suggestion replaces
                    // whatever name was there.
                    nameEdited = false;
                    txtPath.Text = d.SelectedPath;
                    // The same folder again fires no TextChanged, so the name is set here too.
                    suppress = true; txtName.Text = SuggestName(txtPath.Text); suppress = false;
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from NetApi.List on the UI thread. Each item's Tag holds its
        /// ShareItem, which Selected reads back. On failure the old items are kept and the error is
        /// logged.
        /// </summary>
        void RefreshList()
        {
            try
            {
                List<NetApi.ShareItem> shares = NetApi.List();
                var ips = LocalIPv4();
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var s in shares)
                {
                    var addr = "\\\\" + ComputerName + "\\" + s.Name +
                               (ips.Count > 0 ? "   또는   \\\\" + ips[0] + "\\" + s.Name : string.Empty);
                    var it = new ListViewItem(new[] { s.Name, s.Path, addr, s.Users.ToString() });
                    it.Tag = s;
                    list.Items.Add(it);
                }
                // The placeholder row has no Tag, so selecting it makes Selected return null
                // without a message, and callers then do nothing.
                if (shares.Count == 0)
                    list.Items.Add(new ListViewItem(new[] { "(공유 중인 폴더 없음)", string.Empty, string.Empty, string.Empty }) { ForeColor = Brand.Muted });
                list.EndUpdate();
            }
            catch (Exception ex)
            {
                Log("공유 목록 읽기 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows a prompt and returns null when nothing is selected. Callers must check for null
        /// before using the result.
        /// </summary>
        NetApi.ShareItem Selected()
        {
            if (list.SelectedItems.Count == 0)
            {
                MessageBox.Show("목록에서 공유 폴더를 먼저 선택하세요.", "누리PC 관리도구", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            return list.SelectedItems[0].Tag as NetApi.ShareItem;
        }

        /// <summary>
        /// Copies only the computer-name form of the address, never the IP form. Clipboard failures
        /// are logged, not thrown.
        /// </summary>
        void CopyAddress()
        {
            var item = Selected();
            if (item == null) return;
            var addr = "\\\\" + ComputerName + "\\" + item.Name;
            try
            {
                Clipboard.SetText(addr);
                Log("주소를 복사했습니다: " + addr + "  (다른 PC의 파일 탐색기 주소창에 붙여넣기)");
            }
            catch (Exception ex)
            {
                Log("복사 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread rather than through RunBusy, after a yes/no confirmation. Only the
        /// share is removed; the folder and its permissions stay as they are.
        /// </summary>
        void RemoveShare()
        {
            var item = Selected();
            if (item == null) return;
            if (MessageBox.Show("'" + item.Name + "' 공유를 해제할까요?\n\n폴더와 파일은 그대로 남고, 다른 PC에서 접속만 안 됩니다.",
                    "누리PC 관리도구", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // A return code of 0 means success. Code 5 is reported as needing admin rights, and
            // other codes are logged as plain numbers.
            int rc = NetApi.NetShareDel(null, item.Name, 0);
            Log(rc == 0 ? ("✓ '" + item.Name + "' 공유를 해제했습니다.") : ("✗ 공유 해제 실패 (오류 " + rc + (rc == 5 ? ": 관리자 권한 필요" : string.Empty) + ")"));
            RefreshList();
        }

        /// <summary>
        /// Checks every input on the UI thread first. Each failed check shows a warning and returns
        /// before anything is changed. Only the actual changes run in RunBusy.
        /// </summary>
        void CreateShare()
        {
            // Surrounding quotes are stripped, so a path pasted in quoted form is still accepted.
            string path = txtPath.Text.Trim().Trim('"');
            string name = txtName.Text.Trim();
            bool write = rbWrite.Checked;

            if (path.Length == 0 || !Directory.Exists(path)) { Warn("공유할 폴더를 선택하세요. (폴더가 존재하지 않습니다)"); return; }
            // Normalizes the path before the UNC and drive-root checks. Only then does a form like
            // "D:" compare equal to its root "D:\".
            path = Path.GetFullPath(path);
            if (path.StartsWith("\\\\")) { Warn("네트워크 위치에 있는 폴더는 공유할 수 없습니다. 이 PC의 폴더를 선택하세요."); return; }
            if (name.Length == 0) { Warn("공유 이름을 입력하세요."); return; }
            if (name != CleanName(name)) { Warn("공유 이름에 사용할 수 없는 문자가 있습니다.\n\\ / [ ] : | < > + = ; , ? * \" 는 쓸 수 없습니다."); return; }
            // Names ending in $ are refused, because such shares are hidden from browsing.
            if (name.EndsWith("$")) { Warn("이름 끝에 $ 를 붙이면 숨김 공유가 되어 목록에 보이지 않습니다. 다른 이름을 써주세요."); return; }

            string root = Path.GetPathRoot(path);
            // Catches a whole-drive share: "D:\" and its root both trim to "D:". Sharing a whole
            // drive needs an extra confirmation, and write access to the system drive is refused
            // even after confirming.
            if (string.Equals(path.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                if (MessageBox.Show("드라이브 전체(" + root + ")를 공유하려고 합니다.\n" + (write ? "모든 사용자가 드라이브 전체를 수정·삭제할 수 있게 됩니다.\n" : string.Empty) +
                        "\n계속할까요? (보통은 폴더 하나만 공유하는 것을 권장합니다)",
                        "누리PC 관리도구", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                if (string.Equals(root.TrimEnd('\\'), Environment.GetEnvironmentVariable("SystemDrive"), StringComparison.OrdinalIgnoreCase) && write)
                {
                    Warn("윈도우가 설치된 드라이브 전체를 쓰기 권한으로 공유하는 것은 위험해서 막아두었습니다. 폴더를 하나 만들어 공유하세요.");
                    return;
                }
            }

            List<NetApi.ShareItem> existing;
            // If the share list cannot be read, the name is treated as unused and no replacement
            // prompt is shown.
            try { existing = NetApi.List(); } catch { existing = new List<NetApi.ShareItem>(); }
            var same = existing.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (same != null)
            {
                if (MessageBox.Show("'" + name + "' 이름의 공유가 이미 있습니다.\n(" + same.Path + ")\n\n새 설정으로 바꿀까요?",
                        "누리PC 관리도구", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            RunBusy("'" + name + "' 공유를 만드는 중", delegate()
            {
                // Replacing means deleting the old share first. Its return code is ignored, and
                // net share then reports any conflict.
                if (same != null)
                    NetApi.NetShareDel(null, same.Name, 0);

                // Under Windows command-line parsing a backslash right before a closing quote
                // escapes that quote. Doubling the trailing backslash, so that C:\ becomes C:\\,
                // keeps the quoted argument intact.
                string p = path.EndsWith("\\") ? path + "\\" : path;
                /* 1) NTFS 권한: 모든 사용자(Everyone)에게 읽기/쓰기 (하위 폴더·파일까지 상속) */
                var icacls = Sys.Run("icacls.exe", "\"" + p + "\" /grant:r *S-1-1-0:(OI)(CI)" + (write ? "M" : "RX"), 60000);
                if (icacls.Ok)
                    Log("  폴더 권한 설정 완료 (모든 사용자: " + (write ? "읽기+쓰기" : "읽기") + ")");
                else
                    Log("  ⚠ 폴더 권한 설정 경고: " + icacls.Output);

                /* 2) SMB 공유: Everyone 에게 공유 자체 권한(CHANGE=쓰기 / READ=읽기)도 부여 */
                string everyone = Sys.SidToName("S-1-1-0") ?? "Everyone";
                // Keeps only the part after the last backslash of a DOMAIN\name result, so /GRANT
                // receives a bare account name.
                if (everyone.Contains("\\")) everyone = everyone.Substring(everyone.LastIndexOf('\\') + 1);
                // Builds one net share command that sets the share path, grants Everyone CHANGE or
                // READ at share level, sets caching to manual and adds a remark. For example:
                // share "Docs=D:\Docs" "/GRANT:Everyone,CHANGE" /CACHE:Manual ….
                string args = "share \"" + name + "=" + p + "\" \"/GRANT:" + everyone + "," + (write ? "CHANGE" : "READ") +
                              "\" /CACHE:Manual \"/REMARK:누리PC 관리도구로 공유\"";
                var net = Sys.Run("net.exe", args, 60000);
                if (!net.Ok)
                {
                    Log("✗ 공유 만들기 실패: " + net.Output);
                    return;
                }
                Log("✓ 공유 완료!  다른 PC에서 주소창에 입력:  \\\\" + ComputerName + "\\" + name);
                var ips = LocalIPv4();
                if (ips.Count > 0)
                    Log("   (이름으로 안 보이면 IP로:  \\\\" + ips[0] + "\\" + name + ")");
            }, delegate { RefreshList(); RefreshStatus(false); });
        }

        void Warn(string msg)
        {
            MessageBox.Show(msg, "누리PC 관리도구", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Prints one key=value line per item for RefreshStatus to parse. profile lists the
        /// category of every connection, joined by commas. RuleOn reports on, partial, off or none
        /// for a firewall rule group, counting only inbound rules whose profile mentions Private or
        /// Any. It also prints the FDResPub service status, whether the local account whose SID
        /// ends in -501 is enabled, and the Lsa everyoneincludesanonymous value.
        /// </summary>
        const string PsStatus = @"
$p = @(Get-NetConnectionProfile -ErrorAction SilentlyContinue | ForEach-Object { [string]$_.NetworkCategory })
'profile=' + ($p -join ',')
function RuleOn($g){ $r = @(Get-NetFirewallRule -Group $g -Direction Inbound -ErrorAction SilentlyContinue | Where-Object { [string]$_.Profile -match 'Private|Any' }); if($r.Count -eq 0){'none'} elseif(@($r | Where-Object { [string]$_.Enabled -eq 'True' }).Count -eq $r.Count){'on'} elseif(@($r | Where-Object { [string]$_.Enabled -eq 'True' }).Count -gt 0){'partial'} else {'off'} }
'discovery=' + (RuleOn '@FirewallAPI.dll,-32752')
'fileshare=' + (RuleOn '@FirewallAPI.dll,-28502')
$s = Get-Service FDResPub -ErrorAction SilentlyContinue; 'fdrespub=' + [string]$s.Status
$g = Get-LocalUser -ErrorAction SilentlyContinue | Where-Object { $_.SID.Value -like '*-501' } | Select-Object -First 1
'guest=' + [string]$g.Enabled
'anon=' + [string](Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Lsa' -ErrorAction SilentlyContinue).everyoneincludesanonymous
";

        /// <summary>
        /// Switches every connection marked Public to Private, enables both firewall groups for
        /// Private or Any profiles, sets FDResPub and LanmanServer to start automatically, and
        /// starts any listed service that is not running. Every cmdlet uses SilentlyContinue, so
        /// one failed step does not stop the rest.
        /// </summary>
        const string PsEnable = @"
Get-NetConnectionProfile -ErrorAction SilentlyContinue | Where-Object { [string]$_.NetworkCategory -eq 'Public' } | ForEach-Object {
  Set-NetConnectionProfile -InterfaceIndex $_.InterfaceIndex -NetworkCategory Private -ErrorAction SilentlyContinue
  '  네트워크 ''' + $_.Name + ''' 를 개인 네트워크로 변경' }
foreach($g in '@FirewallAPI.dll,-32752','@FirewallAPI.dll,-28502'){
  Get-NetFirewallRule -Group $g -ErrorAction SilentlyContinue | Where-Object { [string]$_.Profile -match 'Private|Any' } | Enable-NetFirewallRule -ErrorAction SilentlyContinue }
'  방화벽: 네트워크 검색 / 파일 및 프린터 공유 허용 (개인 네트워크)'
foreach($n in 'FDResPub','fdPHost','SSDPSRV','upnphost','LanmanServer','LanmanWorkstation'){
  $s = Get-Service $n -ErrorAction SilentlyContinue
  if($s){ if($n -eq 'FDResPub' -or $n -eq 'LanmanServer'){ Set-Service $n -StartupType Automatic -ErrorAction SilentlyContinue }
          if([string]$s.Status -ne 'Running'){ Start-Service $n -ErrorAction SilentlyContinue } } }
'  공유 관련 서비스 시작 (기능 검색 리소스 게시 등)'
";

        /// <summary>
        /// Shared prelude that PsPwOff and PsPwOn also contain inline. It finds the account whose
        /// SID ends in -501, forms the '*SID' notation used in secedit files, and exports user
        /// rights to a temporary file. Save writes the lines back as Unicode, applies them with
        /// secedit, and deletes the temporary files.
        /// </summary>
        const string PsPwCommon = @"
$g = Get-LocalUser | Where-Object { $_.SID.Value -like '*-501' } | Select-Object -First 1
$sid = '*' + $g.SID.Value
$tmp = Join-Path $env:TEMP 'nuri_secpol.inf'; $db = Join-Path $env:TEMP 'nuri_secpol.sdb'
secedit /export /cfg $tmp /areas USER_RIGHTS | Out-Null
$lines = @(Get-Content $tmp)
function Save($l){ Set-Content -Path $tmp -Value $l -Encoding Unicode; secedit /configure /db $db /cfg $tmp /areas USER_RIGHTS /quiet | Out-Null; Remove-Item $tmp,$db -ErrorAction SilentlyContinue }
";

        /// <summary>
        /// This turns off password protection. Guest is enabled with an empty password, anonymous
        /// users count as Everyone, and null-session access is allowed. Guest is removed from
        /// SeDenyNetworkLogonRight by SID and by name; the line stays, empty when nothing else is
        /// left in it (secedit leaves a right the file does not name as it was). The edited policy
        /// file is written back as Unicode and applied with secedit, and the temporary files are
        /// then deleted.
        /// </summary>
        const string PsPwOff = @"
$ErrorActionPreference = 'Stop'
$g = Get-LocalUser | Where-Object { $_.SID.Value -like '*-501' } | Select-Object -First 1
$sid = '*' + $g.SID.Value
$tmp = Join-Path $env:TEMP 'nuri_secpol.inf'; $db = Join-Path $env:TEMP 'nuri_secpol.sdb'
secedit /export /cfg $tmp /areas USER_RIGHTS | Out-Null
$lines = @(Get-Content $tmp)
function Save($l){ Set-Content -Path $tmp -Value $l -Encoding Unicode; secedit /configure /db $db /cfg $tmp /areas USER_RIGHTS /quiet | Out-Null; Remove-Item $tmp,$db -ErrorAction SilentlyContinue }

Enable-LocalUser $g; $g | Set-LocalUser -Password (New-Object System.Security.SecureString) -ErrorAction SilentlyContinue
Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Lsa' -Name everyoneincludesanonymous -Value 1 -Type DWord
Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters' -Name restrictnullsessaccess -Value 0 -Type DWord
$new = $lines | ForEach-Object { if($_ -match '^SeDenyNetworkLogonRight'){ $v = @((($_ -split '=',2)[1]).Split(',') | ForEach-Object { $_.Trim() } | Where-Object { $_ -and $_ -ne $sid -and $_ -ne $g.Name }); 'SeDenyNetworkLogonRight = ' + ($v -join ',') } else { $_ } }
Save $new
'  Guest 계정 사용, 네트워크 거부 목록에서 Guest 제거'
";

        /// <summary>
        /// Reverses PsPwOff: it disables the account and sets both registry values back. The '*SID'
        /// is appended to an existing SeDenyNetworkLogonRight line unless the line already contains
        /// it. When no such line exists, one is inserted right after the [Privilege Rights] header.
        /// With ErrorActionPreference Stop, the first failure aborts the script before Save runs.
        /// </summary>
        const string PsPwOn = @"
$ErrorActionPreference = 'Stop'
$g = Get-LocalUser | Where-Object { $_.SID.Value -like '*-501' } | Select-Object -First 1
$sid = '*' + $g.SID.Value
$tmp = Join-Path $env:TEMP 'nuri_secpol.inf'; $db = Join-Path $env:TEMP 'nuri_secpol.sdb'
secedit /export /cfg $tmp /areas USER_RIGHTS | Out-Null
$lines = @(Get-Content $tmp)
function Save($l){ Set-Content -Path $tmp -Value $l -Encoding Unicode; secedit /configure /db $db /cfg $tmp /areas USER_RIGHTS /quiet | Out-Null; Remove-Item $tmp,$db -ErrorAction SilentlyContinue }

Disable-LocalUser $g
Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Lsa' -Name everyoneincludesanonymous -Value 0 -Type DWord
Set-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters' -Name restrictnullsessaccess -Value 1 -Type DWord
$found = $false
$new = $lines | ForEach-Object { if($_ -match '^SeDenyNetworkLogonRight'){ $found = $true; if($_ -notmatch [regex]::Escape($sid)){ $_.TrimEnd() + ',' + $sid } else { $_ } } else { $_ } }
if(-not $found){ $new = $new | ForEach-Object { $_; if($_ -match '^\[Privilege Rights\]'){ 'SeDenyNetworkLogonRight = ' + $sid } } }
Save $new
'  Guest 계정 사용 안 함, 네트워크 거부 목록에 Guest 추가'
";

        /// <summary>
        /// logFailure only controls whether a failed check is written to the log.
        /// </summary>
        void RefreshStatus(bool logFailure = true)
        {
            /* 상태 확인은 자식 PowerShell 을 돌리므로 백그라운드에서 해서 화면이 멈추지 않게 한다. */
            var th = new Thread(delegate()
            {
                // Runs for up to 90 seconds. Output lines are split at the first '=' and trimmed,
                // which also removes a trailing \r. A line with no '=' or starting with '=' is
                // skipped, and a repeated key keeps its last value.
                var r = Sys.PowerShell(PsStatus, 90000);
                var kv = new Dictionary<string, string>();
                foreach (var line in r.Output.Split('\n'))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                // A key missing from the output reads as an empty string, which the display code
                // below treats as unknown or absent.
                Func<string, string> get = delegate(string k) { return kv.ContainsKey(k) ? kv[k] : string.Empty; };
                try
                {
                    // Labels are set on the UI thread. If the panel has been closed, BeginInvoke
                    // throws and the result is discarded. This check is not guarded by busy, so
                    // overlapping checks can run and the last one to finish sets the labels.
                    BeginInvoke(new Action(delegate()
                    {
                        string prof = get("profile");
                        // Public wins over other categories. For example, "Private,Public" is
                        // shown as public and blocked, because any Public connection is counted.
                        if (prof.Length == 0) Set(lblProfile, "연결 없음", Brand.Error);
                        else if (prof.Contains("Public")) Set(lblProfile, "공용 네트워크 (공유 막힘)", Brand.Error);
                        else if (prof.Contains("Domain")) Set(lblProfile, "도메인 네트워크", Brand.Accent);
                        else Set(lblProfile, "개인 네트워크 ✓", Brand.Accent);

                        Rule(lblDiscovery, get("discovery"), get("fdrespub"));
                        Rule(lblFileShare, get("fileshare"), "Running");

                        // Shown as off only when the account is enabled and the anonymous value is
                        // exactly 1. Any other combination, including missing values, is shown as
                        // on.
                        bool pwOff = (get("guest") == "True" && get("anon") == "1");
                        Set(lblPassword, pwOff ? "꺼짐 (암호 없이 접속 가능)" : "켜짐 (이 PC 계정으로 로그인 필요)", pwOff ? Brand.Warn : Brand.Accent);

                        if (logFailure && kv.Count == 0) Log("⚠ 네트워크 상태를 확인하지 못했습니다: " + r.Output);
                    }));
                }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Must be called on the UI thread, since it writes label properties directly.
        /// </summary>
        static void Set(Label l, string t, Color c) { l.Text = t; l.ForeColor = c; }

        /// <summary>
        /// Maps a RuleOn state and a service status to label text. An empty service status counts
        /// as running, so only the firewall state decides. The file-share row always passes
        /// "Running"; "none" or an empty state falls through to the unknown text.
        /// </summary>
        static void Rule(Label l, string state, string svc)
        {
            if (state == "on" && (svc == "Running" || svc == string.Empty)) Set(l, "켜짐 ✓", Brand.Accent);
            else if (state == "on") Set(l, "방화벽은 켜짐, 서비스 꺼짐", Brand.Warn);
            else if (state == "partial") Set(l, "일부만 켜짐", Brand.Warn);
            else if (state == "off") Set(l, "꺼짐", Brand.Error);
            else Set(l, "확인 불가", Brand.Muted);
        }

        /// <summary>
        /// Runs PsEnable in the background, logs everything the script printed, and then rechecks
        /// status with logging on.
        /// </summary>
        void EnableNetwork()
        {
            RunBusy("네트워크 공유 환경을 켜는 중 (10~30초 걸릴 수 있음)", delegate()
            {
                var r = Sys.PowerShell(PsEnable, 90000);
                if (r.Output.Length > 0) Log(r.Output);
                Log(r.Ok ? "✓ 네트워크 공유 환경을 켰습니다." : "⚠ 일부 설정이 적용되지 않았을 수 있습니다.");
            }, delegate { RefreshStatus(); });
        }

        /// <summary>
        /// Only turning protection off asks for confirmation first; turning it on starts right
        /// away. Both directions run the matching script through RunBusy and refresh the status
        /// rows afterwards.
        /// </summary>
        void SetPasswordProtection(bool on)
        {
            if (!on)
            {
                if (MessageBox.Show("암호 보호 공유를 끄면 같은 네트워크의 누구나 로그인 없이 공유 폴더에 접속할 수 있습니다.\n" +
                        "집이나 믿을 수 있는 사무실 네트워크에서만 사용하세요.\n\n" +
                        "※ 최신 윈도우 11(24H2 이후)은 접속하는 쪽 PC에서 '암호 없는 접속'을 기본으로 막을 수 있습니다.\n" +
                        "  그럴 땐 암호 보호를 켜두고 이 PC 계정으로 로그인하는 방식을 쓰세요.\n\n계속할까요?",
                        "누리PC 관리도구", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            RunBusy(on ? "암호 보호 공유를 켜는 중" : "암호 보호 공유를 끄는 중", delegate()
            {
                // PowerShell is given up to 90 seconds. The script stops at its first error, which
                // makes r.Ok false, and the status row is refreshed afterwards to show the real state.
                var r = Sys.PowerShell(on ? PsPwOn : PsPwOff, 90000);
                // Logs the script output before the result line, so any error text appears above
                // the failure message.
                if (r.Output.Length > 0) Log(r.Output);
                Log(!r.Ok ? "✗ 암호 보호 공유를 " + (on ? "켜지" : "끄지") + " 못했습니다. 위 오류를 확인하세요."
                    : on
                    ? "✓ 암호 보호 공유를 켰습니다. 다른 PC에서 접속할 때 이 PC의 사용자 이름/암호를 입력합니다."
                    : "✓ 암호 보호 공유를 껐습니다. 다른 PC에서 로그인 없이 접속할 수 있습니다.");
            }, delegate { RefreshStatus(); });
        }
    }
}
