/*
 * Turns a shift snapshot into an ordered list of print rows, then into plain text. Each row is a
 * tuple of text, font size, bold flag and centred flag. Rows builds the rows top to bottom through
 * local helpers that share the `lines` list, the `english` flag and the cloned `culture`: a
 * header, sales and staff figures, payment and cash totals, purchases, reconciliation, voucher
 * listings, an item summary and optional balances. Text joins the rows with newlines, turns each
 * "---" row into a dash rule, replaces the currency mark that Money appends, and shows
 * tab-separated columns as " | ".
 */
using System.Globalization;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Shifts;

/// <summary>
/// Displayable content of a shift-closing printout.
/// </summary>
public static class ShiftClosingText
{
    public static List<(string, double, bool, bool)> Rows(
        ShiftClosingSnapshot data,
        bool reprint,
        bool showBalances,
        bool english,
        bool showReconciliation = true)
    {
        var s = data.Shift;
        var employee = data.Employee;
        var company = data.Company;
        // A shift that is still open has no close time, so the current UTC time is printed in its
        // place.
        var closedAt = s.ClosedAtUtc ?? DateTime.UtcNow;
        // Only receipt, payment and expense vouchers are listed; vouchers of any other type never
        // appear on the printout.
        var receipts = data.Vouchers.Where(x => x.Type == VoucherType.Receipt).ToList();
        var payments = data.Vouchers.Where(x => x.Type == VoucherType.Payment).ToList();
        var expenses = data.Vouchers.Where(x => x.Type == VoucherType.Expense).ToList();

        // GetCultureInfo returns a read-only culture, so it must be cloned before its calendar can
        // be set; otherwise the assignment below would throw. The Gregorian calendar makes dates
        // print in Gregorian form whatever the culture's default calendar is.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo(english ? "en-US" : "ar-SA").Clone();
        culture.DateTimeFormat.Calendar = new GregorianCalendar();
        var lines = new List<(string, double, bool, bool)>();
        T(company, 27, true, true);
        T(s.IsOpen ? L("حركة المناوبة المفتوحة", "Open shift activity") : L("تقرير إقفال المناوبة", "Shift closing report"), 28, true, true);
        if (reprint) T(L("إعادة طباعة", "Reprint"), 20, false, true);
        T(L("المناوبة: ", "Shift: ") + s.Number, 22);
        T(L("الموظف: ", "Employee: ") + employee, 22);
        T(L("الفتح: ", "Opened: ") + F(s.OpenedAtUtc), 19);
        T(F(closedAt), 19);
        T("---", 22);

        // M always prints its row, even for zero, while D skips zero values, so the sales line
        // appears on every report.
        M(L($"المبيعات • {data.SaleCount} فاتورة", $"Sales • {data.SaleCount} invoices"), data.Sales);
        var discounts = data.Discounts;
        D(L("إجمالي الخصم الممنوح بالفواتير", "Total invoice discounts granted"), discounts);
        var staff = data.Staff;
        if (staff.Count > 0)
        {
            T(L("مبيعات ومطابقة الموظفين", "Sales & reconciliation by employee"), 24, true);
            foreach (var person in staff)
            {
                T($"{person.Name} • {person.InvoiceCount} {L("فاتورة", "invoices")}", 22, true);
                M(L("المبيعات", "Sales"), person.Sales);
                D(L("تصحيحات الزيادة", "Value increases"), person.Increases);
                D(L("المرتجعات", "Returns"), person.Returns);
                D(L("الخصم الممنوح", "Discounts granted"), person.Discounts);
                M(L("الصافي", "Net sales"), person.NetSales);
                D(L("نقدي", "Cash"), person.Cash);
                D(L("شبكة", "Card"), person.Card);
                D(L("تحويل", "Transfer"), person.Transfer);
                D(L("آجل", "Credit"), person.Credit);
            }
            T("---", 22);
        }
        D(L("تصحيحات الزيادة — إشعارات مدينة", "Value increases — debit notes"), data.Increases);
        // The refund and net lines appear only when there is something to subtract or add. Net is
        // sales plus increases minus refunds, with discounts not deducted: 1000 + 50 − 200 gives
        // 850.
        if (data.RefundCount > 0 || data.Increases != 0m)
        {
            M(L($"المرتجعات • {data.RefundCount}", $"Refunds • {data.RefundCount}"), data.Refunds);
            M(L("صافي المبيعات", "Net sales"), data.Sales + data.Increases - data.Refunds);
        }
        D(L("نقدي", "Cash"), s.CashSales); D(L("شبكة", "Card"), s.CardSales); D(L("تحويل", "Transfer"), s.TransferSales);
        // Customer credit is summed from the per-employee rows, not read from the shift, so with
        // no staff rows it is zero and D prints nothing.
        D(L("آجل على العملاء", "Customer credit"), staff.Sum(x => x.Credit));
        D(L("رصيد الافتتاح", "Opening cash"), s.OpeningCash); D(L("القبض النقدي", "Cash receipts"), s.Receipts);
        D(L("الدفع النقدي", "Cash payments"), s.Payments); D(L("المصروفات النقدية", "Cash expenses"), s.Expenses); D(L("مشتريات الموظف النقدية", "Employee cash purchases"), s.CashPurchases);
        if (data.Purchases.Count > 0)
        {
            T("---", 22);
            M(L($"مشتريات الموظف • {data.Purchases.Count} فاتورة", $"Employee purchases • {data.Purchases.Count} invoices"), data.Purchases.Total);
            D(L("المشتريات المسددة", "Paid purchases"), data.Purchases.Paid);
            D(L("المشتريات الآجلة", "Due purchases"), data.Purchases.Due);
            D(L("خصومات المشتريات", "Purchase discounts"), data.Purchases.Discounts);
        }
        T("---", 22);

        // Only payment methods whose expected and counted amounts differ are kept, so an empty
        // list means every method matched.
        var differences = new[]
        {
            (L("نقدي", "Cash"), s.ExpectedCash, s.ActualCash),
            (L("شبكة", "Card"), s.ExpectedCard, s.ActualCard),
            (L("تحويل", "Transfer"), s.ExpectedTransfer, s.ActualTransfer),
        }.Where(x => x.Item2 != x.Item3).ToList();
        // The checks run in order: missing permission hides the section before the open-shift or
        // match status is considered.
        if (!showReconciliation)
            T(L("تفاصيل المطابقة محجوبة بالصلاحية", "Reconciliation details are hidden by permission"), 20, true);
        else if (s.IsOpen)
            T(L("المناوبة مفتوحة — لم تُجرَ مطابقة الإقفال بعد", "Shift is open — closing count has not been performed"), 22, true);
        else if (differences.Count == 0)
            T(L("✓ المطابقة: مطابق", "✓ Reconciliation: matched"), 24, true);
        else
        {
            T(L("⚠ فروقات المطابقة", "⚠ Reconciliation differences"), 24, true);
            foreach (var (name, expected, counted) in differences)
            {
                // A negative variance is a shortage. For example, expected 500 and counted 480
                // give −20, printed as "short 20.00".
                var variance = counted - expected;
                T($"{name}: {(variance < 0 ? L("عجز", "short") : L("زيادة", "over"))} {Money(Math.Abs(variance))}", 24, true);
                T(L("المتوقع " + Money(expected) + " • المعدود " + Money(counted), "Expected " + Money(expected) + " • counted " + Money(counted)), 19);
            }
        }
        if (!string.IsNullOrWhiteSpace(s.Notes)) T(L("ملاحظات: ", "Notes: ") + s.Notes, 20);

        // Document details are printed only after the totals and reconciliation section.
        // Each document keeps its own number, amount, party, and description grouped together.
        void Vouchers(
            string heading,
            IReadOnlyList<ShiftClosingVoucher> vouchers)
        {
            // An empty voucher list prints nothing, not even its separator or heading.
            if (vouchers.Count == 0) return;
            T("---", 22);
            M(heading, vouchers.Sum(x => x.Amount));
            foreach (var voucher in vouchers)
            {
                var person = string.IsNullOrWhiteSpace(voucher.Party) ? "" : " • " + voucher.Party;
                var description = string.IsNullOrWhiteSpace(voucher.Description) ? "" : " • " + voucher.Description;
                T($"{voucher.Number} • {Money(voucher.Amount)}{person}{description}", 19);
            }
        }
        Vouchers(L($"سندات القبض • {receipts.Count}", $"Receipt vouchers • {receipts.Count}"), receipts);
        Vouchers(L($"سندات الدفع • {payments.Count}", $"Payment vouchers • {payments.Count}"), payments);
        Vouchers(L($"المصاريف • {expenses.Count}", $"Expenses • {expenses.Count}"), expenses);

        if (data.Items.Count > 0)
        {
            T("---", 22);
            T(L("ملخص الأصناف", "Item summary"), 20, true);
            T(L("الصنف\tالكمية", "Item\tQuantity"), 18, true);
            // Items are grouped by product id when one exists and by name otherwise. Two items
            // with the same name but different ids stay separate, and items without an id merge by
            // name.
            foreach (var item in data.Items.GroupBy(x =>
                         x.ProductId is { } id ? "id:" + id : "name:" + x.Name))
            {
                // The group takes the first item's name. Tabs and line breaks in it become spaces
                // so that the single tab stays the only column separator. Quantities use invariant
                // "0.####", so 2.5000 prints as "2.5".
                T(item.First().Name.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ') + "\t" +
                  item.Sum(x => x.Quantity).ToString("0.####", CultureInfo.InvariantCulture), 18);
            }
            T(L("إجمالي الكمية\t", "Total quantity\t") +
              data.Items.Sum(x => x.Quantity).ToString("0.####", CultureInfo.InvariantCulture), 18, true);
        }

        // Balances need both the caller's flag and at least one account.
        if (showBalances && data.Balances.Count > 0)
        {
            T("---", 22);
            T(L("أرصدة حسابات النظام وقت الطباعة", "System account balances at printing"), 24, true);
            var balances = data.Balances;
            foreach (var account in balances)
                M(account.Name, account.Balance);
            M(L("الإجمالي", "Total"), balances.Sum(x => x.Balance));
        }

        return lines;

        string L(string ar, string en) => english ? en : ar;
        // Times are shifted forward three hours from UTC before formatting with the weekday name
        // in the chosen culture.
        string F(DateTime utc) => utc.AddHours(3).ToString("dddd yyyy-MM-dd HH:mm", culture);
        void T(string text, double size = 22, bool bold = false, bool center = false) => lines.Add((text, size, bold, center));
        void M(string label, decimal value) => T($"{label}: {Money(value)}");
        // D is the variant of M that drops zero amounts, keeping optional lines off the printout.
        void D(string label, decimal value) { if (value != 0m) M(label, value); }
    }

    /// <summary>Flattens the rows into displayable monospaced text.</summary>
    public static string Text(IEnumerable<(string, double, bool, bool)> lines)
        => string.Join("\n", lines.Select(x => x.Item1 == "---" ? "--------------------" : x.Item1.Replace("⃁", "ر.س").Replace("\t", " | ")));
    /// <summary>
    /// Invariant "N2" gives two decimals with comma grouping: 1234.5 becomes 1,234.50, followed by
    /// the currency mark that Text later replaces.
    /// </summary>
    internal static string Money(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture) + " ⃁";
}
