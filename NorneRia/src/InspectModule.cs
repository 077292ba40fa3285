/*
 * Plugs the inspection tool into IToolModule, supplying its Korean title, description and view.
 */
using System.Windows.Forms;

namespace NorneRia
{
    public class InspectModule : IToolModule
    {
        public string Title { get { return "출고·매입 검수"; } }
        public string Description { get { return "CPU 부하·발열, 디스크 속도, 화면·키보드·스피커·카메라를 차례로 테스트하고 검수 리포트를 만듭니다."; } }
        /// <summary>
        /// Each call returns a new InspectView instance.
        /// </summary>
        public Control CreateView() { return new InspectView(); }
    }
}
