/*
 * Watches motherboard supply voltages, runs a CPU-load drop test on 12V, and reads laptop battery
 * data and 60 days of shutdown and hardware-error events, then turns all of these into one
 * cautious verdict that is shown on screen and can be saved as an HTML report. While the view is
 * visible, Sync keeps one background thread in Work, which opens PowerLhm and reads about every
 * 0.5 s. Work posts each reading to the UI thread, where OnSample files it into Rail entries and
 * updates the list and chart, advances TestTick during a test, and refreshes the verdict. LoadInfo
 * runs one PowerShell script whose pipe-separated lines ParseInfo stores in the battery and event
 * fields. Verdict reads the rail, test, battery and event state, and both UpdateVerdict and Report
 * call it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorneRia {
  // 전원(전압) 점검: 센서에서 읽은 메인보드 전압을 ATX 허용 범위(12V·5V·3.3V ±5%)에 견줘 보여 주고,
  // 짧은 CPU 부하에서 12V 가 얼마나 떨어지는지(=파워가 버티는지) 확인한다.
  //
  // 중요: 프로그램으로는 전압의 "리플(잔물결)"이나 파워의 실제 품질을 측정할 수 없다. 그래서 그런 척을 하지 않고,
  //       측정 가능한 것(평균 전압·허용 범위·부하 시 변화·꺼짐 이력·배터리)만 보여 주고 판정은 보수적으로 한다.
  //       확실한 판정은 파워 테스터기나 멀티미터가 필요하다는 점을 화면·리포트에 밝혔다.
  public class PowerView : ToolView {
    /// <summary>
    /// Builds five table rows: verdict, tools, rails beside the chart, event history, and log
    /// beside battery. Nothing starts reading here; the sensor loop starts only when Sync sees the
    /// view shown, and the PowerShell read starts on the first Load.
    /// </summary>
    public PowerView( IToolModule owner ) {
      module = owner;

      var host = new Panel();
      host.Dock = DockStyle.Fill;
      host.AutoScroll = true;

      var tl = new TableLayoutPanel();
      tl.ColumnCount = 2;
      tl.RowCount = 5;
      tl.Location = new Point( 0, 0 );
      // The 62/38 split matters elsewhere: fit sizes the battery text from 0.38 of the width so it
      // wraps inside the right column.
      tl.ColumnStyles.Add( new ColumnStyle( SizeType.Percent, 62f ) );
      tl.ColumnStyles.Add( new ColumnStyle( SizeType.Percent, 38f ) );
      // The first two rows have fixed heights. The three lower rows share the rest of the table
      // height by percentage, and fit keeps that height at 930 px or more.
      tl.RowStyles.Add( new RowStyle( SizeType.Absolute, 176f ) );
      tl.RowStyles.Add( new RowStyle( SizeType.Absolute, 200f ) );
      tl.RowStyles.Add( new RowStyle( SizeType.Percent, 36f ) );
      tl.RowStyles.Add( new RowStyle( SizeType.Percent, 32f ) );
      tl.RowStyles.Add( new RowStyle( SizeType.Percent, 32f ) );

      // ---- 1행: 종합 판정 ---------------------------------------------------
      var verdictPanel = new FlowLayoutPanel();
      verdictPanel.FlowDirection = FlowDirection.TopDown;
      verdictPanel.WrapContents = false;
      verdictPanel.AutoScroll = true;
      var note = ToolView.Hint( "※ 프로그램으로는 전압의 잔물결(리플)이나 파워의 실제 품질·노후 정도를 잴 수 없습니다. " +
                                "확실한 판정은 파워 테스터기·멀티미터로 재거나, 정상 파워로 바꿔 끼워 증상이 사라지는지 확인해야 합니다.", 760 );
      verdictPanel.Controls.Add( verdictHead );
      verdictPanel.Controls.Add( verdictBody );
      verdictPanel.Controls.Add( note );
      var verdictCard = ToolView.Card( "종합 판정", verdictPanel );
      tl.Controls.Add( verdictCard, 0, 0 );
      tl.SetColumnSpan( verdictCard, 2 );

      // ---- 2행: 도구 --------------------------------------------------------
      var toolPanel = new FlowLayoutPanel();
      toolPanel.FlowDirection = FlowDirection.TopDown;
      toolPanel.WrapContents = false;
      toolPanel.AutoScroll = false;

      var toolRow = new FlowLayoutPanel();
      toolRow.AutoSize = true;
      toolRow.Width = 900;
      toolRow.WrapContents = true;
      btnTest = Brand.MakeButton( TestLabel, true );
      // phase 0 means no test is running, so a click starts one. In the baseline or load phase the
      // same button aborts the test and logs the reason.
      btnTest.Click += delegate {
        if( phase == 0 ) StartTest(); else StopTest( "사용자가 테스트를 중지했습니다." );
      };
      toolRow.Controls.Add( btnTest );
      toolRow.Controls.Add( Btn( "다시 읽기", false, delegate { LoadInfo(); } ) );
      toolRow.Controls.Add( Btn( "최저/최고 초기화", false, delegate {
        // Sets both extremes to the current reading so tracking starts again from now; OnSample
        // widens Min and Max on later samples.
        foreach( var r in rails ) { r.Min = r.Cur; r.Max = r.Cur; }
        Log( "전압 최저/최고 값을 초기화했습니다." );
      } ) );
      toolRow.Controls.Add( Btn( "배터리 리포트", false, delegate { BatteryReport(); } ) );
      toolRow.Controls.Add( Btn( "점검 리포트 (인쇄)", false, delegate { Report(); } ) );
      // StopTest(null) stops any load threads without logging a reason before the process restarts
      // with elevation.
      toolRow.Controls.Add( btnAdmin = Btn( "관리자 권한으로 전환", true, delegate { StopTest( null ); Program.RestartAsAdmin( module ); } ) );
      // Only the starting state; ShowDriverState sets visibility again each time a worker loop
      // starts.
      btnAdmin.Visible = !Sys.IsAdmin();
      toolPanel.Controls.Add( toolRow );

      toolPanel.Controls.Add( banner );
      toolPanel.Controls.Add( status );
      var hint = ToolView.Hint( "전압 허용 범위(ATX 규격)는 기준의 ±5% 입니다. ±3% 안이면 정상, 3~5% 주의, 5% 초과는 빨강. " +
                                "메인보드 센서는 보드마다 보정이 달라 실제와 조금 다를 수 있습니다. " +
                                "전압 강하 테스트는 10초 동안 평소 전압을 잰 뒤 60초 동안 CPU 에 부하를 걸어 12V 가 얼마나 떨어지는지 봅니다.", 760 );
      toolPanel.Controls.Add( hint );
      var toolCard = ToolView.Card( "도구", toolPanel );
      tl.Controls.Add( toolCard, 0, 1 );
      tl.SetColumnSpan( toolCard, 2 );

      // ---- 3~5행 ------------------------------------------------------------
      tl.Controls.Add( ToolView.Card( "전압 (메인보드 센서)", railList ), 0, 2 );
      tl.Controls.Add( ToolView.Card( "전압 변화 그래프", chart ), 1, 2 );
      var evCard = ToolView.Card( "갑자기 꺼짐·하드웨어 오류 이력 (최근 60일)", evList );
      tl.Controls.Add( evCard, 0, 3 );
      tl.SetColumnSpan( evCard, 2 );
      tl.Controls.Add( ToolView.Card( "작업 기록", LogBox ), 0, 4 );
      var bp = new FlowLayoutPanel();
      bp.FlowDirection = FlowDirection.TopDown;
      bp.WrapContents = false;
      bp.AutoScroll = true;
      bp.Controls.Add( batHead );
      bp.Controls.Add( batBody );
      tl.Controls.Add( ToolView.Card( "노트북 배터리", bp ), 1, 4 );

      host.Controls.Add( tl );
      Controls.Add( host );

      // ---- 크기 맞추기 ------------------------------------------------------
      Action fit = delegate {
        int minH = Math.Max( 930, host.ClientSize.Height );
        int w = Math.Max( 600, host.ClientSize.Width - ( minH > host.ClientSize.Height ? SystemInformation.VerticalScrollBarWidth : 0 ) );
        if( tl.Width != w || tl.Height != minH ) tl.Size = new Size( w, minH );
        foreach( var l in new Label[] { verdictBody, note, banner, hint } ) l.MaximumSize = new Size( w - 70, 0 );
        // Wrap width for the battery text in the 38% column. For w = 1000 that is 380 − 70 = 310
        // px, with a floor of 200.
        batBody.MaximumSize = new Size( Math.Max( 200, (int)( w * 0.38 ) - 70 ), 0 );
      };
      host.Resize += delegate { fit(); };
      fit();

      // Whether reading should run depends on handle, parent and visibility together, so all three
      // events go to the same Sync check.
      HandleCreated += delegate { Sync(); };
      VisibleChanged += delegate { Sync(); };
      ParentChanged += delegate { Sync(); };
      // Subscribed so the loop and load threads stop at application exit even if the view is never
      // disposed; Dispose removes the handler again.
      Application.ApplicationExit += OnAppExit;
      // firstLoad makes the slow PowerShell read run only on the first Load; after that it runs
      // again only when [다시 읽기] is pressed.
      Load += delegate {
        Log( "전원 점검: 화면이 보이는 동안 0.5초마다 전압을 읽습니다. 다른 화면으로 가면 읽기와 테스트를 멈춥니다." );
        if( !firstLoad ) { firstLoad = true; LoadInfo(); }
      };
    }

    /// <summary>
    /// exiting is set before the threads stop, so Sync calls raised while the control is torn down
    /// return early and cannot start a new loop. Unlike OnAppExit, this path does not wait for the
    /// worker.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        try { Application.ApplicationExit -= OnAppExit; } catch { }
        exiting = true;
        StopBurn();
        StopLoop();
      }
      base.Dispose( disposing );
    }

    /// <summary>
    /// The worker reference is taken before StopLoop because StopLoop does not clear it, and the
    /// join waits up to 3 s so Work can reach PowerLhm.Close before the process ends.
    /// </summary>
    void OnAppExit( object s, EventArgs e ) {
      exiting = true;
      StopBurn();
      var t = worker;
      StopLoop();
      try { if( t != null ) t.Join( 3000 ); } catch { }
    }

    // ---------------- 표시 전환 ----------------
    void Sync() {
      // Reading is "on" only for a live, parented, visible control with a handle. Checking token
      // keeps the loop from starting twice, and leaving the screen also aborts a running test.
      if( exiting ) return;
      bool on = !IsDisposed && IsHandleCreated && Parent != null && Visible;
      if( on && token == null ) StartLoop();
      else if( !on && token != null ) { StopTest( "다른 화면으로 이동해 테스트를 중지했습니다." ); StopLoop(); }
    }

    // 이전 읽기 작업이 끝난 뒤 센서를 연다
    void StartLoop() {
      // Each loop gets its own Token. Queued UI callbacks compare it with the current token and
      // drop work from a loop that has been replaced. sensorErr is cleared so that reopening the
      // view after a failure tries again.
      var t = new Token();
      var prev = worker;
      token = t;
      sensorErr = null;
      worker = new Thread( delegate() { Work( t, prev ); } );
      worker.IsBackground = true;
      worker.Name = "DrasarioPower";
      worker.Start();
    }

    /// <summary>
    /// token is cleared at once so UI code treats the loop as stopped, and setting wake cuts short
    /// the worker's sleep so it sees Stop within one wait.
    /// </summary>
    void StopLoop() {
      var t = token;
      token = null;
      if( t != null ) { t.Stop = true; try { wake.Set(); } catch { } }
    }

    /// <summary>
    /// Runs the action later on the UI thread. If the handle is gone it drops the action, and any
    /// BeginInvoke failure during teardown is swallowed.
    /// </summary>
    void Post( Action a ) {
      if( IsDisposed || !IsHandleCreated ) return;
      try { BeginInvoke( a ); } catch { }
    }

    // 0.5초마다 1회 읽기
    void Work( Token t, Thread prev ) {
      // A second loop must not open the sensor library while the first one is still closing it, so
      // it waits with no time limit for the previous worker before doing anything.
      try { if( prev != null ) prev.Join(); } catch { }
      if( t.Stop ) return;
      bool admin = Sys.IsAdmin();
      bool drv = DriverInstalled();
      Post( delegate { ShowDriverState( admin, drv ); } );
      // A null result means the environment passed every check; otherwise PowerLhm.Open is not
      // attempted.
      var err = Precheck();
      if( err == null ) {
        Post( delegate { if( token == t ) status.Text = "전압 센서를 여는 중입니다… (처음에는 몇 초 걸릴 수 있습니다)"; } );
        try { PowerLhm.Open(); }
        catch( Exception ex ) { err = "센서 라이브러리를 열지 못했습니다. 백신이 막았거나 .NET Framework 가 오래된 경우일 수 있습니다. (" + ex.GetType().Name + ": " + ex.Message + ")"; }
      }
      // On any setup failure the posted handler clears token, so the next time the view becomes
      // visible Sync starts a fresh loop and retries.
      if( err != null ) {
        try { PowerLhm.Close(); } catch { }
        var msg = err;
        Post( delegate {
          if( token != t ) return;
          token = null;
          sensorErr = msg;
          status.Text = msg;
          chart.Empty = "전압 센서를 읽을 수 없습니다.";
          chart.Invalidate();
          Log( "✗ " + msg );
          StopTest( "전압 센서를 읽을 수 없어 테스트를 중지했습니다." );
          UpdateVerdict();
        } );
        return;
      }
      // Counts failed reads in a row; see the loop below.
      int fails = 0;
      while( !t.Stop ) {
        var sw = Stopwatch.StartNew();
        try {
          var rows = PowerLhm.ReadVoltages();
          fails = 0;
          // uiPending allows at most one queued OnSample. While the UI thread is busy, readings
          // taken in between are dropped rather than queued. The flag is cleared on the UI thread
          // just before the sample is handled.
          if( !uiPending ) {
            uiPending = true;
            Post( delegate { uiPending = false; if( token == t ) OnSample( rows ); } );
          }
        } catch( Exception ex ) {
          // Only consecutive failures count, because a successful read resets fails. After five in
          // a row the loop gives up.
          if( ++fails >= 5 ) {
            var msg = "전압 읽기가 계속 실패해 멈췄습니다: " + ex.Message;
            Post( delegate {
              if( token != t ) return;
              token = null;
              sensorErr = msg;
              status.Text = msg;
              Log( "✗ " + msg );
              StopTest( "전압 읽기가 멈춰 테스트를 중지했습니다." );
              UpdateVerdict();
            } );
            break;
          }
        }
        // Sleeps for what remains of a 500 ms period, but at least 50 ms. For example, a 120 ms
        // read waits 380 ms, and a 480 ms read waits 50 ms. StopLoop's wake.Set ends the wait
        // early.
        wake.WaitOne( (int)Math.Max( 50, 500 - sw.ElapsedMilliseconds ) );
      }
      // Reached after a stop request and after the break for repeated failures, so the sensors are
      // closed on both paths.
      try { PowerLhm.Close(); } catch { }
    }

    /// <summary>
    /// The checks run cheapest first: OS, process bitness, whether LhmLoader has the embedded
    /// library, then the .NET Framework Release number. A missing key, a non-int value or a
    /// registry error skips the .NET check and counts as passing.
    /// </summary>
    static string Precheck() {
      if( Environment.OSVersion.Platform != PlatformID.Win32NT )      return "센서 읽기는 Windows에서만 동작합니다.";
      if( !Environment.Is64BitProcess )                                return "센서 읽기는 64비트 Windows에서만 지원합니다.";
      if( !LhmLoader.HasEmbedded() )                                   return "이 빌드에는 센서 라이브러리가 들어 있지 않습니다. (프로그램을 최신 버전으로 업데이트해 주세요)";
      try {
        using( var k = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full" ) ) {
          var rel = k == null ? null : k.GetValue( "Release" );
          if( rel is int && (int)rel < 461808 )                        return "센서 읽기에는 .NET Framework 4.7.2 이상이 필요합니다. Windows 업데이트를 먼저 해 주세요.";
        }
      } catch { }
      return null;
    }

    /// <summary>
    /// Looks only for the driver's service key, always in the 64-bit registry view whatever the
    /// process bitness. Any registry error is reported as not installed.
    /// </summary>
    static bool DriverInstalled() {
      try {
        using( var root = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ) )
        using( var svc = root.OpenSubKey( @"SYSTEM\CurrentControlSet\Services\PawnIO" ) )
          return svc != null;
      } catch { return false; }
    }

    /// <summary>
    /// A missing driver is reported first, because elevation alone cannot help then. A non-admin
    /// hint is added only when the process is not elevated.
    /// </summary>
    void ShowDriverState( bool admin, bool drv ) {
      btnAdmin.Visible = !admin;
      if( !drv ) {
        banner.ForeColor = Brand.Warn;
        banner.Text = "⚠ 하드웨어 접근 드라이버(PawnIO)가 설치되어 있지 않아 메인보드 전압을 읽을 수 없습니다. 왼쪽 메뉴의 ‘센서 (온도·전압·팬)’ 화면에서 [드라이버 설치]를 누른 뒤 이 화면으로 돌아오세요." + ( admin ? "" : " (설치 후 [관리자 권한으로 전환]도 필요합니다)" );
        return;
      }
      if( !admin ) {
        banner.ForeColor = Brand.Warn;
        banner.Text = "⚠ 드라이버는 설치되어 있지만 일반 권한이라 메인보드 전압을 읽을 수 없습니다. [관리자 권한으로 전환]을 눌러 주세요. (배터리·이력 확인은 지금도 됩니다)";
        return;
      }
      banner.ForeColor = Ok;
      banner.Text = "✓ 드라이버(PawnIO) 설치됨 · 관리자 권한 — 메인보드 전압을 읽을 수 있습니다.";
    }

    // ---------------- 센서 이름 → 전압 항목 ----------------
    // 이름만으로 분류한다(메인보드·슈퍼IO·임베디드 컨트롤러, CPU 는 VCORE 만 참고용으로).
    static bool Classify( SensorRow r, out string kind, out float nominal ) {
      kind = null;
      nominal = 0f;
      string n = ( r.Name ?? "" ).ToUpperInvariant().Replace( " ", "" );
      bool cpu = r.HwKind == "Cpu";
      if( !cpu && r.HwKind != "Motherboard" && r.HwKind != "SuperIO" && r.HwKind != "EmbeddedController" ) return false;
      if( n.Contains( "VCORE" ) || n == "CPUCORE" || n == "CPU" ) { kind = "VCORE"; return true; }
      if( cpu ) return false;                                   // 이름 없는 CPU 전압 센서(Core #1 등)는 판단하지 않는다

      if( Regex.IsMatch( n, @"(?<![\d.])12V" ) ) { kind = "12V"; nominal = 12f; }
      else if( Regex.IsMatch( n, @"(?<![\d.])5V" ) && ( n.Contains( "SB" ) || n.Contains( "STANDBY" ) ) ) { kind = "5VSB"; nominal = 5f; }
      else if( Regex.IsMatch( n, @"(?<![\d.])5V" ) ) { kind = "5V"; nominal = 5f; }
      else if( Regex.IsMatch( n, @"(?<![\d.])3\.3V" ) || n.Contains( "3VCC" ) || n.Contains( "AVCC" ) || n.Contains( "3VSB" ) || n.Contains( "AVSB" ) || n.StartsWith( "+3V" ) ) { kind = "3.3V"; nominal = 3.3f; }
      else if( n.Contains( "VBAT" ) || n.Contains( "BATTERY" ) ) { kind = "VBAT"; nominal = 3.0f; }
      return kind != null;
    }

    // 보드 보정이 엉망이라 센서가 전혀 다른 값(예: 502V·0.500V)을 내는 경우를 가린다
    static bool Plausible( Rail r, float v ) {
      if( r.Kind == "VCORE" ) return true;                      // CPU 전압은 허용 범위 판정 대상이 아니다
      if( r.Kind == "VBAT" ) return v >= 2.0f && v <= 3.7f;
      return v >= r.Nominal * 0.5f && v <= r.Nominal * 1.5f;
    }

    /// <summary>
    /// These are the four rails judged against the ±5% limit; VBAT and VCORE are excluded from that
    /// judgement and from the verdict's rail count.
    /// </summary>
    static bool IsAtx( Rail r ) { return r.Kind == "12V" || r.Kind == "5V" || r.Kind == "3.3V" || r.Kind == "5VSB"; }
    /// <summary>
    /// Signed percent from nominal: 11.52 V on the 12V rail gives (11.52 − 12) / 12 × 100 = −4.0.
    /// </summary>
    static float Dev( Rail r, float v ) { return ( v - r.Nominal ) / r.Nominal * 100f; }

    // 0 정상 / 1 주의 / 2 벗어남 / -1 판단 불가. 허용 범위는 기준의 ±5%(ATX 규격), ±3% 이내는 정상
    static int Judge( Rail r, out string text ) {
      if( r.Kind == "VCORE" ) { text = "참고용 (CPU 전압)"; return -1; }
      if( !Plausible( r, r.Cur ) ) { text = "센서 보정값 불명"; return -1; }
      if( r.Kind == "VBAT" ) {
        if( r.Cur < 2.7f ) { text = "⚠ 메인보드 건전지 약함"; return 1; }
        text = "✓ 정상"; return 0;
      }
      float d = Math.Abs( Dev( r, r.Cur ) );
      if( d > 5f ) { text = "✗ 범위(±5%) 초과"; return 2; }
      if( d > 3f ) { text = "⚠ 주의 (3~5%)"; return 1; }
      text = "✓ 정상"; return 0;
    }

    /// <summary>
    /// Level −1 ("cannot judge") and any other value not listed get the muted color.
    /// </summary>
    static Color LevelColor( int lv ) {
      return lv == 2 ? Brand.Error : lv == 1 ? Brand.Warn : lv == 0 ? Ok : Brand.Muted;
    }

    /// <summary>
    /// NaN shows as "-" so unset test values print cleanly; other values get three decimals.
    /// </summary>
    static string V( float v ) { return float.IsNaN( v ) ? "-" : v.ToString( "F3" ) + " V"; }
    static string KindLabel( Rail r ) { return r.Kind == "VCORE" ? "CPU 전압" : r.Kind == "VBAT" ? "메인보드 건전지" : r.Kind == "5VSB" ? "5V 대기전원" : r.Kind; }

    // ---------------- 화면 갱신 (UI 스레드) ----------------
    // 표에는 읽은 전압 항목을 모두 보여 준다. 그래프는 강하 판단에 쓰는 12V·5V 차이 %만 2줄로 그린다.
    void OnSample( List<SensorRow> rows ) {
      if( IsDisposed ) return;
      bool newRail = false;
      int unmatched = 0;
      foreach( var row in rows ) {
        if( row.Value == null || float.IsNaN( row.Value.Value ) ) continue;
        string kind; float nom;
        if( !Classify( row, out kind, out nom ) ) { if( row.HwKind != "Cpu" ) unmatched++; continue; }
        float v = row.Value.Value;
        var r = rails.FirstOrDefault( delegate( Rail x ) { return x.Id == row.Id; } );
        if( r == null ) {
          r = new Rail { Id = row.Id, Name = row.Name, Kind = kind, Nominal = nom, Cur = v, Min = v, Max = v };
          rails.Add( r );
          newRail = true;
        } else {
          r.Cur = v;
          if( v < r.Min ) r.Min = v;
          if( v > r.Max ) r.Max = v;
        }
      }
      // gotSample is set once and not reset here, so this summary is logged only for the first
      // sample this view handles.
      if( !gotSample ) {
        gotSample = true;
        bool anyAtx = rails.Count( IsAtx ) > 0;
        if( !anyAtx ) {
          chart.Empty = "표시할 12V·5V 전압 센서가 없습니다.";
          Log( unmatched > 0
               ? "⚠ 전압 센서 " + unmatched + "개가 있지만 12V·5V·3.3V 이름이 붙어 있지 않습니다. ‘센서 (온도·전압·팬)’ 화면에서 값을 직접 확인해 주세요."
               : "⚠ 메인보드 전압 센서가 보이지 않습니다. (드라이버 미설치·일반 권한이거나, 노트북처럼 전압 센서가 없는 기기)" );
        } else {
          Log( "✓ 전압 센서 " + rails.Count + "개를 읽고 있습니다: " + string.Join( ", ", rails.Select( delegate( Rail x ) { return x.Name + " " + V( x.Cur ); } ).ToArray() ) );
        }
      }

      // The list is rebuilt only when a new rail appears, sorted 12V, 5V, 3.3V, 5VSB, VBAT, VCORE.
      // A kind label is added when the name does not already contain the kind; for example "AVCC"
      // becomes "AVCC  (3.3V)". Six "-" sub-items fill the remaining columns.
      if( newRail ) {
        string[] order = { "12V", "5V", "3.3V", "5VSB", "VBAT", "VCORE" };
        rails.Sort( delegate( Rail a, Rail b ) { return Array.IndexOf( order, a.Kind ).CompareTo( Array.IndexOf( order, b.Kind ) ); } );
        railList.BeginUpdate();
        railList.Items.Clear();
        foreach( var r in rails ) {
          r.Item = new ListViewItem( r.Name + ( r.Name.ToUpperInvariant().Contains( r.Kind ) ? "" : "  (" + KindLabel( r ) + ")" ) );
          r.Item.UseItemStyleForSubItems = false;
          for( int i = 0; i < 6; i++ ) r.Item.SubItems.Add( "-" );
          railList.Items.Add( r.Item );
        }
        railList.EndUpdate();
      }
      // The deviation column is filled only for rails with a nominal value that are not VBAT and
      // whose reading is plausible; the others show "-".
      foreach( var r in rails ) {
        string txt; int lv = Judge( r, out txt );
        bool ok = r.Nominal > 0 && r.Kind != "VBAT" && Plausible( r, r.Cur );
        Set( r.Item.SubItems[1], r.Nominal > 0 ? r.Nominal.ToString( "0.#" ) + " V" : "-", Brand.Muted );
        Set( r.Item.SubItems[2], V( r.Cur ), Brand.Text );
        Set( r.Item.SubItems[3], V( r.Min ), Brand.Muted );
        Set( r.Item.SubItems[4], V( r.Max ), Brand.Muted );
        Set( r.Item.SubItems[5], ok ? Dev( r, r.Cur ).ToString( "+0.0;-0.0" ) + "%" : "-", LevelColor( lv ) );
        Set( r.Item.SubItems[6], txt, LevelColor( lv ) );
      }

      // 그래프(12V·5V 차이 %만, 2줄)
      var q12 = rails.FirstOrDefault( delegate( Rail x ) { return x.Kind == "12V"; } );
      var q5 = rails.FirstOrDefault( delegate( Rail x ) { return x.Kind == "5V"; } );
      // The chart baseline is fixed at the first reading. A plausible 12V uses 12 as the base. An
      // implausible one uses its own first value, so an oddly scaled sensor still plots its change
      // around 0%.
      if( q12 != null && float.IsNaN( ref12 ) ) ref12 = Plausible( q12, q12.Cur ) ? 12f : q12.Cur;
      if( q5 != null && float.IsNaN( ref5 ) ) ref5 = Plausible( q5, q5.Cur ) ? 5f : q5.Cur;
      if( q12 != null || q5 != null ) {
        // Each point holds [12V %, 5V %]. A missing rail gives NaN, which the chart draws as a
        // gap.
        chart.Pts.Add( new float[] {
          q12 == null || ref12 <= 0 ? float.NaN : ( q12.Cur - ref12 ) / ref12 * 100f,
          q5 == null || ref5 <= 0 ? float.NaN : ( q5.Cur - ref5 ) / ref5 * 100f
        } );
        // Outside a test the chart keeps the last 240 points, about two minutes at 0.5 s. Shifting
        // LoadStart and LoadEnd keeps the load band lined up; the band is dropped once its end
        // scrolls off, and its start is clamped to 0 while part of it is still visible. During a
        // test no points are removed.
        if( phase == 0 && chart.Pts.Count > 240 ) {
          chart.Pts.RemoveAt( 0 );
          chart.LoadStart--; chart.LoadEnd--;
          if( chart.LoadEnd < 0 ) { chart.LoadStart = -1; chart.LoadEnd = -1; }
          else if( chart.LoadStart < 0 ) chart.LoadStart = 0;
        }
        chart.Invalidate();
      }

      // During a test TestTick owns the status line, so the plain reading timestamp is written
      // only when idle and with no sensor error.
      if( phase != 0 ) TestTick( q12, q5 );
      else if( sensorErr == null ) status.Text = "전압을 0.5초마다 읽는 중 · " + DateTime.Now.ToString( "HH:mm:ss" );
      UpdateVerdict();
    }

    /// <summary>
    /// Assigns only changed values, so steady readings do not re-set the ListView cells every half
    /// second.
    /// </summary>
    static void Set( ListViewItem.ListViewSubItem c, string text, Color col ) {
      if( c.Text != text ) c.Text = text;
      if( c.ForeColor != col ) c.ForeColor = col;
    }

    // ---------------- 전압 강하 테스트 ----------------
    void StartTest() {
      if( token == null || sensorErr != null || !rails.Any( delegate( Rail x ) { return x.Kind == "12V" || x.Kind == "5V"; } ) ) {
        Log( "✗ 12V·5V 전압 센서를 읽을 수 없어 전압 강하 테스트를 할 수 없습니다. 위 안내(드라이버·관리자 권한)를 먼저 확인해 주세요." );
        return;
      }
      idle12.Clear(); load12.Clear(); idle5.Clear(); load5.Clear();
      chart.Pts.Clear(); chart.LoadStart = -1; chart.LoadEnd = -1;
      testDone = false;
      phase = 1;
      testSw = Stopwatch.StartNew();
      btnTest.Text = "테스트 중지";
      Log( "전압 강하 테스트 시작: 10초 동안 평소 전압을 잽니다. 그동안 PC 를 만지지 말아 주세요." );
    }

    /// <summary>
    /// TestTick is driven by sample arrival, not by a timer, so phase changes happen on the first
    /// sample after each time limit. For example, at 3400 ms the countdown shows (10000 − 3400) /
    /// 1000 = 6 s.
    /// </summary>
    void TestTick( Rail r12, Rail r5 ) {
      long ms = testSw.ElapsedMilliseconds;
      if( phase == 1 ) {
        if( r12 != null ) idle12.Add( r12.Cur );
        if( r5 != null ) idle5.Add( r5.Cur );
        status.Text = "① 평소 전압 측정 중… " + Math.Max( 0, ( IdleMs - ms ) / 1000 ) + "초 남음";
        if( ms >= IdleMs ) {
          phase = 2;
          // OnSample appends the current point before calling TestTick, so the load band starts at
          // the sample that crossed the 10 s mark.
          chart.LoadStart = chart.Pts.Count - 1;
          StartBurn();
          Log( "CPU 부하를 겁니다 (" + Environment.ProcessorCount + "개 스레드, 60초). 팬 소리가 커질 수 있습니다." );
        }
      } else {
        if( r12 != null ) load12.Add( r12.Cur );
        if( r5 != null ) load5.Add( r5.Cur );
        status.Text = "② CPU 부하 중… " + Math.Max( 0, ( IdleMs + LoadMs - ms ) / 1000 ) + "초 남음  (중지하려면 [테스트 중지])";
        if( ms >= IdleMs + LoadMs ) FinishTest();
      }
    }

    /// <summary>
    /// Starts one thread per logical processor, at below-normal priority, all sharing one stop
    /// token. Each thread also ends on its own after IdleMs + LoadMs + 5000 = 75 s, even if nothing
    /// stops it. StopBurn runs first so a second call does not add to threads that are already
    /// running.
    /// </summary>
    void StartBurn() {
      StopBurn();
      var t = new Token();
      burn = t;
      int n = Environment.ProcessorCount;
      for( int i = 0; i < n; i++ ) {
        var th = new Thread( delegate() {
          var sw = Stopwatch.StartNew();
          double x = 1.0001;
          while( !t.Stop && sw.ElapsedMilliseconds < IdleMs + LoadMs + 5000 ) {
            // Keeps the core busy with floating-point math, and x is used after the loop so the
            // work has a result that is kept. Stop is checked only between batches of 200,000
            // steps.
            for( int k = 1; k < 200000; k++ ) x = Math.Sqrt( x * 1.0000001 + k ) + Math.Sin( x );
          }
          GC.KeepAlive( x );
        } );
        th.IsBackground = true;
        th.Priority = ThreadPriority.BelowNormal;
        th.Name = "DrasarioPowerLoad";
        th.Start();
      }
    }

    /// <summary>
    /// Only raises the flag; each load thread exits when its current batch finishes.
    /// </summary>
    void StopBurn() {
      var t = burn;
      burn = null;
      if( t != null ) t.Stop = true;
    }

    /// <summary>
    /// StopBurn runs even when no test is active, because the admin-restart path calls this with
    /// phase 0. testDone stays false from StartTest, so an aborted run never reaches the verdict or
    /// the report.
    /// </summary>
    void StopTest( string why ) {
      StopBurn();
      if( phase == 0 ) return;
      if( phase == 2 ) chart.LoadEnd = chart.Pts.Count - 1;
      phase = 0;
      if( !IsDisposed ) {
        btnTest.Text = TestLabel;
        status.Text = "테스트를 중지했습니다.";
        chart.Invalidate();
      }
      if( why != null ) Log( "⚠ " + why + " (결과는 기록하지 않습니다)" );
    }

    // 한 번 튄 값에 끌려가지 않도록, 연속 3개 평균 중 가장 낮은 값을 쓴다
    static float Lowest( List<float> v, bool sustained ) {
      if( v.Count == 0 ) return float.NaN;
      if( !sustained || v.Count < 3 ) return v.Min();
      float mn = float.MaxValue;
      for( int i = 0; i + 2 < v.Count; i++ ) mn = Math.Min( mn, ( v[i] + v[i + 1] + v[i + 2] ) / 3f );
      return mn;
    }

    /// <summary>
    /// Results need at least 5 baseline and 20 load samples. tDrop12 uses the sustained minimum and
    /// tDropInst12 the single lowest sample. Example: a 12.10 V baseline and a sustained low of
    /// 11.62 V give 0.48 / 12.10 × 100 ≈ 3.97%, which is the warning band. A rise under load gives
    /// a negative drop.
    /// </summary>
    void FinishTest() {
      StopBurn();
      phase = 0;
      chart.LoadEnd = chart.Pts.Count - 1;
      chart.Invalidate();
      btnTest.Text = TestLabel;
      status.Text = "테스트가 끝났습니다.";

      var sb = new StringBuilder();
      if( idle12.Count >= 5 && load12.Count >= 20 ) {
        tIdle12 = idle12.Average();
        tMin12 = load12.Min();
        tDrop12 = ( tIdle12 - Lowest( load12, true ) ) / tIdle12 * 100f;
        tDropInst12 = ( tIdle12 - tMin12 ) / tIdle12 * 100f;
        sb.Append( "12V: 평소 " ).Append( V( tIdle12 ) ).Append( " → 부하 중 최저 " ).Append( V( tMin12 ) ).Append( " (지속 강하 " ).Append( tDrop12.ToString( "0.0" ) ).Append( "%, 순간 최대 " ).Append( tDropInst12.ToString( "0.0" ) ).Append( "%)" );
      } else {
        tDrop12 = float.NaN;
        sb.Append( "12V 센서가 없어 12V 강하는 판정하지 못했습니다" );
      }
      if( idle5.Count >= 5 && load5.Count >= 20 ) {
        float i5 = idle5.Average();
        tDrop5 = ( i5 - Lowest( load5, true ) ) / i5 * 100f;
        sb.Append( " · 5V: 평소 " ).Append( V( i5 ) ).Append( " → 최저 " ).Append( V( load5.Min() ) ).Append( " (지속 강하 " ).Append( tDrop5.ToString( "0.0" ) ).Append( "%)" );
      } else tDrop5 = float.NaN;
      testText = sb.ToString();
      testDone = true;

      // Uses the same 3% and 5% limits as Verdict, so the log line and the verdict card agree.
      string drop = float.IsNaN( tDrop12 ) ? "" : ( tDrop12 > 5f ? " → ✗ 의심: 부하를 걸면 12V 가 5% 넘게 떨어집니다." : tDrop12 > 3f ? " → ⚠ 주의: 12V 가 3~5% 떨어집니다." : " → ✓ 부하에도 12V 가 안정적입니다." );
      Log( "전압 강하 테스트 결과 — " + testText + drop );
      Log( "참고: 이 테스트는 CPU 부하만 겁니다. 게임 중에만 꺼진다면 그래픽카드 부하까지 걸리는 상황에서 따로 확인이 필요합니다." );
      UpdateVerdict();
    }

    // ---------------- 배터리 (노트북) ----------------
    static long L( string s ) { long x; return long.TryParse( ( s ?? "" ).Trim(), out x ) ? x : 0; }
    static bool B( string s ) { return ( s ?? "" ).Trim().Equals( "True", StringComparison.OrdinalIgnoreCase ); }

    /// <summary>
    /// The first delegate only fills output with the script's text. Parsing and every control
    /// update happen in the second delegate.
    /// </summary>
    void LoadInfo() {
      string output = "";
      RunBusy( "배터리와 전원 이벤트 이력을 읽는 중", delegate { output = Sys.PowerShell( InfoScript, 90000 ).Output ?? ""; }, delegate {
        ParseInfo( output );
        ShowBattery();
        ShowEvents();
        UpdateVerdict();
      } );
    }

    /// <summary>
    /// The script writes NOBAT or B/S/F/C/T battery lines, then BATDONE, then an N| count line, up
    /// to 20 E| event lines, and DONE. With several batteries, design and full capacities are added
    /// together, the highest cycle count is kept, and charge rates count as positive and discharge
    /// rates as negative in the sum. The first name and the first non-empty percentage are kept,
    /// and the power flags are combined with OR.
    /// </summary>
    void ParseInfo( string output ) {
      var lines = output.Replace( "\r", "" ).Split( '\n' ).Select( delegate( string x ) { return x.Trim(); } ).Where( delegate( string x ) { return x.Length > 0; } ).ToList();
      if( !output.Contains( "BATDONE" ) ) { batState = -1; Log( "✗ 배터리 정보를 읽지 못했습니다." ); }
      else if( lines.Contains( "NOBAT" ) ) batState = 1;
      else {
        batState = 2;
        batName = ""; batDesign = 0; batFull = 0; batCycles = 0; batVolt = 0; batRate = 0; batPct = -1;
        batOnline = false; batCharging = false; batDischarging = false;
        foreach( var line in lines ) {
          var p = line.Split( '|' );
          if( p[0] == "B" && p.Length >= 3 ) { if( batName.Length == 0 ) batName = p[1].Trim(); if( batPct < 0 && p[2].Trim().Length > 0 ) batPct = (int)L( p[2] ); }
          else if( p[0] == "S" && p.Length >= 2 ) batDesign += L( p[1] );
          else if( p[0] == "F" && p.Length >= 2 ) batFull += L( p[1] );
          else if( p[0] == "C" && p.Length >= 2 ) batCycles = Math.Max( batCycles, L( p[1] ) );
          else if( p[0] == "T" && p.Length >= 7 ) {
            batOnline |= B( p[1] ); batCharging |= B( p[2] ); batDischarging |= B( p[3] );
            if( batVolt == 0 ) batVolt = L( p[4] ); long cr = L( p[5] ), dr = L( p[6] );
            if( cr > 0 ) batRate += cr; else if( dr > 0 ) batRate -= dr;
          }
        }
        Log( "✓ 배터리: " + BatSummary() );
      }

      // "BATDONE" alone already contains "DONE", so the N| line is what shows that the event part
      // of the script actually ran.
      evRead = output.Contains( "DONE" ) && lines.Any( delegate( string x ) { return x.StartsWith( "N|" ); } );
      events = new List<Ev>();
      // The counters are reset before the success check, so a failed read shows zeros instead of
      // the previous numbers.
      n41 = 0; n6008 = 0; nWhea = 0; nWheaFatal = 0; nSudden = 0;
      if( !evRead ) { Log( "✗ 전원 이벤트 이력을 읽지 못했습니다. (이벤트 로그 접근이 막혀 있거나 시간이 초과되었습니다)" ); return; }
      foreach( var line in lines ) {
        var p = line.Split( '|' );
        // E fields are time, provider, event id, level, bugcheck code and power-button value. The
        // last two are 0 unless the event is Kernel-Power 41.
        if( p[0] == "N" && p.Length >= 6 ) { n41 = (int)L( p[1] ); n6008 = (int)L( p[2] ); nWhea = (int)L( p[3] ); nWheaFatal = (int)L( p[4] ); nSudden = (int)L( p[5] ); }
        else if( p[0] == "E" && p.Length >= 7 ) events.Add( Describe( p[1], p[2], (int)L( p[3] ), (int)L( p[4] ), L( p[5] ), L( p[6] ) ) );
      }
      Log( "✓ 최근 60일 이력: 예기치 않은 꺼짐(Kernel-Power 41) " + n41 + "회 (그중 원인 불명의 갑작스러운 꺼짐 " + nSudden + "회), 비정상 종료 기록(6008) " + n6008 + "회, 하드웨어 오류(WHEA) " + nWhea + "회 (심각 " + nWheaFatal + "회)" );
    }

    /// <summary>
    /// An event is WHEA when its provider name contains "WHEA". Levels 1–2 are Windows' critical
    /// and error levels and count as fatal. Any other event that is not 41 is described as 6008.
    /// </summary>
    static Ev Describe( string time, string prov, int id, int level, long bugcheck, long powerBtn ) {
      var e = new Ev { Time = time, Color = Brand.Text };
      bool whea = prov.IndexOf( "WHEA", StringComparison.OrdinalIgnoreCase ) >= 0;

      if( whea ) {
        bool fatal = level >= 1 && level <= 2;
        e.Kind = "하드웨어 오류 (WHEA " + id + ")";
        e.Color = fatal ? Brand.Error : Brand.Warn;
        e.Meaning = id == 17 ? "확장 카드·SSD 연결(PCIe)에서 오류가 났지만 자동으로 고쳐졌습니다. 가끔이면 괜찮습니다."
                : id == 19 ? "CPU 내부 오류가 났지만 자동으로 고쳐졌습니다. 자주 나오면 CPU·전압·오버클럭 점검이 필요합니다."
                : ( id == 46 || id == 47 ) ? "메모리 오류가 났지만 자동으로 고쳐졌습니다. 자주 나오면 메모리 점검이 필요합니다."
                : fatal ? "부품(CPU·메모리·메인보드·전원)이 심각한 오류를 보고했습니다. 반복되면 정밀 점검이 필요합니다."
                : "부품이 오류를 보고했지만 자동으로 처리되었습니다.";
        return e;
      }

      if( id == 41 ) {
        e.Kind = "예기치 않은 꺼짐 (41)";
        // Bugcheck 80, for example, is shown as 0x50. A bugcheck or a held power button explains
        // the shutdown, so only a 41 with neither is colored as an unexplained power loss.
        if( bugcheck != 0 ) { e.Color = Brand.Warn; e.Meaning = "블루스크린(오류 코드 0x" + bugcheck.ToString( "X" ) + ") 뒤에 다시 켜졌습니다. 파워보다 드라이버·메모리 쪽일 가능성이 큽니다."; }
        else if( powerBtn != 0 ) { e.Color = Brand.Muted; e.Meaning = "전원 버튼을 길게 눌러 강제로 껐습니다. (사용자가 끈 것)"; }
        else { e.Color = Brand.Error; e.Meaning = "정상 종료 없이 갑자기 꺼지거나 재부팅됐습니다. 정전·전원 케이블·멀티탭·파워·과열을 의심할 수 있습니다."; }
      } else {
        e.Kind = "비정상 종료 기록 (6008)";
        e.Color = Brand.Muted;
        e.Meaning = "이전에 Windows 가 정상 종료되지 않았다는 기록입니다. (위 ‘예기치 않은 꺼짐’과 같은 사건일 수 있음)";
      }
      return e;
    }

    /// <summary>
    /// Example: design 50,000 mWh and full 41,250 mWh give 82.5, which Math.Round rounds to even as
    /// 82. The result is −1 when either capacity is unknown, and it can exceed 100.
    /// </summary>
    int BatHealth() { return batDesign > 0 && batFull > 0 ? (int)Math.Round( batFull * 100.0 / batDesign ) : -1; }

    string BatSummary() {
      int h = BatHealth();
      return ( h >= 0 ? "수명 " + h + "% (설계 " + batDesign.ToString( "N0" ) + " mWh → 현재 완충 " + batFull.ToString( "N0" ) + " mWh)" : "수명 정보 없음" )
        + ( batPct >= 0 ? ", 잔량 " + batPct + "%" : "" )
        + ( batCycles > 0 ? ", 충전 횟수 " + batCycles + "회" : "" );
    }

    /// <summary>
    /// Health below 60 is shown as error and below 80 as warning. The good branch caps the
    /// displayed value at 100%, since worn gauges can report full above design.
    /// </summary>
    void ShowBattery() {
      if( batState == 1 ) {
        batHead.Text = "배터리 없음 (데스크톱)";
        batHead.ForeColor = Brand.Muted;
        batBody.Text = "이 PC 에는 배터리가 없습니다. 파워 상태는 위 전압과 꺼짐 이력으로 확인합니다.";
        return;
      }
      if( batState != 2 ) {
        batHead.Text = "배터리 정보를 읽지 못했습니다";
        batHead.ForeColor = Brand.Warn;
        batBody.Text = "[다시 읽기]를 눌러 보세요.";
        return;
      }

      int h = BatHealth();
      if( h < 0 ) { batHead.Text = "배터리 있음 · 수명 정보 없음"; batHead.ForeColor = Brand.Muted; }
      else if( h < 60 ) { batHead.Text = "✗ 배터리 수명 " + h + "% — 교체 권장"; batHead.ForeColor = Brand.Error; }
      else if( h < 80 ) { batHead.Text = "⚠ 배터리 수명 " + h + "% — 사용 시간이 줄어든 상태"; batHead.ForeColor = Brand.Warn; }
      else { batHead.Text = "✓ 배터리 수명 " + Math.Min( h, 100 ) + "% — 양호"; batHead.ForeColor = Ok; }

      var sb = new StringBuilder();
      if( batName.Length > 0 ) sb.AppendLine( "모델: " + batName );
      sb.AppendLine( "설계 용량: " + ( batDesign > 0 ? batDesign.ToString( "N0" ) + " mWh" : "제조사 미제공" ) );
      sb.AppendLine( "현재 완충 용량: " + ( batFull > 0 ? batFull.ToString( "N0" ) + " mWh" : "제조사 미제공" ) );
      sb.AppendLine( "충전 횟수(사이클): " + ( batCycles > 0 ? batCycles + "회" : "제조사 미제공" ) );
      sb.AppendLine( "현재 잔량: " + ( batPct >= 0 ? batPct + "%" : "-" ) );
      // Charging wins over discharging. The "not charging" wording appears only when the adapter
      // is on and neither flag is set.
      sb.AppendLine( "상태: " + ( batOnline ? "어댑터 연결됨" : "배터리로 사용 중" ) + ( batCharging ? " · 충전 중" : batDischarging ? " · 방전 중" : batOnline ? " · 충전 안 함(완충 또는 보호 모드)" : "" ) );
      // Voltage and rate are divided by 1000 and shown as V and W. A positive batRate means net
      // charging.
      if( batVolt > 0 ) sb.AppendLine( "배터리 전압: " + ( batVolt / 1000.0 ).ToString( "0.00" ) + " V" );
      if( batRate != 0 ) sb.AppendLine( ( batRate > 0 ? "충전 속도: " : "소비 전력: " ) + ( Math.Abs( batRate ) / 1000.0 ).ToString( "0.0" ) + " W" );
      batBody.Text = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// A failed read and an empty history each get one explanatory row; real events follow in
    /// script order, newest first.
    /// </summary>
    void ShowEvents() {
      evList.BeginUpdate();
      evList.Items.Clear();
      if( !evRead ) evList.Items.Add( new ListViewItem( new string[] { "-", "읽기 실패", "이벤트 이력을 읽지 못했습니다. [다시 읽기]를 눌러 보세요." } ) { ForeColor = Brand.Warn } );
      else if( events.Count == 0 ) evList.Items.Add( new ListViewItem( new string[] { "-", "✓ 기록 없음", "최근 60일 동안 갑자기 꺼지거나 하드웨어 오류가 난 기록이 없습니다." } ) { ForeColor = Ok } );
      foreach( var e in events ) evList.Items.Add( new ListViewItem( new string[] { e.Time, e.Kind, e.Meaning } ) { ForeColor = e.Color } );
      evList.EndUpdate();
    }

    // ---------------- 종합 판정 ----------------
    int Verdict( out string head, out List<string> why ) {
      why = new List<string>();
      int sev = 0;

      int watched = 0;
      foreach( var r in rails.Where( IsAtx ) ) {
        string txt; int lv = Judge( r, out txt );
        if( lv < 0 ) { why.Add( r.Name + ": 센서 보정값 불명 (" + V( r.Cur ) + ") — 이 값으로는 판정하지 않습니다." ); continue; }
        watched++;
        if( lv > 0 ) why.Add( r.Name + " 전압이 기준에서 " + Dev( r, r.Cur ).ToString( "+0.0;-0.0" ) + "% 벗어났습니다 (" + V( r.Cur ) + ")" + ( lv == 2 ? " — 허용 범위 ±5% 초과" : " — 허용 범위 안이지만 경계에 가깝습니다" ) );
        sev = Math.Max( sev, lv );
      }
      if( watched > 0 && sev == 0 ) why.Add( "전압 " + watched + "개 항목이 모두 기준의 ±3% 안에 있습니다." );

      if( testDone && !float.IsNaN( tDrop12 ) ) {
        if( tDrop12 > 5f ) { sev = 2; why.Add( "CPU 부하를 걸면 12V 가 " + tDrop12.ToString( "0.0" ) + "% 떨어집니다 (5% 초과)." ); }
        else if( tDrop12 > 3f ) { sev = Math.Max( sev, 1 ); why.Add( "CPU 부하를 걸면 12V 가 " + tDrop12.ToString( "0.0" ) + "% 떨어집니다 (3~5%)." ); }
        else why.Add( "CPU 부하에도 12V 가 안정적입니다 (강하 " + Math.Max( 0f, tDrop12 ).ToString( "0.0" ) + "%)." );
      } else if( watched > 0 ) {
        why.Add( "[전압 강하 테스트]를 하면 부하가 걸렸을 때의 전압도 확인할 수 있습니다." );
      }

      // When any Kernel-Power 41 events exist, only those with no bugcheck and no power-button
      // press count. Otherwise the 6008 count stands in.
      int sudden = n41 > 0 ? nSudden : n6008;
      if( evRead ) {
        if( sudden > 0 ) { sev = Math.Max( sev, 1 ); why.Add( "최근 60일 동안 갑자기 꺼진 기록이 " + sudden + "회 있습니다. (정전·케이블·멀티탭·과열로도 생깁니다)" ); }
        else why.Add( "최근 60일 동안 원인 불명으로 갑자기 꺼진 기록이 없습니다." );
        if( nWheaFatal > 0 ) { sev = Math.Max( sev, 1 ); why.Add( "심각한 하드웨어 오류(WHEA) 기록이 " + nWheaFatal + "회 있습니다. CPU·메모리·메인보드 문제일 수도 있습니다." ); }
      }

      if( batState == 2 && BatHealth() >= 0 && BatHealth() < 60 ) why.Add( "노트북 배터리 수명이 " + BatHealth() + "% 입니다 — 배터리 교체를 권장합니다." );

      if( watched == 0 && sev == 0 ) {
        head = "전압 확인 불가 — 이력만 확인했습니다";
        why.Insert( 0, sensorErr ?? ( batState == 2 ? "노트북은 메인보드 전압 센서가 없는 경우가 많습니다. 배터리와 꺼짐 이력으로 확인해 주세요." : "메인보드 전압을 읽지 못했습니다. 아래 안내(드라이버·관리자 권한)를 확인해 주세요." ) );
        return -1;
      }
      head = sev == 2 ? "✗ 파워 의심 — 파워 교체 테스트를 권장합니다"
           : sev == 1 ? "⚠ 주의 — 지켜보거나 추가 확인이 필요합니다"
           : "✓ 파워 이상 징후 없음";
      return sev;
    }

    /// <summary>
    /// The head and body are compared before assigning, so the frequent per-sample calls leave
    /// unchanged labels alone.
    /// </summary>
    void UpdateVerdict() {
      if( IsDisposed ) return;
      string head; List<string> why;
      int sev = Verdict( out head, out why );
      string body = string.Join( "\r\n", why.Select( delegate( string x ) { return "· " + x; } ).ToArray() );
      if( verdictHead.Text != head ) verdictHead.Text = head;
      verdictHead.ForeColor = LevelColor( sev );
      if( verdictBody.Text != body ) verdictBody.Text = body;
    }

    // ---------------- 보고서(배터리 리포트 · 전원 점검 리포트) ----------------
    static string ReportDir() { return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Personal ), "샘플PC정비 진단서" ); }

    /// <summary>
    /// Only the "no battery" state is refused; a failed or pending battery read still tries
    /// powercfg. Success needs both a good result from Sys.Run and the output file on disk.
    /// </summary>
    void BatteryReport() {
      if( batState == 1 ) { Info( "이 PC 에는 배터리가 없어 배터리 리포트를 만들 수 없습니다." ); return; }
      var path = Path.Combine( ReportDir(), "battery-report.html" );
      bool ok = false; string msg = "";
      RunBusy( "Windows 배터리 리포트를 만드는 중", delegate {
        Directory.CreateDirectory( ReportDir() );
        var r = Sys.Run( "powercfg.exe", "/batteryreport /output \"" + path + "\"", LoadMs );
        ok = r.Ok && File.Exists( path );
        msg = ( r.Output ?? "" ).Trim();
      }, delegate {
        if( ok ) { Log( "✓ 배터리 리포트: " + path ); Sys.OpenShell( path, null ); }
        else Log( "✗ 배터리 리포트를 만들지 못했습니다. " + msg );
      } );
    }

    /// <summary>
    /// Encodes text for HTML and turns line breaks into &lt;br&gt;, so the multi-line battery text
    /// keeps its lines.
    /// </summary>
    static string H( string s ) { return WebUtility.HtmlEncode( s ?? "" ).Replace( "\r\n", "<br>" ).Replace( "\n", "<br>" ); }
    /// <summary>
    /// Alpha is dropped; only RGB goes into the CSS hex.
    /// </summary>
    static string Css( Color c ) { return "#" + c.R.ToString( "X2" ) + c.G.ToString( "X2" ) + c.B.ToString( "X2" ); }

    /// <summary>
    /// Calls the same Verdict as the screen, so the printed verdict matches what the card shows at
    /// that moment.
    /// </summary>
    void Report() {
      string head; List<string> why;
      int sev = Verdict( out head, out why );

      string logo = "";
      // The logo is embedded as a data URI so the HTML file needs no other files; if encoding
      // fails, the header has no image.
      try { using( var ms = new MemoryStream() ) { Brand.LogoImage.Save( ms, ImageFormat.Png ); logo = "data:image/png;base64," + Convert.ToBase64String( ms.ToArray() ); } } catch { }

      var h = new StringBuilder();
      h.Append( "<!doctype html><html lang=ko><head><meta charset=utf-8><title>전원 점검 리포트</title><style>" );
      h.Append( "@page{size:A4;margin:14mm}body{font-family:'Pretendard','Malgun Gothic',sans-serif;color:#0f172a;margin:0;padding:24px;background:#f3f7fb}main{max-width:780px;margin:auto;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:30px}" );
      h.Append( "header{display:flex;align-items:center;gap:14px;border-bottom:3px solid #129EA8;padding-bottom:14px}header img{width:54px;height:54px}h1{font-size:24px;margin:0}header p{margin:3px 0 0;color:#5b6b82;font-size:13px}.no{margin-left:auto;text-align:right;font-size:13px;color:#5b6b82}.no b{display:block;font-size:15px;color:#0f172a}" );
      h.Append( "h2{font-size:16px;margin:24px 0 8px;color:#0B7F89}table{width:100%;border-collapse:collapse;font-size:13.5px}th,td{border:1px solid #e2e8f0;padding:7px 9px;text-align:left;vertical-align:top}th{background:#f3f7fb;color:#334155;font-weight:600}td.n{text-align:right;white-space:nowrap}" );
      h.Append( ".verdict{margin-top:18px;border:2px solid;border-radius:10px;padding:14px 18px}.verdict b{font-size:19px}.verdict ul{margin:8px 0 0;padding-left:20px;font-size:13.5px;line-height:1.7;color:#0f172a}.note{font-size:12.5px;color:#5b6b82;line-height:1.7;margin-top:10px}p{font-size:13.5px;line-height:1.7;margin:6px 0}" );
      h.Append( "footer{margin-top:24px;color:#5b6b82;font-size:12.5px;border-top:1px solid #e2e8f0;padding-top:12px}.btn{position:fixed;right:20px;top:20px;background:#129EA8;color:#fff;border:0;border-radius:8px;padding:10px 18px;font-size:14px;cursor:pointer}@media print{body{background:#fff;padding:0}main{border:0;padding:0}.btn{display:none}}</style></head><body>" );
      h.Append( "<button class=btn onclick='window.print()'>인쇄 / PDF 저장</button><main><header>" ).Append( logo.Length > 0 ? "<img src='" + logo + "' alt=''>" : "" );
      h.Append( "<div><h1>전원 점검 리포트</h1><p>샘플PC정비 · " ).Append( H( "010-0000-0000" ) ).Append( " · " ).Append( H( "pcshop.example" ) ).Append( "</p></div>" );
      h.Append( "<div class=no>점검 일시<b>" ).Append( H( DateTime.Now.ToString( "yyyy-MM-dd HH:mm" ) ) ).Append( "</b>PC 이름 " ).Append( H( Environment.MachineName ) ).Append( "</div></header>" );

      h.Append( "<div class=verdict style='border-color:" ).Append( Css( LevelColor( sev ) ) ).Append( "'><b style='color:" ).Append( Css( LevelColor( sev ) ) ).Append( "'>" ).Append( H( head ) ).Append( "</b><ul>" );
      foreach( var w in why ) h.Append( "<li>" ).Append( H( w ) ).Append( "</li>" );
      h.Append( "</ul></div>" );

      h.Append( "<h2>전압 (메인보드 센서)</h2>" );
      if( rails.Count == 0 ) {
        h.Append( "<p>" ).Append( H( sensorErr ?? "메인보드 전압 센서를 읽지 못했습니다. (드라이버 미설치·일반 권한이거나 전압 센서가 없는 기기)" ) ).Append( "</p>" );
      } else {
        h.Append( "<table><tr><th>항목</th><th>기준</th><th>현재</th><th>최저</th><th>최고</th><th>편차</th><th>판정</th></tr>" );
        foreach( var r in rails ) {
          string txt; int lv = Judge( r, out txt );
          bool okDev = r.Nominal > 0 && r.Kind != "VBAT" && Plausible( r, r.Cur );
          h.Append( "<tr><td>" ).Append( H( r.Name ) ).Append( "</td><td class=n>" ).Append( r.Nominal > 0 ? r.Nominal.ToString( "0.#" ) + " V" : "-" ).Append( "</td><td class=n>" ).Append( V( r.Cur ) )
            .Append( "</td><td class=n>" ).Append( V( r.Min ) ).Append( "</td><td class=n>" ).Append( V( r.Max ) ).Append( "</td><td class=n>" )
            .Append( okDev ? Dev( r, r.Cur ).ToString( "+0.0;-0.0" ) + "%" : "-" ).Append( "</td><td style='color:" ).Append( Css( LevelColor( lv ) ) ).Append( "'>" ).Append( H( txt ) ).Append( "</td></tr>" );
        }
        h.Append( "</table><p class=note>허용 범위(ATX 규격): 12V·5V·3.3V·5V 대기전원 모두 기준 전압의 ±5%. 메인보드 센서는 보드마다 보정이 달라 실제 전압과 조금 다를 수 있습니다.</p>" );
      }

      h.Append( "<h2>전압 강하 테스트 (CPU 부하 60초)</h2><p>" ).Append( testDone ? H( testText ) : "테스트를 하지 않았습니다." ).Append( "</p>" );
      if( testDone && !float.IsNaN( tDrop12 ) ) h.Append( "<p>판정 기준: 12V 가 평소보다 3% 넘게 떨어지면 주의, 5% 넘게 떨어지면 파워 의심. (센서가 한 번 튄 값은 제외하고 약 1.5초 이상 이어진 강하로 판정)</p>" );

      h.Append( "<h2>노트북 배터리</h2>" );
      // The battery section copies the label text and color last set by ShowBattery, instead of
      // formatting the values again.
      if( batState == 1 ) h.Append( "<p>배터리 없음 (데스크톱)</p>" );
      else if( batState == 2 ) h.Append( "<p><b style='color:" ).Append( Css( batHead.ForeColor ) ).Append( "'>" ).Append( H( batHead.Text ) ).Append( "</b></p><p>" ).Append( H( batBody.Text ) ).Append( "</p>" );
      else h.Append( "<p>배터리 정보를 읽지 못했습니다.</p>" );

      h.Append( "<h2>갑자기 꺼짐·하드웨어 오류 이력 (최근 60일)</h2>" );
      if( !evRead ) h.Append( "<p>이벤트 이력을 읽지 못했습니다.</p>" );
      else {
        h.Append( "<p>예기치 않은 꺼짐(Kernel-Power 41) <b>" ).Append( n41 ).Append( "회</b> (그중 원인 불명의 갑작스러운 꺼짐 " ).Append( nSudden ).Append( "회) · 비정상 종료 기록(6008) <b>" ).Append( n6008 )
          .Append( "회</b> · 하드웨어 오류(WHEA) <b>" ).Append( nWhea ).Append( "회</b> (심각 " ).Append( nWheaFatal ).Append( "회)</p>" );
        if( events.Count > 0 ) {
          h.Append( "<table><tr><th style='width:130px'>시각</th><th style='width:150px'>종류</th><th>의미</th></tr>" );
          foreach( var e in events ) h.Append( "<tr><td>" ).Append( H( e.Time ) ).Append( "</td><td>" ).Append( H( e.Kind ) ).Append( "</td><td>" ).Append( H( e.Meaning ) ).Append( "</td></tr>" );
          // The 20-row limit comes from the script's Select-Object -First 20.
          h.Append( "</table><p class=note>가장 최근 20건만 표시합니다.</p>" );
        }
      }

      h.Append( "<p class=note>※ 이 리포트는 메인보드 센서와 Windows 기록을 바탕으로 한 소프트웨어 점검입니다. " );
      h.Append( "프로그램으로는 전압의 잔물결(리플)이나 파워의 실제 품질·노후 정도를 잴 수 없습니다. " );
      h.Append( "확실한 판정은 파워 테스터기·멀티미터로 측정하거나, 정상 파워로 교체해 증상이 사라지는지 확인해야 합니다.</p>" );
      h.Append( "<footer><b>샘플PC정비</b> · " ).Append( H( "010-0000-0000" ) ).Append( " · " ).Append( H( "pcshop.example" ) ).Append( "<br>" ).Append( H( "예시시 예시구 예시로 1, 100호" ) ).Append( "</footer></main></body></html>" );
      var html = h.ToString();

      var path = Path.Combine( ReportDir(), "전원점검_" + DateTime.Now.ToString( "yyyyMMdd_HHmm" ) + ".html" );
      bool ok = false;
      // The file is written as UTF-8 with a byte-order mark.
      RunBusy( "전원 점검 리포트를 만드는 중", delegate { Directory.CreateDirectory( ReportDir() ); File.WriteAllText( path, html, new UTF8Encoding( true ) ); ok = true; }, delegate {
        if( ok ) { Log( "✓ 리포트 저장: " + path ); Sys.OpenShell( path, null ); }
      } );
    }

    // ---------------- 필드 ----------------
    const string TestLabel = "전압 강하 테스트 (70초)";
    /// <summary>
    /// 10 s baseline plus 60 s load gives the 70 s shown on the button.
    /// </summary>
    const int IdleMs = 10000, LoadMs = 60000;

    readonly IToolModule module;
    Button btnTest, btnAdmin;
    Thread worker;
    Token token;
    /// <summary>
    /// Seven columns; OnSample adds six sub-items after the name and fills indexes 1–6.
    /// </summary>
    readonly ListView railList = ToolView.MakeList( "항목", 104, "기준", 46, "현재", 68, "최저", 68, "최고", 68, "편차", 56, "판정", 112 );
    readonly ListView evList = ToolView.MakeList( "시각", 132, "종류", 160, "의미", 640 );
    readonly Label verdictHead = new Label { AutoSize = true, Font = Brand.F( 15f, FontStyle.Bold ), Margin = new Padding( 0, 0, 0, 2 ), Text = "점검하는 중…", ForeColor = Brand.Muted };
    readonly Label verdictBody = new Label { AutoSize = true, MaximumSize = new Size( 1000, 0 ), Font = Brand.F( 9.5f, FontStyle.Regular ), Margin = new Padding( 0, 0, 0, 2 ) };
    readonly Label batHead = new Label { AutoSize = true, Font = Brand.F( 11f, FontStyle.Bold ), Margin = new Padding( 0, 0, 0, 4 ), Text = "배터리 정보를 읽는 중…", ForeColor = Brand.Muted };
    readonly Label batBody = new Label { AutoSize = true, MaximumSize = new Size( 420, 0 ), Font = Brand.F( 9.5f, FontStyle.Regular ) };
    readonly Label banner = new Label { AutoSize = true, MaximumSize = new Size( 1000, 0 ), Margin = new Padding( 0, 4, 0, 2 ), Font = Brand.F( 9.5f, FontStyle.Regular ) };
    readonly Label status = new Label { AutoSize = true, ForeColor = Brand.Muted, Font = Brand.F( 8.5f, FontStyle.Regular ), Margin = new Padding( 0, 2, 0, 2 ) };
    readonly ChartPanel chart = new ChartPanel { Dock = DockStyle.Fill };
    /// <summary>
    /// One wake event serves every loop; StopLoop sets it so a sleeping worker checks Stop at once.
    /// </summary>
    readonly AutoResetEvent wake = new AutoResetEvent( false );

    readonly List<Rail> rails = new List<Rail>();
    /// <summary>
    /// NaN marks "not set yet". Each is set from the first reading of its rail and not changed
    /// afterwards.
    /// </summary>
    float ref12 = float.NaN, ref5 = float.NaN;

    /// <summary>
    /// Written on the worker thread and on the UI thread, so it is volatile.
    /// </summary>
    volatile bool uiPending;
    volatile bool exiting;
    string sensorErr;
    bool gotSample;
    /// <summary>
    /// 0 idle, 1 baseline measurement, 2 CPU load.
    /// </summary>
    int phase;
    readonly List<float> idle12 = new List<float>();
    readonly List<float> load12 = new List<float>();
    readonly List<float> idle5 = new List<float>();
    readonly List<float> load5 = new List<float>();
    Token burn;
    Stopwatch testSw;
    bool testDone;
    /// <summary>
    /// Only tDrop5 starts as NaN; FinishTest assigns all of these before testDone is set.
    /// </summary>
    float tIdle12, tMin12, tDrop12, tDropInst12, tDrop5 = float.NaN;
    string testText = "";

    // 배터리
    int batState;                 // 0 아직 안 읽음 / 1 배터리 없음 / 2 있음 / -1 읽기 실패
    string batName = "";
    long batDesign, batFull, batCycles, batVolt, batRate;
    int batPct = -1;
    bool batOnline, batCharging, batDischarging;

    // 이벤트 이력
    bool evRead;
    /// <summary>
    /// The N| counts cover the full 60 days, so they can exceed the up to 20 listed events.
    /// </summary>
    int n41, n6008, nWhea, nWheaFatal, nSudden;
    List<Ev> events = new List<Ev>();

    /// <summary>
    /// Set on the first Load so later Load events skip the PowerShell read.
    /// </summary>
    bool firstLoad;

    // 배터리 + 이벤트 이력 (PowerShell)
    const string InfoScript = @"
$b = @(Get-WmiObject -Class Win32_Battery -ErrorAction SilentlyContinue)
if ($b.Count -eq 0) { 'NOBAT' } else {
  foreach ($x in $b) { 'B|' + ([string]$x.Name).Replace('|',' ') + '|' + $x.EstimatedChargeRemaining }
  foreach ($x in @(Get-WmiObject -Namespace 'root\wmi' -Class BatteryStaticData -ErrorAction SilentlyContinue)) { 'S|' + $x.DesignedCapacity }
  foreach ($x in @(Get-WmiObject -Namespace 'root\wmi' -Class BatteryFullChargedCapacity -ErrorAction SilentlyContinue)) { 'F|' + $x.FullChargedCapacity }
  foreach ($x in @(Get-WmiObject -Namespace 'root\wmi' -Class BatteryCycleCount -ErrorAction SilentlyContinue)) { 'C|' + $x.CycleCount }
  foreach ($x in @(Get-WmiObject -Namespace 'root\wmi' -Class BatteryStatus -ErrorAction SilentlyContinue)) { 'T|' + $x.PowerOnline + '|' + $x.Charging + '|' + $x.Discharging + '|' + $x.Voltage + '|' + $x.ChargeRate + '|' + $x.DischargeRate }
}
'BATDONE'
$since = (Get-Date).AddDays(-60)
$k = @(Get-WinEvent -FilterHashtable @{LogName='System'; ProviderName='Microsoft-Windows-Kernel-Power'; Id=41; StartTime=$since} -ErrorAction SilentlyContinue)
$e = @(Get-WinEvent -FilterHashtable @{LogName='System'; ProviderName='EventLog'; Id=6008; StartTime=$since} -ErrorAction SilentlyContinue)
$w = @(Get-WinEvent -FilterHashtable @{LogName='System'; ProviderName='Microsoft-Windows-WHEA-Logger'; StartTime=$since} -ErrorAction SilentlyContinue)
$wf = @($w | Where-Object { $_.Level -ge 1 -and $_.Level -le 2 })
$sud = 0
foreach ($x in $k) { $bc = 0; $pb = 0; try { $bc = [int64]$x.Properties[0].Value; $pb = [int64]$x.Properties[6].Value } catch { }; if ($bc -eq 0 -and $pb -eq 0) { $sud++ } }
'N|' + $k.Count + '|' + $e.Count + '|' + $w.Count + '|' + $wf.Count + '|' + $sud
foreach ($x in (@($k + $e + $w) | Sort-Object TimeCreated -Descending | Select-Object -First 20)) {
  $bc = 0; $pb = 0
  if ($x.Id -eq 41 -and $x.ProviderName -like '*Kernel-Power*') { try { $bc = [int64]$x.Properties[0].Value; $pb = [int64]$x.Properties[6].Value } catch { } }
  'E|' + $x.TimeCreated.ToString('yyyy-MM-dd HH:mm:ss') + '|' + $x.ProviderName + '|' + $x.Id + '|' + $x.Level + '|' + $bc + '|' + $pb
}
'DONE'";

    /// <summary>
    /// One Token per reader loop or load run; replacing the field and setting Stop retires the old
    /// one.
    /// </summary>
    class Token { public volatile bool Stop; }

    /// <summary>
    /// Item is replaced each time the rail list is rebuilt; Cur, Min and Max survive the rebuild.
    /// </summary>
    class Rail {
      public string Id, Name, Kind;
      public float Nominal;
      public float Cur, Min, Max;
      public ListViewItem Item;
    }

    class Ev {
      public string Time, Kind, Meaning;
      public Color Color;
    }

    /// <summary>
    /// Plots percent deviation for the two series, shades the load span, and draws ±3% and ±5%
    /// guide lines.
    /// </summary>
    class ChartPanel : Panel {
      public readonly List<float[]> Pts = new List<float[]>();   // [12V, 5V] = 기준 전압과의 차이(%)
      public int LoadStart = -1, LoadEnd = -1;
      public string Empty = "전압 센서 값을 기다리는 중…";

      public ChartPanel() { this.DoubleBuffered = true; this.ResizeRedraw = true; this.BackColor = Color.White; }

      protected override void OnPaint( PaintEventArgs e ) {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The left margin leaves room for the percent labels and the top margin for the legend.
        var plot = new Rectangle( 44, 22, Math.Max( 10, this.Width - 54 ), Math.Max( 10, this.Height - 30 ) );
        using( var epf = Brand.F( 8.5f, FontStyle.Regular ) )
        using( var muted = new SolidBrush( Brand.Muted ) ) {
          if( Pts.Count == 0 ) { g.DrawString( Empty, epf, muted, new RectangleF( 8, 8, Width - 16, Height - 16 ) ); return; }

          // The scale starts at ±6% so the ±5% lines always show. It grows to 115% of the largest
          // |value|, with a cap of 30. For example, a −8% point gives ±9.2%.
          float range = 6f;
          foreach( var p in Pts )
            foreach( var v in p ) if( !float.IsNaN( v ) && Math.Abs( v ) * 1.15f > range ) range = Math.Abs( v ) * 1.15f;
          if( range > 30 ) range = 30;

          // At least 140 slots, so a 70 s test fills the width without stretching; once there are
          // more points the x spacing shrinks. For example, 240 points give 239 slots.
          int slots = Math.Max( 140, Pts.Count - 1 );
          Func<int, float> X = delegate( int i ) { return plot.Left + (float)plot.Width * i / slots; };
          // Values outside the scale are clamped to the plot edge, and 0% sits at the vertical
          // middle.
          Func<float, float> Y = delegate( float v ) {
            float c = Math.Max( -range, Math.Min( range, v ) );
            return plot.Top + plot.Height * ( 0.5f - c / ( 2f * range ) );
          };

          // LoadEnd −1 means the load is still running, so the band reaches the newest point.
          if( LoadStart >= 0 ) {
            int e2 = LoadEnd >= 0 ? LoadEnd : Pts.Count - 1;
            using( var band = new SolidBrush( Brand.AccentLight ) ) g.FillRectangle( band, X( LoadStart ), plot.Top, Math.Max( 1, X( e2 ) - X( LoadStart ) ), plot.Height );
            g.DrawString( "CPU 부하 구간", epf, muted, X( LoadStart ) + 3, plot.Top + 1 );
          }

          foreach( float ref_ in new float[] { 0f, 3f, -3f, 5f, -5f } ) {
            var c = ref_ == 0 ? Brand.Line : Math.Abs( ref_ ) == 3f ? Brand.Warn : Brand.Error;
            using( var pen = new Pen( c, 1f ) { DashStyle = ref_ == 0 ? DashStyle.Solid : DashStyle.Dash } )
              g.DrawLine( pen, plot.Left, Y( ref_ ), plot.Right, Y( ref_ ) );
            g.DrawString( ( ref_ > 0 ? "+" : "" ) + ref_.ToString( "0" ) + "%", epf, muted, 4, Y( ref_ ) - 8 );
          }
          using( var p = new Pen( Brand.Line ) ) g.DrawRectangle( p, plot );

          // A NaN ends the current segment. The extra pass at i == Count draws the last segment,
          // and a segment with only one point is not drawn.
          for( int s = 0; s < 2; s++ ) {
            var series = new List<PointF>();
            using( var pen = new Pen( s == 0 ? C12 : C5, 2f ) ) {
              for( int i = 0; i <= Pts.Count; i++ ) {
                bool has = i < Pts.Count && !float.IsNaN( Pts[i][s] );
                if( has ) series.Add( new PointF( X( i ), Y( Pts[i][s] ) ) );
                else { if( series.Count > 1 ) g.DrawLines( pen, series.ToArray() ); series.Clear(); }
              }
            }
          }

          using( var b12 = new SolidBrush( C12 ) )
          using( var b5 = new SolidBrush( C5 ) ) {
            g.FillRectangle( b12, plot.Left, 6, 12, 10 ); g.DrawString( "12V", epf, muted, plot.Left + 15, 2 );
            g.FillRectangle( b5, plot.Left + 52, 6, 12, 10 ); g.DrawString( "5V   (기준 전압과의 차이 %, 점선: ±3% 주의 · ±5% 허용 한계)", epf, muted, plot.Left + 67, 2 );
          }
        }
      }

      /// <summary>
      /// Fixed series colors; the legend squares use the same ones.
      /// </summary>
      static readonly Color C12 = Brand.AccentDark;
      static readonly Color C5 = Color.FromArgb( 79, 70, 229 );
    }

    /// <summary>
    /// Green shared by the "normal" level, the driver banner and the battery display.
    /// </summary>
    static readonly Color Ok = Color.FromArgb( 22, 128, 61 );
  }
}
