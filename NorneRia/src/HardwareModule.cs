using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// 하드웨어 상세 정보 — CPU-Z / GPU-Z 류. 이 PC의 CPU·메인보드·메모리·그래픽·저장장치의
    /// 상세 사양과 실시간 상태를 읽기 전용으로 보여 준다(PC를 바꾸지 않음).
    /// </summary>
    public class HardwareModule : IToolModule
    {
        public string Title       { get { return "하드웨어 상세 정보"; } }
        public string Description { get { return "CPU-Z·GPU-Z처럼 CPU·메인보드·메모리·그래픽·저장장치의 상세 사양과 " +
                                                 "실시간 상태(클럭·사용률·온도)를 보여 줍니다. 사양서로 저장·인쇄할 수 있습니다. " +
                                                 "(PC를 바꾸지 않는 읽기 전용)"; } }
        /// <summary>
        /// Each call builds a fresh HardwareView and keeps no reference to it, so the caller owns
        /// and must dispose it.
        /// </summary>
        public Control CreateView() { return new HardwareView(); }
    }
}
