/*
 * Runs the GPU stress window from start to finish. Run swaps the fake PC's GPU list for one card
 * with a chosen temperature and artifact count. It then runs the form in its own message loop
 * until the form closes, and restores the file even if the run throws. The facts read the returned
 * result to check a normal finish, artifact counting with the check on and off, and the heat stop.
 * The screen's start and stop path is reached through its private fields.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>그래픽카드 부하 테스트 창 and its screen: short runs on Mesa (Xvfb) with the fake PC's NVIDIA GPU.</summary>
    public class GpuStressTests
    {
        /// <summary>Runs a small window on the lightest shader with the fake GPU at the given state.</summary>
        static GpuStressResult Run(bool check, int temp, int artifacts, int seconds)
        {
            // FAKEPC must name the fake PC folder. The current GPU list is read first so the
            // finally block can write it back.
            string json = Path.Combine(Environment.GetEnvironmentVariable("FAKEPC"), "gpus.json");
            string was = File.ReadAllText(json);
            // The one-card JSON sets temperature.gpu and artifacts. With 71 and 0 the run sees a
            // cool card with no broken frames.
            File.WriteAllText(json, "[{\"name\": \"NVIDIA GeForce RTX 3060\", \"temperature.gpu\": " + temp + ", \"artifacts\": " + artifacts + "}]");
            try
            {
                // Application.Run blocks until the form closes itself, at the end of its time or
                // on a stop, so f.Result is read only after the loop ends.
                GpuStressForm f = new GpuStressForm(new Size(240, 136), Screen.PrimaryScreen, 8, seconds, check);
                Application.Run(f);
                return f.Result;
            }
            finally { File.WriteAllText(json, was); }
        }

        [Fact]
        public void ShortRunWithCheckEndsDoneWithCleanChecks()
        {
            GpuStressResult r = Run(true, 71, 0, 3);
            Assert.Equal("done", r.Reason);
            // A 3-second run may report up to 10 seconds of wall time, but never less than the 3
            // requested.
            Assert.InRange(r.Seconds, 3, 10);
            Assert.True(r.AvgFps > 0 && r.MinFps > 0);
            Assert.True(r.CheckOn);
            Assert.Equal(string.Empty, r.CheckNote);
            // A 3-second run must have made between one and three checks.
            Assert.InRange(r.Checks, 1, 3);
            Assert.Equal(0, r.Errors);
            Assert.Equal(0, r.GlErrors);
            // The result echoes the requested 240 x 136 window, not the screen size.
            Assert.Equal(new[] { 240, 136 }, new[] { r.W, r.H });
            Assert.Equal(71, r.MaxTemp);
        }

        [Fact]
        public void BrokenFramesCountOnlyWhenTheCheckIsOn()
        {
            GpuStressResult r = Run(true, 71, 40, 3);
            Assert.True(r.Checks >= 1);
            // With 40 artifacts every check finds differences, so errors equal checks, and the
            // event text carries the count 40.
            Assert.Equal(r.Checks, r.Errors);
            Assert.Contains(r.Events, e => e.EndsWith("기준 화면과 다른 점 40개"));

            r = Run(false, 71, 40, 2);
            Assert.Equal("done", r.Reason);
            Assert.False(r.CheckOn);
            Assert.Equal(string.Empty, r.CheckNote);
            // With the check off nothing is compared, so both counters stay zero and no note is
            // set.
            Assert.Equal(0, r.Checks + r.Errors);
        }

        [Fact]
        public void ScreensStartRunsTheSmallestWindowAndItsStopShowsTheResult()
        {
            var v = new GpuStressView { Dock = DockStyle.Fill };
            using (var f = new Form { Width = 1100, Height = 800 })
            using (var t = new Timer { Interval = 3000 })
            {
                f.Controls.Add(v);
                // Index 0 in both boxes picks the first load and the first time choice.
                CoreTests.Field<ComboBox>(v, "cbLoad").SelectedIndex = 0;
                CoreTests.Field<ComboBox>(v, "cbTime").SelectedIndex = 0;
                // The window draws in the message loop's idle time: the test runs a loop, stopping the run after 3 s.
                t.Tick += delegate { if (CoreTests.Field<GpuStressForm>(v, "form") == null) f.Close(); else CoreTests.Field<Button>(v, "btnStop").PerformClick(); };
                // Start is clicked only once the host form is shown. The first tick stops the run,
                // and a later tick closes the host once the view has cleared its form field.
                f.Shown += delegate { CoreTests.Field<Button>(v, "btnStart").PerformClick(); t.Start(); };
                Application.Run(f);
                // A run stopped by the user gets a withheld verdict rather than a pass.
                Assert.StartsWith("⚠ 판정 보류", CoreTests.Field<Label>(v, "verdict").Text);
                var rows = CoreTests.Field<ListView>(v, "list").Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems[1].Text);
                Assert.Equal("사용자가 멈췄습니다.", rows["종료 이유"]);
                // The screen's run renders at 1280 x 720, unlike the small window that Run uses.
                Assert.Equal("1280 x 720", rows["렌더링 해상도"]);
                Assert.NotEqual("0.0", rows["평균 FPS"]);
            }
        }

        [Fact]
        public void HotGpuStopsTheRunAsHeat()
        {
            // A 95 °C card ends the run with reason heat well before the 30 seconds asked for.
            GpuStressResult r = Run(true, 95, 0, 30);
            Assert.Equal("heat", r.Reason);
            Assert.Equal(95, r.MaxTemp);
            Assert.True(r.Seconds < 10);
            Assert.Contains(r.Events, e => e.Contains("95°C"));
        }
    }
}
