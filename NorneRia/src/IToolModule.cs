using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>
    /// Each tool page implements this contract, and CreateView builds its content control.
    /// </summary>
    public interface IToolModule
    {
        string Title { get; }
        string Description { get; }
        Control CreateView();  // 오른쪽 본문 영역에 보여 줄 화면
    }
}
