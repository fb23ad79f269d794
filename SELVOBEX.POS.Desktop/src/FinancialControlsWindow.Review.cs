/*
 * The period review shown before closing an accounting period on the primary: what the period
 * holds (sales, returns, purchases, vouchers), what would still move inside it after the close
 * (shifts left open, fiscal documents not yet cleared or reported) and whether it overlaps a
 * period that is already closed. It reads the local database and changes nothing.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

public sealed partial class FinancialControlsWindow
{
    /// <summary>
    /// The dates are inclusive local days. For 1 Mar through 31 Mar, the range runs from
    /// BusinessPeriod.Utc(1 Mar) up to, but not including, BusinessPeriod.Utc(1 Apr).
    /// </summary>
    private async Task ReviewPeriodAsync(DateTime fromLocal, DateTime throughLocal)
    {
        var from = BusinessPeriod.Utc(fromLocal.Date);
        var to = BusinessPeriod.Utc(throughLocal.Date.AddDays(1));
        // A scope of its own, so the DbContext is disposed when the review returns.
        using var scope = AppServices.Get<IServiceScopeFactory>().CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // The totals are loaded as lists so that the count and the sum come from the same rows;
        // the sum is taken in memory.
        var sales = await db.SalesInvoices.AsNoTracking().Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to && x.Status == SalesInvoiceStatus.Completed)
            .Select(x => x.GrandTotal).ToListAsync();
        // Returns are placed in the period by their creation time, while sales and purchases use
        // their invoice date.
        var returns = await db.SalesCreditNotes.AsNoTracking().Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to).Select(x => x.GrandTotal).ToListAsync();
        var purchases = await db.PurchaseInvoices.AsNoTracking().Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to).Select(x => x.GrandTotal).ToListAsync();
        var vouchers = await db.Vouchers.AsNoTracking().CountAsync(x => x.VoucherDateUtc >= from && x.VoucherDateUtc < to && !x.IsVoided);
        // Any open shift opened before the period end counts, including one opened before the
        // period started.
        var openShifts = await db.CashShifts.AsNoTracking().CountAsync(x => x.Status == CashShiftStatus.Open && x.OpenedAtUtc < to);
        // Any state other than PhaseOneArchived, Cleared or Reported counts as not yet sent.
        var unsent = await db.FiscalDocuments.AsNoTracking().CountAsync(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to
            && x.State != FiscalSubmissionState.PhaseOneArchived && x.State != FiscalSubmissionState.Cleared && x.State != FiscalSubmissionState.Reported);
        // A closed period overlaps when it starts before `to` and ends at or after `from`. A
        // closed period whose EndUtc equals `from` therefore still counts.
        var overlapping = (await _service.PeriodsAsync()).Count(x => x.Closed && x.StartUtc < to && x.EndUtc >= from);
        var text = new StringBuilder();
        text.AppendLine(T($"الفترة {fromLocal:yyyy/MM/dd} – {throughLocal:yyyy/MM/dd}", $"Period {fromLocal:yyyy/MM/dd} – {throughLocal:yyyy/MM/dd}"));
        text.AppendLine(T($"فواتير المبيعات: {sales.Count:N0} بإجمالي {sales.Sum():N2}", $"Sales invoices: {sales.Count:N0} totalling {sales.Sum():N2}"));
        text.AppendLine(T($"المرتجعات: {returns.Count:N0} بإجمالي {returns.Sum():N2}", $"Returns: {returns.Count:N0} totalling {returns.Sum():N2}"));
        text.AppendLine(T($"فواتير المشتريات: {purchases.Count:N0} بإجمالي {purchases.Sum():N2}", $"Purchase invoices: {purchases.Count:N0} totalling {purchases.Sum():N2}"));
        text.AppendLine(T($"السندات: {vouchers:N0}", $"Vouchers: {vouchers:N0}"));
        text.AppendLine();
        var issues = new List<string>();
        if (openShifts > 0) issues.Add(T($"{openShifts} مناوبة مفتوحة بدأت قبل نهاية الفترة؛ أقفلها أولًا.", $"{openShifts} open shifts started before the period end; close them first."));
        if (unsent > 0) issues.Add(T($"{unsent} مستند ضريبي لم يُعتمد أو يُبلّغ بعد؛ سيستمر إرساله بعد الإقفال.", $"{unsent} fiscal documents are not cleared or reported yet; they keep sending after the close."));
        if (overlapping > 0) issues.Add(T($"تتداخل مع {overlapping} فترة مقفلة.", $"Overlaps {overlapping} closed periods."));
        // Issues are listed one per line. The message box uses the warning icon whenever at least
        // one issue exists.
        text.Append(issues.Count == 0 ? T("لا توجد ملاحظات تمنع الإقفال.", "Nothing stands in the way of closing.") : string.Join("\n", issues));
        MessageBox.Show(this, text.ToString(), T("مراجعة الفترة", "Period review"), MessageBoxButton.OK,
            issues.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
