/*
 * Shows live hardware sensor readings in a grouped list. A background thread reads them about once
 * a second through LhmBridge and hands them to the UI thread with BeginInvoke. Sync decides from
 * visibility, pause state and CSV logging whether a reader thread should run. Each reader owns a
 * Token, and a new reader joins the previous thread before opening the library, so the open and
 * close of LhmBridge never overlap between readers. Each reading feeds min/max tracking, the
 * optional CSV log written on the reader thread, and the list, which is rebuilt only when the set
 * of shown rows changes. Driver install and removal pause reading, stop and wait for the reader,
 * try winget with an elevated PowerShell fallback, and then restart the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorneRia
{
    // 센서(온도·팬·전압·전력) 값을 실시간으로 보여 줍니다.
    public class SensorView : ToolView
    {
        /// <summary>
        /// Display metadata for one sensor type. Label ends each group heading, Unit follows each
        /// formatted value, Fmt is the numeric format string and Order ranks types within one
        /// hardware item. Main decides whether the type appears under the first filter entry.
        /// </summary>
        class TypeInfo
        {
            public string Label, Unit, Fmt;
            public int Order;
            public bool Main;
        }

        /// <summary>
        /// One Token exists per reader thread, and setting Stop ends that thread's loop. Queued UI
        /// callbacks compare the current token field with their thread's own token, so callbacks
        /// from a superseded reader change nothing. Stop is volatile because the UI thread writes
        /// it and the reader polls it.
        /// </summary>
        class Token
        {
            public volatile bool Stop;
        }

        // 센서 종류 → 표시 이름·단위·소수 자리·정렬 순서
        static readonly Dictionary<string, TypeInfo> Types = new Dictionary<string, TypeInfo>
        {
            { "Temperature", new TypeInfo { Label = "온도",      Unit = "°C",   Fmt = "F1", Order = 0, Main = true } },
            { "Fan",         new TypeInfo { Label = "팬 속도",   Unit = "RPM",  Fmt = "F0", Order = 1, Main = true } },
            { "Control",     new TypeInfo { Label = "팬 제어",   Unit = "%",    Fmt = "F0", Order = 2, Main = true } },
            { "Voltage",     new TypeInfo { Label = "전압",      Unit = "V",    Fmt = "F3", Order = 3, Main = true } },
            { "Current",     new TypeInfo { Label = "전류",      Unit = "A",    Fmt = "F2", Order = 4, Main = true } },
            { "Power",       new TypeInfo { Label = "전력",      Unit = "W",    Fmt = "F1", Order = 5, Main = true } },
            { "Clock",       new TypeInfo { Label = "클럭",      Unit = "MHz",  Fmt = "F0", Order = 6, Main = true } },
            { "Load",        new TypeInfo { Label = "부하",      Unit = "%",    Fmt = "F1", Order = 7, Main = true } },
            { "Level",       new TypeInfo { Label = "잔량·수명", Unit = "%",    Fmt = "F1", Order = 8, Main = true } },
            { "Energy",      new TypeInfo { Label = "배터리 용량",Unit = "mWh", Fmt = "F0", Order = 9, Main = true } },
            { "Data",        new TypeInfo { Label = "용량",      Unit = "GB",   Fmt = "F1", Order = 10 } },
            { "SmallData",   new TypeInfo { Label = "용량(MB)",  Unit = "MB",   Fmt = "F0", Order = 11 } },
            { "Throughput",  new TypeInfo { Label = "전송 속도", Unit = "KB/s", Fmt = "F1", Order = 12 } },
            { "Frequency",   new TypeInfo { Label = "주파수",    Unit = "Hz",   Fmt = "F1", Order = 13 } },
            { "Factor",      new TypeInfo { Label = "계수",      Unit = "",     Fmt = "F3", Order = 14 } },
            { "TimeSpan",    new TypeInfo { Label = "시간",      Unit = "초",   Fmt = "F0", Order = 15 } },
            { "Timing",      new TypeInfo { Label = "타이밍",    Unit = "ns",   Fmt = "F3", Order = 16 } },
            { "Flow",        new TypeInfo { Label = "유량",      Unit = "L/h",  Fmt = "F1", Order = 17 } },
            { "Noise",       new TypeInfo { Label = "소음",      Unit = "dBA",  Fmt = "F0", Order = 18 } },
            { "Humidity",    new TypeInfo { Label = "습도",      Unit = "%",    Fmt = "F0", Order = 19 } },
            { "Conductivity",new TypeInfo { Label = "전도도",    Unit = "µS/cm",Fmt = "F1", Order = 20 } },
        };

        // ListView는 값이 바뀔 때마다 다시 그려 보기에 깜빡이므로 버퍼링합니다.
        class BufferedList : ListView
        {
            /// <summary>
            /// DoubleBuffered is a protected member of Control, so it can only be set from inside a
            /// subclass like this one.
            /// </summary>
            public BufferedList() { DoubleBuffered = true; }
        }

        /// <summary>
        /// The owning module, handed to Program.RestartAsAdmin when the view restarts with
        /// elevation.
        /// </summary>
        readonly IToolModule module;
        /// <summary>
        /// Headers are not clickable because row order comes entirely from Shown; groups come from
        /// ShowGroups plus the ListViewGroup objects that Apply builds.
        /// </summary>
        readonly ListView list = new BufferedList
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            BorderStyle = BorderStyle.FixedSingle, Font = Brand.F(9.5f), Dock = DockStyle.Fill,
            ShowGroups = true, HeaderStyle = ColumnHeaderStyle.Nonclickable
        };

        /// <summary>
        /// Summary line holding the hottest temperature per hardware kind, coloured by the same
        /// 75/85 °C thresholds as the list; ShowSummary rewrites it on every visible update.
        /// </summary>
        readonly Label summary = new Label
        {
            AutoSize = true, Font = Brand.F(10.5f, FontStyle.Bold), Margin = new Padding(0, 4, 14, 6),
            Text = "센서를 준비하는 중…"
        };
        /// <summary>
        /// Shown and Apply read SelectedIndex, where 0 means main types, 1 means temperature only
        /// and 2 means everything. The order in which the constructor adds the items therefore
        /// matters.
        /// </summary>
        readonly ComboBox filter = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 250,
            Margin = new Padding(0, 0, 0, 4)
        };
        /// <summary>
        /// Driver and privilege message set by ShowDriverState; a MaximumSize of width 900 and
        /// height 0 makes the AutoSize label wrap at 900 pixels instead of growing sideways.
        /// </summary>
        readonly Label banner = new Label { AutoSize = true, MaximumSize = new Size(900, 0), Margin = new Padding(0, 6, 0, 2), Font = Brand.F(9.5f) };
        readonly Label status = new Label { AutoSize = true, ForeColor = Brand.Muted, Font = Brand.F(8.5f), Margin = new Padding(0, 2, 0, 2) };
        /// <summary>
        /// Maps a sensor Id to its row for the current filter. Apply clears and refills it together
        /// with the list, so its keys always match the rows on screen.
        /// </summary>
        readonly Dictionary<string, ListViewItem> items = new Dictionary<string, ListViewItem>();
        /// <summary>
        /// Per sensor Id, a two-element array holding [min, max] of the valid values seen since
        /// start or the last reset. It is updated only on fresh readings and survives filter
        /// changes and loop restarts.
        /// </summary>
        readonly Dictionary<string, float[]> minmax = new Dictionary<string, float[]>(); // 최저·최고
        /// <summary>
        /// Latest row set delivered to the UI thread, reused when the filter changes, for copying
        /// and for the check in ToggleCsv.
        /// </summary>
        List<SensorRow> lastRows = new List<SensorRow>();
        /// <summary>
        /// Filter index the current list was built for; starting at -1 forces a full rebuild on the
        /// first Apply.
        /// </summary>
        int shownFilter = -1;
        // 갱신 주기를 기다리는 동안 화면을 떠나면 바로 깨우기 위한 이벤트
        readonly AutoResetEvent wake = new AutoResetEvent(false);

        /// <summary>
        /// Green used when the hottest temperature is under 75 °C and for the banner when driver
        /// and admin rights are both present.
        /// </summary>
        static readonly Color Ok = Color.FromArgb(22, 128, 61);
        static readonly Color Amber = Color.FromArgb(217, 119, 6);

        /// <summary>
        /// Package id handed to both winget install and winget uninstall with -e, so only an exact
        /// id match is used.
        /// </summary>
        const string WingetId = "namazso.PawnIO";
        // PawnIO는 서명된 오픈소스 하드웨어 접근 드라이버이며 WinRing0를 대체하는 방식입니다.
        const string PawnUrl = "https://github.com/namazso/PawnIO.Setup/releases/download/2.1.0/PawnIO_setup.exe";
        /// <summary>
        /// Expected SHA-256 hex digest that the install script compares with Get-FileHash output
        /// before running the downloaded installer.
        /// </summary>
        const string PawnSha = "A3A46226C5E2824F4CDD42BE0EECBABFC672C86F7889710F5AB1E6AD385B47A0";
        /// <summary>
        /// worker is the most recently started reader thread. token is its Token, and it is null
        /// when no loop is wanted or when the loop ended itself after an error.
        /// </summary>
        Button btnCsv, btnInstall, btnRemove, btnAdmin; Thread worker; Token token;
        volatile bool paused;        // 드라이버 설치/제거 중에는 읽기를 멈춥니다.
        /// <summary>
        /// The reader sets this flag before posting and the UI callback clears it. While it is set,
        /// the reader skips posting, so at most one Apply waits in the message queue; skipped
        /// readings still reach CsvStep.
        /// </summary>
        volatile bool uiPending;     // 화면 갱신 대기 중(쌓이면 건너뜁니다)
        /// <summary>
        /// Keeps the reader running while the view is hidden, as checked in Sync. ToggleCsv sets it
        /// on the UI thread, and CsvClose clears it on the reader thread.
        /// </summary>
        volatile bool csvOn;
        volatile bool exiting;       // 프로그램 종료 중(종료 직후 Post를 보내지 않습니다)
        /// <summary>
        /// Used only on the reader thread through CsvStep and CsvClose. csvKeys fixes the CSV
        /// column order from the row set seen when the file was opened.
        /// </summary>
        StreamWriter csvW; List<string> csvKeys; string csvPath;

        /// <summary>
        /// Builds the layout, wires the buttons, and hooks the events that drive Sync; no reader
        /// thread starts until the handle exists and the view is shown.
        /// </summary>
        public SensorView(IToolModule owner)
        {
            module = owner;

            list.Columns.Add("이름", 340);
            list.Columns.Add("현재", 130, HorizontalAlignment.Right);
            list.Columns.Add("최저", 130, HorizontalAlignment.Right);
            list.Columns.Add("최고", 130, HorizontalAlignment.Right);

            // Index positions here are the filter codes used by Shown, so inserting an entry would
            // change what each index selects.
            filter.Items.AddRange(new object[] { "주요 항목 (온도·팬·전압·전력·클럭)", "온도만", "전체 센서" });
            filter.SelectedIndex = 0;

            // Three stacked cards: the sensor list takes 76% of the leftover height, the tools
            // card a fixed 176 pixels, and the log 24%.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 76f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 176f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 24f));

            var top = new TableLayoutPanel { ColumnCount = 1, RowCount = 2 };
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var header = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            header.Controls.Add(filter);
            header.Controls.Add(new Label { Width = 14 });
            header.Controls.Add(summary);
            top.Controls.Add(header, 0, 0);
            top.Controls.Add(list, 0, 1);

            var bar = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            bar.Controls.Add(Btn("다시 읽기", false, Restart));
            // After a reset, the next fresh reading starts each pair over from its current value;
            // the cells keep their old text until that Apply.
            bar.Controls.Add(Btn("최저/최고 초기화", false, () => { minmax.Clear(); Log("최저/최고 값을 초기화했습니다."); }));
            bar.Controls.Add(Btn("값 복사", false, CopyValues));
            bar.Controls.Add(btnCsv = Btn("CSV 기록 시작", false, ToggleCsv));
            bar.Controls.Add(btnInstall = Btn("드라이버 설치", true, InstallDriver));
            bar.Controls.Add(btnRemove = Btn("드라이버 제거", false, RemoveDriver));
            bar.Controls.Add(btnAdmin = Btn("관리자 권한으로 전환", true, () => Program.RestartAsAdmin(module)));
            // Install and Remove stay hidden until the reader's first ShowDriverState reports
            // whether the driver's service key exists.
            btnInstall.Visible = false; btnRemove.Visible = false; btnAdmin.Visible = !Sys.IsAdmin();

            var below = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            below.Controls.Add(bar);
            below.Controls.Add(banner);
            below.Controls.Add(status);
            below.Controls.Add(Hint("온도는 75°C 이상이면 주황, 85°C 이상이면 빨강으로 표시합니다. CSV 기록은 1초마다 ‘문서\\새솔정보 진단서’ 폴더에 저장되며, 기록 중에는 다른 화면으로 가도 계속 읽습니다. 센서 읽기는 오픈소스 LibreHardwareMonitor와 서명된 PawnIO 드라이버를 사용합니다.", 900));

            root.Controls.Add(Card("센서 값", top), 0, 0);
            root.Controls.Add(Card("도구", below), 0, 1);
            root.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(root);

            // A filter change replays lastRows with fresh set to false, so min/max is not counted
            // twice for the same reading; the changed index forces a rebuild.
            filter.SelectedIndexChanged += (s, e) => Apply(lastRows, false);
            // These three events make the loop follow visibility: it starts once the view has a
            // handle, a parent and is visible, and it stops when any of these goes away unless CSV
            // recording is on.
            HandleCreated += (s, e) => Sync();
            VisibleChanged += (s, e) => Sync();
            ParentChanged += (s, e) => Sync();
            // Removed again in Dispose so the static event does not keep this view alive.
            Application.ApplicationExit += OnAppExit;
            Load += (s, e) => Log("센서: 화면이 보이는 동안 1초마다 값을 읽습니다. (다른 화면으로 가면 읽기를 멈춥니다)");
        }

        /// <summary>
        /// exiting is set before StopLoop so that any later Sync, such as one triggered by the
        /// parent change during disposal, cannot start a new reader. Disposal does not wait for the
        /// thread.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { Application.ApplicationExit -= OnAppExit; } catch { }
                exiting = true;        // 종료 직후에는 Post를 보내지 않습니다
                StopLoop();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// worker is captured before stopping, and the join gives the reader up to 3 seconds to
        /// close the CSV file and LhmBridge before the process ends.
        /// </summary>
        void OnAppExit(object s, EventArgs e)
        {
            // 프로세스를 끝내기 전에 읽기 루프를 멈춥니다.
            exiting = true;
            Thread t = worker;
            StopLoop();
            // 종료가 너무 늦어지지 않도록 최대 3초만 기다립니다.
            try { if (t != null) t.Join(3000); } catch { }
        }

        /// <summary>
        /// Starts or stops the loop only when the wanted state differs from whether a token exists,
        /// so repeated calls do nothing. For example, a hidden view with CSV on still wants the
        /// loop, while paused during a driver change never does.
        /// </summary>
        void Sync()
        {
            if (exiting) return;
            bool want = !paused && !IsDisposed && IsHandleCreated && ((Parent != null && Visible) || csvOn);
            if (want && token == null) StartLoop();
            else if (!want && token != null) StopLoop();
        }

        /// <summary>
        /// The new token is stored before the thread starts, so the thread's first posts already
        /// match it. The previous thread is handed over so the new one can join it before opening
        /// the library.
        /// </summary>
        void StartLoop()
        {
            var t = new Token();
            Thread prev = worker;
            token = t;
            worker = new Thread(() => Work(t, prev)) { IsBackground = true, Name = "DrasarioSensor" };
            worker.Start();
        }

        /// <summary>
        /// The field is cleared first so callbacks already queued by the old reader fail their
        /// token check. wake.Set ends the reader's wait early; if the reader is not waiting yet,
        /// the AutoResetEvent stays signalled and its next WaitOne returns at once.
        /// </summary>
        void StopLoop()
        {
            Token t = token;
            token = null;
            if (t != null)
            {
                t.Stop = true;
                try { wake.Set(); } catch { }
            }
        }

        /// <summary>
        /// Stopping and then syncing starts a brand-new reader that re-reads the driver state and
        /// reopens the library after the old thread has closed it.
        /// </summary>
        void Restart()
        {
            StopLoop();
            Sync();
        }

        /// <summary>
        /// Queues work onto the UI thread from any thread. It drops the action when the view is
        /// disposed or has no handle, and it swallows exceptions from BeginInvoke, such as those
        /// raised when the handle goes away in between.
        /// </summary>
        void Post(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch { }
        }

        /// <summary>
        /// Reader thread body. It waits for the previous reader, posts the driver state, checks
        /// prerequisites, opens LhmBridge, then loops reading about once a second until stopped or
        /// after three failures in a row, closing the CSV file and LhmBridge on the way out.
        /// </summary>
        void Work(Token t, Thread prev)
        {
            // 이전 읽기 스레드가 라이브러리를 닫을 때까지 기다립니다.
            try { if (prev != null) prev.Join(); } catch { }
            // A stop that arrives while waiting for the previous thread ends this reader before it
            // opens anything.
            if (t.Stop) return;

            bool admin = Sys.IsAdmin();
            string ver;
            bool drv = DriverInstalled(out ver);
            // The driver state is posted without a token check, so even a reader that is stopped
            // soon afterwards still updates the banner and buttons.
            Post(() => ShowDriverState(admin, drv, ver));

            // err holds the first problem found, either from Precheck or from Open, and a null
            // value means reading can begin.
            string err = Precheck();
            if (err == null)
            {
                Post(() =>
                {
                    if (token == t) status.Text = "센서를 여는 중입니다… (처음에는 몇 초 걸릴 수 있습니다)";
                });
                try { LhmBridge.Open(); }
                catch (Exception ex) { err = Describe(ex); }
            }
            if (err != null)
            {
                // Close also runs when Open threw partway, so a half-opened library is released
                // before the next attempt.
                try { LhmBridge.Close(); } catch { }
                string msg = err;
                Post(() =>
                {
                    if (token == t)
                    {
                        // Clearing the token marks the loop as ended, which lets the next Sync or
                        // Restart start a fresh attempt.
                        token = null;
                        summary.Text = "센서를 읽을 수 없습니다";
                        summary.ForeColor = Brand.Error;
                        status.Text = msg;
                        Log("✗ " + msg);
                    }
                });
                return;
            }

            // Counts consecutive failed reads; any successful read resets it, so only three
            // failures in a row stop the loop.
            int fails = 0;
            while (!t.Stop)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    List<SensorRow> rows = LhmBridge.Read();
                    fails = 0;
                    // CSV is written before the UI post, so every successful reading reaches the
                    // file even when the screen update is skipped.
                    CsvStep(rows);
                    if (!uiPending)
                    {
                        uiPending = true;
                        Post(() =>
                        {
                            uiPending = false;
                            // rows is captured per iteration, and Apply runs only if this thread
                            // is still the current reader.
                            if (token == t) Apply(rows, true);
                        });
                    }
                }
                catch (Exception ex)
                {
                    if (++fails >= 3)
                    {
                        string msg = "센서 읽기가 계속 실패해 멈췄습니다: " + ex.Message + " — [다시 읽기]를 눌러 보세요.";
                        Post(() =>
                        {
                            if (token == t)
                            {
                                token = null;
                                status.Text = msg;
                                Log("✗ " + msg);
                            }
                        });
                        break;
                    }
                }
                // The wait keeps readings about a second apart with a 100 ms floor. A read that
                // took 300 ms waits 700 ms, and one that took 950 ms waits 100 ms instead of 50.
                // wake.Set ends the wait early.
                wake.WaitOne((int)Math.Max(100L, 1000L - sw.ElapsedMilliseconds));
            }
            // Any loop end, including a pause for a driver change, goes through CsvClose, which
            // ends an active CSV recording and resets its button.
            CsvClose();
            try { LhmBridge.Close(); } catch { }
        }

        /// <summary>
        /// Returns a user-facing message for the first unmet requirement, or null when reading can
        /// be tried. A missing registry key, a non-integer Release value or any registry error
        /// passes the .NET check.
        /// </summary>
        static string Precheck()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return "센서 읽기는 Windows에서만 동작합니다.";
            if (!Environment.Is64BitProcess)
                return "센서 읽기는 64비트 Windows에서만 지원합니다.";
            if (!LhmLoader.HasEmbedded())
                return "이 빌드에는 센서 라이브러리가 들어 있지 않습니다. (프로그램을 최신 버전으로 업데이트해 주세요)";
            try
            {
                // The default registry view is sufficient here because the 64-bit process check
                // has already passed.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
                {
                    object rel = k == null ? null : k.GetValue("Release");
                    if (rel is int && (int)rel < 461808)
                        return "센서 읽기에는 .NET Framework 4.7.2 이상이 필요합니다. Windows 업데이트를 먼저 해 주세요.";
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Assembly and type loading failures get a message about the library failing to load; any
        /// other exception is reported as a failure to open the sensors.
        /// </summary>
        static string Describe(Exception ex)
        {
            if (ex is FileNotFoundException || ex is FileLoadException || ex is TypeLoadException ||
                ex is BadImageFormatException || ex is MissingMethodException || ex is TypeInitializationException)
                return "센서 라이브러리를 불러오지 못했습니다. 백신이 막았거나 .NET Framework가 오래된 경우일 수 있습니다. (" + ex.GetType().Name + ": " + ex.Message + ")";
            return "센서를 열지 못했습니다: " + ex.Message;
        }

        /// <summary>
        /// An unknown or null type falls back to its own name as label, no unit, two decimals and
        /// Order 99, which sorts it after all known types. Main stays false, so filter 0 hides it.
        /// </summary>
        static TypeInfo InfoOf(string type)
        {
            TypeInfo info;
            return Types.TryGetValue(type ?? "", out info) ? info : new TypeInfo { Label = type, Unit = "", Fmt = "F2", Order = 99 };
        }

        /// <summary>
        /// Formats a value with its type's unit, or returns "-" for null or NaN. Throughput arrives
        /// in bytes per second and is divided by 1024: 512000 gives "500.0 KB/s", while 3145728
        /// gives 3072 KB/s and so "3.0 MB/s". These strings use the current culture.
        /// </summary>
        static string Fmt(SensorRow r, float? v)
        {
            if (!v.HasValue || float.IsNaN(v.Value)) return "-";
            TypeInfo info = InfoOf(r.Type);
            float x = v.Value;
            if (r.Type == "Throughput")
            {
                x /= 1024f;
                if (x >= 1024f) return (x / 1024f).ToString("F1") + " MB/s";
            }
            return x.ToString(info.Fmt) + (info.Unit.Length > 0 ? " " + info.Unit : "");
        }

        /// <summary>
        /// Only temperatures are coloured: 90 °C gives Error, 80 °C gives Amber, and 60 °C or any
        /// other type gives the normal text colour.
        /// </summary>
        static Color TempColor(SensorRow r, float? v)
        {
            if (r.Type != "Temperature" || !v.HasValue) return Brand.Text;
            return v.Value >= 85f ? Brand.Error : v.Value >= 75f ? Amber : Brand.Text;
        }

        /// <summary>
        /// Filter 0 keeps main, non-hidden types, and filter 1 keeps every temperature including
        /// hidden ones. The sort by hardware index, then type Order, then sensor Index keeps each
        /// group's rows together, which CopyValues relies on when it starts a new heading at each
        /// change.
        /// </summary>
        List<SensorRow> Shown(List<SensorRow> rows)
        {
            int sel = filter.SelectedIndex;
            IEnumerable<SensorRow> q = rows;
            if (sel == 0) q = q.Where(r => InfoOf(r.Type).Main && !r.Hidden);
            else if (sel == 1) q = q.Where(r => r.Type == "Temperature");
            return q.OrderBy(r => r.HwIndex).ThenBy(r => InfoOf(r.Type).Order).ThenBy(r => r.Index).ToList();
        }

        /// <summary>
        /// fresh is true for a new reading from the reader and false when only the filter changed.
        /// Min/max is updated before the visibility check, so it keeps tracking while the view is
        /// hidden and CSV keeps the loop alive.
        /// </summary>
        void Apply(List<SensorRow> rows, bool fresh)
        {
            if (IsDisposed || rows == null) return;
            lastRows = rows;

            if (fresh)
            {
                foreach (var r in rows)
                {
                    // Null and NaN values never create or widen a min/max pair.
                    if (!r.Value.HasValue || float.IsNaN(r.Value.Value)) continue;
                    float[] mm;
                    if (!minmax.TryGetValue(r.Id, out mm))
                        minmax[r.Id] = new[] { r.Value.Value, r.Value.Value };
                    else
                    {
                        if (r.Value.Value < mm[0]) mm[0] = r.Value.Value;
                        if (r.Value.Value > mm[1]) mm[1] = r.Value.Value;
                    }
                }
            }

            // When hidden, the list and summary are left untouched; the next visible Apply or
            // filter change brings them up to date.
            if (Parent == null || !Visible) return;

            List<SensorRow> shown = Shown(rows);
            // A rebuild is needed when the filter changed, the count differs, or a shown Id has no
            // row. Because items holds exactly the previously shown Ids, equal counts with every
            // Id present mean the same rows.
            bool rebuild = shownFilter != filter.SelectedIndex || shown.Count != items.Count || shown.Any(r => !items.ContainsKey(r.Id));

            // BeginUpdate and EndUpdate, the latter in finally, suppress repainting during the
            // changes, so a throw cannot leave the list frozen.
            list.BeginUpdate();
            try
            {
                if (rebuild)
                {
                    shownFilter = filter.SelectedIndex;
                    list.Items.Clear();
                    list.Groups.Clear();
                    items.Clear();
                    var groups = new Dictionary<string, ListViewGroup>();
                    var added = new List<ListViewItem>();
                    foreach (var r in shown)
                    {
                        // Groups are keyed by hardware index and type, so two devices of the same
                        // kind get separate headings.
                        string key = r.HwIndex + "|" + r.Type;
                        ListViewGroup g;
                        if (!groups.TryGetValue(key, out g))
                        {
                            g = new ListViewGroup("[" + r.HwKind + "] " + r.Hw + "  ›  " + InfoOf(r.Type).Label);
                            groups[key] = g;
                            list.Groups.Add(g);
                        }
                        // UseItemStyleForSubItems is false so each cell can carry its own colour
                        // from SetCell.
                        var it = new ListViewItem(r.Name) { UseItemStyleForSubItems = false, Group = g };
                        it.SubItems.Add("-");
                        it.SubItems.Add("-");
                        it.SubItems.Add("-");
                        items[r.Id] = it;
                        added.Add(it);
                    }
                    list.Items.AddRange(added.ToArray());
                }

                // Refreshes the three value cells in place. The current value and the maximum get
                // temperature colours, and the minimum is always muted.
                foreach (var r in shown)
                {
                    ListViewItem it = items[r.Id];
                    float[] mm;
                    minmax.TryGetValue(r.Id, out mm);
                    SetCell(it.SubItems[1], Fmt(r, r.Value), TempColor(r, r.Value));
                    SetCell(it.SubItems[2], Fmt(r, mm == null ? null : mm[0]), Brand.Muted);
                    SetCell(it.SubItems[3], Fmt(r, mm == null ? null : mm[1]), mm == null ? Brand.Muted : TempColor(r, mm[1]));
                }
            }
            finally { list.EndUpdate(); }

            ShowSummary(rows, shown.Count);
        }

        /// <summary>
        /// Assigns only changed text or colour, so unchanged cells cause no redraw on the
        /// once-a-second update.
        /// </summary>
        static void SetCell(ListViewItem.ListViewSubItem c, string text, Color col)
        {
            if (c.Text != text) c.Text = text;
            if (c.ForeColor != col) c.ForeColor = col;
        }

        /// <summary>
        /// For the CPU, graphics card and storage kinds in that order, takes the highest visible
        /// temperature. Names containing Distance, Limit, Warning or Critical, in any case, are
        /// left out. The overall maximum decides the colour: 78 °C gives Amber, 86 °C gives Error
        /// and 60 °C gives Ok.
        /// </summary>
        void ShowSummary(List<SensorRow> rows, int shown)
        {
            var parts = new List<string>();
            float hottest = 0f;
            foreach (string kind in new[] { "CPU", "그래픽카드", "저장장치" })
            {
                var temps = rows.Where(r => r.HwKind == kind && r.Type == "Temperature" && r.Value.HasValue && !r.Hidden
                    && r.Name.IndexOf("Distance", StringComparison.OrdinalIgnoreCase) < 0
                    && r.Name.IndexOf("Limit", StringComparison.OrdinalIgnoreCase) < 0
                    && r.Name.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) < 0
                    && r.Name.IndexOf("Critical", StringComparison.OrdinalIgnoreCase) < 0).ToList();
                // Kinds with no qualifying temperature add nothing to the summary text.
                if (temps.Count == 0) continue;
                float max = temps.Max(r => r.Value.Value);
                if (max > hottest) hottest = max;
                parts.Add(kind + " " + max.ToString("F0") + "°C");
            }

            // An empty reading and a reading without any qualifying temperature both show a
            // warning, but with different texts.
            if (rows.Count == 0)
            {
                summary.Text = "읽을 수 있는 센서가 없습니다";
                summary.ForeColor = Brand.Warn;
            }
            else
            {
                summary.Text = parts.Count > 0 ? "최고 온도  " + string.Join("  ·  ", parts) : "온도 센서 없음 (드라이버·관리자 권한 확인)";
                summary.ForeColor = parts.Count == 0 ? Brand.Warn : hottest >= 85f ? Brand.Error : hottest >= 75f ? Amber : Ok;
            }
            // Reports the shown count next to the total count; the timestamp marks the last
            // visible update, not the last read.
            status.Text = "센서 " + shown + "개 표시 (전체 " + rows.Count + "개) · 마지막 갱신 " + DateTime.Now.ToString("HH:mm:ss") + (csvOn ? " · CSV 기록 중" : "");
        }

        /// <summary>
        /// Copies the current filter's rows from lastRows as tab-separated text. A heading line
        /// with the machine name and time comes first, then a blank line, the group name and column
        /// titles each time the group changes. Clipboard failures are logged instead of thrown.
        /// </summary>
        void CopyValues()
        {
            List<SensorRow> shown = Shown(lastRows);
            if (shown.Count == 0) { Info("복사할 센서 값이 없습니다."); return; }

            var sb = new StringBuilder();
            sb.AppendLine("새솔정보 센서 값 — " + Environment.MachineName + " — " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            string lastGroup = null;
            foreach (var r in shown)
            {
                string group = "[" + r.HwKind + "] " + r.Hw + " › " + InfoOf(r.Type).Label;
                if (group != lastGroup)
                {
                    sb.AppendLine();
                    sb.AppendLine(group);
                    sb.AppendLine("이름\t현재\t최저\t최고");
                    lastGroup = group;
                }
                float[] mm;
                minmax.TryGetValue(r.Id, out mm);
                sb.AppendLine(r.Name + "\t" + Fmt(r, r.Value) + "\t" + Fmt(r, mm == null ? null : mm[0]) + "\t" + Fmt(r, mm == null ? null : mm[1]));
            }
            try
            {
                Clipboard.SetText(sb.ToString());
                Log("✓ 센서 값 " + shown.Count + "개를 복사했습니다. (메모장·카카오톡에 붙여넣기)");
            }
            catch (Exception ex) { Log("✗ 복사 실패: " + ex.Message); }
        }

        /// <summary>
        /// Starting is refused until a first reading exists. wake.Set makes the reader open the
        /// file and write a line right away, and Sync keeps the loop alive if the view is hidden.
        /// When turning off, the reader's next CsvStep closes the file.
        /// </summary>
        void ToggleCsv()
        {
            if (!csvOn && lastRows.Count == 0)
            {
                Info("아직 읽은 센서가 없습니다. 센서 값이 보인 뒤에 다시 눌러 주세요.");
                return;
            }
            csvOn = !csvOn;
            btnCsv.Text = csvOn ? "CSV 기록 중지" : "CSV 기록 시작";
            if (csvOn) Log("CSV 기록을 시작합니다. (1초마다 저장)");
            try { wake.Set(); } catch { }
            Sync();
        }

        /// <summary>
        /// Quotes a CSV field and doubles any inner quotes, so a"b becomes "a""b"; null becomes an
        /// empty quoted field.
        /// </summary>
        static string Q(string s)
        {
            return "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        }

        // 읽기 스레드에서 호출됩니다.
        void CsvStep(List<SensorRow> rows)
        {
            // With recording off, this only closes a file left open; with nothing open and csvOn
            // false it does nothing.
            if (!csvOn) { CsvClose(); return; }
            try
            {
                if (csvW == null)
                {
                    // SpecialFolder.Personal is the user's Documents folder, and CreateDirectory
                    // does nothing if the folder already exists.
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "새솔정보 진단서");
                    Directory.CreateDirectory(dir);
                    // Characters that are invalid in file names are replaced by underscores, and
                    // the seconds timestamp gives each recording its own file.
                    string machine = string.Join("_", Environment.MachineName.Split(Path.GetInvalidFileNameChars()));
                    csvPath = Path.Combine(dir, "센서_" + machine + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                    // UTF8Encoding(true) writes a byte-order mark at the start of the file; the
                    // file is created fresh, never appended to.
                    csvW = new StreamWriter(csvPath, false, new UTF8Encoding(true));
                    // Columns are fixed to the sensors present at the first row. Sensors that
                    // appear later are not written, and a sensor that disappears leaves empty
                    // cells. Throughput headers say B/s because raw values are written.
                    csvKeys = rows.Select(r => r.Id).ToList();
                    csvW.WriteLine("시각," + string.Join(",", rows.Select(r =>
                        Q("[" + r.HwKind + "] " + r.Hw + " / " + InfoOf(r.Type).Label + " / " + r.Name +
                          (InfoOf(r.Type).Unit.Length > 0 ? " (" + (r.Type == "Throughput" ? "B/s" : InfoOf(r.Type).Unit) + ")" : ""))).ToArray()));
                    Log("✓ CSV 파일: " + csvPath);
                }

                // Indexes the current reading by Id; with duplicate Ids the last row wins.
                var byId = new Dictionary<string, SensorRow>();
                foreach (var r in rows) byId[r.Id] = r;
                var line = new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                foreach (string id in csvKeys)
                {
                    line.Append(',');
                    SensorRow r;
                    // Values use the invariant culture with up to three decimals, so 45.12345
                    // becomes 45.123 and 1234.5 stays 1234.5. Null or NaN leaves the cell empty,
                    // keeping later columns aligned.
                    if (byId.TryGetValue(id, out r) && r.Value.HasValue && !float.IsNaN(r.Value.Value))
                        line.Append(r.Value.Value.ToString("0.###", CultureInfo.InvariantCulture));
                }
                csvW.WriteLine(line.ToString());
                // Flushing every line keeps the file complete up to the last reading if the
                // process ends abruptly.
                csvW.Flush();
            }
            catch (Exception ex)
            {
                // A write failure turns logging off: CsvClose clears csvOn and posts the button
                // reset, also when the file never opened.
                Log("✗ CSV 기록 실패: " + ex.Message);
                CsvClose();
            }
        }

        /// <summary>
        /// Closes the writer if open. When a file was open or recording was still flagged on, this
        /// clears csvOn and posts a button reset plus Sync, which stops the loop if the view is
        /// hidden.
        /// </summary>
        void CsvClose()
        {
            bool wasOpen = csvW != null;
            try { if (csvW != null) csvW.Dispose(); } catch { }
            csvW = null;
            if (wasOpen) Log("CSV 기록을 마쳤습니다: " + csvPath);
            if (wasOpen || csvOn)
            {
                csvOn = false;
                Post(() =>
                {
                    btnCsv.Text = "CSV 기록 시작";
                    Sync();
                });
            }
        }

        /// <summary>
        /// The driver counts as installed when its service key exists in the 64-bit registry view.
        /// The version comes from the uninstall entry's DisplayVersion, or stays empty. Any
        /// registry error reports the driver as absent.
        /// </summary>
        static bool DriverInstalled(out string version)
        {
            version = "";
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    bool present;
                    using (RegistryKey svc = hklm.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\PawnIO"))
                        present = svc != null;
                    using (RegistryKey un = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PawnIO"))
                    {
                        if (un != null) version = Convert.ToString(un.GetValue("DisplayVersion") ?? "");
                    }
                    return present;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Picks one of three banners. With no driver, it warns and adds an admin note when needed.
        /// With the driver but no admin rights, it warns about CPU and motherboard sensors. With
        /// both, it shows the success state. The Install and Remove buttons follow drv, and the
        /// admin button follows admin.
        /// </summary>
        void ShowDriverState(bool admin, bool drv, string ver)
        {
            btnInstall.Visible = !drv;
            btnRemove.Visible = drv;
            btnAdmin.Visible = !admin;
            if (!drv)
            {
                banner.ForeColor = Brand.Warn;
                banner.Text = "⚠ 하드웨어 접근 드라이버(PawnIO)가 설치되어 있지 않습니다. 지금은 그래픽카드·저장장치·배터리 등 일부 값만 보입니다. [드라이버 설치]를 누르면 CPU 온도·전압·전력과 메인보드 온도·전압·팬 값이 추가됩니다."
                    + (admin ? "" : " (설치 후 [관리자 권한으로 전환]도 필요합니다)");
            }
            else if (!admin)
            {
                banner.ForeColor = Brand.Warn;
                banner.Text = "⚠ 지금은 일반 권한이라 CPU·메인보드 센서를 읽을 수 없습니다. [관리자 권한으로 전환]을 누르면 모든 센서가 보입니다. (드라이버 PawnIO " + ver + " 설치됨)";
            }
            else
            {
                banner.ForeColor = Ok;
                banner.Text = "✓ 드라이버 PawnIO " + ver + " 설치됨 · 관리자 권한 — 읽을 수 있는 모든 센서를 표시합니다. 점검이 끝나면 [드라이버 제거]로 지울 수 있습니다.";
            }
        }

        /// <summary>
        /// Called inside the busy work before any driver change; it waits up to 20 seconds for the
        /// reader to close LhmBridge so the driver is not in use.
        /// </summary>
        void StopAndWait()
        {
            Thread t = worker;
            StopLoop();
            try { if (t != null) t.Join(20000); } catch { }
        }

        /// <summary>
        /// paused is set before stopping so Sync cannot start a new reader during the change.
        /// winget runs first with a 5-minute timeout. Success is judged only by DriverInstalled,
        /// and the elevated download path runs if the service key is still absent.
        /// </summary>
        void InstallDriver()
        {
            if (!Confirm("센서 읽기용 드라이버 ‘PawnIO’를 이 PC에 설치할까요?\n\n· 서명된 오픈소스 하드웨어 접근 드라이버입니다. (예전 WinRing0를 대체하는 안전한 방식)\n· CPU 온도·전압, 메인보드 팬·전압 같은 센서를 읽는 데만 사용합니다.\n· 인터넷에서 공식 설치 파일을 받아 설치하며, 관리자 권한 확인 창이 뜰 수 있습니다.\n· 언제든 [드라이버 제거] 버튼이나 ‘설정 › 앱’에서 지울 수 있습니다.\n\n고객 PC라면 고객께 먼저 안내해 주세요.", false))
                return;

            // Set inside the first delegate and read by the second to choose the result message.
            bool ok = false;
            paused = true;
            RunBusy("PawnIO 드라이버 설치", () =>
            {
                StopAndWait();
                Log("winget으로 설치합니다… (1~2분 걸릴 수 있습니다)");
                string ver;
                // winget's exit code is only logged, because the registry check decides success.
                CmdResult wg = Sys.Run("winget", "install --id " + WingetId + " -e --accept-package-agreements --accept-source-agreements --disable-interactivity", 300000);
                ok = DriverInstalled(out ver);
                if (!ok)
                {
                    Log("winget 설치가 되지 않았습니다 (코드 " + wg.ExitCode + "). 공식 설치 파일을 직접 내려받아 설치합니다…");
                    // 내려받은 파일은 SHA-256이 확인된 값과 같을 때만 실행합니다.
                    string script =
                        "\n$f = Join-Path $env:TEMP 'PawnIO_setup_drasario.exe'\n" +
                        "try { [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12 } catch { }\n" +
                        "try { Invoke-WebRequest -Uri '" + PawnUrl + "' -OutFile $f -UseBasicParsing } catch { 'R|DLFAIL|' + $_.Exception.Message }\n" +
                        "if (Test-Path $f) {\n" +
                        "  $h = (Get-FileHash $f -Algorithm SHA256).Hash\n" +
                        "  if ($h -eq '" + PawnSha + "') {\n" +
                        "    $p = Start-Process -FilePath $f -ArgumentList '-install','-silent' -Wait -PassThru\n" +
                        "    'R|EXIT|' + $p.ExitCode\n" +
                        "  } else { 'R|BADHASH|' + $h }\n" +
                        "  Remove-Item $f -Force -ErrorAction SilentlyContinue\n" +
                        "}\n" +
                        "'DONE'\n";
                    CmdResult ps = Sys.PowerShellElevated(script, 300000);
                    string output = ps.Output ?? "";
                    if (!output.Contains("DONE"))
                        Log("✗ 설치 스크립트가 끝까지 실행되지 않았습니다. " + output.Trim());
                    else if (output.Contains("R|DLFAIL"))
                        Log("✗ 설치 파일을 내려받지 못했습니다. 인터넷 연결을 확인해 주세요.");
                    else if (output.Contains("R|BADHASH"))
                        Log("✗ 내려받은 파일이 확인된 원본과 달라 설치하지 않았습니다.");
                    ok = DriverInstalled(out ver);
                }
            }, () =>
            {
                // paused is cleared before Restart so Sync can start a reader again. Restart runs
                // on both outcomes, and the new reader refreshes the banner and buttons.
                paused = false;
                if (ok)
                    Log("✓ PawnIO 드라이버를 설치했습니다. 센서를 다시 읽습니다.");
                else
                {
                    Log("✗ 드라이버가 설치되지 않았습니다.");
                    // Offers to open the driver's site in the default browser through the shell
                    // when automatic installation failed.
                    if (Confirm("자동 설치가 되지 않았습니다.\n공식 사이트(pawnio.eu)를 열어 직접 내려받아 설치할까요?\n설치한 뒤 [다시 읽기]를 눌러 주세요.", false))
                        Sys.OpenShell("https://pawnio.eu/", null);
                }
                Restart();
            });
        }

        /// <summary>
        /// Mirrors InstallDriver with a 3-minute timeout. If winget leaves the service key in
        /// place, an elevated script reads the uninstall entry, prefers QuietUninstallString over
        /// UninstallString, and runs it through cmd /c. It prints NOKEY or NOCMD when either is
        /// missing.
        /// </summary>
        void RemoveDriver()
        {
            if (!Confirm("PawnIO 드라이버를 이 PC에서 제거할까요?\n\n제거하면 CPU·메인보드 센서 값은 다시 보이지 않습니다.\n※ FanControl, LibreHardwareMonitor 같은 다른 프로그램이 이 드라이버를 쓰고 있다면 그 프로그램도 센서를 읽지 못하게 됩니다.", true))
                return;

            bool gone = false;
            paused = true;
            RunBusy("PawnIO 드라이버 제거", () =>
            {
                StopAndWait();
                string ver;
                CmdResult wg = Sys.Run("winget", "uninstall --id " + WingetId + " -e --accept-source-agreements --disable-interactivity", 180000);
                gone = !DriverInstalled(out ver);
                if (!gone)
                {
                    Log("winget 제거가 되지 않았습니다 (코드 " + wg.ExitCode + "). 등록된 제거 프로그램을 실행합니다…");
                    string script =
                        "\n$k = Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PawnIO' -ErrorAction SilentlyContinue\n" +
                        "if (-not $k) { 'R|NOKEY' }\n" +
                        "else {\n" +
                        "  $u = $k.QuietUninstallString\n" +
                        "  if (-not $u) { $u = $k.UninstallString }\n" +
                        "  if (-not $u) { 'R|NOCMD' }\n" +
                        "  else {\n" +
                        "    $p = Start-Process -FilePath $env:ComSpec -ArgumentList ('/c \"' + $u + '\"') -Wait -PassThru\n" +
                        "    'R|EXIT|' + $p.ExitCode\n" +
                        "  }\n" +
                        "}\n" +
                        "'DONE'\n";
                    CmdResult ps = Sys.PowerShellElevated(script, 180000);
                    string output = ps.Output ?? "";
                    if (!output.Contains("DONE"))
                        Log("✗ 제거 스크립트가 끝까지 실행되지 않았습니다. " + output.Trim());
                    else if (output.Contains("R|NOKEY") || output.Contains("R|NOCMD"))
                        Log("⚠ 제거 프로그램 정보를 찾지 못했습니다. ‘설정 › 앱’에서 PawnIO를 직접 제거해 주세요.");
                    gone = !DriverInstalled(out ver);
                }
            }, () =>
            {
                // As with installation, reading resumes after the change regardless of outcome,
                // and the new reader reports the driver state.
                paused = false;
                if (gone)
                    Log("✓ PawnIO 드라이버를 제거했습니다.");
                else
                    Log("✗ 드라이버가 아직 남아 있습니다. PC를 다시 시작한 뒤 확인하거나 ‘설정 › 앱’에서 PawnIO를 제거해 주세요.");
                Restart();
            });
        }
    }
}
