using System.Windows.Forms;
namespace NorneRia
{
    // 업그레이드 진단 전용 모듈.
    // 설치된 하드웨어를 분석해 효과적인 업그레이드를 이유와 함께 제안한다.
    // 조회·판단만 하는 읽기 전용(부품·드라이버·설치 데이터를 변경하지 않음).
    public class UpgradeModule : IToolModule
    {
        public UpgradeModule() { }

        public string Title { get { return "업그레이드 진단"; } }

        public string Description
        {
            get
            {
                // Later parts begin with a space to keep the sentences apart.
                return "이 PC의 사양을 분석해서 어떤 업그레이드가 가장 효과적인지 이유와 함께 알려 줍니다." +
                       " 고객용 ‘업그레이드 진단서’로 인쇄할 수 있습니다." +
                       " (PC를 바꾸지 않는 읽기 전용 진단)";
            }
        }

        public Control CreateView()
        {
            // Builds a fresh view on every call; nothing is cached.
            return new UpgradeView();
        }
    }
}
