using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>센서 보기 — 온도, 전압, 팬 속도 등 하드웨어 센서를 실시간으로 표시한다.</summary>
    public class SensorModule : IToolModule
    {
        // 정적 생성자: 처음 쓰이기 전에 LHM 조립체의 참조 분석 이벤트를 먼저 건다(이 모듈이 쓸 때만 로드되도록).
        static SensorModule()
        {
            LhmLoader.Register();
        }

        /// <summary>모듈 제목.</summary>
        public string Title
        {
            get { return "센서 (온도·전압·팬)"; }
        }

        /// <summary>모듈 설명.</summary>
        public string Description
        {
            get { return "CPU·그래픽카드·메인보드·저장장치·배터리의 온도, 전압, 팬 속도, 전력을 1초마다 읽어 현재/최저/최고 값으로 보여줍니다. 발열·전원 문제 진단용이며 PC 설정은 바꾸지 않습니다."; }
        }

        /// <summary>뷰 생성.</summary>
        public Control CreateView()
        {
            // Each call builds a new view; by then the static constructor has already registered
            // the assembly resolver for this type.
            return new SensorView(this);
        }
    }
}
