/*
 * Holds a quote's header fields and line items and computes its money figures, plus the parser and
 * formatter used for typed amounts. Subtotal sums each item's quantity times price, and
 * DiscountAmount is derived from the Discount text. Total, Supply and Vat all start from subtotal
 * minus discount, with a 10% tax either added on or carved out depending on VatIncluded. Nothing
 * is cached, so every property reads the current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NorneRia {
    public class QuoteModule : IToolModule {
        public string Title { get { return "견적서"; } }
        public string Description { get { return "조립 PC·부품·수리 견적을 표에 적으면 합계와 부가세가 바로 계산됩니다. 저장해 두었다가 다시 불러오거나 복사할 수 있고, 견적서를 인쇄하거나 엑셀(CSV)로 내보낼 수 있습니다."; } }
        public Control CreateView() { return new QuoteView(); }
    }

    /// <summary>견적서의 내용과 계산.</summary>
    internal class Quote {
        public class Item {
            public string Cat = "", Name = "";
            public decimal Qty = 1, Price = 0;
            public decimal Amount { get { return Qty * Price; } }
        }
        public string No = "", Date = "", Name = "", Phone = "", Discount = "", Bank = "", Note = "";
        public bool VatIncluded = false;
        /// <summary>
        /// Number of days added to Date to give ValidUntil.
        /// </summary>
        public int Valid = 7;
        public List<Item> Items = new List<Item>();

        /// <summary>
        /// Parsed values are clamped to plus or minus this amount.
        /// </summary>
        const decimal Limit = 999999999999m;

        /// <summary>
        /// 10,000 · 1,천원 · 123만 · 2.5 같은 입력을 숫자로. 해석하지 못하면 ok가 false가 됩니다.
        /// </summary>
        public static decimal Num(string s, out bool ok) { return Num(s, out ok, true); }
        /// <summary>whole가 false면 소수를 그대로 둡니다 (2.5% 같은 할인율).</summary>
        public static decimal Num(string s, out bool ok, bool whole) {
            ok = true;
            // Removes commas, whitespace, 원, ₩ and backslashes, and treats null as empty, which
            // returns 0 with ok still true.
            s = System.Text.RegularExpressions.Regex.Replace(s ?? "", @"[,\s원₩\\]", "");
            if (s.Length == 0) return 0;
            decimal unit = 1;
            // A single trailing 만 or 천 multiplies the value, so "123만" gives 1,230,000 and "1천원"
            // gives 1,000.
            if (s.EndsWith("만")) { unit = 10000; s = s.Substring(0, s.Length - 1); }
            else if (s.EndsWith("천")) { unit = 1000; s = s.Substring(0, s.Length - 1); }
            decimal v;
            // Accepts only a leading sign and a decimal point in invariant culture, and anything
            // longer than 20 characters fails.
            if (s.Length > 20 || !decimal.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out v)) { ok = false; return 0; }
            // Rounds to whole units with halves away from zero, so "2.5" gives 3, unless whole is
            // false.
            v = whole ? Math.Round(v * unit, MidpointRounding.AwayFromZero) : v * unit;
            return Math.Max(-Limit, Math.Min(Limit, v));
        }
        public static decimal Num(string s) { bool ok; return Num(s, out ok); }

        /// <summary>천 단위 구분.</summary>
        public static string Won(decimal v) { return v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Drops rows that have no name and a zero amount.
        /// </summary>
        public List<Item> Filled { get { return Items.Where(i => i.Name.Length > 0 || i.Amount != 0).ToList(); } }
        public decimal Subtotal { get { return Items.Sum(i => i.Amount); } }
        /// <summary>할인은 백분율("5%")이나 금액("10000") 모두 받습니다.</summary>
        public decimal DiscountAmount {
            get {
                string t = (Discount ?? "").Trim();
                decimal amt; bool ok;
                // A percentage uses its absolute value with its fraction, capped at 100, and the
                // amount is rounded. For example, 5% of 1,234,567 is 61,728 and 2.5% of 100,000 is
                // 2,500.
                if (t.EndsWith("%")) amt = Math.Round(Subtotal * Math.Min(100, Math.Abs(Num(t.TrimEnd('%', ' '), out ok, false))) / 100, MidpointRounding.AwayFromZero);
                else amt = Math.Abs(Num(t));
                // The discount never exceeds the subtotal and is zero when the subtotal is not
                // positive.
                return Subtotal > 0 ? Math.Min(amt, Subtotal) : 0;
            }
        }
        /// <summary>
        /// With VAT excluded, a net amount of 100,000 gives 100,000 plus 10,000, or 110,000. With
        /// VAT included, Total stays at the net amount.
        /// </summary>
        public decimal Total { get { return VatIncluded ? (Subtotal - DiscountAmount) : (Subtotal - DiscountAmount) + Math.Round((Subtotal - DiscountAmount) * 0.1m, MidpointRounding.AwayFromZero); } }
        /// <summary>
        /// With VAT included, a net amount of 110,000 gives a supply of 110,000 / 1.1 = 100,000, so
        /// Vat becomes 10,000.
        /// </summary>
        public decimal Supply { get { return VatIncluded ? Math.Round((Subtotal - DiscountAmount) / 1.1m, MidpointRounding.AwayFromZero) : (Subtotal - DiscountAmount); } }
        public decimal Vat { get { return Total - Supply; } }
        public string ValidUntil {
            get {
                DateTime d;
                // A Date that does not match the expected format falls back to the current time.
                if (!DateTime.TryParseExact(Date, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) d = DateTime.Now;
                return d.AddDays(Valid).ToString("yyyy-MM-dd");
            }
        }
    }
}
