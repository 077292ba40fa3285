/*
 * Supplies a dashboard module's title and description and hands out a new view. It also holds the
 * dark owner-drawn controls that view is built from: a live line chart, stat tiles, per-core bars
 * and a status banner. Every control paints itself completely in OnPaint, starting from the shared
 * Dk palette and Frame helper. Callers feed data through Push or Set, which store the values and
 * call Invalidate, so drawing happens on the next paint. The palette's brushes, pens and fonts are
 * static and shared, so controls must never dispose them; only per-control GDI objects are
 * released in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace NorneRia
{
    /// <summary>실시간 모니터 + 안정성 스트레스.</summary>
    public class MonitorModule : IToolModule
    {
        public string Title { get { return "실시간 모니터·스트레스"; } }
        public string Description
        {
            get { return "CPU·메모리·그래픽카드 상태를 실시간 그래프로 보여 주고, 부하(스트레스) 테스트로 " +
                         "계산 오류·메모리 오류·발열로 인한 성능 저하를 찾아냅니다."; }
        }
        /// <summary>
        /// Each call builds a fresh MonitorView instance.
        /// </summary>
        public Control CreateView() { return new MonitorView(); }
    }

    // ════════════════════════ 공용 팔레트 / 렌더 보조 ════════════════════════

    /// <summary>대시보드 공용 색·브러시·펜·폰트. 생성 즉시 GDI 객체를 만들어 두고 모듈 수명 동안 유지합니다.</summary>
    internal static class Dk
    {
        public static readonly Color Bg     = Color.FromArgb( 15,  23,  42); // #0f172a
        public static readonly Color Panel  = Color.FromArgb( 17,  24,  39); // #111827
        public static readonly Color Border = Color.FromArgb( 36,  48,  68);
        public static readonly Color Grid   = Color.FromArgb( 30,  41,  59);
        public static readonly Color Text   = Color.FromArgb(226, 232, 240);
        public static readonly Color Muted  = Color.FromArgb(148, 163, 184);
        public static readonly Color Cyan   = Color.FromArgb( 34, 211, 238);
        public static readonly Color Teal   = Color.FromArgb( 18, 158, 168);
        public static readonly Color Amber  = Color.FromArgb(245, 158,  11);
        public static readonly Color Red    = Color.FromArgb(239,  68,  68);
        public static readonly Color Green  = Color.FromArgb( 52, 211, 153);
        public static readonly Color Violet = Color.FromArgb(167, 139, 250);
        /// <summary>
        /// Series colours in order; chart series index i uses Series[i % 4], so a fifth series
        /// reuses Cyan.
        /// </summary>
        public static readonly Color[] Series = { Cyan, Violet, Amber, Green };

        public static readonly SolidBrush PanelB  = new SolidBrush(Panel),  TextB  = new SolidBrush(Text);
        public static readonly SolidBrush MutedB  = new SolidBrush(Muted),  TrackB = new SolidBrush(Grid);
        public static readonly SolidBrush CyanB   = new SolidBrush(Cyan),   AmberB = new SolidBrush(Amber);
        public static readonly SolidBrush RedB    = new SolidBrush(Red);
        public static readonly Pen BorderP        = new Pen(Border),        GridP  = new Pen(Grid);
        public static readonly Font Small = Brand.F(8f, FontStyle.Regular), Label = Brand.F(9f, FontStyle.Bold);
        public static readonly Font Big   = Brand.F(17f, FontStyle.Bold);
        public static readonly Font Mid   = Brand.F(11.5f, FontStyle.Bold);
        public static readonly StringFormat Right  = new StringFormat { Alignment = StringAlignment.Far };
        public static readonly StringFormat Center = new StringFormat
            { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        /// <summary>부하 단계 색 (60↑ 주의 / 85↑ 위험)</summary>
        public static Color Load(float pct) { return pct >= 85f ? Red : pct >= 60f ? Amber : Cyan; }
        /// <summary>
        /// Returns one of the shared static brushes, so callers must not dispose the result; for
        /// example 72 gives AmberB and 90 gives RedB.
        /// </summary>
        public static SolidBrush LoadB(float pct) { return pct >= 85f ? RedB : pct >= 60f ? AmberB : CyanB; }

        /// <summary>카드 공용 배경·테두리·TextRenderingHint</summary>
        public static void Frame(Graphics g, Control c)
        {
            // Fills the whole client area because DarkControl is Opaque and nothing else erases
            // the background.
            g.FillRectangle(PanelB, c.ClientRectangle);
            // Width - 1 and Height - 1 keep the right and bottom edges inside the control, since
            // DrawRectangle includes those pixels.
            g.DrawRectangle(BorderP, 0, 0, c.Width - 1, c.Height - 1);
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        }
    }

    /// <summary>어두운 배경의 그리기 전용 컨트롤 — 더블 버퍼로 깜박임 없이 직접 그립니다.</summary>
    internal class DarkControl : Control
    {
        public DarkControl()
        {
            // With Opaque and AllPaintingInWmPaint set, the background is never erased, so each
            // OnPaint must cover every pixel; ResizeRedraw repaints the whole control after a
            // resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Dk.Panel;
        }
    }

    /// <summary>실시간 선 차트 — 소프트 그리드 + 끝점 표시. 계열이 2개 이하면 그라데이션 면을 채우고,
    /// 3개 이상이면 선만 그립니다.</summary>
    internal class LineChart : DarkControl
    {
        /// <summary>
        /// Ring buffer capacity per series; the x axis always spans Cap slots, so a half-full chart
        /// draws at the right-hand end.
        /// </summary>
        public const int Cap = 240;
        public string Title, Unit;
        public float FixedMax;                       // 0 이면 관측치에 맞춰 자동
        string[] names = { string.Empty };
        /// <summary>
        /// Starts with one unnamed series, so Push(float) works before SetSeries is ever called.
        /// </summary>
        float[][] data = { new float[Cap] };
        Pen[] pens;                                  // 계열별 펜(1.8px)
        LinearGradientBrush[] fills;                 // 계열별 채움 브러시(계열 2개 이하일 때 사용, 캐시)
        SolidBrush[] brushes;                        // 계열별 단색 브러시(범례 표시 + 끝점 채움)
        Rectangle fillRect;                          // 캐시된 fills가 대응하는 그래프 영역 — 바뀌면 다시 만듭니다
        /// <summary>
        /// head is the next slot to write; count is the number of valid samples, which never
        /// exceeds Cap.
        /// </summary>
        int head, count;
        public string Format = "0", NoData = "정보 없음";
        public float MinRange = 10f;
        /// <summary>
        /// Reused single-element buffer so Push(float) allocates nothing for each sample.
        /// </summary>
        readonly float[] one = new float[1];

        public LineChart(string title, string unit, float fixedMax)
        { Title = title; Unit = unit; FixedMax = fixedMax; MakePens(); }

        public int SeriesCount { get { return data.Length; } }

        /// <summary>
        /// Replaces every buffer and drops all history; the number of names sets the series count
        /// and the number of pens and brushes.
        /// </summary>
        public void SetSeries(string[] seriesNames)
        {
            names = seriesNames;
            data = new float[names.Length][];
            for (int s = 0; s < data.Length; s++) data[s] = new float[Cap];
            head = 0; count = 0;
            MakePens();
            Invalidate();
        }

        /// <summary>
        /// Frees the previous GDI set before allocating new pens and brushes; fills start null and
        /// are created in OnPaint, because they depend on the plot rectangle.
        /// </summary>
        void MakePens()
        {
            DisposeGdi();
            pens = new Pen[data.Length]; fills = new LinearGradientBrush[data.Length]; brushes = new SolidBrush[data.Length];
            for (int i = 0; i < pens.Length; i++)
            {
                Color c = Dk.Series[i % Dk.Series.Length];
                pens[i] = new Pen(c, 1.8f) { LineJoin = LineJoin.Round };
                brushes[i] = new SolidBrush(c);
            }
        }

        void DisposeGdi()
        {
            // pens becomes null after release, so a second call does nothing.
            if (pens == null) return;
            for (int i = 0; i < pens.Length; i++)
            {
                pens[i].Dispose(); brushes[i].Dispose();
                if (fills[i] != null) fills[i].Dispose();
            }
            pens = null;                              // 이중 해제 방지
        }

        protected override void Dispose(bool disposing)
        { if (disposing) DisposeGdi(); base.Dispose(disposing); }

        public void Push(float v) { one[0] = v; Push(one); }
        /// <summary>
        /// Writes one column across all series at head; series without a value get NaN, which the
        /// painter skips, and extra values are ignored, e.g. two series with Push(new[]{5f}) store
        /// 5 and NaN.
        /// </summary>
        public void Push(float[] values)
        {
            for (int s = 0; s < data.Length; s++)
                data[s][head] = s < values.Length ? values[s] : float.NaN;
            // Once count reaches Cap, the oldest column is overwritten.
            head = (head + 1) % Cap;
            if (count < Cap) count++;
            Invalidate();
        }

        /// <summary>
        /// Maps logical index i (0 = oldest, count-1 = newest) to a slot; e.g. head 5, count 240, i
        /// 0 gives (5-240+480)%240 = 5, the oldest slot; adding Cap*2 keeps the sum non-negative.
        /// </summary>
        float At(int s, int i) { return data[s][(head - count + i + Cap * 2) % Cap]; }

        /// <summary>보기 좋은 세로 축 상한: 1-2-2.5-5-10 단위로 올림</summary>
        static float Nice(float v)
        {
            if (v <= 0f) return 1f;
            // m is the power of ten at or below v and q is in [1,10); e.g. v 37 gives m 10, q 3.7,
            // result 5 × 10 = 50.
            double m = Math.Pow(10, Math.Floor(Math.Log10(v))), q = v / m;
            return (float)((q <= 1 ? 1 : q <= 2 ? 2 : q <= 2.5 ? 2.5 : q <= 5 ? 5 : 10) * m);
        }

        /// <summary>
        /// Preallocated point arrays so painting does not allocate; line always holds exactly Cap
        /// points.
        /// </summary>
        readonly PointF[] line = new PointF[Cap], poly = new PointF[Cap + 2];

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dk.Frame(g, this);
            int W = Width, H = Height;

            // top is the largest value across all series and starts at 0, so it sets the y scale
            // and negative values never raise it.
            float vmax = float.MinValue, vmin = float.MaxValue, sum = 0f, top = 0f;
            int seen = 0;
            for (int s = 0; s < data.Length; s++)
                for (int i = 0; i < count; i++)
                {
                    float v = At(s, i);
                    if (float.IsNaN(v)) continue;
                    if (v > top) top = v;
                    if (s != 0) continue;               // 최소·평균·최대는 첫 번째 계열 기준
                    if (v < vmin) vmin = v;
                    if (v > vmax) vmax = v;
                    sum += v; seen++;
                }

            g.DrawString(Title, Dk.Label, Dk.MutedB, 9, 7);
            float rx = W - 8;
            // Legend entries are laid out right to left starting from the last series; afterwards
            // rx is the legend's left edge, which limits the stats text.
            for (int s = data.Length - 1; s >= 0; s--)
            {
                float v = count > 0 ? At(s, count - 1) : float.NaN;
                string cur = (names[s].Length > 0 ? names[s] + " " : string.Empty)
                             + (float.IsNaN(v) ? "—" : v.ToString(Format) + " " + Unit);
                float cw = g.MeasureString(cur, Dk.Mid).Width;
                g.DrawString(cur, Dk.Mid, brushes[s], rx - cw, 4);     // 범례도 계열 색
                rx -= cw + 6;
            }
            // Min/avg/max appear only on single-series charts, and only if they fit between the
            // title and the legend.
            if (seen > 0 && data.Length == 1)
            {
                string stat = "최소 " + vmin.ToString(Format) + " · 평균 " + (sum / seen).ToString(Format)
                              + " · 최대 " + vmax.ToString(Format);
                float x0 = 9 + g.MeasureString(Title, Dk.Label).Width + 8;
                if (x0 + g.MeasureString(stat, Dk.Small).Width < rx)
                    g.DrawString(stat, Dk.Small, Dk.MutedB, x0, 9);
            }

            Rectangle gr = new Rectangle(9, 30, W - 18, H - 39);
            if (gr.Width < 20 || gr.Height < 12) return;
            // Auto scale adds 12% headroom with a floor of MinRange; e.g. top 37 gives Nice(41.44)
            // = 50, and top 3 gives Nice(10) = 10.
            float ymax = FixedMax > 0 ? FixedMax : Nice(Math.Max(top * 1.12f, MinRange));
            for (int i = 0; i <= 4; i++)
            {
                int y = gr.Top + gr.Height * i / 4;
                g.DrawLine(Dk.GridP, gr.Left, y, gr.Right, y);
            }
            // Cap points span Cap-1 intervals, so the oldest slot lands on gr.Left; vertical grid
            // lines fall every 60 samples, counted from the right edge.
            float stepX = gr.Width / (float)(Cap - 1);
            for (int i = 0; i < Cap; i += 60)
            {
                float x = gr.Right - i * stepX;
                g.DrawLine(Dk.GridP, x, gr.Top, x, gr.Bottom);
            }
            g.DrawString(ymax.ToString("0.#"), Dk.Small, Dk.MutedB, gr.Left + 2, gr.Top + 1);

            // With no samples it shows the warming-up text; otherwise NoData, when the first
            // series has no numbers and no series has a positive value.
            if (top == 0f && seen == 0 && (count == 0 || float.IsNaN(At(0, count - 1))))
            {
                g.DrawString(count == 0 ? "측정 준비 중…" : NoData, Dk.Label, Dk.MutedB, gr, Dk.Center);
                return;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.SetClip(gr);
            if (fillRect != gr)                        // 크기가 바뀔 때만 재생성 — 매 프레임 GDI 할당 방지
            {
                for (int s = 0; s < fills.Length; s++)
                    if (fills[s] != null) { fills[s].Dispose(); fills[s] = null; }
                fillRect = gr;
            }
            for (int s = 0; s < data.Length; s++)
            {
                int n = 0;
                PointF last = PointF.Empty;
                for (int i = count - 1; i >= 0; i--)   // 최신 관측치부터 오른쪽 끝에서 왼쪽으로 채움
                {
                    float v = At(s, i);
                    if (float.IsNaN(v)) continue;
                    // Values are clamped to 0..ymax, so outliers pin to the top or bottom edge; y
                    // grows downward, hence the subtraction from gr.Bottom.
                    float y = gr.Bottom - Math.Min(1f, Math.Max(0f, v / ymax)) * (gr.Height - 1);
                    // x comes from the sample's age i, not from n, so a NaN still takes up
                    // horizontal space, while the packed line joins the points on either side of
                    // the gap.
                    last = new PointF(gr.Right - (count - 1 - i) * stepX, y);
                    line[Cap - 1 - n] = last;
                    n++;
                }
                if (n == 0) continue;
                // Padding keeps DrawLines and FillPolygon at a fixed Cap points; the padded points
                // all sit on the oldest point and add only zero-length segments.
                for (int i = 0; i < Cap - n; i++) line[i] = last;   // 비는 구간은 가장 오래된 점으로 채움
                if (data.Length <= 2)                  // 3개 이상이면 순서 혼동을 피하기 위해 면을 포기, 선만
                {
                    if (fills[s] == null)
                    {
                        Color c = Dk.Series[s % Dk.Series.Length];
                        // Vertical (90°) gradient fading to near-transparent at the bottom; one
                        // series starts at alpha 110, two series at 60, so overlapping fills stay
                        // readable.
                        fills[s] = new LinearGradientBrush(
                            new Rectangle(gr.X, gr.Y - 1, gr.Width, gr.Height + 2),
                            Color.FromArgb(data.Length == 1 ? 110 : 60, c), Color.FromArgb(4, c), 90f);
                    }
                    // Closes the area: down from the oldest point to the baseline, along the line,
                    // then down to the bottom-right corner.
                    poly[0] = new PointF(last.X, gr.Bottom);
                    Array.Copy(line, 0, poly, 1, Cap);
                    poly[Cap + 1] = new PointF(gr.Right, gr.Bottom);
                    g.FillPolygon(fills[s], poly);
                }
                // A single observation gets no line, only the end dot drawn next.
                if (n > 1) g.DrawLines(pens[s], line);
                // End marker on the newest point, which is always line[Cap - 1].
                g.FillEllipse(brushes[s], line[Cap - 1].X - 3.5f, line[Cap - 1].Y - 3f, 6f, 6f);
            }
            g.ResetClip();
            g.SmoothingMode = SmoothingMode.None;
        }
    }

    /// <summary>지표 카드 — 큰 수치 + 왼쪽 색 띠 + 보조 문구 + 막대형 게이지</summary>
    internal class StatTile : DarkControl
    {
        string title, value = "—", unit = string.Empty, sub = string.Empty;
        /// <summary>
        /// A negative fraction hides the gauge bar.
        /// </summary>
        float frac = -1f;
        Color accent = Dk.Cyan;
        readonly SolidBrush accentB = new SolidBrush(Dk.Cyan);
        public StatTile(string title) { this.title = title; }

        public void Set(string v, string u, string s, float fraction, Color c)
        {
            // Identical values skip Invalidate, so a periodic refresh repaints only tiles that
            // changed.
            if (v == value && u == unit && s == sub && fraction == frac && c == accent) return;
            value = v; unit = u; sub = s; frac = fraction; accent = c; accentB.Color = c;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        { if (disposing) accentB.Dispose(); base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dk.Frame(g, this);
            g.FillRectangle(accentB, 0, 0, 3, Height);
            g.DrawString(title, Dk.Label, Dk.MutedB, 10, 7);
            // Values longer than four characters switch to the smaller font and a lower baseline
            // so they fit the tile.
            bool wide = value.Length > 4;
            Font big = wide ? Dk.Mid : Dk.Big;
            int y = wide ? 31 : 24;
            g.DrawString(value, big, Dk.TextB, 8, y);
            if (unit.Length > 0)
                g.DrawString(unit, Dk.Label, accentB, 8 + g.MeasureString(value, big).Width - 2, wide ? 34 : 35);
            g.DrawString(sub, Dk.Small, Dk.MutedB, new RectangleF(10, 55, Width - 14, 14));
            if (frac >= 0f)
            {
                int w = Width - 20, yy = Height - 8;
                g.FillRectangle(Dk.TrackB, 10, yy, w, 4);
                // The gauge width is capped at full, so fractions above 1 never overflow the
                // track.
                g.FillRectangle(accentB, 10, yy, (int)(w * Math.Min(1f, frac)), 4);
            }
        }
    }

    /// <summary>코어별 사용률 막대 — 살아 있는 바 차트. 부하에 따라 청록→앰버→적색.</summary>
    internal class CoreBars : DarkControl
    {
        float[] vals = new float[0];
        /// <summary>
        /// Stores the array reference, not a copy, so later changes to the caller's array appear on
        /// the next paint.
        /// </summary>
        public void Set(float[] v) { vals = v; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dk.Frame(g, this);
            g.DrawString("코어별 사용률", Dk.Label, Dk.MutedB, 9, 7);
            Rectangle r = new Rectangle(9, 30, Width - 18, Height - 39);
            int n = vals.Length;
            // Each bar needs at least one pixel; too little height skips drawing, and the
            // placeholder text appears only when there is no data.
            if (n == 0 || r.Width < n || r.Height < 12)      // 측정기 초기화 중이거나 창이 너무 작음
            {
                if (n == 0 && r.Height >= 12) g.DrawString("측정 준비 중…", Dk.Label, Dk.MutedB, r, Dk.Center);
                return;
            }

            float peak = 0f, sum = 0f;
            for (int i = 0; i < n; i++) { if (vals[i] > peak) peak = vals[i]; sum += vals[i]; }
            g.DrawString("논리 코어 " + n + "개 · 평균 " + (sum / n).ToString("0") + "% · 최고 " + peak.ToString("0") + "%",
                         Dk.Small, Dk.MutedB, new RectangleF(100, 9, Width - 108, 14), Dk.Right);

            // w is the fractional pitch; the gap and the core-number labels appear only when bars
            // are wide enough.
            float w = (float)r.Width / n;
            int sep = w >= 7f ? 3 : (w >= 4f ? 1 : 0);      // 너비가 충분할 때만 막대 사이 간격
            bool label = w >= 17f && r.Height > 40;         // 막대가 충분히 넓을 때만 코어 번호 표시
            int bh = r.Height - (label ? 13 : 0);
            for (int i = 0; i < n; i++)
            {
                int x = r.Left + (int)(i * w);
                // Bar edges come from rounding i*w and (i+1)*w, so bars tile without drift; e.g.
                // width 100 with 3 cores gives x offsets 0, 33, 66 and widths 30, 30, 31 after the
                // 3px gap.
                int bw = Math.Max(1, (int)((i + 1) * w) - (int)(i * w) - sep);
                // Height is clamped to 0..100%, while the colour still comes from the raw value.
                int h = (int)Math.Round(bh * Math.Min(100f, Math.Max(0f, vals[i])) / 100f);
                g.FillRectangle(Dk.TrackB, x, r.Top, bw, bh);
                if (h > 0) g.FillRectangle(Dk.LoadB(vals[i]), x, r.Top + bh - h, bw, h);
                if (label)
                    g.DrawString(i.ToString(), Dk.Small, Dk.MutedB, new RectangleF(x - 4, r.Top + bh, bw + 8, 13), Dk.Center);
            }
        }
    }

    /// <summary>스트레스 중 상단 지시 띠 — "지금 무엇이 돌고 있는지"를 항상 명확히 보여 줍니다.</summary>
    internal class Banner : DarkControl
    {
        string text = string.Empty, timer = string.Empty;
        Color color = Dk.Teal;
        readonly SolidBrush b = new SolidBrush(Dk.Teal), bg = new SolidBrush(Dk.Panel);

        public void Set(string t, string time, Color c)
        {
            if (t == text && time == timer && c == color) return;
            text = t; timer = time; color = c; b.Color = c;
            // Tints the panel colour with one ninth of each accent channel; e.g. Red (239,68,68)
            // gives (43,31,46).
            bg.Color = Color.FromArgb(255, 17 + (c.R / 9), 24 + (c.G / 9), 39 + (c.B / 9));
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        { if (disposing) { b.Dispose(); bg.Dispose(); } base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dk.Frame(g, this);
            g.FillRectangle(bg, 1, 1, Width - 2, Height - 2);
            g.FillRectangle(b, 0, 0, 6, Height);
            int y = (Height - Dk.Mid.Height) / 2;
            g.DrawString(text, Dk.Mid, b, 16, y);
            // The timer is right-aligned in a 250px box that ends 10px before the right edge.
            g.DrawString(timer, Dk.Mid, Dk.TextB, new RectangleF(Width - 260, y, 250, Dk.Mid.Height + 2), Dk.Right);
        }
    }

    /// <summary>대시보드 배경 패널 — 더블 버퍼 + 어두운 배경색.</summary>
    internal class DashPanel : Panel
    {
        /// <summary>
        /// Double buffering here reduces flicker when child controls are laid out or moved.
        /// </summary>
        public DashPanel() { DoubleBuffered = true; BackColor = Dk.Bg; }
    }
}
