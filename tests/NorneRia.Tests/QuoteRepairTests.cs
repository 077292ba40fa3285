using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>
    /// 견적서 and 수리 접수 through their views. Paths that ask with a MessageBox (discarding
    /// unsaved edits, empty quote, non-number cells, deleting 2+ rows) are avoided: each test
    /// keeps the view clean before 새 견적/불러오기. If loading a quote ever
    /// marks it unsaved again, 복사해서 새 견적 asks and the test hangs on that modal box.
    /// </summary>
    public class QuoteRepairTests
    {
        static readonly Type QuoteType = typeof(QuoteModule).Assembly.GetType("NorneRia.Quote");
        static int seq;

        static T F<T>(object o, string name) { return CoreTests.Field<T>(o, name); }

        static Form Host(ToolView v) { return CoreTests.Host(v, 1200, 800, 1000, 10); }

        static void Wait(ToolView v) { CoreTests.Wait(v, 1000, 10); }

        static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T) yield return (T)k;
                foreach (T t in All<T>(k)) yield return t;
            }
        }

        static void Click(ToolView v, string text)
        {
            All<Button>(v).Single(b => b.Text == text).PerformClick();
            Wait(v);
        }

        /// <summary>A number no other test uses, so files of one run never collide.</summary>
        static string No() { return "990101-" + DateTime.Now.ToString("HHmmss") + "T" + Interlocked.Increment(ref seq).ToString("D3"); }

        static object Quote(string discount, bool vatIncluded, params decimal[] prices)
        {
            object q = Activator.CreateInstance(QuoteType);
            QuoteType.GetField("Discount").SetValue(q, discount);
            QuoteType.GetField("VatIncluded").SetValue(q, vatIncluded);
            var items = (IList)QuoteType.GetField("Items").GetValue(q);
            Type it = QuoteType.GetNestedType("Item");
            foreach (decimal p in prices)
            {
                object i = Activator.CreateInstance(it);
                it.GetField("Price").SetValue(i, p);
                items.Add(i);
            }
            return q;
        }

        static decimal P(object q, string name) { return (decimal)QuoteType.GetProperty(name).GetValue(q, null); }

        [Theory]
        [InlineData("", false, 100000, 0, 100000, 10000, 110000)]          // VAT added
        [InlineData("", true, 110000, 0, 100000, 10000, 110000)]           // VAT included
        [InlineData("5%", false, 1234567, 61728, 1172839, 117284, 1290123)]
        [InlineData("2.5%", false, 100000, 2500, 97500, 9750, 107250)]     // % keeps its fraction
        [InlineData("50,000", true, 200000, 50000, 136364, 13636, 150000)]
        [InlineData("120%", false, 30000, 30000, 0, 0, 0)]                 // % capped at 100
        [InlineData("5만", false, 30000, 30000, 0, 0, 0)]                   // won capped at subtotal
        [InlineData("-3,000", false, 30000, 3000, 27000, 2700, 29700)]     // sign ignored
        public void TotalsApplyDiscountInWonOrPercentAndVat(string disc, bool incl, int sub, int d, int supply, int vat, int total)
        {
            object q = Quote(disc, incl, sub / 2, sub - sub / 2);
            Assert.Equal(new decimal[] { sub, d, supply, vat, total },
                new[] { P(q, "Subtotal"), P(q, "DiscountAmount"), P(q, "Supply"), P(q, "Vat"), P(q, "Total") });
        }

        [Theory]
        [InlineData("1,200,000", 1200000, true)]
        [InlineData("120만", 1200000, true)]
        [InlineData("1,천원", 1000, true)]
        [InlineData("2.5", 3, true)]
        [InlineData("", 0, true)]
        [InlineData("12만원x", 0, false)]
        public void NumbersAcceptCommasAndUnits(string s, int v, bool ok)
        {
            var args = new object[] { s, false };
            Assert.Equal((decimal)v, (decimal)QuoteType.GetMethod("Num", new[] { typeof(string), typeof(bool).MakeByRefType() }).Invoke(null, args));
            Assert.Equal(ok, (bool)args[1]);
        }

        /// <summary>Fills the grid of a fresh quote: rows of (category, name, qty, price).</summary>
        static void Fill(QuoteView v, string name, string discount, bool vatIncluded, params string[][] rows)
        {
            MethodInfo add = typeof(QuoteView).GetMethod("AddRow", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (string[] r in rows) add.Invoke(v, r);
            // the header fields after the rows: their change handler recalculates
            F<TextBox>(v, "txtNo").Text = No();
            F<TextBox>(v, "txtName").Text = name;
            F<TextBox>(v, "txtDiscount").Text = discount;
            F<ComboBox>(v, "cboVat").SelectedIndex = vatIncluded ? 1 : 0;
        }

        /// <summary>The view's own folder (under Documents, i.e. $HOME in the run).</summary>
        static string Dir(Type view) { return (string)view.GetProperty("Folder", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null); }

        static string Total(QuoteView v) { return F<Label>(v, "lblTotal").Text; }

        [Fact]
        public void GridTemplateAndDeleteRowKeepLiveTotals()
        {
            var v = new QuoteView();
            using (Host(v))
            {
                var dgv = F<DataGridView>(v, "dgv");
                F<ContextMenuStrip>(v, "tplMenu").Items[0].PerformClick(); // 사무용 PC on an empty grid
                Assert.Equal(8, dgv.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
                dgv.CurrentCell = null;                                    // ends the edit of row 1's combo
                Assert.Equal("CPU", dgv.Rows[0].Cells[0].Value);
                dgv.Rows[0].Cells[1].Value = "i5";
                dgv.Rows[0].Cells[2].Value = "2";
                dgv.Rows[0].Cells[3].Value = "89,000";
                dgv.Rows[1].Cells[3].Value = "11만";
                Assert.Equal("178,000", dgv.Rows[0].Cells[4].Value);
                Assert.Equal("합계 316,800원", Total(v));                  // 288,000 + 10%
                F<TextBox>(v, "txtDiscount").Text = "10%";
                Assert.Contains("할인 -28,800원", F<Label>(v, "lblSum").Text);
                F<ComboBox>(v, "cboVat").SelectedIndex = 1;
                Assert.Equal("합계 259,200원", Total(v));
                dgv.CurrentCell = dgv.Rows[0].Cells[1];
                Click(v, "줄 삭제");
                Assert.Equal(7, dgv.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
                Assert.Equal("합계 99,000원", Total(v));
                // 게이밍 over rows already there, answered 아니오: its 10 rows go below them
                CleanupStartupBrowserTests.Do(v, () => F<ContextMenuStrip>(v, "tplMenu").Items[1].PerformClick(), DialogResult.No);
                Assert.Equal(17, dgv.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
                Assert.Equal("CPU", dgv.Rows[7].Cells[0].Value);
            }
        }

        [Fact]
        public void SavedQuotesAreFoundReopenedCopiedAndReadBack()
        {
            string who = "견적고객" + Interlocked.Increment(ref seq).ToString("D3");
            var v = new QuoteView();
            string first, second;
            using (Host(v))
            {
                Fill(v, who + "A", "50,000", false, new[] { "CPU", "i5", "1", "250,000" }, new[] { "메모리", "16GB", "2", "45,000" });
                F<TextBox>(v, "txtBank").Text = "예시은행 123-45";
                first = F<TextBox>(v, "txtNo").Text;
                Assert.Equal("합계 319,000원", Total(v));                  // (340,000 - 50,000) × 1.1
                Click(v, "저장");
                Click(v, "새 견적");
                Assert.Equal(string.Empty, F<TextBox>(v, "txtName").Text);
                Fill(v, who + "B", string.Empty, true, new[] { "", "수리비", "1", "30,000" }, new[] { "SSD", "1TB", "1", "99,000" });
                second = F<TextBox>(v, "txtNo").Text;
                Click(v, "저장");

                string dir = Dir(typeof(QuoteView));
                string xml = File.ReadAllText(Path.Combine(dir, first + ".xml"));
                Assert.Contains("<item cat=\"CPU\" name=\"i5\" qty=\"1\" price=\"250000\" />", xml);
                Assert.Contains("<total>319000</total>", xml);
                Assert.Equal("예시은행 123-45", File.ReadAllText(Path.Combine(dir, "입금계좌.txt")).Trim('\uFEFF'));

                var list = F<ListView>(v, "savedList");
                F<TextBox>(v, "txtSearch").Text = who + "a";                // case-insensitive, name
                Assert.Equal(new[] { first }, list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                Assert.Equal("319,000원", list.Items[0].SubItems[2].Text);
                F<TextBox>(v, "txtSearch").Text = "1TB";                    // item names
                Assert.Contains(second, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                F<TextBox>(v, "txtSearch").Text = who;
                list.Items.Cast<ListViewItem>().Single(i => i.Text == first).Selected = true;
                Click(v, "불러오기");
                Assert.Equal(first, F<TextBox>(v, "txtNo").Text);
                Assert.Equal("합계 319,000원", Total(v));

                list.Items.Cast<ListViewItem>().Single(i => i.Text == second).Selected = true;
                typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
                Assert.Equal(who + "B", F<TextBox>(v, "txtName").Text);
                Assert.Equal("합계 129,000원", Total(v));                   // VAT included

                Click(v, "복사해서 새 견적");                               // no unsaved-changes prompt
                Assert.NotEqual(second, F<TextBox>(v, "txtNo").Text);
                Assert.Equal(who + "B", F<TextBox>(v, "txtName").Text);
                Assert.True(F<bool>(v, "dirty"));
            }
            var again = new QuoteView();                                    // a new screen reads the folder
            using (Host(again))
            {
                Assert.Equal("예시은행 123-45", F<TextBox>(again, "txtBank").Text);
                F<TextBox>(again, "txtSearch").Text = who;
                Assert.Equal(new[] { second, first }, F<ListView>(again, "savedList").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
            }
        }

        static string[] Opened()
        {
            Thread.Sleep(500);
            return File.ReadAllLines(Environment.GetEnvironmentVariable("SHELL_LOG"));
        }

        [Fact]
        public void PrintExportAndFolderOpenTheirFiles()
        {
            var v = new QuoteView();
            using (Host(v))
            {
                Fill(v, string.Empty, "5%", false, new[] { "조립비", "조립", "1", "1,234,567" });
                string no = F<TextBox>(v, "txtNo").Text;
                Click(v, "견적서 인쇄");
                Click(v, "CSV로 내보내기");
                Click(v, "견적 폴더 열기");
                string dir = Dir(typeof(QuoteView));
                string html = File.ReadAllText(Path.Combine(dir, "견적서_" + no + ".html"));
                Assert.Contains("<tr><th>할인</th><td>-61,728원</td></tr>", html);
                Assert.Contains("<tr class=total><th>합계</th><td>1,290,123원</td></tr>", html);
                Assert.Contains("고객 확인 (서명)", html);
                string csv = File.ReadAllText(Path.Combine(dir, "견적서_" + no + ".csv"));
                Assert.Contains("\"\",\"\",\"\",\"할인\",\"-61728\"", csv);
                Assert.Contains("\"\",\"\",\"\",\"합계\",\"1290123\"", csv);
                string[] opened = Opened();
                Assert.Contains(opened, l => l.Contains("견적서_" + no + ".html"));
                Assert.Contains(opened, l => l.Contains("견적서_" + no + ".csv"));
                Assert.Contains(dir, opened);
            }
        }

        [Fact]
        public void RepairRecordsAreSavedListedFoundReopenedAndPrinted()
        {
            string who = "접수고객" + Interlocked.Increment(ref seq).ToString("D3");
            var v = new RepairView();
            var nos = new List<string>();
            using (Host(v))
            {
                foreach (string model in new[] { "노트북 X1", "데스크톱 D2" })
                {
                    Click(v, "새 접수");
                    F<TextBox>(v, "txtNo").Text = No();
                    F<TextBox>(v, "txtName").Text = who + model.Length;
                    F<TextBox>(v, "txtPhone").Text = "010-1234-5678";
                    F<TextBox>(v, "txtModel").Text = model;
                    F<TextBox>(v, "txtSymptom").Text = "전원이 켜지지 않음\r\n팬 소음";
                    F<ComboBox>(v, "cboState").SelectedIndex = nos.Count * 2;   // 접수, 완료
                    nos.Add(F<TextBox>(v, "txtNo").Text);
                    Click(v, "저장");
                }
                var list = F<ListView>(v, "savedList");
                F<TextBox>(v, "txtSearch").Text = "데스크톱";
                Assert.Equal(nos[1], list.Items.Cast<ListViewItem>().First().Text);
                Assert.Equal("완료", list.Items[0].SubItems[2].Text);
                F<TextBox>(v, "txtSearch").Text = who;
                Assert.Equal(new[] { nos[1], nos[0] }, list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                list.Items[1].Selected = true;
                Click(v, "불러오기");
                Assert.Equal("노트북 X1", F<TextBox>(v, "txtModel").Text);
                Assert.Equal("접수", F<ComboBox>(v, "cboState").Text);
                F<ComboBox>(v, "cboState").SelectedIndex = 1;
                Click(v, "접수증 인쇄");                                      // saves the new state, then prints
                string dir = Dir(typeof(RepairView));
                string html = WebUtility.HtmlDecode(File.ReadAllText(Directory.GetFiles(dir, "접수증_" + nos[0] + "_*.html").Single()));
                Assert.Contains("<td class=state>수리 중</td>", html);
                Assert.Contains("전원이 켜지지 않음<br>팬 소음", html);
                Assert.Contains("고객 확인 (서명)", html);
                Assert.Contains(Opened(), l => l.Contains("접수증_" + nos[0]));
            }
            var again = new RepairView();
            using (Host(again))
            {
                F<TextBox>(again, "txtSearch").Text = who;
                var items = F<ListView>(again, "savedList").Items.Cast<ListViewItem>().ToArray();
                Assert.Equal(new[] { "완료", "수리 중" }, items.Select(i => i.SubItems[2].Text).ToArray());
            }
        }
    }
}
