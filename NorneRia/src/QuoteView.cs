/*
 * Provides a Windows Forms screen for writing PC build quotes. A header form and an item grid feed
 * Snapshot, which builds a Quote; Recalc uses it for the running totals, and Save writes it as one
 * XML file per quote number. The saved list on the right is read from those files on Load,
 * filtered by the search box, and can reload a quote or copy it under a new number. Print and CSV
 * export both go through Save first, then write an HTML or CSV file next to the XML and open it.
 * The shared loading flag must be set around any programmatic change to controls, so change events
 * neither mark the quote dirty nor re-enter Recalc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Net;

namespace NorneRia
{
    /// <summary>
    /// Derives from ToolView, whose Btn, Card, Hint, Log, Info, Confirm and RunBusy helpers are
    /// used here for the buttons, panels, work log, prompts and the file work of saving and
    /// loading.
    /// </summary>
    public class QuoteView : ToolView
    {
        /// <summary>
        /// Starting category choices for the grid's first column; AddRow appends any other category
        /// text it meets, so this is not a closed list.
        /// </summary>
        static readonly string[] Cats = new string[] {"CPU","메인보드","메모리","SSD","HDD","그래픽카드","파워","케이스","쿨러","OS","조립비","기타"};
        /// <summary>
        /// Each template's first entry is its display name and the rest are categories;
        /// ApplyTemplate adds one row per entry from index 1 onward, so the three templates yield
        /// 8, 10 and 11 rows.
        /// </summary>
        static readonly string[][] Templates = new string[][] {
            new string[]{"사무용","CPU","메인보드","메모리","SSD","파워","케이스","OS","조립비"},
            new string[]{"게이밍","CPU","메인보드","메모리","SSD","그래픽카드","파워","케이스","쿨러","OS","조립비"},
            new string[]{"영상편집","CPU","메인보드","메모리","SSD","HDD","그래픽카드","파워","케이스","쿨러","OS","조립비"} };
        /// <summary>
        /// Column indexes in the order BuildGrid adds the columns; changing that order means
        /// changing these too.
        /// </summary>
        const int CCat = 0, CName = 1, CQty = 2, CPrice = 3, CAmount = 4;

        /// <summary>
        /// txtNo is read-only because NewQuote, Duplicate or Ready fill it from the clock, and its
        /// text becomes the XML file name.
        /// </summary>
        readonly TextBox txtNo = new TextBox { ReadOnly = true, BackColor = Color.White }, txtName = new TextBox(),
            txtPhone = new TextBox(), txtDiscount = new TextBox(), txtBank = new TextBox(), txtNote = new TextBox();
        /// <summary>
        /// The 1 to 365 range matches the clamping in Show and ReadQuote, so a stored value can
        /// always be assigned to it.
        /// </summary>
        readonly NumericUpDown numValid = new NumericUpDown { Minimum = 1, Maximum = 365, Value = 7 };
        /// <summary>
        /// Index 0 means VAT is added on top and index 1 means prices already include it; Snapshot
        /// and Show map only index 1 to VatIncluded.
        /// </summary>
        readonly ComboBox cboVat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly DataGridView dgv = new DataGridView();
        readonly DataGridViewComboBoxColumn colCat = new DataGridViewComboBoxColumn { HeaderText = "분류", FillWeight = 18, FlatStyle = FlatStyle.Flat };
        readonly Label lblSum = new Label { AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(0, 7, 12, 0) };
        readonly Label lblTotal = new Label { AutoSize = true, ForeColor = Brand.AccentDark, Font = Brand.F(12, FontStyle.Bold), Margin = new Padding(0, 3, 0, 0) };
        readonly ListView savedList = ToolView.MakeList(new object[] { "번호", 104, "고객명", 76, "합계", 86, "견적일", 110 });
        readonly TextBox txtSearch = new TextBox();
        readonly ContextMenuStrip tplMenu = new ContextMenuStrip();
        /// <summary>
        /// Quotes read from disk, kept in descending number order; FillSaved shows a filtered view
        /// of it and Save updates it after each successful write.
        /// </summary>
        List<Quote> saved = new List<Quote>();
        /// <summary>
        /// Creation time text of the quote on screen, set by NewQuote and Duplicate or copied from
        /// a loaded quote; it has no input box.
        /// </summary>
        string quoteDate = string.Empty;
        /// <summary>
        /// loading is the guard set during programmatic updates so change handlers stay quiet and
        /// Recalc does not re-enter; dirty marks edits not yet saved and drives OkToDiscard.
        /// </summary>
        bool loading, dirty;
        /// <summary>
        /// The logo as a PNG data URI, built once on Load so the printed HTML carries the image
        /// inline; empty when encoding fails.
        /// </summary>
        string logoUri;

        public QuoteView()
        {
            cboVat.Items.AddRange(new object[] { "부가세 별도 (10% 추가)", "부가세 포함" });
            cboVat.SelectedIndex = 0;
            BuildGrid();

            // Outer layout: editor and saved list share the top row at 66:34, with fixed-height
            // rows below for the action buttons and the log.
            var g = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            g.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 122));
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));

            var info = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Pair adds label, control, label, control, so each call fills one four-column row of
            // the info table.
            Pair(info, "견적 번호", txtNo, "유효기간(일)", numValid);
            Pair(info, "고객명", txtName, "연락처", txtPhone);
            Pair(info, "할인", txtDiscount, "부가세", cboVat);
            Pair(info, "입금 계좌", txtBank, "비고", txtNote);

            var sums = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 4, 0, 0) };
            sums.Controls.Add(lblSum); sums.Controls.Add(lblTotal);

            var left = new TableLayoutPanel { ColumnCount = 1, RowCount = 3 };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.Controls.Add(info, 0, 0);
            left.Controls.Add(dgv, 0, 1);
            left.Controls.Add(sums, 0, 2);

            var right = new TableLayoutPanel { ColumnCount = 2, RowCount = 3 };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.Controls.Add(new Label { Text = "검색", AutoSize = true, Margin = new Padding(0, 6, 0, 0) }, 0, 0);
            txtSearch.Dock = DockStyle.Fill;
            right.Controls.Add(txtSearch, 1, 0);
            right.Controls.Add(savedList, 0, 1); right.SetColumnSpan(savedList, 2);
            var pick = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
            pick.Controls.Add(Btn("불러오기", false, () => OpenSelected()));
            pick.Controls.Add(Btn("복사해서 새 견적", false, () => Duplicate()));
            right.Controls.Add(pick, 0, 2); right.SetColumnSpan(pick, 2);

            // tpl is a fresh variable on each pass of foreach, so each menu item's lambda keeps
            // its own template.
            foreach (var tpl in Templates)
            {
                tplMenu.Items.Add(tpl[0] + " PC", null, (s, e) => ApplyTemplate(tpl));
            }
            tplMenu.Font = Brand.F(9.5f, FontStyle.Regular);
            // tplBtn is declared before it is assigned so the click lambda can refer to the button
            // itself and open the menu just below it.
            Button tplBtn = null;
            tplBtn = Btn("템플릿", false, () => tplMenu.Show(tplBtn, 0, tplBtn.Height));

            var btns = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            // New quote asks before dropping unsaved edits; the Save button passes null, so
            // nothing is opened after saving.
            btns.Controls.Add(Btn("새 견적", false, () => { if (OkToDiscard()) NewQuote(); }));
            btns.Controls.Add(tplBtn);
            btns.Controls.Add(Btn("줄 삭제", false, () => DeleteRows()));
            btns.Controls.Add(Btn("저장", true, () => Save(null)));
            btns.Controls.Add(Btn("견적서 인쇄", true, () => Print()));
            btns.Controls.Add(Btn("CSV로 내보내기", false, () => ExportCsv()));
            btns.Controls.Add(Btn("견적 폴더 열기", false, () => OpenFolder()));
            var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            actions.Controls.Add(btns);
            actions.Controls.Add(Hint("표의 맨 아래 빈 줄에 적으면 줄이 늘어납니다. 금액은 1,200,000 · 120만 처럼 적어도 되고, 할인은 금액(50,000)이나 비율(5%)로 적을 수 있습니다.", 900));

            g.Controls.Add(Card("견적 내용", left), 0, 0);
            g.Controls.Add(Card("저장된 견적", right), 1, 0);
            var act = Card("견적 작업", actions); g.Controls.Add(act, 0, 1); g.SetColumnSpan(act, 2);
            var logc = Card("작업 기록", LogBox); g.Controls.Add(logc, 0, 2); g.SetColumnSpan(logc, 2);
            Controls.Add(g);

            // One shared handler for the header fields: a user change marks the quote dirty and
            // refreshes the totals, while changes made under loading are ignored.
            EventHandler changed = (s, e) => { if (!loading) { dirty = true; Recalc(); } };
            foreach (var t in new[] { txtName, txtPhone, txtDiscount, txtBank, txtNote }) t.TextChanged += changed;
            numValid.ValueChanged += changed;
            cboVat.SelectedIndexChanged += changed;
            // Search filters the in-memory list only; it does not reread the folder.
            txtSearch.TextChanged += (s, e) => FillSaved();
            savedList.DoubleClick += (s, e) => OpenSelected();

            // Work that waits for the form to load: encode the logo, start a blank quote, then
            // read saved quotes, which may also prefill the bank account.
            Load += (s, e) =>
            {
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        Brand.LogoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        logoUri = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
                catch { logoUri = string.Empty; }
                NewQuote();
                Log("견적서: 고객 정보와 품목을 적고 [저장] → [견적서 인쇄]. [템플릿]을 누르면 사무용·게이밍·영상편집 PC 품목이 미리 채워집니다.");
                LoadSaved();
            };
        }

        /// <summary>
        /// Quotes and their exported files live in one fixed subfolder under the user's Personal
        /// folder; WriteQuote and OpenFolder create it when needed.
        /// </summary>
        static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "cytanex 수리기록", "견적"); } }
        /// <summary>
        /// Side file remembering the last non-empty bank account; WriteQuote writes it and
        /// LoadSaved reads it back to prefill new quotes.
        /// </summary>
        static string BankPath { get { return Path.Combine(Folder, "입금계좌.txt"); } }

        // ---------- 화면 ----------
        internal static void Pair(TableLayoutPanel t, string l1, Control c1, string l2, Control c2)
        {
            // Each control is docked to fill its cell, so the two percent-width columns stretch
            // the inputs with the form.
            t.Controls.Add(Lbl(l1)); c1.Dock = DockStyle.Fill; t.Controls.Add(c1);
            t.Controls.Add(Lbl(l2)); c2.Dock = DockStyle.Fill; t.Controls.Add(c2);
        }

        /// <summary>
        /// Shared label style; the top margin lines the text up with the input box beside it.
        /// </summary>
        internal static Label Lbl(string s) { return new Label { Text = s, AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(0, 6, 4, 0) }; }

        /// <summary>
        /// Sets up the item grid: its look, the five columns, and the event hooks that keep totals
        /// current while typing and after edits.
        /// </summary>
        void BuildGrid()
        {
            dgv.Dock = DockStyle.Fill;
            dgv.BackgroundColor = Color.White;
            dgv.BorderStyle = BorderStyle.FixedSingle;
            dgv.Font = Brand.F(9.5f, FontStyle.Regular);
            dgv.GridColor = Brand.Line;
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Brand.BgAlt;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Brand.Text;
            dgv.ColumnHeadersDefaultCellStyle.Font = Brand.F(9.5f, FontStyle.Bold);
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.ColumnHeadersHeight = 30;
            dgv.RowHeadersWidth = 30;
            dgv.RowTemplate.Height = 27;
            dgv.AllowUserToResizeRows = false;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // EditOnEnter opens the editor as soon as a cell gets focus, which is why CellText and
            // EditTextChanged read the editing control and not only cell values.
            dgv.EditMode = DataGridViewEditMode.EditOnEnter;
            dgv.DefaultCellStyle.SelectionBackColor = Brand.AccentLight;
            dgv.DefaultCellStyle.SelectionForeColor = Brand.Text;
            dgv.Margin = new Padding(0, 6, 0, 0);

            colCat.Items.AddRange(Cats);
            var right = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight };
            dgv.Columns.Add(colCat);
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "품명", FillWeight = 44 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "수량", FillWeight = 9, DefaultCellStyle = right });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "단가", FillWeight = 14, DefaultCellStyle = right });
            // The amount column is read-only and filled only by Recalc from quantity and price.
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "금액", FillWeight = 15, ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, BackColor = Brand.BgAlt, ForeColor = Brand.Text }
            });
            // Sorting is turned off so rows stay in the order they were entered.
            foreach (DataGridViewColumn c in dgv.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;

            // 입력 중 글자가 바뀔 때마다 예외가 나지 않도록 — Commit 단계의 숫자 검사를 끈다
            dgv.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };

            // Committing at once raises CellValueChanged right away, so totals and the dirty state
            // follow a category pick without leaving the cell.
            dgv.CurrentCellDirtyStateChanged += delegate(object s, EventArgs e)
            {
                // 분류(콤보) 칸은 고르면 바로 값이 정해지도록
                if (dgv.IsCurrentCellDirty && dgv.CurrentCell is DataGridViewComboBoxCell)
                {
                    try { dgv.CommitEdit(DataGridViewDataErrorContexts.Commit); } catch { }
                }
            };
            // The grid reuses a TextBox editor across text cells, so hooking its TextChanged gives
            // live totals while a quantity or price is being typed.
            dgv.EditingControlShowing += delegate(object s, DataGridViewEditingControlShowingEventArgs e)
            {
                var tb = e.Control as TextBox;
                if (tb != null)
                {
                    tb.TextChanged -= EditTextChanged; // 같은 칸이 재사용될 수 있으니 한 번만
                    tb.TextChanged += EditTextChanged;
                }
            };
            // The amount column is skipped because Recalc itself writes it; header events with row
            // index -1 are ignored too.
            dgv.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (!loading && e.RowIndex >= 0 && e.ColumnIndex != CAmount) { dirty = true; Recalc(); }
            };
            // Formatting runs when a cell's edit ends, not while typing, so text in progress is
            // never rewritten under the cursor.
            dgv.CellEndEdit += delegate(object s, DataGridViewCellEventArgs e) { TidyNumber(e.RowIndex, e.ColumnIndex); };
            // Row removals mark the quote dirty, except those made while loading is set, as in
            // NewQuote, Show and ApplyTemplate.
            dgv.RowsRemoved += delegate(object s, DataGridViewRowsRemovedEventArgs e)
            {
                if (!loading) { dirty = true; Recalc(); }
            };
        }

        // The grid refills the shared TextBox with the cell's own text when an edit starts; only
        // other text is an edit.
        void EditTextChanged(object sender, EventArgs e) { if (!loading && ((Control)sender).Text != Convert.ToString(dgv.CurrentCell == null ? null : dgv.CurrentCell.Value)) { dirty = true; Recalc(); } }

        // 수량·단가 칸의 글자 (입력 중인 글자까지 반영 — 행 이동·저장할 때 방금 누른 칸이 빠지지 않게)
        string CellText(DataGridViewRow r, int col)
        {
            // Any failure reading the grid or editor yields empty text, which Snapshot treats as a
            // blank cell and Recalc as a missing value.
            try
            {
                var cur = dgv.CurrentCell;
                // The category column is left out because its editor is a combo box, and the
                // dirty-state handler commits a pick at once.
                if (col != CCat && cur != null && dgv.IsCurrentCellInEditMode &&
                    cur.RowIndex == r.Index && cur.ColumnIndex == col && dgv.EditingControl is TextBox)
                    return dgv.EditingControl.Text.Trim();
                return Convert.ToString(r.Cells[col].Value ?? string.Empty).Trim();
            }
            catch { return string.Empty; }
        }

        // 숫자 칸은 편집을 마칠 때 3자리 콤마를 넣어 적어 준다 (입력할 때는 콤마 없이 그대로 적어도 된다)
        void TidyNumber(int row, int col)
        {
            // Only quantity and price cells are formatted; header rows (index -1), out-of-range
            // rows and other columns return at once.
            if (row < 0 || row >= dgv.Rows.Count || (col != CQty && col != CPrice)) return;
            try
            {
                var c = dgv.Rows[row].Cells[col];
                string raw = Convert.ToString(c.Value ?? string.Empty).Trim();
                bool ok;
                decimal v = Quote.Num(raw, out ok);
                // A failed parse leaves the text as typed and puts an error mark on the cell;
                // Ready counts these marks before saving.
                c.ErrorText = ok ? string.Empty : "숫자만 적어 주세요 (예: 89,000)";
                // The cell is rewritten only when the formatted text differs; for example, raw
                // 89000 becomes Quote.Won(89000). loading keeps that rewrite from counting as an
                // edit.
                if (ok && raw.Length > 0 && raw != Quote.Won(v))
                {
                    loading = true;
                    try { c.Value = Quote.Won(v); }
                    finally { loading = false; }
                }
                Recalc();
            }
            catch { }
        }

        /// <summary>
        /// Builds a Quote from the screen, including text still being typed in the active cell, by
        /// way of CellText.
        /// </summary>
        Quote Snapshot()
        {
            var q = new Quote
            {
                No = txtNo.Text, Date = quoteDate, Name = txtName.Text.Trim(), Phone = txtPhone.Text.Trim(),
                Valid = (int)numValid.Value, Discount = txtDiscount.Text.Trim(), VatIncluded = cboVat.SelectedIndex == 1,
                Bank = txtBank.Text.Trim(), Note = txtNote.Text.Trim()
            };
            foreach (DataGridViewRow r in dgv.Rows)
            {
                // The placeholder row for new entries is never part of the quote.
                if (r.IsNewRow) continue;
                string cat = CellText(r, CCat);
                string name = CellText(r, CName);
                string qty = CellText(r, CQty);
                string price = CellText(r, CPrice);
                // Only rows with all four cells empty are skipped, so a row holding just a
                // category still counts as an item.
                if (cat.Length + name.Length + qty.Length + price.Length == 0) continue;
                // A blank quantity means 1, as in Recalc; price text goes through Quote.Num in the
                // same way as for the on-screen amount.
                q.Items.Add(new Quote.Item { Cat = cat, Name = name, Qty = qty.Length == 0 ? 1 : Quote.Num(qty), Price = Quote.Num(price) });
            }
            return q;
        }

        /// <summary>
        /// Rewrites every row's amount and the summary labels from a fresh Snapshot, then shows the
        /// discount text in the error color when it does not parse.
        /// </summary>
        void Recalc()
        {
            // Returns when loading is already set: callers filling the screen call Recalc once at
            // the end, and the amount writes below must not start another pass.
            if (loading) return;
            loading = true;
            try
            {
                foreach (DataGridViewRow r in dgv.Rows)
                {
                    if (r.IsNewRow) continue;
                    string qty = CellText(r, CQty);
                    string price = CellText(r, CPrice);
                    // A row with no price shows no amount; otherwise quantity 2 and price 120,000
                    // show Quote.Won(240000), and a blank quantity counts as 1.
                    string show = price.Length == 0 ? string.Empty
                        : Quote.Won((qty.Length == 0 ? 1 : Quote.Num(qty)) * Quote.Num(price));
                    // Only changed cells are written, which avoids needless CellValueChanged
                    // events and repaints.
                    if (Convert.ToString(r.Cells[CAmount].Value ?? string.Empty) != show) r.Cells[CAmount].Value = show;
                }
                var q = Snapshot();
                decimal disc = q.DiscountAmount;
                // Subtotal, discount, supply amount, VAT and total all come from Quote's own
                // properties, so the screen, the CSV and the printed page use the same figures.
                lblSum.Text = "소계 " + Quote.Won(q.Subtotal) + "원"
                    + (disc != 0 ? "   할인 -" + Quote.Won(disc) + "원" : string.Empty)
                    + "   공급가액 " + Quote.Won(q.Supply) + "원   부가세 " + Quote.Won(q.Vat) + "원" + (q.VatIncluded ? " (포함)" : string.Empty);
                lblTotal.Text = "합계 " + Quote.Won(q.Total) + "원";

                bool ok;
                // A trailing percent sign and spaces are trimmed before the check, so a percent
                // discount such as 5% is checked as the number 5.
                Quote.Num(txtDiscount.Text.Trim().TrimEnd('%', ' '), out ok);
                txtDiscount.ForeColor = ok ? Brand.Text : Brand.Error;
            }
            catch { }
            finally { loading = false; }
        }

        /// <summary>
        /// Appends one grid row. The category is trimmed, cut to 30 characters and added to the
        /// combo list when new, because a combo cell whose value is not among its column's items
        /// raises a data error.
        /// </summary>
        void AddRow(string cat, string name, string qty, string price)
        {
            cat = (cat ?? string.Empty).Trim();
            if (cat.Length > 30) cat = cat.Substring(0, 30);
            if (cat.Length > 0 && !colCat.Items.Contains(cat)) colCat.Items.Add(cat);
            // An empty category is stored as null so the combo shows blank; the amount starts
            // empty for Recalc to fill.
            dgv.Rows.Add(new object[] { cat.Length > 0 ? cat : null, name, qty, price, string.Empty });
            // 첫 줄은 값이 들어가기 전에 편집이 시작될 수 있어 분류 콤보가 빈 채로 열린다 — 편집을 마칠 때 분류가 지워지지 않게 칸 값으로 다시 연다
            if (dgv.IsCurrentCellInEditMode) dgv.RefreshEdit();
        }

        // 빈 줄을 따로 넣는 칸이 없는 대신, 지우고 싶은 줄을 고른 채로 이 버튼을 누른다
        void DeleteRows()
        {
            try
            {
                // Ending the edit first commits the typed text, so the rows removed and the totals
                // match what is shown.
                dgv.EndEdit();
                // Rows come from selected cells as well as whole selected rows, each counted once,
                // leaving out the new-entry row, which cannot be removed.
                var rows = dgv.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow)
                    .Concat(dgv.SelectedRows.Cast<DataGridViewRow>()).Distinct().Where(r => !r.IsNewRow).ToList();
                if (rows.Count == 0) { Info("지울 줄을 먼저 눌러 주세요."); return; }
                // A single row is removed without asking; two or more need confirmation.
                if (rows.Count > 1 && !Confirm(rows.Count + "줄을 지울까요?", false)) return;
                foreach (DataGridViewRow r in rows) dgv.Rows.Remove(r);
            }
            catch (Exception ex) { Log("✗ 줄 삭제 실패: " + ex.Message); }
        }

        void ApplyTemplate(string[] tpl)
        {
            try
            {
                dgv.EndEdit();
                // The check uses the snapshot rather than the row count, so blank leftover rows
                // don't bring up the replace prompt.
                bool hasItems = Snapshot().Items.Count > 0;
                bool replace = false;
                if (hasItems)
                {
                    // Yes clears the grid before adding, No appends the template rows below, and
                    // Cancel stops with no change.
                    var ans = MessageBox.Show("지금 적은 품목을 지우고 ‘" + tpl[0] + "’ 템플릿으로 바꿀까요?\n\n예 = 지우고 바꾸기\n아니오 = 지금 품목 아래에 추가",
                        "cytanex 유틸리티", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (ans == DialogResult.Cancel) return;
                    replace = ans == DialogResult.Yes;
                }
                // loading is set while rows are added so each addition skips marking dirty and
                // recalculating; both happen once afterwards.
                loading = true;
                try
                {
                    if (replace) dgv.Rows.Clear();
                    // Each category gets quantity 1 and an empty price, so amounts stay blank
                    // until prices are typed.
                    for (int i = 1; i < tpl.Length; i++) AddRow(tpl[i], string.Empty, "1", string.Empty);
                }
                finally { loading = false; }
                dirty = true;
                Recalc();
                Log("✓ ‘" + tpl[0] + "’ 템플릿을 넣었습니다. 품명과 단가를 적어 주세요. (필요 없는 줄은 [줄 삭제])");
            }
            catch (Exception ex) { Log("✗ 템플릿 적용 실패: " + ex.Message); }
        }

        /// <summary>
        /// Returns true when the screen can be replaced without asking: nothing edited since the
        /// last save or load, or an edited quote that still has no items, name or phone.
        /// </summary>
        bool OkToDiscard()
        {
            if (!dirty) return true;
            try { dgv.EndEdit(); } catch { }
            var q = Snapshot();
            if (q.Items.Count == 0 && q.Name.Length == 0 && q.Phone.Length == 0) return true;
            return Confirm("저장하지 않은 내용이 있습니다. 버리고 계속할까요?", true);
        }

        /// <summary>
        /// Resets to a blank quote numbered from the current time; the bank account box is left as
        /// it was, so the last account carries into the next quote.
        /// </summary>
        void NewQuote()
        {
            loading = true;
            try
            {
                // The yyMMdd-HHmmss form contains only digits and a hyphen, so it passes SafeNo
                // unchanged and sorts in time order as a string within one century.
                txtNo.Text = DateTime.Now.ToString("yyMMdd-HHmmss");
                quoteDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                foreach (var t in new[] { txtName, txtPhone, txtDiscount, txtNote }) t.Text = string.Empty;
                numValid.Value = 7;
                cboVat.SelectedIndex = 0;
                dgv.Rows.Clear();
            }
            finally { loading = false; }
            dirty = false;
            Recalc();
            txtName.Focus();
        }

        /// <summary>
        /// Puts a stored quote on the screen under loading, then clears dirty and recalculates
        /// once.
        /// </summary>
        void Show(Quote q)
        {
            loading = true;
            try
            {
                txtNo.Text = q.No;
                quoteDate = q.Date;
                txtName.Text = q.Name; txtPhone.Text = q.Phone; txtDiscount.Text = q.Discount;
                txtBank.Text = q.Bank; txtNote.Text = q.Note;
                // Clamped to numValid's 1 to 365 range, because its Value setter throws for values
                // outside Minimum and Maximum.
                numValid.Value = Math.Max(1, Math.Min(365, q.Valid));
                cboVat.SelectedIndex = q.VatIncluded ? 1 : 0;
                dgv.Rows.Clear();
                // Quantity is always written back as text, while a zero price shows as an empty
                // cell.
                foreach (var it in q.Items) AddRow(it.Cat, it.Name, Quote.Won(it.Qty), it.Price != 0 ? Quote.Won(it.Price) : string.Empty);
            }
            finally { loading = false; }
            dirty = false;
            Recalc();
        }

        /// <summary>
        /// The first selected item's Tag holds the Quote that FillSaved put there; null when
        /// nothing is selected.
        /// </summary>
        Quote Selected() { return savedList.SelectedItems.Count > 0 ? savedList.SelectedItems[0].Tag as Quote : null; }

        void OpenSelected()
        {
            var q = Selected();
            if (q == null) { Info("저장된 견적 목록에서 불러올 견적을 먼저 눌러 주세요."); return; }
            if (!OkToDiscard()) return;
            Show(q);
            Log("→ 견적 " + q.No + (q.Name.Length > 0 ? " (" + q.Name + ")" : string.Empty) + " 을(를) 불러왔습니다.");
        }

        // 지금 적은 내용(또는 고른 견적)을 바탕으로 새 견적 번호를 붙여 연다
        void Duplicate()
        {
            // With a list selection, that quote is loaded first, after the discard check; without
            // one, the screen content is copied as it is.
            var q = Selected();
            if (q != null)
            {
                if (!OkToDiscard()) return;
                Show(q);
            }
            else
            {
                try { dgv.EndEdit(); } catch { }
                if (Snapshot().Items.Count == 0) { Info("복사할 견적을 목록에서 고르거나, 먼저 품목을 적어 주세요."); return; }
            }
            // Only the number and date change; items and customer fields stay, and the old file is
            // left alone while this copy is saved under its new number.
            string oldNo = txtNo.Text;
            txtNo.Text = DateTime.Now.ToString("yyMMdd-HHmmss");
            quoteDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // Clearing the selection keeps a second press from reloading the original quote.
            savedList.SelectedItems.Clear();
            // dirty is set because the renumbered quote exists only on screen until it is saved.
            dirty = true;
            Log("→ 견적 " + oldNo + " 을(를) 복사해 새 견적 " + txtNo.Text + " 을(를) 만들었습니다. 고칠 곳을 고친 뒤 [저장]하세요.");
        }

        // ---------- XML 저장소 ----------
        internal static string Clean(string s) { return Regex.Replace(s ?? string.Empty, @"[\x00-\x08\x0B\x0C\x0E-\x1F\uFFFE\uFFFF]|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]|[\uD800-\uDBFF](?![\uDC00-\uDFFF])", string.Empty); }

        /// <summary>
        /// Keeps only ASCII letters, digits and hyphens, so the result has no separators or dots
        /// and can serve directly as a file name; for example, a/b.c becomes abc.
        /// </summary>
        internal static string SafeNo(string s) { return Regex.Replace(s ?? string.Empty, @"[^0-9A-Za-z\-]", string.Empty); }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal point and adds no group separators, so XML
        /// and CSV numbers read the same under any system locale.
        /// </summary>
        static string D(decimal v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes one quote to its number plus .xml in the quotes folder, then stores the bank
        /// account in the side file.
        /// </summary>
        static void WriteQuote(Quote q)
        {
            Directory.CreateDirectory(Folder);
            // q.No becomes the file name, so it must already have passed SafeNo, as Ready does
            // before saving.
            string path = Path.Combine(Folder, q.No + ".xml");
            // The document goes to a .tmp file first and is swapped in afterwards, so a failed
            // write leaves any earlier file intact.
            string tmp = path + ".tmp";
            using (var w = XmlWriter.Create(tmp, new XmlWriterSettings
            {
                Indent = true,
                Encoding = new UTF8Encoding(true)  // BOM
            }))
            {
                // Free text goes through Clean, which strips characters XML 1.0 cannot hold,
                // because XmlWriter throws on them; the date is cleaned as well, since it may come
                // from a loaded file.
                w.WriteStartElement("quote");
                w.WriteAttributeString("no", q.No);
                w.WriteAttributeString("date", Clean(q.Date));
                w.WriteAttributeString("valid", q.Valid.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("vatIncluded", q.VatIncluded ? "1" : "0");
                w.WriteElementString("name", Clean(q.Name));
                w.WriteElementString("phone", Clean(q.Phone));
                w.WriteElementString("discount", Clean(q.Discount));
                w.WriteElementString("bank", Clean(q.Bank));
                w.WriteElementString("note", Clean(q.Note));
                w.WriteStartElement("items");
                foreach (var it in q.Items)
                {
                    w.WriteStartElement("item");
                    w.WriteAttributeString("cat", Clean(it.Cat));
                    w.WriteAttributeString("name", Clean(it.Name));
                    w.WriteAttributeString("qty", D(it.Qty));
                    w.WriteAttributeString("price", D(it.Price));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                // The total is stored in the file, but ReadQuote does not read it back; Quote
                // works it out again from the items.
                w.WriteElementString("total", D(q.Total));
                w.WriteEndElement();
            }
            // File.Replace needs an existing target, so a first save moves the temp file into
            // place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            // Only a non-empty account is written, so clearing the box in one quote does not erase
            // the remembered account.
            try { if (q.Bank.Length > 0) File.WriteAllText(BankPath, q.Bank, new UTF8Encoding(true)); }
            catch { /* 보조 파일 실패는 무시 */ }
        }

        /// <summary>
        /// Parses one quote file. It returns null when the root is not quote or no usable number is
        /// found, and lets parse errors propagate to LoadSaved, which counts them.
        /// </summary>
        static Quote ReadQuote(string path)
        {
            var doc = new XmlDocument();
            // DTD processing is prohibited and no resolver is set, so the reader neither expands
            // nor fetches anything from outside the file.
            using (var r = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                doc.Load(r);
            var root = doc.DocumentElement;
            if (root == null || root.Name != "quote") return null;
            // Missing child elements read as empty strings, so the Quote string fields need no
            // null checks later.
            Func<string, string> text = n => { var e = root.SelectSingleNode(n); return e == null ? string.Empty : e.InnerText; };
            var q = new Quote
            {
                No = SafeNo(root.GetAttribute("no")),
                Date = root.GetAttribute("date"),
                Name = text("name"), Phone = text("phone"), Discount = text("discount"), Bank = text("bank"), Note = text("note")
            };
            // Falls back to the file name; a file 123-45.xml with no no attribute gets number
            // 123-45.
            if (q.No.Length == 0) q.No = SafeNo(Path.GetFileNameWithoutExtension(path));
            int valid;
            // A missing or non-integer valid attribute becomes 7, the same default as a new quote;
            // other values are clamped to 1 to 365.
            q.Valid = int.TryParse(root.GetAttribute("valid"), out valid) ? Math.Max(1, Math.Min(365, valid)) : 7;
            q.VatIncluded = root.GetAttribute("vatIncluded") == "1";
            var items = root.SelectNodes("items/item");
            if (items != null)
                foreach (XmlNode node in items)
                {
                    var e = node as XmlElement;
                    if (e == null) continue;
                    // As in Snapshot, a missing quantity means 1.
                    string qty = e.GetAttribute("qty");
                    q.Items.Add(new Quote.Item
                    {
                        Cat = e.GetAttribute("cat"), Name = e.GetAttribute("name"),
                        Qty = qty.Length == 0 ? 1 : Quote.Num(qty),
                        Price = Quote.Num(e.GetAttribute("price"))
                    });
                }
            return q.No.Length > 0 ? q : null;
        }

        /// <summary>
        /// Reads up to 1,000 saved quotes and the remembered bank account through RunBusy, with the
        /// file work in the first delegate and the screen update in the second.
        /// </summary>
        void LoadSaved()
        {
            var arr = new List<Quote>();
            string bank = string.Empty;
            int bad = 0;
            RunBusy(null,
                delegate
                {
                    if (!Directory.Exists(Folder)) return;
                    // File names are sorted descending by ordinal comparison, which for
                    // clock-based numbers puts the newest quotes first, before the 1,000 cap is
                    // applied.
                    foreach (string f in Directory.GetFiles(Folder, "*.xml").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Take(1000))
                    {
                        // A file that throws or yields null is counted as bad and skipped, so one
                        // damaged file does not stop the load.
                        try { var q = ReadQuote(f); if (q != null) arr.Add(q); else bad++; }
                        catch { bad++; }
                    }
                    try { if (File.Exists(BankPath)) bank = File.ReadAllText(BankPath, Encoding.UTF8).Trim(); }
                    catch { }
                },
                delegate
                {
                    saved = arr;
                    FillSaved();
                    // The remembered account fills the box only when the box is empty and the text
                    // is shorter than 200 characters.
                    if (bank.Length > 0 && bank.Length < 200 && txtBank.Text.Length == 0)
                    {
                        // loading silences the change handler, and restoring dirty keeps the
                        // prefill from counting as an edit.
                        bool d = dirty; loading = true; txtBank.Text = bank; loading = false; dirty = d;
                    }
                    if (arr.Count > 0) Log("저장된 견적 " + arr.Count + "건을 읽었습니다. 목록에서 두 번 누르면 불러옵니다.");
                    if (bad > 0) Log("⚠ 읽지 못한 견적 파일이 " + bad + "개 있습니다. (파일이 손상되었을 수 있습니다)");
                });
        }

        /// <summary>
        /// Rebuilds the list from saved, keeping quotes whose number, name, phone, note or any item
        /// name contains the search text, ignoring case; an empty search shows all.
        /// </summary>
        void FillSaved()
        {
            string kw = txtSearch.Text.Trim();
            savedList.BeginUpdate();
            savedList.Items.Clear();
            foreach (var q in saved)
            {
                if (kw.Length > 0 && (q.No + " " + q.Name + " " + q.Phone + " " + q.Note + " " + string.Join(" ", q.Items.Select(i => i.Name).ToArray())).IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Tag carries the Quote itself, which Selected reads back for loading or copying.
                savedList.Items.Add(new ListViewItem(new[] { q.No, q.Name, Quote.Won(q.Total) + "원", q.Date }) { Tag = q });
            }
            savedList.EndUpdate();
        }

        /// <summary>
        /// Prepares the screen content for saving: commits the current edit and cleans the number.
        /// It returns null when there are no items or the user declines to save with marked number
        /// cells.
        /// </summary>
        Quote Ready()
        {
            try { dgv.EndEdit(); } catch { }
            var q = Snapshot();
            q.No = SafeNo(q.No);
            // A number that is empty after cleaning gets a fresh clock-based one, shown in the box
            // as well so the screen matches the file.
            if (q.No.Length == 0) { q.No = DateTime.Now.ToString("yyMMdd-HHmmss"); txtNo.Text = q.No; }
            if (q.Items.Count == 0) { Info("품목을 한 줄 이상 적어 주세요. ([템플릿]을 누르면 빠릅니다)"); return null; }
            // Error marks come only from TidyNumber, so only cells whose edit has ended are
            // checked.
            bool bad = dgv.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && (r.Cells[CQty].ErrorText.Length > 0 || r.Cells[CPrice].ErrorText.Length > 0));
            if (bad && !Confirm("수량·단가에 숫자가 아닌 칸이 있습니다 (빨간 표시). 그 칸은 0원으로 계산됩니다. 계속할까요?", true)) return null;
            return q;
        }

        /// <summary>
        /// Saves the current quote. When next is given, it runs right after a successful write,
        /// builds a follow-up file from the same Quote and returns that file's path to open, or
        /// null to open nothing.
        /// </summary>
        void Save(Func<Quote, string> next)
        {
            var q = Ready();
            if (q == null) return;
            bool ok = false;
            string open = null;
            RunBusy(null,
                delegate
                {
                    try { WriteQuote(q); ok = true; }
                    catch (Exception ex) { Log("✗ 저장 실패: " + ex.Message); return; }
                    if (next != null) open = next(q);
                },
                delegate
                {
                    if (!ok) return;
                    dirty = false;
                    // Replacing by number keeps one entry per file; the list is then re-sorted
                    // into the same order LoadSaved uses.
                    saved.RemoveAll(x => x.No == q.No);
                    saved.Insert(0, q);
                    saved = saved.OrderByDescending(x => x.No, StringComparer.Ordinal).ToList();
                    FillSaved();
                    Log("✓ 저장했습니다: " + q.No + (q.Name.Length > 0 ? " " + q.Name : string.Empty) + "  합계 " + Quote.Won(q.Total) + "원");
                    // The path returned by next goes to Sys.OpenShell only after the list is
                    // updated.
                    if (open != null) Sys.OpenShell(open, null);
                });
        }

        void OpenFolder()
        {
            string dir = Folder;
            bool ok = false;
            // The folder is created first, so opening it works even before the first save.
            RunBusy(null, () => { Directory.CreateDirectory(dir); ok = true; }, () => { if (ok) Sys.OpenShell(dir, null); });
        }

        /// <summary>
        /// Builds the export file name part: the quote number plus the customer name, or the phone
        /// when there is no name. Characters Windows forbids in file names, control characters and
        /// dots are removed, and the result is cut to 30 characters; a name A/B. gives the number
        /// followed by _AB.
        /// </summary>
        static string FileTag(Quote q)
        {
            string who = Regex.Replace(q.Name.Length > 0 ? q.Name : q.Phone, @"[\\/:*?""<>|\x00-\x1F.]", string.Empty).Trim();
            if (who.Length > 30) who = who.Substring(0, 30);
            return q.No + (who.Length > 0 ? "_" + who : string.Empty);
        }

        // ---------- 내보내기 ----------
        static string Csv(string s)
        {
            // Line breaks become spaces so each field stays on one CSV line.
            s = (s ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            // Text starting with =, +, -, @ or a tab gets a leading apostrophe so spreadsheets
            // don't read it as a formula. Whole integers are exempt, so the negative discount
            // -50000 from ExportCsv stays a number.
            if (s.Length > 0 && "=+-@\t".IndexOf(s[0]) >= 0 && !Regex.IsMatch(s, @"^-?\d+$")) s = "'" + s; // 수식 주입 방지
            // Every field is quoted, with inner quotes doubled as CSV requires.
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Joins the escaped cells with commas and ends the row with CRLF.
        /// </summary>
        static string Line(params string[] cells) { return string.Join(",", cells.Select(Csv).ToArray()) + "\r\n"; }

        /// <summary>
        /// Exports through Save, so the quote is saved first and the CSV is built from the same
        /// Quote object that was written.
        /// </summary>
        void ExportCsv()
        {
            Save(delegate(Quote q)
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.Append(Line("견적서", "cytanex", "010-0000-0000"));
                    sb.Append(Line("견적 번호", q.No)).Append(Line("견적일", q.Date)).Append(Line("고객명", q.Name)).Append(Line("연락처", q.Phone));
                    sb.Append(Line("유효기간", q.Valid + "일 (" + q.ValidUntil + "까지)"));
                    if (q.Note.Length > 0) sb.Append(Line("비고", q.Note));
                    sb.Append("\r\n").Append(Line("분류", "품명", "수량", "단가", "금액"));
                    // Only q.Filled items are listed, and numbers go through D, so they carry no
                    // thousands separators and stay numeric in a spreadsheet.
                    foreach (var it in q.Filled) sb.Append(Line(it.Cat, it.Name, D(it.Qty), D(it.Price), D(it.Amount)));
                    sb.Append("\r\n").Append(Line(string.Empty, string.Empty, string.Empty, "소계", D(q.Subtotal)));
                    // The discount row appears only when there is a discount, and its amount is
                    // written as a negative number.
                    if (q.DiscountAmount != 0) sb.Append(Line(string.Empty, string.Empty, string.Empty, "할인", D(-q.DiscountAmount)));
                    sb.Append(Line(string.Empty, string.Empty, string.Empty, "공급가액", D(q.Supply)));
                    sb.Append(Line(string.Empty, string.Empty, string.Empty, q.VatIncluded ? "부가세 (포함)" : "부가세 (별도 10%)", D(q.Vat)));
                    sb.Append(Line(string.Empty, string.Empty, string.Empty, "합계", D(q.Total)));
                    string path = Path.Combine(Folder, "견적서_" + FileTag(q) + ".csv");
                    // UTF-8 with a BOM, so spreadsheet programs recognise the encoding of the
                    // Korean text.
                    File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                    Log("✓ CSV로 내보냈습니다 (엑셀로 열립니다).  " + path);
                    return path;
                }
                catch (IOException ex) { Log("✗ CSV 내보내기 실패: " + ex.Message + "  (같은 파일을 엑셀에서 열어 두었다면 닫고 다시 해 주세요)"); }
                catch (Exception ex) { Log("✗ CSV 내보내기 실패: " + ex.Message); }
                // Returning null tells Save there is nothing to open.
                return null;
            });
        }

        /// <summary>
        /// Encodes first and only then turns line breaks into &lt;br&gt;, so user text cannot add
        /// markup while multi-line notes and accounts keep their breaks.
        /// </summary>
        internal static string H(string s) { return WebUtility.HtmlEncode(s ?? string.Empty).Replace("\r\n", "<br>").Replace("\n", "<br>"); }

        /// <summary>
        /// Makes a printable HTML page of the quote: it saves first, writes the page beside the XML
        /// and opens it, where the page's own button calls the browser's print.
        /// </summary>
        void Print()
        {
            // logoUri is read here, before Save runs its delegates.
            string logo = logoUri ?? string.Empty;
            Save(delegate(Quote q)
            {
                try
                {
                    string path = Path.Combine(Folder, "견적서_" + FileTag(q) + ".html");
                    File.WriteAllText(path, BuildHtml(q, logo), new UTF8Encoding(true));
                    Log("✓ 견적서를 열었습니다. 오른쪽 위 [인쇄 / PDF 저장]을 누르세요.  " + path);
                    return path;
                }
                catch (Exception ex) { Log("✗ 견적서 만들기 실패: " + ex.Message); return null; }
            });
        }

        /// <summary>
        /// Returns the whole HTML document as one string, with inline CSS and the logo embedded, so
        /// the file needs nothing beside it.
        /// </summary>
        static string BuildHtml(Quote q, string logo)
        {
            var h = new StringBuilder();
            // Every value taken from the quote goes through H; only the logo data URI, built on
            // Load from the app's own image, is inserted directly.
            h.Append("<!doctype html><html lang=ko><head><meta charset=utf-8><title>").Append(H("견적서 " + q.No)).Append("</title><style>");
            h.Append("@page{size:A4;margin:14mm}body{font-family:'Pretendard','Malgun Gothic',sans-serif;color:#0f172a;margin:0;padding:24px;background:#f3f7fb}main{max-width:780px;margin:auto;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:30px}");
            h.Append("header{display:flex;align-items:center;gap:14px;border-bottom:3px solid #129EA8;padding-bottom:14px}header img{width:54px;height:54px}h1{font-size:26px;margin:0;letter-spacing:6px}header p{margin:3px 0 0;color:#5b6b82;font-size:13px}.no{margin-left:auto;text-align:right;font-size:13px;color:#5b6b82}.no b{display:block;font-size:17px;color:#0f172a}");
            h.Append("table{width:100%;border-collapse:collapse;margin-top:18px;font-size:14px}th,td{border:1px solid #e2e8f0;padding:8px 10px;text-align:left;vertical-align:top}th{background:#f3f7fb;color:#334155;font-weight:600}.info th{width:100px}");
            h.Append(".items th{text-align:center}.items td.n{text-align:right;white-space:nowrap}.items td.c{text-align:center;white-space:nowrap}.items tr{page-break-inside:avoid}.big{margin-top:16px;padding:12px 16px;background:#dff6f8;border-radius:8px;font-size:15px}.big b{font-size:20px;color:#0b7f89}");
            h.Append(".sum{width:320px;margin-left:auto;margin-top:12px}.sum th{width:130px}.sum td{text-align:right}.sum .total th,.sum .total td{font-weight:700;font-size:16px;background:#dff6f8;color:#0f172a}");
            h.Append(".terms{font-size:12.5px;color:#5b6b82;line-height:1.8;margin-top:18px}.terms b{color:#0f172a}.sign{display:flex;gap:20px;margin-top:44px;page-break-inside:avoid}.sign div{flex:1;border-top:1px solid #94a3b8;padding-top:6px;font-size:13px;color:#5b6b82}");
            // The print media rule hides the button and drops the page background and frame, so
            // only the quote itself reaches paper or PDF.
            h.Append("footer{margin-top:24px;color:#5b6b82;font-size:12.5px;border-top:1px solid #e2e8f0;padding-top:12px}.btn{position:fixed;right:20px;top:20px;background:#129EA8;color:#fff;border:0;border-radius:8px;padding:10px 18px;font-size:14px;cursor:pointer}@media print{body{background:#fff;padding:0}main{border:0;padding:0;max-width:none}.btn{display:none}}</style></head><body>");
            h.Append("<button class=btn onclick='window.print()'>인쇄 / PDF 저장</button><main><header>").Append(logo.Length > 0 ? "<img src='" + logo + "' alt=''>" : string.Empty);
            h.Append("<div><h1>견적서</h1><p>cytanex · ").Append(H("010-0000-0000")).Append(" · ").Append(H("shop.example")).Append("</p></div>");
            h.Append("<div class=no>견적 번호<b>").Append(H(q.No)).Append("</b>견적일 ").Append(H(q.Date)).Append("</div></header>");

            h.Append("<table class=info><tr><th>고객명</th><td>").Append(H(q.Name)).Append(q.Name.Length > 0 ? " 님" : string.Empty).Append("</td><th>연락처</th><td>").Append(H(q.Phone)).Append("</td></tr>");
            h.Append("<tr><th>유효기간</th><td colspan=3>견적일로부터 ").Append(q.Valid).Append("일 (").Append(H(q.ValidUntil)).Append("까지)</td></tr>");
            if (q.Note.Length > 0) h.Append("<tr><th>비고</th><td colspan=3>").Append(H(q.Note)).Append("</td></tr>");
            h.Append("</table>");

            // The headline total is labeled as including VAT in both VAT modes.
            h.Append("<p class=big>아래와 같이 견적합니다. &nbsp; 합계 <b>").Append(Quote.Won(q.Total)).Append("원</b> (부가세 포함)</p>");
            h.Append("<table class=items><tr><th style='width:34px'>No</th><th style='width:92px'>분류</th><th>품명</th><th style='width:48px'>수량</th><th style='width:100px'>단가</th><th style='width:110px'>금액</th></tr>");
            // no numbers the item rows from 1 and also tells whether any row was written.
            int no = 0;
            foreach (var it in q.Filled)
                h.Append("<tr><td class=c>").Append(++no).Append("</td><td class=c>").Append(H(it.Cat)).Append("</td><td>").Append(H(it.Name)).Append("</td><td class=c>").Append(Quote.Won(it.Qty)).Append("</td><td class=n>").Append(Quote.Won(it.Price)).Append("</td><td class=n>").Append(Quote.Won(it.Amount)).Append("</td></tr>");
            // With no filled items, one placeholder row keeps the table from printing empty.
            if (no == 0) h.Append("<tr><td colspan=6 class=c style='color:#5b6b82'>품목이 없습니다</td></tr>");
            h.Append("</table>");

            h.Append("<table class=sum><tr><th>소계</th><td>").Append(Quote.Won(q.Subtotal)).Append("원</td></tr>");
            // The discount row appears only when the discount is non-zero, with a minus sign
            // before the formatted amount.
            if (q.DiscountAmount != 0) h.Append("<tr><th>할인</th><td>-").Append(Quote.Won(q.DiscountAmount)).Append("원</td></tr>");
            h.Append("<tr><th>공급가액</th><td>").Append(Quote.Won(q.Supply)).Append("원</td></tr>");
            // The VAT label always shows 10%, and adds the included note when VatIncluded is set.
            h.Append("<tr><th>부가세 (10%").Append(q.VatIncluded ? ", 포함" : string.Empty).Append(")</th><td>").Append(Quote.Won(q.Vat)).Append("원</td></tr>");
            h.Append("<tr class=total><th>합계</th><td>").Append(Quote.Won(q.Total)).Append("원</td></tr></table>");

            // Without a bank account, a placeholder asks for it to be filled in at the shop.
            h.Append("<p class=terms><b>입금 계좌: ").Append(q.Bank.Length > 0 ? H(q.Bank) : "(매장에서 입력)").Append("</b><br>");
            h.Append("· 이 견적은 ").Append(H(q.ValidUntil)).Append("까지 유효합니다. 부품 가격과 재고는 시세에 따라 달라질 수 있어, 이후에는 다시 견적을 받아 주세요.<br>");
            h.Append("· 같은 급의 다른 부품으로 바꾸어야 할 때는 진행 전에 먼저 연락드립니다.<br>");
            h.Append("· 부품 보증은 제조사 기준을 따르며, 조립·설치 문제는 이든컴퓨터에서 점검해 드립니다.</p>");

            h.Append("<div class=sign><div>고객 확인 (서명)</div><div>담당자 (cytanex)</div></div>");
            h.Append("<footer><b>cytanex</b> · 컴퓨터 수리·조립·업그레이드·네트워크 · ").Append(H("010-0000-0000")).Append(" · ").Append(H("shop.example")).Append("<br>").Append(H("예시시 예시구 예시로 1, 101호")).Append("</footer></main></body></html>");
            return h.ToString();
        }
    }
}
