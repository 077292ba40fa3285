using System.Windows.Forms;

namespace NorneRia
{
    public class SecurityModule : IToolModule
    {
        public string Title { get { return "보안 점검"; } }
        public string Description { get { return "백신, 윈도우 지원 기간, 계정, 업데이트, 방화벽·BitLocker·옛날 방식 파일 공유·원격 데스크톱까지 보안 상태를 읽기만 해서 점검하고, 위험한 항목은 확인 후 바로 고칩니다."; } }
        public Control CreateView() { return new SecurityView(); }
    }
}
