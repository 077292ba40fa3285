using System.Windows.Forms;

namespace NorneRia {
    public class AccountsModule : IToolModule {
        public string Title { get { return "사용자 계정 관리"; } }
        public string Description { get { return "이 PC의 로그인 계정을 보여주고, 새 계정 만들기·관리자 지정·계정 사용/사용 안 함·비밀번호 초기화를 도와줍니다. 계정을 지우지는 않습니다. PC 주인과 함께 있을 때 사용하세요."; } }
        /// <summary>
        /// A new view is created on each call. Title and Description are fixed text.
        /// </summary>
        public Control CreateView() { return new AccountsView(); }
    }
}
