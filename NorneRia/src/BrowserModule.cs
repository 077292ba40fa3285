using System.Windows.Forms;

namespace NorneRia
{
    public class BrowserModule : IToolModule
    {
        public string Title { get { return "브라우저 정리"; } }
        public string Description { get { return "크롬·엣지·웨일의 화면 구석 광고 알림, 멋대로 설치된 확장 프로그램, 숨은 강제 정책을 찾아 정리합니다."; } }
        public Control CreateView() { return new BrowserView(); }
    }
}
