/*
 * Builds a Windows Forms window that lists tool modules in named groups in a left-hand menu and
 * shows one module's view at a time. Main reads an optional "--tool N" argument into StartTool,
 * sets up DPI and rendering options, then constructs MainForm. The form opens the module at that
 * index in Modules. RestartAsAdmin relaunches the executable elevated and passes the current
 * module's index the same way, so the new process reopens the same tool. MainForm.Show records the
 * open module in the static CurrentTitle, which the callback given to RalteVel.Crash.Install
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// 각 기능을 IToolModule 로 구현하고 메인 창의 그룹 목록에서 등록한다.
    /// </summary>
    public static class Program
    {
        public const string AppName = "새솔PC 유틸리티";
        public const string Version = "2.3.1";

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// The order here sets both the menu order and each module's index in Modules. A group with
        /// an empty name gets a hidden header label. Static initializers run in textual order, so
        /// this field must stay above Modules; otherwise SelectMany would see null.
        /// </summary>
        public static readonly List<KeyValuePair<string, IToolModule[]>> Groups = new List<KeyValuePair<string, IToolModule[]>> {
            G("점검·진단", new PcInfoModule(), new UpgradeModule(), new EventsModule(), new DriverModule(), new SecurityModule()),
            G("하드웨어·테스트", new HardwareModule(), new SensorModule(), new MonitorModule(), new GpuStressModule(), new PowerModule(), new InspectModule()),
            G("매장 업무", new RepairModule(), new QuoteModule()),
            G("설치·설정", new SetupModule(), new ActivationModule(), new UpdateModule(), new AccountsModule(), new BackupModule()),
            G("네트워크·공유", new ShareModule(), new ConnectModule(), new PrinterModule(), new NetDiagModule()),
            G("정리·복구", new StartupModule(), new BrowserModule(), new CleanupModule()),
            G(string.Empty, new AboutModule())
        };
        /// <summary>
        /// Pairs a group name with its modules; params lets each group list any number of modules
        /// inline.
        /// </summary>
        static KeyValuePair<string, IToolModule[]> G(string name, params IToolModule[] m) {
            return new KeyValuePair<string, IToolModule[]>(name, m);
        }
        /// <summary>
        /// Flattened in group order, so indices run across groups: the first group holds five
        /// modules, which makes HardwareModule index 5. This index is the number carried by --tool,
        /// so reordering Groups changes which tool a given number opens.
        /// </summary>
        public static List<IToolModule> Modules = Groups.SelectMany(g => g.Value).ToList();
        /// <summary>
        /// Set only by Main; MainForm clamps it into range before use.
        /// </summary>
        public static int StartTool = 0;

        /// <summary>현재 도구를 관리자 권한으로 다시 띄운다 (도구 번호는 --tool N 으로 넘긴다).</summary>
        public static void RestartAsAdmin(IToolModule tool)
        {
            try {
                // IndexOf returns -1 for a module not in Modules, giving "--tool -1", which
                // MainForm clamps to 0.
                ProcessStartInfo si = new ProcessStartInfo(Application.ExecutablePath, "--tool " + Modules.IndexOf(tool));
                si.UseShellExecute = true;
                // With UseShellExecute, the "runas" verb asks for elevation. If the prompt is
                // declined, Process.Start throws and Application.Exit is never reached, so this
                // process keeps running.
                si.Verb = "runas";
                Process.Start(si);
                Application.Exit();
            } catch {
                MessageBox.Show("관리자 권한 요청이 취소되었습니다.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // The value after "--tool" is read only when it exists. A trailing "--tool" is
            // ignored, and a non-numeric value leaves StartTool at 0 because TryParse writes 0 on
            // failure.
            int idx = Array.IndexOf(args, "--tool");
            if (idx >= 0 && idx + 1 < args.Length) {
                int.TryParse(args[idx + 1], out StartTool);
            }
            // The platform check guards the user32 call. Any exception is swallowed so startup
            // continues without DPI awareness.
            try { // 고해상도(125%+) 모니터에서 화면을 추측치 않고 실제 픽셀 그대로 렌더링한다.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    SetProcessDPIAware();
            } catch { }
            // These two calls must come before any window is created;
            // SetCompatibleTextRenderingDefault throws once the first window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The lambda reads CurrentTitle each time it is called, so it yields whichever screen
            // is open at that moment, not the value at install time.
            RalteVel.Crash.Install(AppName, Version, () => MainForm.CurrentTitle);
            MainForm form = new MainForm();
            RalteVel.Crash.Watch(form);
            Application.Run(form);
        }
    }

    public class MainForm : Form
    {
        readonly Panel content;
        readonly FlowLayoutPanel nav;
        readonly List<Button> navButtons = new List<Button>();
        SlimScrollPanel navHost;
        readonly Dictionary<IToolModule, Control> views = new Dictionary<IToolModule, Control>();
        readonly Label titleLabel, descLabel;
        readonly Panel viewHost;
        IToolModule current;

        public MainForm()
        {
            content = new Panel { Dock = DockStyle.Fill, BackColor = Brand.BgAlt, Padding = new Padding(20, 16, 20, 12) };
            nav = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 196, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(10, 14, 10, 10) };
            titleLabel = new Label { AutoSize = true, Font = Brand.F(17, FontStyle.Bold) }; titleLabel.ForeColor = Brand.Text;
            descLabel = new Label { AutoSize = true, Font = Brand.F(9.5f), ForeColor = Brand.Muted, Margin = new Padding(0, 2, 0, 0) };
            viewHost = new Panel { Dock = DockStyle.Fill };
            this.Text = Program.AppName + " " + Program.Version;
            this.Font = Brand.F(9.5f);
            this.BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1100, 800);
            MinimumSize = new Size(960, 700);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
            // A zero-width rectangle makes LinearGradientBrush throw, hence Math.Max(1, ...) while
            // the header has no width yet. The gradient is a 2-pixel bar along the bottom edge.
            header.Paint += delegate(object s, PaintEventArgs e) {
                Brand.DrawLogo(e.Graphics, new Rectangle(18, 10, 44, 44));
                using (LinearGradientBrush bar = new LinearGradientBrush(new Rectangle(0, header.Height - 2, Math.Max(1, header.Width), 2), Brand.Accent, Color.FromArgb(181, 234, 238), 0f))
                    e.Graphics.FillRectangle(bar, 0, header.Height - 2, header.Width, 2);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (Font t = Brand.F(15, FontStyle.Bold)) using (SolidBrush b = new SolidBrush(Brand.Text)) e.Graphics.DrawString(Program.AppName, t, b, 70, 10);
                using (Font t = Brand.F(8.5f)) using (SolidBrush b = new SolidBrush(Brand.Muted)) e.Graphics.DrawString("송도 컴퓨터 수리·조립·네트워크  |  010-0000-0000  |  saesol-pc.example", t, b, 70, 38);
            };
            // The admin state is read once, at construction. After RestartAsAdmin the new process
            // builds a fresh form, so the label reflects the elevated state.
            Label adminTag = new Label { AutoSize = true, Text = Sys.IsAdmin() ? "● 관리자 권한으로 실행 중" : "● 일반 모드", ForeColor = Sys.IsAdmin() ? Brand.AccentDark : Brand.Muted, BackColor = Color.White, Font = Brand.F(8.5f), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            header.Controls.Add(adminTag);
            LinkLabel rs = new LinkLabel { Text = "원격 지원 받기", AutoSize = true, Font = Brand.F(8.5f), LinkColor = Brand.AccentDark, BackColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            rs.LinkClicked += delegate { AboutModule.OpenQuickAssist(); };
            header.Controls.Add(rs);
            // Right-anchored labels are placed by hand on every resize: with a header 1100 wide
            // and a link 110 wide, x = 1100 - 110 - 18 = 972.
            header.Resize += delegate { rs.Location = new Point(header.Width - rs.Width - 18, 42); };
            // Invalidate is needed because the paint handler sizes the bottom bar from
            // header.Width; without it the bar would keep its old length after a resize.
            header.Resize += delegate { header.Invalidate(); adminTag.Location = new Point(header.Width - adminTag.Width - 18, 14); };

            // nav stops docking and sizes to its content, so the SlimScrollPanel wrapping it
            // handles the overflow.
            nav.AutoScroll = false;
            nav.Dock = DockStyle.None;
            nav.AutoSize = true;
            nav.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            nav.Padding = new Padding(10, 10, 4, 10);
            int navWidth = 190; Font measureFont = Brand.F(10, FontStyle.Bold);
            // The width fits the widest title plus the icon column (38 with an icon font, 12
            // without) plus 18. A 150-pixel title with icons gives 206. The result is at least 190
            // and, after the next line, at most 280.
            foreach (IToolModule m in Program.Modules) navWidth = Math.Max(navWidth, TextRenderer.MeasureText(m.Title, measureFont).Width + (Theme.IconFont != null ? 38 : 12) + 18);
            navWidth = Math.Min(navWidth, 280);
            navHost = new SlimScrollPanel(nav) { Dock = DockStyle.Left, Width = navWidth + 14 + 14, BackColor = Color.White };

            TextBox search = new TextBox { Width = navWidth - 18, Font = Brand.F(10f), Margin = new Padding(0, 0, 0, 6), BorderStyle = BorderStyle.FixedSingle };
            // The message needs a native handle, so it is sent only once the handle exists; any
            // failure leaves the box without that text.
            search.HandleCreated += delegate {
                try { SendMessage(search.Handle, 0x1501, (IntPtr)1, "메뉴 검색 (Ctrl+F)"); } catch { }
            };
            nav.Controls.Add(search);
            Theme.FrameInput(search); search.Margin = new Padding(9, 7, 9, 12);

            // 그룹별로 머리말과 메뉴 버튼들을 묶어 둔다 (검색에서 머리말까지 통째로 숨기기 위해).
            List<KeyValuePair<Label, List<Button>>> headers = new List<KeyValuePair<Label, List<Button>>>();
            foreach (KeyValuePair<string, IToolModule[]> g in Program.Groups) {
                // The label for an unnamed group stays hidden and takes no top margin, so the last
                // module sits directly under the previous group.
                Label gl = new Label { Text = g.Key, AutoSize = true, ForeColor = Brand.Muted, Font = Brand.F(8.5f, FontStyle.Bold), Margin = new Padding(6, g.Key.Length == 0 ? 0 : 10, 0, 4), Visible = g.Key.Length > 0 };
                nav.Controls.Add(gl);
                List<Button> bs = new List<Button>();
                foreach (IToolModule mod in g.Value) {
                    // Tag keeps the module so the paint handler, the search filter and Show can
                    // map a button back to it.
                    Button b = new Button {
                        Text = mod.Title, Width = navWidth, Height = 34, TextAlign = ContentAlignment.MiddleLeft,
                        FlatStyle = FlatStyle.Flat, Font = Brand.F(10), Padding = new Padding(Theme.IconFont != null ? 38 : 12, 0, 0, 0), Margin = new Padding(0, 0, 0, 2),
                        Cursor = Cursors.Hand, Tag = mod
                    };
                    b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Brand.BgAlt;
                    string icon = Theme.IconFor(mod);
                    // Selection is checked against current at paint time, which is why Show
                    // invalidates every button. The selected button gets a 3-pixel accent bar
                    // inset 7 pixels top and bottom. Icons are drawn in a 24-pixel column only
                    // when both an icon and the icon font exist.
                    b.Paint += delegate(object s, PaintEventArgs e) {
                        bool sel = ((Button)s).Tag == current;
                        if (sel) using (SolidBrush ab = new SolidBrush(Brand.Accent)) e.Graphics.FillRectangle(ab, 0, 7, 3, ((Button)s).Height - 14);
                        if (icon != null && Theme.IconFont != null)
                            TextRenderer.DrawText(e.Graphics, icon, Theme.IconFont, new Rectangle(10, 0, 24, ((Button)s).Height), sel ? Brand.Accent : Brand.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    };
                    b.Click += delegate { Show(mod); };
                    nav.Controls.Add(b);
                    navButtons.Add(b);
                    bs.Add(b);
                }
                headers.Add(new KeyValuePair<Label, List<Button>>(gl, bs));
            }

            // 메뉴 검색: 입력한 글자가 들어간 메뉴만 남기고, 그 안에 아무 것도 없는 그룹머리말은 숨긴다.
            search.TextChanged += delegate {
                // An empty or all-space query matches everything. Otherwise a module matches when
                // its title or description contains the text, ignoring case. A group header shows
                // only if it has a name and at least one matching button. SuspendLayout batches
                // the visibility changes into a single relayout.
                string f = search.Text.Trim();
                nav.SuspendLayout();
                foreach (KeyValuePair<Label, List<Button>> group in headers) {
                    int shown = 0;
                    foreach (Button b in group.Value) {
                        IToolModule m = (IToolModule)b.Tag;
                        bool hit = f.Length == 0 || m.Title.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0 || m.Description.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;
                        b.Visible = hit;
                        if (hit) shown++;
                    }
                    group.Key.Visible = group.Key.Text.Length > 0 && shown > 0;
                }
                nav.ResumeLayout();
            };
            // 엔터로 첫 번째 결과를 연다, Escape로 검색어만 지운다.
            search.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) {
                    // navButtons follows Groups order, so the first visible entry is the topmost
                    // match in the menu.
                    Button first = navButtons.FirstOrDefault(x => x.Visible);
                    if (first != null) Show((IToolModule)first.Tag);
                    e.SuppressKeyPress = true;
                }
                if (e.KeyCode == Keys.Escape) { search.Text = string.Empty; e.SuppressKeyPress = true; }
            };
            // KeyPreview lets the form see Ctrl+F even while a module's view has focus.
            KeyPreview = true;
            this.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Control && e.KeyCode == Keys.F) { search.Focus(); search.SelectAll(); e.SuppressKeyPress = true; }
            };

            Panel divider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Brand.Line };

            FlowLayoutPanel titleBlock = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 0, 0, 10) };
            titleBlock.Controls.Add(titleLabel);
            titleBlock.Controls.Add(descLabel);
            // Height 0 leaves the label unbounded vertically, so long descriptions wrap. With a
            // content width of 880, the limit is 880 - 40 - 8 = 832, and it is never below 300.
            content.Resize += delegate { descLabel.MaximumSize = new Size(Math.Max(300, content.ClientSize.Width - content.Padding.Horizontal - 8), 0); };

            // The Fill control is added before the Top block so the title block claims its height
            // first and viewHost gets the rest. The same ordering below lets header and footer
            // span the full width before the menu and content divide the middle.
            content.Controls.Add(viewHost);
            content.Controls.Add(titleBlock);

            Label footer = new Label { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), BackColor = Color.White, ForeColor = Brand.Muted, Font = Brand.F(8.5f), Text = "도움이 필요하시면 새솔PC 010-0000-0000  ·  서울 예시구 예시로 1, 101호" };

            Controls.Add(content);
            Controls.Add(divider);
            Controls.Add(navHost);
            navHost.HookWheel(nav);
            Controls.Add(footer);
            Controls.Add(header);

            // The update check runs on a background thread after the window first appears, so
            // startup does not wait on it. IsBackground keeps this thread from holding the process
            // open after the window closes.
            Shown += delegate { new Thread(delegate() {
                RalteVel.UpdateInfo u = RalteVel.Updater.Check("utility", new Version(Program.Version), false);
                // BeginInvoke throws once the window is closed; the update is then left for the next start.
                if (u != null) try { BeginInvoke(new Action(delegate { if (RalteVel.Updater.Prompt(this, Program.AppName, u)) Application.Exit(); })); } catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start(); };
            // Clamps the start index into range: with 26 modules, StartTool 99 becomes 25
            // (AboutModule) and -1 becomes 0.
            Show(Program.Modules[Math.Max(0, Math.Min(Program.StartTool, Program.Modules.Count - 1))]);
        }

        /// <summary>
        /// Each module's view is created once and cached in views, so its state survives switching
        /// away and back; Theme.Apply runs only when a view is created. Every nav button is
        /// restyled on each call to mark the new selection.
        /// </summary>
        void Show(IToolModule m)
        {
            current = m;
            CurrentTitle = m.Title;
            Sys.WriteLogFile("Main [" + DateTime.Now.ToString("HH:mm:ss") + "] 화면 열기: " + m.Title + "\r\n");
            titleLabel.Text = m.Title;
            descLabel.Text = m.Description;
            foreach (Button b in navButtons) {
                bool sel = b.Tag == m;
                b.BackColor = sel ? Brand.AccentLight : Color.White;
                b.ForeColor = sel ? Brand.AccentDark : Brand.Text;
                b.Font = Brand.F(10, sel ? FontStyle.Bold : FontStyle.Regular);
                b.Invalidate();
            }
            Control view;
            if (!views.TryGetValue(m, out view)) {
                view = m.CreateView();
                view.Dock = DockStyle.Fill;
                views[m] = view;
                Theme.Apply(view);
            }
            // Controls.Clear removes without disposing, which keeps the cached views alive for
            // reuse.
            viewHost.Controls.Clear();
            try { viewHost.Controls.Add(view); }
            catch (Exception ex) {
                RalteVel.Crash.Write("화면 만들기 재시도", m.Title + "\r\n" + ex);
                try { viewHost.Controls.Remove(view); view.Dispose(); } catch {}
                view = m.CreateView();
                view.Dock = DockStyle.Fill;
                views[m] = view;
                Theme.Apply(view);
                viewHost.Controls.Add(view);
            }
            Button sb = navButtons.FirstOrDefault(x => x.Tag == m);
            // Scrolls the menu so the selected button is in view; errors are ignored, for example
            // while the form is still being built.
            if (sb != null) try { navHost.EnsureVisible(sb); } catch {}
        }
        /// <summary>
        /// Static so the crash callback set up in Main can read it without a form reference. It is
        /// empty until the first Show.
        /// </summary>
        public static string CurrentTitle = string.Empty;

        /// <summary>
        /// The Unicode charset marshals the string argument as UTF-16, so Korean text passes
        /// through intact.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
    }
}
