/*
 * Logs errors and UI freezes to crash.txt under local app data, and shows a message for each
 * caught error. Install must run once at startup, before the first window is created, to set the
 * app name, version and optional screen-name callback used in every log header, and to hook
 * WinForms thread exceptions and AppDomain unhandled exceptions. Watch then starts a background
 * thread that pings the UI thread to detect hangs. Write appends one block per event and swallows
 * its own failures, so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RalteVel
{
    public static class Crash
    {
        static string app = string.Empty, ver = string.Empty;
        static Func<string> context;
        static Control ui;
        /// <summary>
        /// The value starts at the current time so the watchdog cannot report a hang before the
        /// first ping returns. It is shared between the watchdog and UI threads and is then
        /// accessed through Interlocked.
        /// </summary>
        static long lastPong = DateTime.UtcNow.Ticks;

        public static string LogPath
        {
            get
            {
                // The folder is created on every read. If creation fails, the path is still
                // returned, and Write's outer catch absorbs the failed append.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "logs");
                try { Directory.CreateDirectory(dir); } catch { }
                return Path.Combine(dir, "crash.txt");
            }
        }

        public static void Write(string kind, string detail)
        {
            try
            {
                string page = string.Empty;
                // The callback has its own try, so if it throws, the entry is still written
                // without the screen name.
                try { if (context != null) page = context() ?? string.Empty; } catch { }
                var sb = new StringBuilder();
                sb.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + app + " " + ver + "  [" + kind + "]" + (page.Length > 0 ? "  화면: " + page : string.Empty));
                sb.AppendLine("Windows " + Environment.OSVersion.Version + (Environment.Is64BitProcess ? " x64" : " x86") + ", .NET " + Environment.Version);
                sb.AppendLine(detail);
                // The BOM-enabled encoding puts the UTF-8 preamble only at the start of a new
                // file, not before each appended block.
                File.AppendAllText(LogPath, sb.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }

        public static void Install(string appName, string version, Func<string> ctx = null)
        {
            app = appName; ver = version; context = ctx;
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process. The call throws if a window already exists, hence the try.
            try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
            // The error is logged before the dialog, so the entry survives even if showing the
            // dialog fails. The application then keeps running.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                Write("오류", e.Exception.ToString());
                try
                {
                    MessageBox.Show("오류가 발생했지만 계속 사용할 수 있습니다.\n\n" + e.Exception.Message + "\n\n(기록: " + LogPath + ")", appName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch { }
            };
            // This covers exceptions on non-UI threads. The process still terminates after the
            // handler, so this is the last chance to log.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                Write("종료 오류", Convert.ToString(e.ExceptionObject));
                try
                {
                    MessageBox.Show("프로그램에 문제가 생겨 종료됩니다.\n\n" + (e.ExceptionObject is Exception ? ((Exception)e.ExceptionObject).Message : string.Empty) + "\n\n기록: " + LogPath + "\n누리테크 010-1234-5678 로 알려주시면 고쳐드립니다.", appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
            };
        }

        public static void Watch(Control form)
        {
            ui = form;
            // 감시 스레드(화면을 건드리지 않음) → 화면 스레드에 확인 메시지를 보냄
            var th = new Thread(delegate()
            {
                bool stuck = false;
                while (true)
                {
                    // Every 2 seconds a BeginInvoke posts an update of lastPong, and idle is the
                    // time since the UI thread last ran one. Example: the UI blocks for 12 s, idle
                    // passes 10, and one hang entry is written while stuck suppresses repeats. A
                    // recovery entry comes only once idle drops below 4, so values between 4 and
                    // 10 do not flip the state.
                    Thread.Sleep(2000);
                    // A disposed form ends the loop. A form with no handle yet skips both the ping
                    // and the idle check. If BeginInvoke throws, the thread stops.
                    try { if (ui.IsDisposed) break; if (!ui.IsHandleCreated) continue; ui.BeginInvoke((Action)delegate { Interlocked.Exchange(ref lastPong, DateTime.UtcNow.Ticks); }); }
                    catch { break; }
                    double idle = (DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastPong), DateTimeKind.Utc)).TotalSeconds;
                    if (idle > 10 && !stuck) { stuck = true; Write("응답 없음", "화면이 " + (int)idle + "초 넘게 멈췄습니다."); }
                    else if (idle < 4 && stuck) { stuck = false; Write("응답 회복", "화면이 다시 움직입니다."); }
                }
            });
            // A background thread does not keep the process alive after the form closes.
            th.IsBackground = true; th.Name = "drasario-watchdog"; th.Start();
        }
    }
}
