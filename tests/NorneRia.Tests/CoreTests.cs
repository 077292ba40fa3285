/*
 * Starts the main window through Program.StartTool and MainForm, reads its private fields by
 * reflection, and drives it by pumping the Windows Forms message loop on the test thread. Host and
 * Wait show a ToolView and poll its private busy flag, and DiagnoseTests reuses them along with
 * Field. The restart test runs the built program as a separate process in a user namespace, finds
 * its window with xwininfo, clicks it through XTEST, and then searches /proc for the relaunched
 * process. Tests run one at a time because they share static Program state and
 * Application.OpenForms.
 */
extern alias PelneLin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NorneRia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorneRia.Tests
{
    /// <summary>Both programs start; the menu search, the --tool clamp, the opened tools and the restart of the main window.</summary>
    public class CoreTests
    {
        /// <summary>
        /// Looks only at the runtime type of o, so a private field declared solely on a base class
        /// is not found; GetField then gives null and the call throws NullReferenceException. A
        /// wrong T throws InvalidCastException.
        /// </summary>
        internal static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Shows a screen in a form of its own and waits for the job its Load starts.</summary>
        internal static Form Host(ToolView v, int width, int height, int tries, int pauseMs)
        {
            var f = new Form { Width = width, Height = height };
            // Fill makes the view take the whole client area, so it is laid out at the width ×
            // height requested.
            v.Dock = DockStyle.Fill;
            f.Controls.Add(v);
            f.Show();
            Wait(v, tries, pauseMs);
            return f;
        }

        /// <summary>Pumps messages until RunBusy's work and its UI callback have finished; gives up after tries × pauseMs.</summary>
        internal static void Wait(ToolView v, int tries, int pauseMs)
        {
            // The flag is private and declared on ToolView, so it is looked up on that type rather
            // than on v's runtime type, which would miss it.
            FieldInfo busy = typeof(ToolView).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < tries; i++)
            {
                // Messages are pumped before each check so that queued callbacks, including the
                // one that clears busy, get to run. With 6000 tries of 20 ms, as DiagnoseTests
                // passes, the limit is about two minutes plus pumping time.
                Application.DoEvents();
                if (!(bool)busy.GetValue(v)) return;
                System.Threading.Thread.Sleep(pauseMs);
            }
            throw new TimeoutException();
        }

        /// <summary>Pumps the UI until the condition holds.</summary>
        internal static void Until(Func<bool> done, int seconds = 90)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The do-while pumps at least once even when done already holds. The assert evaluates
            // done again, so a condition met right at the deadline still passes.
            do { Application.DoEvents(); Thread.Sleep(20); } while (!done() && DateTime.Now < end);
            Assert.True(done(), "timed out");
        }

        /// <summary>Runs act, answering each message box it opens with answer; returns their texts.</summary>
        internal static List<string> Boxes(Action act, DialogResult answer = DialogResult.OK)
        {
            var said = new List<string>();
            // A Forms timer ticks on the UI thread only while act is pumping messages, for example
            // inside a message box's own modal loop, so it can close boxes that act is blocked on.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                // Only modal forms without a result yet are answered, so a box that is closing is
                // not counted twice. ToArray copies the list because closing forms changes
                // OpenForms.
                foreach (Form d in Application.OpenForms.Cast<Form>().Where(d => d.Modal && d.DialogResult == DialogResult.None).ToArray())
                {
                    // A modal form without a msgbox_text field gives null through ?. and adds a
                    // null entry.
                    said.Add((string)d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(d));
                    d.DialogResult = answer;
                }
            };
            t.Start();
            // Disposing in finally stops the timer even when act throws, so it cannot answer a
            // later test's dialogs.
            try { act(); } finally { t.Dispose(); }
            return said;
        }

        /// <summary>A process other than <paramref name="not"/> whose command line holds text, waited for up to tries × 100 ms; null if none.</summary>
        internal static Process Running(string text, int not = 0, int tries = 100)
        {
            // Polls every 100 ms, tries times (about 10 s by default). Entries in /proc whose
            // names start with a digit are process ids, and the pid not is skipped. cmdline
            // separates arguments with NUL, so replacing NUL with spaces lets text match "mono
            // /path/exe --tool 6". A process that exits mid-read throws, and that exception is
            // swallowed.
            for (int i = 0; i < tries; i++, Thread.Sleep(100))
                foreach (string d in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0]) && Path.GetFileName(d) != not.ToString()))
                    try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' ').Contains(text)) return Process.GetProcessById(int.Parse(Path.GetFileName(d))); } catch { }
            return null;
        }

        /// <summary>
        /// These bindings let ClickUntil move the pointer and press mouse button 1 on the default X
        /// display, which XOpenDisplay(null) opens.
        /// </summary>
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
        [DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, UIntPtr delay);

        /// <summary>Clicks the topmost window titled text of a program running beside the tests (xwininfo finds it, XTEST
        /// clicks its middle) until started gives a process, for up to a minute; gives that process.</summary>
        internal static Process ClickUntil(string text, Func<Process> started)
        {
            for (int i = 0; i < 60; i++)
            {
                using (Process x = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 }))
                {
                    // Groups 1 to 4 are width, height, x and y from a tree line such as "title":
                    // (class) 200x40+0+0 +100+300. text is inserted into the pattern as-is.
                    Match m = Regex.Match(x.StandardOutput.ReadToEnd(), "\"" + text + "\": \\(.*?\\)\\s+(\\d+)x(\\d+)\\S*\\s+\\+(-?\\d+)\\+(-?\\d+)");
                    if (m.Success)
                    {
                        Func<int, int> g = k => int.Parse(m.Groups[k].Value);
                        IntPtr dpy = XOpenDisplay(null);
                        // Aims at the window's middle: a 200x40 window at +100+300 gets the
                        // pointer at (200, 320).
                        XTestFakeMotionEvent(dpy, -1, g(3) + g(1) / 2, g(4) + g(2) / 2, UIntPtr.Zero);
                        XTestFakeButtonEvent(dpy, 1, true, UIntPtr.Zero);
                        XTestFakeButtonEvent(dpy, 1, false, UIntPtr.Zero);
                        XCloseDisplay(dpy);
                    }
                }
                // started is checked on every round, whether or not a window was found and
                // clicked.
                Process p = started();
                if (p != null) return p;
            }
            throw new TimeoutException(text);
        }

        static MainForm Start(int tool)
        {
            // StartTool is static, so each Start overwrites the value left by an earlier test.
            Program.StartTool = tool;
            MainForm f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        [Fact]
        public void MainWindowShowsAllToolsAndClampsTheStartTool()
        {
            Assert.Equal(26, Program.Modules.Count);
            Assert.Equal(7, Program.Groups.Count);
            // 99 and -1 both lie outside 0..25, and the form opens the last and the first tool, so
            // out-of-range values go to the nearest end.
            using (MainForm f = Start(99))
            {
                Assert.Same(Program.Modules[25], Field<IToolModule>(f, "current"));
                Assert.Equal(26, Field<System.Collections.Generic.List<Button>>(f, "navButtons").Count);
            }
            using (MainForm f = Start(-1))
                Assert.Same(Program.Modules[0], Field<IToolModule>(f, "current"));
        }

        [Fact]
        public void MenuSearchFiltersHidesEmptyGroupsAndOpensFirstHitOnEnter()
        {
            using (MainForm f = Start(0))
            {
                var nav = Field<FlowLayoutPanel>(f, "nav");
                TextBox search = nav.Controls.OfType<TextBox>().Single();
                var buttons = Field<System.Collections.Generic.List<Button>>(f, "navButtons");
                search.Text = "프린터";
                Application.DoEvents();
                Assert.Equal(new[] { "프린터 공유" }, buttons.Where(b => b.Visible).Select(b => b.Text).ToArray());
                Label[] headers = nav.Controls.OfType<Label>().Where(l => l.Visible).ToArray();
                Assert.Equal(new[] { "네트워크·공유" }, headers.Select(l => l.Text).ToArray());
                // OnKeyDown is protected, so reflection feeds Enter and then Escape to the box as
                // if they were typed.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(search, new object[] { new KeyEventArgs(Keys.Return) });
                Assert.Equal("프린터 공유", Field<IToolModule>(f, "current").Title);
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(search, new object[] { new KeyEventArgs(Keys.Escape) });
                Assert.Equal(string.Empty, search.Text);
                Assert.Equal(26, buttons.Count(b => b.Visible));
            }
        }

        [Fact]
        public void OpeningAToolAgainReusesItsViewAndLogsEachOpening()
        {
            // The log is one file per day, named with today's date.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "logs", "작업기록_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            Func<int> opened = () => File.ReadAllLines(log).Count(l => l.EndsWith("화면 열기: " + Program.Modules[12].Title));
            using (MainForm f = Start(25))
            {
                var buttons = Field<List<Button>>(f, "navButtons");
                Panel host = Field<Panel>(f, "viewHost");
                // The file keeps earlier lines, so the count is taken before the clicks. Opening
                // tool 12, leaving for 25 and returning must add two lines and leave the first
                // view in place.
                int n = opened();
                buttons[12].PerformClick();
                Control view = host.Controls[0];
                buttons[25].PerformClick();
                buttons[12].PerformClick();
                Assert.Same(view, host.Controls[0]);
                Assert.Equal(n + 2, opened());
            }
        }

        [Fact]
        public void RestartAsAdminStartsTheProgramAgainOnTheSameTool()
        {
            // The built program as a plain user (as FAKEPC_ADMIN=0 runs it) on 센서, whose bar offers the switch.
            string exe = typeof(Program).Assembly.Location;
            // unshare --user with --map-user=1000 runs mono as uid 1000 in a new user namespace.
            using (Process p = Process.Start(new ProcessStartInfo("unshare", "--user --map-user=1000 --map-group=1000 mono \"" + exe + "\" --tool 6") { UseShellExecute = false }))
                try
                {
                    // p.Id is excluded because the first process's own command line also matches.
                    // The relaunch is killed at once, and the first process must exit by itself
                    // within 10 s.
                    using (Process again = ClickUntil("관리자 권한으로 전환", () => Running(exe + " --tool 6", p.Id, 10)))
                        again.Kill();
                    Assert.True(p.WaitForExit(10000));
                }
                finally { if (!p.HasExited) p.Kill(); }
        }

        [Fact]
        public void SupportAppStartsWithFourCards()
        {
            // The extern alias tells the support program's MainForm apart from NorneRia.MainForm.
            using (var f = new PelneLin::PelneLin.MainForm())
            {
                f.Show();
                Application.DoEvents();
                Assert.True(f.Visible);
                // Counts the controls two levels down (children of the form's children) that have
                // the hand cursor.
                Assert.Equal(4, f.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Control>()).Count(c => c.Cursor == Cursors.Hand));
            }
        }
    }
}
