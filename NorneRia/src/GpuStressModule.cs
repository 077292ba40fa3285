/*
 * Registers a graphics-card stress test as a tool module whose view is a GpuStressView, and
 * defines the result record that holds one run's outcome.
 */
using System.Windows.Forms;
using System.Collections.Generic;

namespace NorneRia {
    // 그래픽카드(GPU) 안정성 테스트 — 조립·수리 후 깨짐·꺼짐·과열·멈춤 점검
    public class GpuStressModule : IToolModule {
        public string Title { get { return "그래픽카드 부하 테스트"; } }
        public string Description { get {
            return "그래픽카드를 최대로 돌려서 화면 깨짐(아티팩트)·과열·멈춤이 없는지 확인합니다. " +
                "조립·수리 후 안정성 점검이나 게임 중 꺼짐·깨짐 증상 확인에 사용하세요."; } }
        public Control CreateView() { return new GpuStressView(); }
    }

    /// <summary>
    /// Plain data holder. Reason defaults to "user", MaxTemp stays -1 unless a temperature is read,
    /// and Events is a fixed list that callers add to instead of replacing.
    /// </summary>
    public class GpuStressResult {
        public string Reason = "user";
        public string Message = "";
        public double Seconds;
        public double AvgFps;
        public double MinFps;
        public int Errors;
        public int Checks;
        public int GlErrors;
        public int W, H;
        public bool CheckOn;
        public string Detail = "";
        public string Renderer = "";
        public string GlVersion = "";
        public string CheckNote = "";
        public int MaxTemp = -1;                    // 부하 중 GPU 온도(ºC), 측정 불가면 -1
        public readonly List<string> Events = new List<string>();
    }
}
