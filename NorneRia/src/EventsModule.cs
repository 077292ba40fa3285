/*
 * Registers the problem-log analysis tool: its title, its description, and a new EventsView for
 * each CreateView call.
 */
using System.Windows.Forms;

namespace NorneRia
{
    public class EventsModule : IToolModule
    {
        public string Title { get { return "문제 기록 분석"; } }
        public string Description { get { return "윈도우 기록에서 블루스크린·갑작스런 꺼짐·디스크 오류·프로그램 충돌을 찾아 원인을 추정합니다."; } }
        public Control CreateView() { return new EventsView(); }
    }
}
