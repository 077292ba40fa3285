using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>출고·매입 검수: each row's test through the view on the fake PC and its device stand-ins, and the
    /// rules (disk grades, CPU drop, keyboard coverage).</summary>
    public class InspectTests
    {
        static readonly string Pc = Environment.GetEnvironmentVariable("FAKEPC");
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        static T F<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType) { FieldInfo f = t.GetField(name, Any); if (f != null) return (T)f.GetValue(o); }
            throw new MissingFieldException(name);
        }
        static string[] Opened() { string f = Environment.GetEnvironmentVariable("SHELL_LOG"); return File.Exists(f) ? File.ReadAllLines(f) : new string[0]; }
        static void Until(Func<bool> done, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(done(), "timed out");
        }

        /// <summary>A row's result and note, by its name.</summary>
        static string[] Row(InspectView v, string name)
        {
            foreach (object r in F<IList>(v, "rows"))
                if (F<string>(r, "Name") == name) return new[] { F<ComboBox>(r, "Result").Text, F<TextBox>(r, "Note").Text };
            throw new ArgumentException(name);
        }
        static string LogText(InspectView v) { return F<TextBox>(v, "LogBox").Text; }

        /// <summary>Runs body with the view shown.</summary>
        static void With(Action<InspectView> body)
        {
            var v = new InspectView { Dock = DockStyle.Fill };
            using (var host = new Form { Width = 1100, Height = 800 })
            {
                host.Controls.Add(v);
                host.Show();
                body(v);
            }
        }
        /// <summary>Runs job, answering each modal dialog that is open meanwhile with answer (Yes without one).</summary>
        static void Answering(Action<Form> answer, Action job)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form d in Application.OpenForms.Cast<Form>().Where(d => d.Modal && d.Visible && d.DialogResult == DialogResult.None).ToArray())
                    if (answer != null) answer(d); else d.DialogResult = DialogResult.Yes;
            };
            t.Start();
            try { job(); } finally { t.Dispose(); }
        }
        static void Job(InspectView v, string job) { typeof(InspectView).GetMethod(job, Any).Invoke(v, null); }
        static void Idle(InspectView v) { Until(() => !F<bool>(v, "busy"), 120); }

        // ── CPU 부하·발열: the thermal zone of the fake PC at both ends; a last window that runs slower fails ──
        [Fact]
        public void CpuLoadTestFailsWhenTheLastWindowRunsSlowerAndReadsTheThermalZone()
        {
            string zone = Path.Combine(Pc, "cim/MSAcpi_ThermalZoneTemperature.json"), was = File.ReadAllText(zone);
            bool busy = true;
            try
            {
                With(v =>
                {
                    F<ComboBox>(v, "cboMinutes").SelectedIndex = 0;
                    Answering(null, () => Job(v, "StressTest"));
                    // The last 15 s window starts after the progress line: four times as much other work on the
                    // processors then cuts the test's rate (whatever else this machine runs), and the PC has
                    // warmed to 80 °C.
                    Until(() => LogText(v).Contains("진행 중…"), 90);
                    File.WriteAllText(zone, was.Replace("3132", "3532"));
                    for (int i = 0; i < 4 * Environment.ProcessorCount; i++)
                        new Thread(() => { double x = 1; while (Volatile.Read(ref busy)) x = Math.Sqrt(x + 1); }) { IsBackground = true }.Start();
                    DateTime end = DateTime.Now.AddSeconds(14);
                    Until(() => DateTime.Now > end);
                    Volatile.Write(ref busy, false);
                    Idle(v);
                    string[] r = Row(v, "CPU 부하·발열");
                    Assert.Equal("불량", r[0]);
                    Assert.Matches(@"^성능 유지 \d+%, 온도 40°C→80°C$", r[1]);
                    Assert.Contains("발열로 성능이 떨어집니다", LogText(v));
                });
            }
            finally { Volatile.Write(ref busy, false); File.WriteAllText(zone, was); }
        }

        // ── 디스크 속도: winsat's three lines from the disk holding C:, graded by sequential read ──
        [Fact]
        public void DiskSpeedIsGradedBySequentialRead()
        {
            string speeds = Path.Combine(Pc, "diskspeed.json"), was = File.ReadAllText(speeds);
            try
            {
                With(v =>
                {
                    Job(v, "DiskTest"); Idle(v);
                    Assert.Equal(new[] { "정상", "연속 읽기 2906MB/s, 연속 쓰기 1405MB/s, 랜덤 읽기 535MB/s (NVMe SSD 수준)" }, Row(v, "디스크 속도"));
                    foreach (var c in new[] { Tuple.Create("1500", "정상", "NVMe SSD 수준"), Tuple.Create("350", "정상", "SATA SSD 수준"),
                        Tuple.Create("80", "정상", "HDD 수준"), Tuple.Create("79.4", "불량", "매우 느림 (점검 필요)") })
                    {
                        File.WriteAllText(speeds, was.Replace("2906.28", c.Item1));
                        Job(v, "DiskTest"); Idle(v);
                        Assert.Equal(c.Item2, Row(v, "디스크 속도")[0]);
                        Assert.EndsWith("(" + c.Item3 + ")", Row(v, "디스크 속도")[1]);
                    }
                    // A drive winsat cannot measure leaves the row as it was and logs the output.
                    File.WriteAllText(speeds, "[]");
                    Job(v, "DiskTest"); Idle(v);
                    Assert.Equal("불량", Row(v, "디스크 속도")[0]);
                    Assert.Contains("✗ 측정하지 못했습니다: Windows System Assessment Tool", LogText(v));
                });
            }
            finally { File.WriteAllText(speeds, was); }
        }

        // ── 화면: six full-screen colours, a key or a click for the next, Esc ends early ──
        [Fact]
        public void ScreenTestCyclesSixColoursOverTheWholeScreen()
        {
            var seen = new List<Color>();
            int waits = 0, escAt = 0;
            bool full = true;
            MethodInfo key = typeof(Control).GetMethod("OnKeyDown", Any), click = typeof(Control).GetMethod("OnClick", Any);
            Action<Form> look = d =>
            {
                // Each colour is seen once the window covers the screen (the first waits for it).
                if (d.Bounds != Screen.PrimaryScreen.Bounds && ++waits < 30) return;
                full &= d.Bounds == Screen.PrimaryScreen.Bounds;
                seen.Add(d.BackColor);
                if (seen.Count == escAt) key.Invoke(d, new object[] { new KeyEventArgs(Keys.Escape) });
                else if (seen.Count % 2 == 1) key.Invoke(d, new object[] { new KeyEventArgs(Keys.Space) });
                else click.Invoke(d, new object[] { EventArgs.Empty });
            };
            With(v =>
            {
                Answering(look, () => Job(v, "ScreenTest"));
                Assert.Equal(new[] { Color.Black, Color.White, Color.Red, Color.Lime, Color.Blue, Color.Gray }, seen.ToArray());
                seen.Clear(); escAt = 2;
                Answering(look, () => Job(v, "ScreenTest"));
                Assert.Equal(new[] { Color.Black, Color.White }, seen.ToArray());
                Assert.Contains("화면 테스트를 마쳤습니다.", LogText(v));
                Assert.True(full, "the colours did not cover the screen");
            });
        }

        // ── 키보드: keys typed into the display (XTEST) light their tiles through GetAsyncKeyState ──
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern UIntPtr XStringToKeysym(string name);
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, UIntPtr delay);

        const string AllKeys = "Escape F1 F2 F3 F4 F5 F6 F7 F8 F9 F10 F11 F12 Delete grave 1 2 3 4 5 6 7 8 9 0 minus equal BackSpace "
            + "Tab q w e r t y u i o p bracketleft bracketright backslash Caps_Lock a s d f g h j k l semicolon apostrophe Return "
            + "Shift_L z x c v b n m comma period slash Shift_R Control_L Super_L Alt_L space Hangul_Hanja Hangul Alt_R Control_R "
            + "Left Up Down Right Caps_Lock";

        /// <summary>Runs the keyboard test, typing keys (X keysym names) into the display, then closes its window;
        /// gives the window's count line. Xlib is used from the UI thread only, as the toolkit does.</summary>
        static string TypeKeys(InspectView v, string keys)
        {
            string status = null;
            IntPtr dpy = XOpenDisplay(null);
            uint[] codes = keys.Split(' ').Select(k => (uint)XKeysymToKeycode(dpy, XStringToKeysym(k))).ToArray();
            System.Windows.Forms.Timer typing = null;
            Answering(d =>
            {
                if (typing != null) return;
                // Each key is held for two ticks of 40 ms (the test polls every 30 ms), then let go for one.
                int tick = 0;
                typing = new System.Windows.Forms.Timer { Interval = 40 };
                typing.Tick += delegate
                {
                    int k = tick / 3, phase = tick++ % 3;
                    if (k < codes.Length && phase != 1) { XTestFakeKeyEvent(dpy, codes[k], phase == 0, UIntPtr.Zero); XFlush(dpy); }
                    else if (k > codes.Length) { typing.Stop(); status = d.Controls.OfType<Label>().Last().Text; d.Close(); }
                };
                typing.Start();
            }, () => Job(v, "KeyboardTest"));
            typing.Dispose();
            XCloseDisplay(dpy);
            return status;
        }

        [Fact]
        public void KeyboardTestCountsEachKeyOnceAndListsTheMissing()
        {
            With(v =>
            {
                Assert.Equal("5 / 79 키 확인", TypeKeys(v, "q w q Shift_L F1 Hangul w"));
                string[] r = Row(v, "키보드");
                Assert.Equal("불량", r[0]);
                Assert.Equal("미확인: ", r[1].Substring(0, 5));
                Assert.Equal(12, r[1].Substring(5).Split(' ').Length);
                Assert.Contains("키보드: 확인 안 된 키 74개 — Esc F2", LogText(v));

                Assert.Equal("79 / 79 키 확인", TypeKeys(v, AllKeys));
                Assert.Equal(new[] { "정상", "전체 키 정상" }, Row(v, "키보드"));
                Assert.Contains("✓ 키보드: 모든 키 확인", LogText(v));
            });
        }

        // ── 스피커: the three tones reach the sound device (its stand-in records each opening to the fake PC) ──
        [Fact]
        public void SpeakerPlaysLeftThenRightThenBothTones()
        {
            DialogResult heard = DialogResult.Yes;
            foreach (string f in Directory.GetFiles(Pc, "speaker_*")) File.Delete(f);
            With(v =>
            {
                Answering(d => d.DialogResult = heard, () => { Job(v, "SpeakerTest"); Until(() => Row(v, "스피커 (좌/우)")[0] != "미검사"); });
                Assert.Equal(new[] { "정상", "좌/우 정상" }, Row(v, "스피커 (좌/우)"));
                // The player leaves the device open; it is closed (and the recording completed) when collected.
                GC.Collect(); GC.WaitForPendingFinalizers();
                string[] files = Directory.GetFiles(Pc, "speaker_44100_2_16.raw*").OrderBy(f => f, StringComparer.Ordinal).ToArray();
                Assert.Equal(3, files.Length);
                Assert.Equal(new[] { "440 0", "0 660", "550 550" }, files.Select(Pitch).ToArray());

                heard = DialogResult.No;
                Answering(d => d.DialogResult = heard, () => { Job(v, "SpeakerTest"); Until(() => Row(v, "스피커 (좌/우)")[0] == "불량"); });
                Assert.Equal("소리 이상", Row(v, "스피커 (좌/우)")[1]);
            });
        }

        /// <summary>The pitch of each channel of a recording (16-bit stereo at 44.1 kHz) in Hz, 0 when silent.</summary>
        static string Pitch(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            int frames = b.Length / 4;
            Assert.InRange(frames, 50000, 52920);   // 1.2 s, less Mono's last part-chunk
            return string.Join(" ", new[] { 0, 2 }.Select(ch =>
            {
                int crossings = 0; short last = 0, peak = 0;
                for (int i = 0; i < frames; i++)
                {
                    short s = BitConverter.ToInt16(b, i * 4 + ch);
                    if ((s < 0) != (last < 0)) crossings++;
                    last = s; peak = Math.Max(peak, Math.Abs(s));
                }
                return peak < 1000 ? 0 : (int)Math.Round(crossings / 2.0 / (frames / 44100.0) / 10) * 10;
            }).ToArray());
        }

        // ── 인터넷, 마이크, 웹캠, 검수 리포트 저장, 모두 초기화 ──
        [Fact]
        public void InternetOpenersReportAndReset()
        {
            string memo = "매입가 350,000원";
            Action<Form> answer = d =>
            {
                TextBox box = d.Controls.OfType<TextBox>().FirstOrDefault();
                if (box != null) box.Text = memo ?? string.Empty;
                d.DialogResult = memo == null ? DialogResult.Cancel : DialogResult.OK;
            };
            With(v =>
            {
                // With the lab's internet down the ping and the name lookup fail; no latency is shown.
                NetworkTests.Sh("ip -n $LAB_NS link set wan0 down");
                try { Job(v, "NetTest"); Idle(v); } finally { NetworkTests.Sh("ip -n $LAB_NS link set wan0 up"); }
                Assert.Equal(new[] { "불량", "유선" }, Row(v, "인터넷 (랜/와이파이)"));
                Job(v, "NetTest"); Idle(v);
                string[] net = Row(v, "인터넷 (랜/와이파이)");
                Assert.Equal("정상", net[0]);
                Assert.Matches(@"^유선 \d+ms$", net[1]);

                MethodInfo click = typeof(Control).GetMethod("OnClick", Any);
                Func<string, Button> button = text => F<List<Control>>(v, "Actions").OfType<Button>().Single(b => b.Text == text);
                int opened = Opened().Length;
                click.Invoke(button("마이크"), new object[] { EventArgs.Empty });
                click.Invoke(button("웹캠"), new object[] { EventArgs.Empty });
                Until(() => Opened().Length == opened + 2, 10);
                Assert.Equal(new[] { "microsoft.windows.camera:", "ms-settings:sound" }, Opened().Skip(opened).OrderBy(o => o).ToArray());

                foreach (object r in F<IList>(v, "rows"))
                    if (F<string>(r, "Name") == "USB 포트") { F<ComboBox>(r, "Result").SelectedIndex = 2; F<TextBox>(r, "Note").Text = "왼쪽 포트 인식 안 됨"; }
                opened = Opened().Length;
                Answering(answer, () => { click.Invoke(button("검수 리포트 저장 (HTML)"), new object[] { EventArgs.Empty }); Idle(v); });
                Until(() => Opened().Length == opened + 1, 10);
                string path = Opened().Last();
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "출고검수_" + Environment.MachineName + "_"), path.Substring(0, path.Length - 18));
                string html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(path));
                foreach (string part in new[] { "<title>출고 검수 리포트</title>", "<p class=sum style='color:#dc2626'>불량 1건</p>", "<div class=memo>" + memo + "</div>",
                    "<td>모델</td><td>ASUSTeK COMPUTER INC. ASUS TUF Gaming F15 FX506HM_FX506HM</td>", "<td>CPU</td><td>11th Gen Intel(R) Core(TM) i7-11800H @ 2.30GHz</td>",
                    "<td>메모리</td><td>16 GB</td>", "<td>저장장치</td><td>SAMSUNG MZVLQ512HBLU-00B00 477GB, ST1000LM035-1RK172 932GB</td>",
                    "<td>인터넷 (랜/와이파이)</td><td class=ok>정상</td>", "<td>USB 포트</td><td class=bad>불량</td><td>왼쪽 포트 인식 안 됨</td>", "<td>웹캠</td><td class=na>미검사</td>" })
                    Assert.Contains(part, html);

                // A cancelled memo box saves nothing.
                memo = null;
                Answering(answer, () => { click.Invoke(button("검수 리포트 저장 (HTML)"), new object[] { EventArgs.Empty }); Idle(v); });
                Assert.Equal(opened + 1, Opened().Length);

                click.Invoke(button("모두 초기화"), new object[] { EventArgs.Empty });
                foreach (object r in F<IList>(v, "rows"))
                    Assert.Equal("미검사|", F<ComboBox>(r, "Result").Text + "|" + F<TextBox>(r, "Note").Text);
            });
        }
    }
}
