/*
 * Describes the Windows-update tool to the host with a Korean title and summary, and builds a new
 * UpdateView on each request.
 */
using System.Windows.Forms;

namespace NorneRia
{
    public class UpdateModule : IToolModule
    {
        public string Title { get { return "윈도우 업데이트 관리"; } }
        public string Description { get { return "업데이트 상태와 설치 기록을 쉬운 말로 보여 주고, 일시 중지·사용 시간·드라이버 자동 업데이트를 설정하거나 문제가 된 업데이트를 제거합니다."; } }
        public Control CreateView() { return new UpdateView(); }
    }
}
