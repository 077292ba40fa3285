using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>그래픽카드 부하 테스트 창: short runs on Mesa (Xvfb) with the fake PC's NVIDIA GPU.</summary>
    public class GpuStressTests
    {
        /// <summary>Runs a small window on the lightest shader with the fake GPU at the given state.</summary>
        static GpuStressResult Run(bool check, int temp, int artifacts, int seconds)
        {
            string json = Path.Combine(Environment.GetEnvironmentVariable("FAKEPC"), "gpus.json");
            string was = File.ReadAllText(json);
            File.WriteAllText(json, "[{\"name\": \"NVIDIA GeForce RTX 3060\", \"temperature.gpu\": " + temp + ", \"artifacts\": " + artifacts + "}]");
            try
            {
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
            Assert.InRange(r.Seconds, 3, 10);
            Assert.True(r.AvgFps > 0 && r.MinFps > 0);
            Assert.True(r.CheckOn);
            Assert.Equal(string.Empty, r.CheckNote);
            Assert.InRange(r.Checks, 1, 3);
            Assert.Equal(0, r.Errors);
            Assert.Equal(0, r.GlErrors);
            Assert.Equal(new[] { 240, 136 }, new[] { r.W, r.H });
            Assert.StartsWith("llvmpipe", r.Renderer);
            Assert.Equal(71, r.MaxTemp);
        }

        [Fact]
        public void BrokenFramesCountOnlyWhenTheCheckIsOn()
        {
            GpuStressResult r = Run(true, 71, 40, 3);
            Assert.True(r.Checks >= 1);
            Assert.Equal(r.Checks, r.Errors);
            Assert.Contains(r.Events, e => e.EndsWith("기준 화면과 다른 점 40개"));

            r = Run(false, 71, 40, 2);
            Assert.Equal("done", r.Reason);
            Assert.False(r.CheckOn);
            Assert.Equal(string.Empty, r.CheckNote);
            Assert.Equal(0, r.Checks + r.Errors);
        }

        [Fact]
        public void HotGpuStopsTheRunAsHeat()
        {
            GpuStressResult r = Run(true, 95, 0, 30);
            Assert.Equal("heat", r.Reason);
            Assert.Equal(95, r.MaxTemp);
            Assert.True(r.Seconds < 10);
            Assert.Contains(r.Events, e => e.Contains("95°C"));
        }
    }
}
