using System.Drawing;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>화면 공통 꾸미기: 카드, 입력칸 테두리, 목록·표 색, 메뉴 아이콘.</summary>
    public static class Theme
    {
        /// <summary>제목 띠와 테두리를 직접 그리는 카드 (크기가 바뀌면 다시 그린다).</summary>
        public class CardPanel : Panel
        {
            public CardPanel() { DoubleBuffered = true; ResizeRedraw = true; }
        }

        public static void PaintCard(Control c, string title, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen p = new Pen(Brand.Line)) g.DrawRectangle(p, 0, 0, c.Width - 1, c.Height - 1);
            using (Pen p = new Pen(Brand.Line)) g.DrawLine(p, 1, 38, c.Width - 2, 38);
            using (Font f = Brand.F(10.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, title, f, new Rectangle(16, 0, c.Width - 32, 38), Brand.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>입력칸을 얇은 테두리 모양으로 맞춘다.</summary>
        public static void FrameInput(TextBox tb)
        {
            tb.BorderStyle = BorderStyle.FixedSingle;
            tb.BackColor = Color.White;
            tb.ForeColor = Brand.Text;
        }

        /// <summary>화면 전체에 목록·표·입력칸 색을 맞춘다.</summary>
        public static void Apply(Control root)
        {
            foreach (Control c in root.Controls) {
                if (c is ListView) { ((ListView)c).BackColor = Color.White; c.ForeColor = Brand.Text; }
                else if (c is DataGridView) {
                    DataGridView g = (DataGridView)c;
                    g.BackgroundColor = Color.White; g.GridColor = Brand.Line; g.EnableHeadersVisualStyles = false;
                    g.ColumnHeadersDefaultCellStyle.BackColor = Brand.BgAlt; g.ColumnHeadersDefaultCellStyle.ForeColor = Brand.Text;
                    g.DefaultCellStyle.SelectionBackColor = Brand.AccentLight; g.DefaultCellStyle.SelectionForeColor = Brand.Text;
                }
                else if (c is TextBox && ((TextBox)c).BorderStyle == BorderStyle.Fixed3D) FrameInput((TextBox)c);
                else if (c is CheckBox || c is RadioButton) c.ForeColor = Brand.Text;
                Apply(c);
            }
        }

        /// <summary>메뉴 아이콘 글꼴 (윈도우 기호 글꼴이 없으면 null — 아이콘 없이 글자만).</summary>
        public static readonly Font IconFont = FindIconFont();

        static Font FindIconFont()
        {
            foreach (FontFamily ff in FontFamily.Families)
                if (ff.Name == "Segoe Fluent Icons" || ff.Name == "Segoe MDL2 Assets") return new Font(ff, 12f);
            return null;
        }

        /// <summary>도구 종류별 기호 (Segoe MDL2 Assets 코드).</summary>
        public static string IconFor(IToolModule m)
        {
            string n = m.GetType().Name;
            if (n.StartsWith("Net") || n.StartsWith("Share") || n.StartsWith("Connect")) return "\uE968";
            if (n.StartsWith("Printer")) return "\uE749";
            if (n.StartsWith("Security")) return "\uE72E";
            if (n.StartsWith("Update") || n.StartsWith("Setup")) return "\uE895";
            if (n.StartsWith("Quote") || n.StartsWith("Repair")) return "\uE8A5";
            if (n.StartsWith("About")) return "\uE946";
            return "\uE7F4";
        }
    }
}
