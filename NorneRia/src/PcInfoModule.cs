/*
 * Registers the PC information and inspection tool with its title and description, and returns a
 * new PcInfoView for each CreateView call.
 */
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>PC 상태를 한눈에 보고, 점검 리포트로 저장합니다.</summary>
    public class PcInfoModule : IToolModule
    {
        public string Title { get { return "PC 정보·점검"; } }
        public string Description { get { return "CPU·메모리·디스크 건강·배터리·정품 인증을 한눈에 보고, 고객용 점검 리포트로 저장합니다."; } }
        public Control CreateView() { return new PcInfoView(); }
    }
}
