/*
 * Builds the card-fee report as two sheets for a date range. The summary sheet holds the period,
 * net card movement, recorded fees and expected net settlement. The detail sheet lists each
 * fee-assessed operation and ends with a totals row. The printable document is built from these
 * same sheets, so the export and the printout always show identical detail rows.
 */
using System.Windows.Documents;
using SELVOBEX.POS.Application.Exports;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Desktop;

internal static class CardFeeReportOutput
{
    static string T(string ar, string en) => UiLanguage.T(ar, en);
    /// <summary>
    /// The summary figures are copied from summary as given, while the detail totals are summed
    /// here from details, so the two sheets are not reconciled against each other.
    /// </summary>
    internal static IReadOnlyList<ExcelWorkbook.Sheet> Sheets(DateTime from, DateTime to,
        CardFeeSummary summary, IReadOnlyList<CardFeeDetail> details)
    {
        // The last summary row is a single-cell note, so this sheet does not have a fixed column
        // count.
        var summaryRows = new List<IReadOnlyList<ExcelWorkbook.Cell>>
        {
            new ExcelWorkbook.Cell[] { ExcelWorkbook.T(T("الفترة", "Period")), ExcelWorkbook.T($"{from:yyyy/MM/dd} — {to:yyyy/MM/dd}") },
            new ExcelWorkbook.Cell[] { ExcelWorkbook.T(T("صافي حركة الشبكة بعد المرتجعات والسندات", "Net card movements after refunds and vouchers")), ExcelWorkbook.M(summary.Gross) },
            new ExcelWorkbook.Cell[] { ExcelWorkbook.T(T("رسوم العمليات المسجلة", "Recorded processing fees")), ExcelWorkbook.M(summary.Fees) },
            new ExcelWorkbook.Cell[] { ExcelWorkbook.T(T("صافي التحصيل المتوقع", "Expected net settlement")), ExcelWorkbook.M(summary.ExpectedNet) },
            new ExcelWorkbook.Cell[] { ExcelWorkbook.T(T("التفاصيل تشمل العمليات المحتسبة برسوم فقط. لا تفترض استرداد الرسوم عند المرتجع أو ضريبة مدخلات؛ لا تتغير فاتورة العميل.", "Details list fee-assessed operations only. No provider fee refund or input VAT is assumed; customer invoices are unchanged.")) },
        };
        // Eight header columns; the detail rows and the totals row below must keep this exact
        // column order.
        var rows = new List<IReadOnlyList<ExcelWorkbook.Cell>>
        {
            new ExcelWorkbook.Cell[] { ExcelWorkbook.T(T("التاريخ", "Date")), ExcelWorkbook.T(T("رقم المستند", "Document no.")), ExcelWorkbook.T(T("حساب الشبكة", "Card account")), ExcelWorkbook.T(T("الموظف", "Employee")), ExcelWorkbook.T(T("مبلغ الشبكة", "Card amount")), ExcelWorkbook.T(T("النسبة %", "Rate %")), ExcelWorkbook.T(T("الرسوم", "Fee")), ExcelWorkbook.T(T("الصافي", "Net")) },
        };
        // Dates pass through BusinessPeriod.Local before formatting, and Rate is written with N
        // rather than M, so it is not treated as a money amount.
        rows.AddRange(details.Select(d => new ExcelWorkbook.Cell[] { ExcelWorkbook.T(BusinessPeriod.Local(d.Date).ToString("yyyy/MM/dd HH:mm")), ExcelWorkbook.T(d.Number), ExcelWorkbook.T(d.Account), ExcelWorkbook.T(d.Employee), ExcelWorkbook.M(d.Amount), ExcelWorkbook.N(d.Rate), ExcelWorkbook.M(d.Fee), ExcelWorkbook.M(d.Net) }));
        // Empty text cells keep the sums under Card amount, Fee and Net, and Rate is left blank.
        // With no details the row still appears, with zero sums.
        rows.Add(new ExcelWorkbook.Cell[] { ExcelWorkbook.T(T("مجموع العمليات المحتسبة", "Assessed-operation totals")), ExcelWorkbook.T(""), ExcelWorkbook.T(""), ExcelWorkbook.T(""), ExcelWorkbook.M(details.Sum(d => d.Amount)), ExcelWorkbook.T(""), ExcelWorkbook.M(details.Sum(d => d.Fee)), ExcelWorkbook.M(details.Sum(d => d.Net)) });
        // Document relies on this order and takes index 1 as the detail sheet, so reordering the
        // array would print the summary sheet instead.
        return new[] { new ExcelWorkbook.Sheet(T("ملخص التحصيل", "Settlement summary"), summaryRows), new ExcelWorkbook.Sheet(T("تفاصيل رسوم الشبكة", "Processing fee details"), rows) };
    }

    internal static FlowDocument Document(string company, DateTime from, DateTime to,
        CardFeeSummary summary, IReadOnlyList<CardFeeDetail> details)
    {
        var sheets = Sheets(from, to, summary, details);
        var title = T("رسوم الشبكة والتحصيل المتوقع", "Card fees and expected settlement");
        // Prints only the detail sheet; the summary values reappear as the two footer lines,
        // formatted N2.
        return ReportTableOutput.Document(company, title, $"{from:yyyy/MM/dd} — {to:yyyy/MM/dd}",
            sheets[1], T("صافي التحصيل المتوقع: ", "Expected net: ") + summary.ExpectedNet.ToString("N2"),
            T("الحركة بعد المرتجعات والسندات: ", "Net movement after refunds and vouchers: ") + summary.Gross.ToString("N2") +
            T(" · الرسوم: ", " · Fees: ") + summary.Fees.ToString("N2"));
    }
}
