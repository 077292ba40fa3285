/*
 * Runs a live hardware monitor and a self-checking stress test inside one view. A PowerShell
 * script, built from the Ps template, prints one pipe-separated line per second. SamplerLoop reads
 * those lines on a background thread, parses them and posts them to OnSample on the UI thread,
 * while NvLoop polls a GPU query tool every two seconds into `nv`. The counter `gen` ties each
 * thread and each posted callback to one sampling session: StopSampling increments it and kills
 * the script, and stale threads see the mismatch and quit. StartStress hands control to
 * StressController on its own thread, which starts CPU and memory workers, waits for the timeout
 * or a stop event, then joins them and posts FinishStress to report the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// 실시간 모니터 + 부하 테스트.
    ///  - 모니터: COM 없이 Win32_PerfFormattedData 만으로 CPU(·코어별)·클럭·메모리·GPU 사용률을 1초마다 읽어
    ///    차트로 보여 준다. 다른 메뉴로 나가면 측정 프로세스를 끝내 부하를 남기지 않는다 (시작 버튼으로 다시 켠다).
    ///  - 부하: 테스트가 시작되면 화면이 바뀌어도 계속 돈다. 계산·메모리 값을 끊임없이 검산해 하나라도
    ///    틀리면 불합격, 경과 시간·오류 수·클럭 변화·최고 온도를 함께 알려 준다.
    ///    3D 부하(그래픽카드)는 전용 프로그램이 필요해 검증된 외부 도구(OCCT·FurMark)로 보낸다.
    /// </summary>
    public class MonitorView : ToolView
    {
        #region 라이브 모니터

        // 1초마다 한 줄: S|CPU%|성능%|기본MHz|코어별(,로 구분)|메모리%|사용GB|총GB|GPU3D%
        // 이 프로그램이 끝나면 측정 스크립트도 스스로 끝난다 — 떠다니는 측정기 금지.
        private const string Ps =
"$ErrorActionPreference='SilentlyContinue'\n" +
"$ProgressPreference='SilentlyContinue'\n" +
"try { [Console]::OutputEncoding=[Text.Encoding]::UTF8 } catch { }\n" +
"$ownerId = __PID__\n" +
"$inv = [Globalization.CultureInfo]::InvariantCulture\n" +
"$base = 0\n" +
"try { $base = [int]((Get-CimInstance Win32_Processor -EA Stop | Select-Object -First 1).MaxClockSpeed) } catch { }\n" +
"$useInfo = $true; $infoFail = 0; $gpuOk = $true; $gpuFail = 0\n" +
"while ($true) {\n" +
"  $sw = [Diagnostics.Stopwatch]::StartNew()\n" +
"  if (-not (Get-Process -Id $ownerId -EA SilentlyContinue)) { break }\n" +
"  $cpu = -1; $perf = -1; $cores = ''; $map = @{}\n" +
"  if ($useInfo) {\n" +
"    try {\n" +
"      $rows = @(Get-CimInstance Win32_PerfFormattedData_Counters_ProcessorInformation -EA Stop)\n" +
"      if ($rows.Count -eq 0) { throw 'none' }\n" +
"      foreach ($r in $rows) {\n" +
"        $u = $r.PercentProcessorUtility\n" +
"        if ($null -eq $u) { $u = $r.PercentProcessorTime }\n" +
"        $u = [int]$u; if ($u -gt 100) { $u = 100 }\n" +
"        $n = [string]$r.Name\n" +
"        if ($n -eq '_Total') { $cpu = $u; if ($null -ne $r.PercentProcessorPerformance) { $perf = [int]$r.PercentProcessorPerformance } }\n" +
"        elseif ($n -notlike '*_Total') { $p = $n.Split(','); if ($p.Count -eq 2) { $map[([int]$p[0]) * 1000 + [int]$p[1]] = $u } }\n" +
"      }\n" +
"      $infoFail = 0\n" +
"    } catch { $infoFail++; if ($infoFail -ge 3) { $useInfo = $false } }\n" +
"  }\n" +
"  if (-not $useInfo) {\n" +
"    try {\n" +
"      foreach ($r in @(Get-CimInstance Win32_PerfFormattedData_PerfOS_Processor -EA Stop)) {\n" +
"        $u = [int]$r.PercentProcessorTime; $n = [string]$r.Name\n" +
"        if ($n -eq '_Total') { $cpu = $u } elseif ($n -match '^\\d+$') { $map[[int]$n] = $u }\n" +
"      }\n" +
"    } catch { }\n" +
"  }\n" +
"  if ($map.Count -gt 0) { $cores = (($map.Keys | Sort-Object | ForEach-Object { $map[$_] }) -join ',') }\n" +
"  $mp = -1; $mu = '0'; $mt = '0'\n" +
"  try {\n" +
"    $os = Get-CimInstance Win32_OperatingSystem -EA Stop\n" +
"    $t = [double]$os.TotalVisibleMemorySize; $f = [double]$os.FreePhysicalMemory\n" +
"    if ($t -gt 0) { $mp = [int][math]::Round(($t - $f) * 100 / $t); $mu = (($t - $f) / 1048576).ToString('0.0', $inv); $mt = ($t / 1048576).ToString('0.0', $inv) }\n" +
"  } catch { }\n" +
"  $gpu = -1\n" +
"  if ($gpuOk) {\n" +
"    try {\n" +
"      $eng = @(Get-CimInstance -Query 'SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine WHERE Name LIKE ''%engtype_3D%''' -EA Stop)\n" +
"      $g = @{}\n" +
"      foreach ($e in $eng) {\n" +
"        $k = 'x'; if (([string]$e.Name) -match 'luid_(0x[0-9A-Fa-f]+_0x[0-9A-Fa-f]+)') { $k = $Matches[1] }\n" +
"        $g[$k] = [double]$g[$k] + [double]$e.UtilizationPercentage\n" +
"      }\n" +
"      $top = 0; foreach ($v in $g.Values) { if ($v -gt $top) { $top = $v } }\n" +
"      $gpu = [int][math]::Round($top); if ($gpu -gt 100) { $gpu = 100 }\n" +
"    } catch { $gpuFail++; if ($gpuFail -ge 3) { $gpuOk = $false } }\n" +
"  }\n" +
"  [Console]::Out.WriteLine('S|' + $cpu + '|' + $perf + '|' + $base + '|' + $cores + '|' + $mp + '|' + $mu + '|' + $mt + '|' + $gpu)\n" +
"  [Console]::Out.Flush()\n" +
"  $ms = 1000 - [int]$sw.ElapsedMilliseconds; if ($ms -lt 50) { $ms = 50 }\n" +
"  Start-Sleep -Milliseconds $ms\n" +
"}\n";

        /// <summary>
        /// One parsed script line. Cpu, Perf, MemPct and Gpu arrive as -1 when the script could not
        /// read them and BaseMhz as 0; any field that fails to parse becomes NaN.
        /// </summary>
        private class Sample
        {
            public float Cpu, Perf, BaseMhz, MemPct, MemUsed, MemTotal, Gpu;
            /// <summary>
            /// Per-logical-core utilisation in the script's sorted key order. It is empty when no
            /// per-core rows were read, and entries that fail to parse are stored as 0.
            /// </summary>
            public float[] Cores;
        }

        /// <summary>
        /// One CSV row from the GPU query tool, one row per GPU. Each field is NaN when its column
        /// did not parse. OnSample divides MemUsed and MemTotal by 1024 to show GB.
        /// </summary>
        private class Nv
        {
            public float Temp, Util, Clock, Power, MemUsed, MemTotal, Fan;
        }

        /// <summary>
        /// Holds every tile and chart. LayoutDash sets their bounds by hand on each resize instead
        /// of using docking.
        /// </summary>
        private readonly DashPanel dash = new DashPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 10) };
        private readonly Banner banner = new Banner();
        private readonly StatTile tCpu = new StatTile("CPU 사용률");
        private readonly StatTile tClock = new StatTile("CPU 클럭");
        private readonly StatTile tMem = new StatTile("메모리 사용");
        private readonly StatTile tGpu = new StatTile("GPU 사용률");
        private readonly StatTile tTemp = new StatTile("GPU 온도");
        private readonly StatTile tTime = new StatTile("경과 시간");
        private readonly LineChart cCpu = new LineChart("CPU 사용률", "%", 100f);
        private readonly LineChart cClock = new LineChart("CPU 클럭", "MHz", 0f) { MinRange = 1000f };
        private readonly LineChart cMem = new LineChart("메모리 사용률", "%", 100f);
        private readonly LineChart cGpuUse = new LineChart("GPU 사용률", "%", 100f);
        private readonly LineChart cGpuTemp = new LineChart("GPU 온도", "°C", 100f) { NoData = "정보 없음 (NVIDIA만 지원)" };
        private readonly LineChart cGpuPow = new LineChart("GPU 전력", "W", 0f) { MinRange = 50f, NoData = "정보 없음 (NVIDIA만 지원)" };
        private readonly CoreBars cores = new CoreBars();
        private readonly ComboBox cboMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, Margin = new Padding(0, 4, 8, 0) };
        private readonly ComboBox cboTime = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Margin = new Padding(0, 4, 8, 0) };
        private readonly Button btnStart;
        private readonly Button btnStop;
        /// <summary>
        /// Calls Tick every 500 ms to refresh the elapsed-time tile and the banner and to check for
        /// stalls. It runs only between StartSampling and StopSampling or SamplerDied giving up.
        /// </summary>
        private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer { Interval = 500 };
        /// <summary>
        /// Guards the handoff of `proc` between SamplerLoop, which stores the process, and
        /// StopSampling, which takes it and kills it.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// Reset on each StartSampling, so the elapsed tile counts from the current activation.
        /// </summary>
        private DateTime monStart = DateTime.Now;
        /// <summary>
        /// Updated by every sample. Tick compares it with the clock to warn after 15 s of silence.
        /// </summary>
        private DateTime lastSampleAt = DateTime.Now;
        /// <summary>
        /// Time the last GPU rows were published. OnSample ignores `nv` once it is 8 s old or
        /// older.
        /// </summary>
        private DateTime nvAt = DateTime.MinValue;
        /// <summary>
        /// Sampling generation. Each thread captures the value it was started with and stops once
        /// it differs.
        /// </summary>
        private volatile int gen;
        /// <summary>
        /// Read and written on the UI thread only: UpdateActive, StartSampling, StopSampling and
        /// SamplerDied.
        /// </summary>
        private bool sampling;
        private Process proc;
        /// <summary>
        /// Restart budget used by SamplerDied. UpdateActive resets it on each fresh activation.
        /// </summary>
        private int restarts;
        private bool stallWarned;
        private Nv[] nv;
        /// <summary>
        /// Scratch buffer refilled before each GPU chart Push. OnSample reallocates it when the
        /// number of series changes.
        /// </summary>
        private float[] gpuBuf = new float[1];

        // ── 부하 테스트 상태
        private static readonly int[] Durations = { 60, 300, 600, 1800, 0 };
        /// <summary>
        /// Polled by the workers on every loop. It is set after the controller's wait ends, and
        /// also on app exit or dispose.
        /// </summary>
        private volatile bool stStop;
        private bool stRunning;
        private DateTime stStart;
        /// <summary>
        /// stSeconds 0 means no time limit, taken from the last Durations entry.
        /// </summary>
        private int stMode, stSeconds;
        /// <summary>
        /// Incremented with Interlocked by the worker threads. errLogged counts only the logged
        /// messages, so ErrLog can cap the log.
        /// </summary>
        private int cpuErr, memErr, errLogged;
        private long cpuIters, memPasses, memBytes;
        /// <summary>
        /// Set by StopStress, OnAppExit or Dispose to wake the controller before its timeout.
        /// FinishStress closes it.
        /// </summary>
        private ManualResetEvent stEvt;
        private Color lastColor = Dk.Teal;
        private string lastResult;
        /// <summary>
        /// Effective CPU MHz collected once per sample while a test runs, for the start-versus-end
        /// comparison in FinishStress.
        /// </summary>
        private readonly List<float> stClock = new List<float>();
        private float stMaxTemp;
        #endregion

        /// <summary>
        /// Builds a three-row layout: a 96 px control strip, the dashboard that fills the rest, and
        /// a 96 px log card. Sampling is not started here; UpdateActive starts it once the handle
        /// exists and the view is visible.
        /// </summary>
        public MonitorView()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var ctrl = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true, Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12, 10, 12, 4), Margin = new Padding(0, 0, 10, 10) };
            cboMode.Items.AddRange(new object[] { "CPU (전체 스레드)", "CPU+메모리", "메모리" });
            cboMode.SelectedIndex = 0;
            // Item order matches Durations index for index, so "무제한" maps to 0 (no timeout) and
            // the default index 1 maps to 300 s.
            cboTime.Items.AddRange(new object[] { "1분", "5분", "10분", "30분", "무제한" });
            cboTime.SelectedIndex = 1;
            btnStart = Brand.MakeButton("시작", true); btnStart.Click += (s, e) => StartStress();
            // Stays disabled until StartStress enables it.
            btnStop = Brand.MakeButton("중지", false); btnStop.Enabled = false; btnStop.Click += (s, e) => StopStress("사용자가 중지");
            var save = Brand.MakeButton("그래프 저장", false); save.Click += (s, e) => SaveGraph();
            var gpu = Brand.MakeButton("GPU 부하 테스트 (외부)", false); gpu.Click += (s, e) => OpenGpuTool();
            ctrl.Controls.Add(new Label { Text = "부하 테스트", AutoSize = true, Font = Brand.F(9.5f, FontStyle.Bold), Margin = new Padding(0, 8, 8, 0) });
            ctrl.Controls.AddRange(new Control[] { cboMode, cboTime, btnStart, btnStop, save, gpu });
            // The break after the GPU button puts the hint label on a line of its own.
            ctrl.SetFlowBreak(gpu, true);
            var hint = Hint("부하 테스트는 계산·메모리 값을 계속 검산해서 오류가 1건이라도 나오면 불합격입니다 " +
                "(과열·불안정한 오버클럭·불량 메모리 의심). 그래픽카드 3D 부하는 전용 프로그램(OCCT·FurMark)이 필요해서 " +
                "[GPU 부하 테스트 (외부)]로 엽니다. GPU 온도·전력은 NVIDIA만 표시됩니다.", 840);
            hint.Margin = new Padding(0, 6, 0, 0);
            ctrl.Controls.Add(hint);
            layout.Controls.Add(ctrl, 0, 0);

            dash.Controls.AddRange(new Control[] { banner, tCpu, tClock, tMem, tGpu, tTemp, tTime, cCpu, cClock, cores, cMem, cGpuUse, cGpuTemp, cGpuPow });
            dash.Resize += (s, e) => LayoutDash();
            layout.Controls.Add(dash, 0, 1);
            layout.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(layout);

            // Placeholder text shown until the first sample or GPU rows arrive.
            tTemp.Set("—", "", "측정 준비 중", -1f, Dk.Muted);
            tGpu.Set("—", "", "측정 준비 중", -1f, Dk.Muted);
            UpdateBanner();
            uiTimer.Tick += (s, e) => Tick();
            // Stops any stress test and kills the script on exit even if the view is never
            // disposed. Dispose unsubscribes it.
            Application.ApplicationExit += OnAppExit;
            Load += (s, e) => { Log("실시간 모니터: 1초마다 CPU·메모리·그래픽 상태를 측정합니다. 다른 메뉴로 이동하면 측정을 멈춥니다 (부하 테스트 중에는 계속)."); LayoutDash(); };
        }

        /// <summary>
        /// Example with a client width of 1020: w is 1000, so tile 0 spans x 10..170 (width 160)
        /// and tile 1 starts at 178. Every pair of tiles is exactly `gap` apart, and the last tile
        /// ends at m + w because (w + gap) * 6 / 6 - gap equals w.
        /// </summary>
        private void LayoutDash()
        {
            const int m = 10, gap = 8;
            int w = dash.ClientSize.Width - m * 2, h = dash.ClientSize.Height - m * 2;
            if (w < 200 || h < 200) return; // 컨테이너 붕괴 방지 — 최소치를 밑도는 레이아웃은 버린다
            dash.SuspendLayout();

            banner.SetBounds(m, m, w, 38);
            int y = m + 38 + gap;
            // 타일 6개를 나눗셈 경계로 나눠 가로폭이 전부 채워지게 한다
            const int th = 78;
            var tiles = new[] { tCpu, tClock, tMem, tGpu, tTemp, tTime };
            for (int i = 0; i < 6; i++)
            {
                int x0 = m + (w + gap) * i / 6, x1 = m + (w + gap) * (i + 1) / 6 - gap;
                tiles[i].SetBounds(x0, y, x1 - x0, th);
            }
            y += th + gap;

            int rem = m + h - y;
            // The space under the tiles becomes two equal chart rows plus a GPU row. The GPU row
            // takes rem2, so it absorbs any pixels lost to the integer division.
            int row = (rem - gap * 2) / 3;
            int colA = (w - gap) / 2;
            cCpu.SetBounds(m, y, colA, row);
            // The right column is w - colA - gap wide, so an odd pixel goes to it and the row
            // still fills w.
            cClock.SetBounds(m + colA + gap, y, w - colA - gap, row);
            y += row + gap;
            cores.SetBounds(m, y, colA, row);
            cMem.SetBounds(m + colA + gap, y, w - colA - gap, row);
            y += row + gap;
            int rem2 = m + h - y;
            int col3 = (w - gap * 2) / 3;
            cGpuUse.SetBounds(m, y, col3, rem2);
            cGpuTemp.SetBounds(m + (col3 + gap), y, col3, rem2);
            // The last GPU chart takes the remaining width, so the three charts end exactly at m +
            // w.
            cGpuPow.SetBounds(m + (col3 + gap) * 2, y, w - (col3 + gap) * 2, rem2);
            dash.ResumeLayout();
        }

        // ── 공통: 다시 그리기·종료는 핸들이 살아 있을 때만 (화면을 닫아도 스레드를 남기지 않는다)
        private void Post(Action a)
        {
            // Callbacks from background threads are dropped once the handle is gone. A BeginInvoke
            // failure, such as the handle being destroyed after the check, is swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch { }
        }

        /// <summary>
        /// Negative input is clamped to 0. Under an hour the format is "mm:ss", so 125 gives
        /// "02:05"; from an hour up it is "h:mm:ss", so 3725 gives "1:02:05".
        /// </summary>
        private static string Mmss(double sec)
        {
            int t = (int)Math.Max(0, sec);
            return t >= 3600
                ? (t / 3600) + ":" + ((t / 60) % 60).ToString("00") + ":" + (t % 60).ToString("00")
                : (t / 60).ToString("00") + ":" + (t % 60).ToString("00");
        }

        // 측정은 화면이 실제로 보이는 동안만 돈다 — 다른 메뉴·트레이·백그라운드에서는 PowerShell을 띄우지 않는다.
        // (부하 테스트 중에는 화면이 보이지 않아도 계속 측정한다)
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            UpdateActive();
        }
        /// <summary>
        /// A change of parent, visibility or handle state each re-evaluates whether sampling should
        /// run.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateActive(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateActive(); }

        /// <summary>
        /// Wakes the stress controller and kills the sampling script while the process is exiting.
        /// </summary>
        private void OnAppExit(object s, EventArgs e)
        {
            stStop = true;
            if (stEvt != null) { try { stEvt.Set(); } catch { } }
            StopSampling();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cleanup here mirrors OnAppExit, so a disposed view leaves no running controller
                // or script.
                Application.ApplicationExit -= OnAppExit;
                stStop = true;
                if (stEvt != null) { try { stEvt.Set(); } catch { } }
                StopSampling();
                uiTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void UpdateActive()
        {
            // Sampling is wanted while the view is alive and has a handle, and either a stress
            // test runs or the view is parented and visible. A running test therefore keeps
            // sampling on in another menu.
            bool want = !IsDisposed && !Disposing && IsHandleCreated && (stRunning || (Parent != null && Visible));
            if (want && !sampling)
            {
                // A fresh activation gets the full restart budget back.
                restarts = 0;
                StartSampling();
            }
            else if (!want && sampling)
            {
                StopSampling();
            }
        }

        /// <summary>
        /// Does nothing if sampling is already on. The new `gen` value is captured by both threads,
        /// which are background threads and do not keep the process alive.
        /// </summary>
        private void StartSampling()
        {
            if (sampling) return;
            sampling = true;
            stallWarned = false;
            int g = ++gen;
            monStart = lastSampleAt = DateTime.Now;
            uiTimer.Start();
            new Thread(() => SamplerLoop(g)) { IsBackground = true, Name = "DrasarioMonitorSampler" }.Start();
            new Thread(() => NvLoop(g)) { IsBackground = true, Name = "DrasarioMonitorNv" }.Start();
        }

        private void StopSampling()
        {
            sampling = false;
            // Incrementing `gen` makes every running sampler and GPU thread, and every callback
            // still queued, see a stale generation.
            gen++;
            try { uiTimer.Stop(); } catch { }
            Process p;
            // The process is taken under the lock and killed outside it. Killing ends the script's
            // output, so SamplerLoop's ReadLine returns null and that thread exits.
            lock (sync) { p = proc; proc = null; }
            Kill(p);
        }

        private static void Kill(Process p)
        {
            if (p == null) return;
            // HasExited and Kill can throw for a process that is already gone; such errors are
            // ignored.
            try { if (!p.HasExited) p.Kill(); } catch { }
        }

        private static void TryDelete(string f) { if (f != null) try { File.Delete(f); } catch { } }

        /// <summary>
        /// Writes the script to a uniquely named file with this process's id in place of __PID__,
        /// so the script's loop ends once this process is gone. It then runs the script in a hidden
        /// PowerShell with redirected output and handles one line per second.
        /// </summary>
        private void SamplerLoop(int g)
        {
            string script = null;
            Process p = null;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "scripts");
                Directory.CreateDirectory(dir);
                script = Path.Combine(dir, "drasario_mon_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps1");
                File.WriteAllText(script, Ps.Replace("__PID__", Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)), new System.Text.UTF8Encoding(true));
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
                p = Process.Start(psi);
                bool dead;
                // If StopSampling ran while the process was starting, `gen` has changed: the
                // process is not stored, no line is read, and the finally block kills it.
                lock (sync)
                {
                    dead = gen != g;
                    if (!dead) proc = p;
                }
                string line;
                bool first = true;
                while (!dead && (line = p.StandardOutput.ReadLine()) != null)
                {
                    if (gen != g) break;
                    // Once the first line arrives, PowerShell has already loaded the script, so
                    // the file can be deleted.
                    if (first) { first = false; TryDelete(script); script = null; }
                    var s = Parse(line);
                    // The UI-thread callback checks `gen` again because it may run after a stop.
                    if (s != null) Post(() => { if (gen == g) OnSample(s); });
                }
            }
            catch (Exception ex)
            {
                if (gen == g) Log("✗ 측정을 시작하지 못했습니다: " + ex.Message);
            }
            finally
            {
                Kill(p);
                TryDelete(script);
                // `proc` is cleared only if it is still this process, so a newer session's process
                // is not dropped.
                lock (sync) { if (proc == p) proc = null; }
                if (p != null) try { p.Dispose(); } catch { }
            }
            // Reaching here with a current `gen` means the output ended without a stop request, so
            // the script died. SamplerDied decides whether to restart.
            if (gen == g) Post(() => SamplerDied(g));
        }

        /// <summary>
        /// Clears `sampling` first so StartSampling's guard passes. Up to two restarts are allowed
        /// per activation; on the third death it stops the timer and stays off until UpdateActive
        /// starts sampling again.
        /// </summary>
        private void SamplerDied(int g)
        {
            if (gen != g || !sampling) return;
            sampling = false;
            if (++restarts <= 2)
            {
                Log("⚠ 측정 프로세스가 종료되어 다시 시작합니다.");
                StartSampling();
            }
            else
            {
                uiTimer.Stop();
                Log("✗ 센서 값을 읽을 수 없습니다. 백신이 PowerShell 을 막고 있는지 확인한 뒤 다른 메뉴에 갔다가 다시 열어 주세요.");
                UpdateBanner();
            }
        }

        /// <summary>
        /// Parses with the invariant culture after trimming, which also removes the spaces and
        /// carriage returns in the tool's CSV. Anything that does not parse becomes NaN.
        /// </summary>
        private static float F(string s)
        {
            float v;
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : float.NaN;
        }

        /// <summary>
        /// Lines with fewer than nine fields or without a leading "S" are ignored. Example:
        /// "S|37|112|3600|10,64|48|7.7|15.9|5" gives Cpu 37, Perf 112, BaseMhz 3600, Cores [10,
        /// 64], MemPct 48, MemUsed 7.7, MemTotal 15.9 and Gpu 5.
        /// </summary>
        private static Sample Parse(string line)
        {
            var p = line.Split('|');
            if (p.Length < 9 || p[0] != "S") return null;
            var s = new Sample { Cpu = F(p[1]), Perf = F(p[2]), BaseMhz = F(p[3]), MemPct = F(p[5]), MemUsed = F(p[6]), MemTotal = F(p[7]), Gpu = F(p[8]) };
            var parts = p[4].Length == 0 ? new string[0] : p[4].Split(',');
            s.Cores = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++) { float v = F(parts[i]); s.Cores[i] = float.IsNaN(v) ? 0f : v; }
            return s;
        }

        /// <summary>
        /// Looks for the query tool in System32, then Sysnative (the 64-bit system folder as seen
        /// from a 32-bit process), then Program Files. Without it the thread ends and GPU
        /// temperature and power stay empty. Otherwise it polls every 2 s with a 5 s timeout until
        /// `gen` changes or five polls in a row give no usable row.
        /// </summary>
        private void NvLoop(int g)
        {
            string exe = null;
            try
            {
                string w = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string[] cands = { Path.Combine(w, "System32", "nvidia-smi.exe"), Path.Combine(w, "Sysnative", "nvidia-smi.exe"),
                    Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe") };
                foreach (var c in cands) if (File.Exists(c)) { exe = c; break; }
            }
            catch { }
            if (exe == null) return; // NVIDIA가 아니면 끝
            int fail = 0;
            while (gen == g && fail < 5)
            {
                var r = Sys.Run(exe, "--query-gpu=temperature.gpu,utilization.gpu,clocks.gr,power.draw,memory.used,memory.total,fan.speed --format=csv,noheader,nounits", 5000);
                var list = new List<Nv>();
                if (r.Ok)
                    foreach (var line in r.Output.Split('\n'))
                    {
                        var p = line.Split(',');
                        // Skips rows with fewer than seven columns and rows where neither
                        // temperature nor utilisation parses, such as an empty trailing line.
                        if (p.Length < 7 || (float.IsNaN(F(p[1])) && float.IsNaN(F(p[0])))) continue;
                        list.Add(new Nv { Temp = F(p[0]), Util = F(p[1]), Clock = F(p[2]), Power = F(p[3]), MemUsed = F(p[4]), MemTotal = F(p[5]), Fan = F(p[6]) });
                    }
                if (list.Count == 0) fail++;
                else
                {
                    fail = 0;
                    var arr = list.ToArray();
                    // The array and its timestamp are published on the UI thread, which is the
                    // only thread that reads them.
                    Post(() => { if (gen == g) { nv = arr; nvAt = DateTime.Now; } });
                }
                // Sleeping in 200 ms slices lets a stop be noticed within about 200 ms instead of
                // a full two seconds.
                for (int i = 0; i < 10 && gen == g; i++) Thread.Sleep(200); // 2초 간격, 빠르게 끊긴다
            }
        }

        /// <summary>
        /// Runs on the UI thread for each parsed line. Effective MHz is base × performance / 100:
        /// base 3600 with Perf 112 gives 4032, Perf -1 falls back to 3600, and base 0 gives NaN (no
        /// data).
        /// </summary>
        private void OnSample(Sample s)
        {
            lastSampleAt = DateTime.Now;
            stallWarned = false;
            bool has = s.Cpu >= 0;
            float mhz = s.BaseMhz > 0 ? (s.Perf > 0 ? s.BaseMhz * s.Perf / 100f : s.BaseMhz) : float.NaN;
            // Falls back to Environment.ProcessorCount when the script sent no per-core values.
            string coreSub = s.Cores.Length > 0 ? "논리 코어 " + s.Cores.Length + "개" : "논리 코어 " + Environment.ProcessorCount + "개";

            tCpu.Set(has ? s.Cpu.ToString("0") : "정보 없음", has ? "%" : "", coreSub, has ? s.Cpu / 100f : -1f, has ? Dk.Load(s.Cpu) : Dk.Muted);
            if (float.IsNaN(mhz))
                tClock.Set("정보 없음", "", "", -1f, Dk.Muted);
            else tClock.Set(mhz.ToString("0"), "MHz",
                s.Perf > 0 ? "기본 " + s.BaseMhz.ToString("0") + " MHz의 " + s.Perf.ToString("0") + "%" : "기본 클럭 (실시간 값 없음)",
                -1f, s.Perf > 0 && s.Perf < 70 && s.Cpu > 80 ? Dk.Amber : Dk.Cyan);
            if (s.MemPct >= 0)
                tMem.Set(s.MemPct.ToString("0"), "%", s.MemUsed.ToString("0.0") + " / " + s.MemTotal.ToString("0.0") + " GB", s.MemPct / 100f, Dk.Load(s.MemPct));
            else tMem.Set("정보 없음", "", "", -1f, Dk.Muted);

            cCpu.Push(has ? s.Cpu : float.NaN);
            cClock.Push(mhz);
            cMem.Push(s.MemPct >= 0 ? s.MemPct : float.NaN);
            cores.Set(s.Cores);

            // GPU 온도·전력은 NVIDIA 전용 — 없으면 비워서 차트에 "정보 없음"으로 드러낸다
            Nv[] n = nv != null && (DateTime.Now - nvAt).TotalSeconds < 8 ? nv : null;
            // GPU rows from the query tool are used only if posted less than 8 s ago. Otherwise
            // the script's 3D-engine utilisation is shown and the temperature and power charts get
            // NaN.
            if (n != null)
            {
                // At most four GPUs are charted. Series get names only when there is more than
                // one.
                int gpus = Math.Min(n.Length, 4);
                // Series are reset only when the GPU count changes, and gpuBuf is resized to match
                // because all three charts are pushed from it.
                if (cGpuUse.SeriesCount != gpus)
                {
                    var names = new string[gpus];
                    for (int i = 0; i < gpus; i++) names[i] = gpus > 1 ? "GPU" + i : "";
                    cGpuUse.SetSeries(names); cGpuTemp.SetSeries(names); cGpuPow.SetSeries(names);
                    gpuBuf = new float[gpus];
                }
                for (int i = 0; i < gpus; i++) gpuBuf[i] = n[i].Util; cGpuUse.Push(gpuBuf);
                for (int i = 0; i < gpus; i++) gpuBuf[i] = n[i].Temp; cGpuTemp.Push(gpuBuf);
                for (int i = 0; i < gpus; i++) gpuBuf[i] = n[i].Power; cGpuPow.Push(gpuBuf);
                var p = n[0];
                float tmax = 0;
                // The hottest value covers every GPU row, not only the charted ones. NaN
                // temperatures fail the comparison, so tmax stays 0 and the tile shows "—".
                foreach (var x in n) if (x.Temp > tmax) tmax = x.Temp;
                // The peak temperature is recorded only while a stress test runs; StartStress
                // resets it to 0.
                if (stRunning && tmax > stMaxTemp) stMaxTemp = tmax;
                // The tile shows the first GPU's utilisation and VRAM.
                tGpu.Set(float.IsNaN(p.Util) ? "—" : p.Util.ToString("0"), "%", "VRAM " + (p.MemUsed / 1024f).ToString("0.0") + " / " + (p.MemTotal / 1024f).ToString("0.0") + " GB",
                    float.IsNaN(p.Util) ? -1f : p.Util / 100f, float.IsNaN(p.Util) ? Dk.Muted : Dk.Load(p.Util));
                string extra = (float.IsNaN(p.Power) ? "" : p.Power.ToString("0") + " W") +
                               (float.IsNaN(p.Fan) ? "" : " · 팬 " + p.Fan.ToString("0") + "%") +
                               (float.IsNaN(p.Clock) ? "" : " · " + p.Clock.ToString("0") + " MHz");
                // 85 °C and up is red, 75 °C and up amber, anything lower cyan.
                tTemp.Set(float.IsNaN(tmax) || tmax <= 0 ? "—" : tmax.ToString("0"), "°C", extra.TrimStart(' ', '·'),
                    tmax / 100f, tmax >= 85 ? Dk.Red : tmax >= 75 ? Dk.Amber : Dk.Cyan);
            }
            else
            {
                bool hg = s.Gpu >= 0;
                // Switches back to one unnamed series if a multi-GPU layout was active before.
                if (cGpuUse.SeriesCount != 1)
                {
                    var names = new[] { "" };
                    cGpuUse.SetSeries(names); cGpuTemp.SetSeries(names); cGpuPow.SetSeries(names); gpuBuf = new float[1];
                }
                cGpuUse.Push(hg ? s.Gpu : float.NaN);
                cGpuTemp.Push(float.NaN);
                cGpuPow.Push(float.NaN);
                tGpu.Set(hg ? s.Gpu.ToString("0") : "정보 없음", hg ? "%" : "", hg ? "3D 엔진 기준" : "", hg ? s.Gpu / 100f : -1f, hg ? Dk.Load(s.Gpu) : Dk.Muted);
                tTemp.Set("정보 없음", "", "NVIDIA 그래픽만 지원", -1f, Dk.Muted);
            }

            // One clock value is added per sample, roughly one per second, and only during a test
            // with a known clock.
            if (stRunning && !float.IsNaN(mhz)) stClock.Add(mhz);
        }

        /// <summary>
        /// Warns once per stall: both OnSample and StartSampling clear stallWarned.
        /// </summary>
        private void Tick()
        {
            tTime.Set(Mmss((DateTime.Now - monStart).TotalSeconds), "", "모니터링 시작 " + monStart.ToString("HH:mm:ss"), -1f, Dk.Cyan);
            UpdateBanner();
            if (sampling && !stallWarned && (DateTime.Now - lastSampleAt).TotalSeconds > 15)
            {
                stallWarned = true;
                Log("⚠ 15초 동안 센서 값이 들어오지 않았습니다. PC가 매우 바쁘거나 PowerShell 이 막혀 있을 수 있습니다.");
            }
        }

        /// <summary>
        /// Priority order: a running test, then the last test result, then the idle text. Error
        /// counts use VolatileRead because the workers write them with Interlocked.
        /// </summary>
        private void UpdateBanner()
        {
            if (stRunning)
            {
                int errs = Thread.VolatileRead(ref cpuErr) + Thread.VolatileRead(ref memErr);
                double el = (DateTime.Now - stStart).TotalSeconds;
                string sub = Mmss(el) + (stSeconds > 0 ? " / " + Mmss(stSeconds) : " (무제한)");
                if (errs > 0) banner.Set("✗ 오류 발견 " + errs + "건 — 테스트 진행 중", sub, Dk.Red);
                else banner.Set("부하 테스트 진행 중 · " + cboMode.Items[stMode] + " · 오류 0건", sub, Dk.Amber);
            }
            else if (lastResult != null)
            {
                banner.Set(lastResult, "", lastColor);
            }
            else
            {
                banner.Set(sampling || !IsHandleCreated ? "실시간 모니터링 중 — 부하 테스트는 위에서 [시작]" : "측정 중지됨", "", Dk.Teal);
            }
        }

        #region 부하 테스트

        /// <summary>
        /// Field order and types follow the Win32 structure; dwLength must be set to its size
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX s);

        /// <summary>
        /// Returns available physical memory in bytes, or 1 GiB if the call fails or throws.
        /// </summary>
        private static long FreeRam()
        {
            try
            {
                var ms = new MEMORYSTATUSEX();
                ms.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                if (GlobalMemoryStatusEx(ref ms)) return (long)ms.ullAvailPhys;
            }
            catch { }
            return 1L << 30;
        }

        /// <summary>
        /// All counters and the clock list are reset before the controller thread starts. The event
        /// is passed by value, so the controller waits on this run's event even after stEvt is
        /// nulled.
        /// </summary>
        private void StartStress()
        {
            if (stRunning) return;
            int mode = cboMode.SelectedIndex, seconds = Durations[cboTime.SelectedIndex];
            if (!Confirm("부하 테스트를 시작합니다 (" + cboMode.Text + ", " + cboTime.Text + ").\n\n" +
                "· 팬 소음이 커지고 PC가 뜨거워지며 느려집니다.\n" +
                "· 노트북은 반드시 전원 어댑터를 연결하세요.\n" + "· 저장하지 않은 작업은 먼저 저장하세요. (불안정한 PC는 테스트 중 멈추거나 꺼질 수 있습니다)\n" +
                (mode > 0 ? "· 메모리 테스트는 남은 메모리의 절반 이상을 사용합니다.\n" : "") +
                "\n진행할까요?", true)) return;

            stRunning = true;
            stStop = false;
            stMode = mode;
            stSeconds = seconds;
            cpuErr = memErr = errLogged = 0;
            cpuIters = memPasses = memBytes = 0L;
            stClock.Clear();
            stMaxTemp = 0f;
            lastResult = null;
            stStart = DateTime.Now;
            stEvt = new ManualResetEvent(false);
            // The mode and duration boxes stay locked because FinishStress reads stMode and
            // stSeconds to build its report.
            cboTime.Enabled = cboMode.Enabled = false;
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            Log("부하 테스트 시작: " + cboMode.Text + " · " + cboTime.Text + " · 논리 코어 " + Environment.ProcessorCount + "개");
            UpdateActive(); // 측정은 계속 돌아야 한다 (실제 클럭 변화를 보려고)
            UpdateBanner();
            ManualResetEvent evt = stEvt;
            new Thread(() => StressController(mode, seconds, evt)) { IsBackground = true, Name = "DrasarioStressCtl" }.Start();
        }

        // 컨트롤러를 깨워 끝낸다 — 워커 스레드는 한 루프를 마쳐야 멈춘다
        private void StopStress(string why)
        {
            // Ignored when no test runs or a stop is already under way. It only sets the event;
            // the controller sets stStop after waking.
            if (!stRunning || stStop) return;
            Log("부하 테스트 중지 요청 (" + why + ") — 스레드를 정리하는 중…");
            btnStop.Enabled = false;
            try { stEvt.Set(); } catch { }
        }

        /// <summary>
        /// The Interlocked counter gives concurrent workers distinct numbers: messages 1 to 20 are
        /// logged, number 21 logs a notice, and later errors are only counted.
        /// </summary>
        private void ErrLog(string msg)
        {
            int c = Interlocked.Increment(ref errLogged);
            if (c <= 20) Log("✗ " + msg);
            else if (c == 21) Log("✗ 오류가 계속 발생합니다 (이후 기록 생략, 건수는 계속 셉니다).");
        }

        /// <summary>
        /// Reference results come from the same kernel before any worker starts, and all 64 are
        /// computed twice to confirm the results repeat. Thread split with n = 8: mode 0 gives 8
        /// CPU threads, mode 1 gives 4 memory and 4 CPU threads, mode 2 gives 8 memory threads.
        /// With n = 1, mode 1 still runs one of each.
        /// </summary>
        private void StressController(int mode, int seconds, ManualResetEvent evt)
        {
            var workers = new List<Thread>();
            try
            {
                // ── 계산 검산: 기준값은 먼저 계산해 두고, 틀린 값이 하나라도 나오면 불합격
                var seeds = new uint[64];
                var refs = new ulong[64];
                for (int i = 0; i < 64; i++)
                {
                    // The seeds are fixed, so the reference results are the same on every run of
                    // the same kernel.
                    seeds[i] = (uint)(i * 7919 + 1);
                    uint c0;
                    refs[i] = StressKernels.Cpu(seeds[i], out c0);
                    // Only seed 0's hash is compared with a fixed expected value. This checks the
                    // kernel itself before any worker starts.
                    if (i == 0 && c0 != StressKernels.IntRef) { Interlocked.Increment(ref cpuErr); ErrLog("계산 오류: 정수 연산 기준값 불일치 (시작 전 자가 점검)"); }
                }
                for (int i = 0; i < 64; i++)
                {
                    uint c1;
                    if (StressKernels.Cpu(seeds[i], out c1) != refs[i]) { Interlocked.Increment(ref cpuErr); ErrLog("계산 오류: 기준값을 두 번 계산한 결과가 다릅니다 (씨앗 " + seeds[i] + ")"); }
                }

                int n = Environment.ProcessorCount;
                int memThreads = mode == 0 ? 0 : mode == 1 ? Math.Max(1, n / 2) : n;
                int cpuThreads = mode == 2 ? 0 : Math.Max(1, n - memThreads);

                // 메모리 테스트: 남은 메모리의 절반 남짓, 스레드당 최대 1.5GB
                long perThread = 0;
                if (memThreads > 0)
                {
                    // The target is 55 % of free RAM, capped at 900 MiB in a 32-bit process and at
                    // 1.5 GiB per thread. With 8 GiB free and 4 memory threads, the target is
                    // about 4.4 GiB, or 1.1 GiB per thread.
                    long target = (long)(FreeRam() * 0.55);
                    if (IntPtr.Size == 4) target = Math.Min(target, 900L << 20);
                    perThread = Math.Min(target / memThreads, 1536L << 20);
                    Log("  메모리 테스트 목표: 약 " + ((double)(perThread * memThreads) / (1 << 30)).ToString("0.0") + " GB (" + memThreads + "스레드)");
                }

                for (int i = 0; i < cpuThreads; i++)
                {
                    int id = i;
                    workers.Add(new Thread(() => CpuWorker(id, seeds, refs)));
                }
                for (int i = 0; i < memThreads; i++)
                {
                    int id = cpuThreads + i;
                    long b = perThread;
                    workers.Add(new Thread(() => MemWorker(id, b)));
                }
                foreach (var t in workers)
                {
                    t.IsBackground = true;
                    // At below-normal priority, normal-priority threads such as the UI thread are
                    // scheduled ahead of the workers.
                    t.Priority = ThreadPriority.BelowNormal;
                    t.Start();
                }

                // 끝나거나 중지 요청이 오면 풀려난다
                evt.WaitOne(seconds > 0 ? seconds * 1000 : -1);
            }
            catch (Exception ex)
            {
                Log("✗ 부하 테스트 오류: " + ex.Message);
            }
            // Reached after the timeout, a stop, or an exception. Each worker gets up to 20 s to
            // finish its current loop, and the forced collections free the memory chunks before
            // the report.
            stStop = true;
            foreach (var t in workers) { try { t.Join(20000); } catch { } }
            workers.Clear();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Post(FinishStress);
        }

        /// <summary>
        /// Each thread starts at seed index id * 5, so thread 3 starts at index 15, then cycles
        /// through all 64 seeds. Any result that differs from the precomputed reference counts as
        /// one calculation error.
        /// </summary>
        private void CpuWorker(int id, uint[] seeds, ulong[] refs)
        {
            try
            {
                int offset = id * 5;
                while (!stStop)
                {
                    uint hash;
                    int k = (offset++) % seeds.Length;
                    if (StressKernels.Cpu(seeds[k], out hash) != refs[k])
                    {
                        Interlocked.Increment(ref cpuErr);
                        ErrLog("계산 오류: 스레드 " + id + ", 시작 후 " + Mmss((DateTime.Now - stStart).TotalSeconds) + " (씨앗 " + seeds[k] + ")");
                    }
                    Interlocked.Increment(ref cpuIters);
                }
            }
            catch (Exception ex) { Log("✗ 계산 스레드 " + id + " 중단: " + ex.Message); }
        }

        // 작업 버퍼는 32MB 조각으로 나눠 잡고, 조각마다 패턴을 채운 뒤 따로 검증한다.
        private void MemWorker(int id, long bytes)
        {
            var chunks = new List<ulong[]>();
            try
            {
                // The chunk count is the size divided by 32 MiB, at least 1. For 1.1 GiB it is 35.
                int want = (int)Math.Max(1L, bytes / (32L << 20));

                // 확보할 수 있을 때까지 조각을 쌓는다 (메모리가 부족하면 그 수에서 멈춘다)
                try
                {
                    for (int i = 0; i < want && !stStop; i++) chunks.Add(new ulong[1 << 22]); // 4M×8=32MB
                }
                catch (OutOfMemoryException)
                {
                    // On an allocation failure it also gives back the last chunk it holds, unless
                    // that is the only one, then collects before testing with what remains.
                    if (chunks.Count > 1) chunks.RemoveAt(chunks.Count - 1);
                    GC.Collect();
                    Log("  ⚠ 스레드 " + id + ": 메모리가 부족해서 테스트 크기를 " + (chunks.Count * 32) + " MB로 줄였습니다.");
                }

                if (chunks.Count == 0)
                {
                    Log("  ⚠ 스레드 " + id + ": 메모리를 확보하지 못해 이 스레드는 건너뜁니다.");
                    return;
                }
                // Adds only the bytes actually held, so the report reflects the memory really
                // tested.
                Interlocked.Add(ref memBytes, chunks.Count * (1L << 22) * 8);

                // The thread id and tick count make seeds differ between threads and runs. Fill
                // and Verify must receive the same seed and pattern for each chunk, which is why
                // the same expression is used in both loops.
                ulong seedBase = (ulong)(id + 1) * 0x9E3779B97F4A7C15ul + (ulong)Environment.TickCount;
                int pat = 0;
                while (!stStop)
                {
                    bool alive = true;
                    // All chunks are filled before any is verified, so time passes between writing
                    // and reading each chunk. A stop during filling leaves without verifying, so
                    // half-filled chunks are never counted as errors.
                    for (int i = 0; i < chunks.Count; i++)
                    {
                        if (stStop) { alive = false; break; }
                        StressKernels.Fill(chunks[i], pat, seedBase + (ulong)i * 15111065706836454659ul);
                    }
                    if (!alive) break;
                    for (int i = 0; i < chunks.Count && !stStop; i++)
                    {
                        int first;
                        int bad = StressKernels.Verify(chunks[i], pat, seedBase + (ulong)i * 15111065706836454659ul, out first);
                        if (bad > 0)
                        {
                            Interlocked.Add(ref memErr, bad);
                            ErrLog("메모리 오류: 스레드 " + id + ", 시작 후 " + Mmss((DateTime.Now - stStart).TotalSeconds) +
                                ", 조각 " + i + " 위치 " + first + " (" + bad + "곳 불일치, " + (pat == 0 ? "난수" : pat == 1 ? "이동 1" : "이동 0") + " 패턴)");
                        }
                    }
                    Interlocked.Increment(ref memPasses);
                    // Each pass moves the seed and cycles the pattern through 0, 1 and 2, named in
                    // the log as random, shifting 1 and shifting 0.
                    seedBase += 7146057691288625177ul;
                    pat = (pat + 1) % 3;
                }
            }
            catch (OutOfMemoryException)
            {
                Log("  ⚠ 스레드 " + id + ": 메모리 부족으로 이 스레드를 멈췄습니다.");
            }
            catch (Exception ex) { Log("✗ 메모리 스레드 " + id + " 중단: " + ex.Message); }
            finally { chunks.Clear(); }
        }

        /// <summary>
        /// Runs on the UI thread; the stRunning guard makes a second post do nothing. A run counts
        /// as cut short when it ends more than 2 s before the planned time, so a 300 s test stopped
        /// at 120 s is cut short. Unlimited runs never are.
        /// </summary>
        private void FinishStress()
        {
            if (!stRunning) return;
            stRunning = false;
            double el = (DateTime.Now - stStart).TotalSeconds;
            int ce = cpuErr, me = memErr;
            int total = ce + me;
            bool cut = stSeconds > 0 && el < stSeconds - 2;

            lastResult = total > 0
                ? "✗ 오류 발견 " + total + "건" + (cut ? " (중간에 중지)" : "")
                : cut ? "✓ 중지 전까지 오류 없음 (" + Mmss(el) + " 진행)" : "✓ 합격 — " + Mmss(el) + " 동안 오류 없음";
            lastColor = total > 0 ? Dk.Red : Dk.Green;

            Log((total > 0 ? "✗ 부하 테스트 결과: 오류 " + total + "건 (계산 오류 " + ce + ", 메모리 오류 " + me + ")"
                           : "✓ 부하 테스트 결과: 오류 없음" + (cut ? " (예정 시간 전에 중지)" : " — 합격")));
            Log("  진행 시간 " + Mmss(el) + " · " + cboMode.Items[stMode] +
                " · 계산 검산 " + cpuIters.ToString("N0") + "회" +
                (memBytes > 0 ? " · 메모리 " + ((double)memBytes / (1 << 30)).ToString("0.0") + " GB를 " + memPasses.ToString("N0") + "회 검사" : ""));

            // At least nine samples are needed. With 40 samples, n is 37 and seg 12: a averages
            // indices 3 to 14 and b the last 12. If a is 4000 and b 3400, the drop is 15 % and the
            // warning is logged. The peak includes the skipped samples.
            if (stClock.Count >= 9)
            {
                // 시작 직후 값은 부하가 오르는 중이라 빼고, 앞쪽과 끝쪽 구간(최대 60개씩)의 평균을 비교한다.
                int skip = 3;
                int n = stClock.Count - skip;
                int seg = Math.Min(60, n / 3);
                float mx = 0f, a = 0f, b = 0f;
                foreach (var v in stClock) if (v > mx) mx = v;
                for (int i = 0; i < seg; i++)
                {
                    a += stClock[skip + i];
                    b += stClock[stClock.Count - 1 - i];
                }
                a /= seg; b /= seg;
                float drop = a > 0f ? (1f - b / a) * 100f : 0f;
                Log("  CPU 클럭: 최고 " + mx.ToString("0") + " MHz · 처음 " + a.ToString("0") + " → 마지막 " + b.ToString("0") + " MHz (" +
                    (drop > 0.5f ? "저하 " + drop.ToString("0.0") + "%" : "저하 없음") + ")");
                if (drop >= 15f) Log("  ⚠ 클럭이 15% 이상 떨어졌습니다 — 발열로 인한 성능 제한(스로틀링) 의심. 쿨러·써멀구리스·먼지 청소를 점검하세요.");
            }
            else Log("  CPU 클럭: 측정 값이 부족해서 비교하지 못했습니다.");
            if (stMaxTemp > 0) Log("  GPU 최고 온도 " + stMaxTemp.ToString("0") + "°C");
            if (total > 0)
                Log("  → 오류가 나온 PC는 불안정합니다. CPU 냉각, 오버클럭·XMP 설정, 메모리(슬롯 바꿔 끼우기·1개씩 테스트), 파워를 점검하세요.");

            // After the event is closed and stRunning cleared, UpdateActive stops sampling if the
            // view is no longer visible.
            try { stEvt.Close(); } catch { }
            stEvt = null;
            btnStart.Enabled = true;
            btnStop.Enabled = false;
            cboTime.Enabled = cboMode.Enabled = true;
            UpdateBanner();
            UpdateActive(); // 테스트 중 돌려놨던 측정 프로세스도 함께 정리한다
        }
        #endregion

        #region 그래프 저장 · 외부 도구
        /// <summary>
        /// Renders the dashboard on the UI thread, then saves the PNG on a background thread. That
        /// thread disposes the bitmap. The file goes to a folder under Documents, named by machine
        /// and time, and Explorer opens with it selected.
        /// </summary>
        private void SaveGraph()
        {
            if (dash.Width < 10 || dash.Height < 10) return;
            var bmp = new Bitmap(dash.Width, dash.Height);
            dash.DrawToBitmap(bmp, new Rectangle(0, 0, dash.Width, dash.Height));
            DrawChildren(dash, bmp, Point.Empty);
            string name = "모니터_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
            new Thread(() =>
            {
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "cytanex 진단서");
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, name);
                    bmp.Save(path, ImageFormat.Png);
                    Log("✓ 그래프 저장: " + path);
                    try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
                }
                catch (Exception ex) { Log("✗ 그래프를 저장하지 못했습니다: " + ex.Message); }
                finally { bmp.Dispose(); }
            }) { IsBackground = true }.Start();
        }

        // Mono's DrawToBitmap paints the control alone: its visible children, nested ones too, are
        // drawn at their places, bottom first (on Windows, where they are painted already, the
        // picture stays the same).
        private static void DrawChildren(Control parent, Bitmap bmp, Point at)
        {
            // Offsets add up through the recursion, so nested children land at their positions
            // within the top control's bitmap. Hidden and zero-sized controls are skipped.
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                Control c = parent.Controls[i];
                if (!c.Visible || c.Width < 1 || c.Height < 1) continue;
                var r = new Rectangle(at.X + c.Left, at.Y + c.Top, c.Width, c.Height);
                c.DrawToBitmap(bmp, r);
                DrawChildren(c, bmp, r.Location);
            }
        }

        // 폴더를 읽는 일이라 UI 스레드에서 하지 않는다
        private void OpenGpuTool()
        {
            Log("그래픽카드 부하 테스트 프로그램(OCCT·FurMark)을 찾는 중…");
            new Thread(() =>
            {
                string found = null;
                try
                {
                    var roots = new List<string>();
                    foreach (var v in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
                    {
                        string s = Environment.GetEnvironmentVariable(v);
                        if (!string.IsNullOrEmpty(s) && !roots.Contains(s)) roots.Add(s);
                    }
                    foreach (var root in roots)
                    {
                        foreach (var d in SafeDirs(root))
                        {
                            string low = Path.GetFileName(d).ToLowerInvariant();
                            if (!low.Contains("occt") && !low.Contains("furmark") && !low.Contains("geeks3d")) continue;
                            found = FindExe(d, 3);
                            if (found != null) break;
                        }
                        if (found != null) break;
                    }
                    if (found == null)
                    {
                        foreach (var d in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                                  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") })
                        {
                            try { foreach (var f in Directory.GetFiles(d, "OCCT*.exe")) { found = f; break; } }
                            catch { }
                            if (found != null) break;
                        }
                    }
                }
                catch { }

                Post(() =>
                {
                    if (found != null)
                    {
                        Log("→ " + found + " 실행. 테스트하는 동안 이 화면에서 GPU 온도·사용률 그래프를 함께 보세요.");
                        Sys.OpenShell(found, null);
                    }
                    else
                    {
                        Log("설치된 GPU 테스트 프로그램이 없어 OCCT 내려받기 페이지를 엽니다: https://www.ocbase.com/download  (다른 선택: FurMark https://geeks3d.com/furmark/downloads/ )");
                        Sys.OpenShell("https://www.ocbase.com/download", null);
                    }
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns an empty list on access errors, so one unreadable folder does not end the
        /// search.
        /// </summary>
        private static string[] SafeDirs(string d) { try { return Directory.GetDirectories(d); } catch { return new string[0]; } }

        /// <summary>
        /// Checks the known executable names in this folder before descending. A depth of 3 covers
        /// the folder and three levels below, and the first match in enumeration order wins.
        /// </summary>
        private static string FindExe(string dir, int depth)
        {
            try
            {
                foreach (var n in new[] { "OCCT.exe", "FurMark.exe", "FurMark_GUI.exe" })
                {
                    string p = Path.Combine(dir, n);
                    if (File.Exists(p)) return p;
                }
                if (depth > 0)
                    foreach (var d in SafeDirs(dir))
                    {
                        string r = FindExe(d, depth - 1);
                        if (r != null) return r;
                    }
            }
            catch { }
            return null;
        }
        #endregion
    }
}
