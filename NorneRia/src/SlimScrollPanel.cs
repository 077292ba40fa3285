using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorneRia {
    /// <summary>스크롤바 대신 너비 7px의 둥근 가는 막대로 스크롤하는 콘테이너.
    /// thumb(자식)은 내용 위에 겹쳐 그림. 자식 컨트롤의 마우스휠은 HookWheel로 공유.</summary>
    public class SlimScrollPanel : Panel {
        public readonly Control Content;
        readonly Thumb thumb;
        int offset;
        public SlimScrollPanel(Control content) {
            Content = content;
            DoubleBuffered = true;
            content.Location = new Point(0, 0);
            Controls.Add(content);
            // The thumb is added after the content and brought to the front, so it paints over the
            // content instead of beside it.
            thumb = new Thumb(this);
            Controls.Add(thumb);
            thumb.BringToFront();
            // Any change in content or panel size re-clamps the offset and moves the thumb.
            content.SizeChanged += (s, e) => Relayout();
            Resize += (s, e) => Relayout();
            MouseEnter += (s, e) => thumb.Invalidate();
        }
        /// <summary>
        /// This is zero when the content fits, so ScrollTo then always lands on 0.
        /// </summary>
        int Max { get { return Math.Max(0, Content.Height - ClientSize.Height); } }
        /// <summary>y(내용 좌표)까지 스크롤.</summary>
        public void ScrollTo(int y) {
            int v = Math.Max(0, Math.Min(Max, y));
            // Even with an unchanged offset, Content.Top is re-applied if something else moved it,
            // and the thumb is refreshed.
            if (v == offset && Content.Top == -v) { UpdateThumb(); return; }
            offset = v;
            Content.Top = -offset;
            UpdateThumb();
        }
        /// <summary>컨트롤이 보이도록 스크롤.</summary>
        public void EnsureVisible(Control c) {
            if (c == null || c.Parent != Content) return;
            int top = c.Top, bot = c.Bottom;
            // This keeps an 8 px margin above or below the control.
            if (top - 8 < offset) ScrollTo(top - 8);
            else if (bot + 8 > offset + ClientSize.Height) ScrollTo(bot + 8 - ClientSize.Height);
        }
        /// <summary>
        /// The content always takes the panel width. ScrollTo(offset) re-clamps the old offset
        /// after a height change.
        /// </summary>
        // Under Mono an AutoSize content snaps back to its own width, which raises SizeChanged
        // again; the flag keeps that from recursing without end.
        void Relayout() { if (relayout) return; relayout = true; try { Content.Width = ClientSize.Width; ScrollTo(offset); } finally { relayout = false; } }
        bool relayout;
        void UpdateThumb() {
            int h = ClientSize.Height;
            if (Content.Height <= h || h <= 0) { thumb.Visible = false; return; }
            // The thumb height is proportional to the visible share, with a minimum of 36.
            // Example: h=300, content 900 → 100.
            int th = Math.Max(36, h * h / Content.Height);
            // The track leaves 2 px at each end, and long avoids overflow. Example: h=300, th=100,
            // offset=300, Max=600 → 196*300/600+2 = 100.
            int ty = Max == 0 ? 0 : (int)((long)(h - th - 4) * offset / Max) + 2;
            thumb.SetBounds(ClientSize.Width - 9, ty, 7, th);
            thumb.Visible = true;
        }
        /// <summary>
        /// The integer division makes one notch scroll 48 px. A delta under 120 scrolls 0.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { ScrollTo(offset - e.Delta / 120 * 48); base.OnMouseWheel(e); }
        /// <summary>체크박스 등에 휠 후킹 — 텍스트입력(TextBox)에서는 스크롤하지 않음.
        /// 새로 추가되는 컨트롤도 추적(행이 늦게 추가돼도 반영).</summary>
        public void HookWheel(Control c) {
            // Wheel events from a TextBox are ignored here, so they scroll only the box itself.
            c.MouseWheel += (s, e) => { if (!(s is TextBox)) ScrollTo(offset - e.Delta / 120 * 48); };
            // Children added later are hooked as they arrive.
            c.ControlAdded += (s, e) => HookWheel(e.Control);
            foreach (Control child in c.Controls) HookWheel(child);
        }
        class Thumb : Control {
            readonly SlimScrollPanel host;
            bool hot, drag;
            int dragY, dragOffset;
            public Thumb(SlimScrollPanel h) {
                host = h;
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Default;
            }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                // The thumb paints its own background in the host colour, so only the bar shows.
                g.Clear(host.BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Color c = drag ? Brand.Accent : (hot ? Color.FromArgb(148, 163, 184) : Color.FromArgb(203, 213, 225));
                // The bar widens from 4 to 7 px on hover or drag and stays right-aligned.
                int w = hot || drag ? 7 : 4;
                using (GraphicsPath p = Brand.RoundRect(new Rectangle(Width - w - 1, 0, w, Height - 1), w / 2))
                using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, p);
            }
            protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnMouseDown(MouseEventArgs e) {
                // Screen coordinates are used because the thumb moves during the drag, which would
                // shift client coordinates. Capture keeps move events coming outside the thumb.
                drag = true; dragY = Cursor.Position.Y; dragOffset = host.offset; Capture = true; Invalidate();
            }
            protected override void OnMouseUp(MouseEventArgs e) { drag = false; Capture = false; Invalidate(); }
            protected override void OnMouseMove(MouseEventArgs e) {
                if (!drag) return;
                // This is the free track length. Example: track 196, Max 600 → 1 px of drag ≈ 3 px
                // of content.
                int h = host.ClientSize.Height - Height - 4;
                if (h <= 0) return;
                host.ScrollTo(dragOffset + (int)((long)(Cursor.Position.Y - dragY) * host.Max / h));
            }
        }
    }
}
