using System.Windows.Forms;

namespace NorneRia
{
    public class ConnectModule : IToolModule
    {
        public string Title { get { return "공유폴더 연결"; } }
        public string Description { get { return "다른 PC나 NAS의 공유 폴더를 찾아 이 PC에 네트워크 드라이브로 연결합니다."; } }
        public Control CreateView() { return new ConnectView(); }
    }
}
