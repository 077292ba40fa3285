using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// 포맷·윈도우 재설치 전에 고객 자료를 외장 드라이브로 옮겨 두는 도구.
    /// 사용자 폴더 + 공동인증서 + 브라우저 즐겨찾기 + 와이파이 암호 + 드라이버를 백업한다.
    /// </summary>
    public class BackupModule : IToolModule
    {
        public string Title { get { return "자료 백업"; } }
        public string Description { get { return "포맷·윈도우 재설치 전에 사용자 자료, 공동인증서, 브라우저 즐겨찾기, 와이파이 암호, 드라이버를 외장 드라이브로 백업합니다."; } }
        /// <summary>
        /// Returns a new BackupView on every call, so each view has its own state.
        /// </summary>
        public Control CreateView() { return new BackupView(); }
    }
}
