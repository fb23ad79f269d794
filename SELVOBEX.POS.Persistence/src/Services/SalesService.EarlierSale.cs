/*
 * Validates a request to record a sale dated before today, and issues the next sequential document
 * number. Earlier-sale checks run from cheapest to costliest: permission, date range, reason
 * length, plain-sale shape, then a database query for closed accounting periods. Numbering stores
 * its counters in DocumentSequences and writes nothing itself, so the caller's save persists the
 * counter and marker together.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class SalesService : SELVOBEX.POS.Application.Sales.ISalesService, IEarlierSaleService, IInstallmentSales
{
    private async Task ValidateEarlierAsync(EarlierEntry entry, CompleteSaleInput input, Guid actor, CancellationToken ct = default)
    {
        if (!await CanRecordAsync(actor, ct))
            throw new UnauthorizedAccessException("تسجيل البيع السابق يتطلب صلاحية على الجهاز الرئيسي ومنشأة دون ربط المرحلة الثانية. / A prior sale requires permission on the main device and no Phase 2 integration.");
        // The date must be strictly before today's business-local date, so today itself is
        // rejected.
        if (entry.Date <= DateOnly.MinValue || entry.Date >= DateOnly.FromDateTime(BusinessPeriod.Local(DateTime.UtcNow)))
            throw new ArgumentException("اختر تاريخًا قبل اليوم. / Choose a date before today.");
        if (entry.Reason.Length is < 5 or > 500)
            throw new ArgumentException("سبب التسجيل من 5 إلى 500 حرف. / Enter a recording reason of 5 to 500 characters.");
        if (input.QuoteId is not null || input.OrderType is not null || input.IsExport || input.RedeemPoints != 0)
            throw new InvalidOperationException("سجّل البيع السابق بفاتورة بيع عادية دون عرض سعر أو طلب أو تصدير أو استبدال نقاط. / Record the prior sale as a regular sale without a quote, order, export, or points redemption.");
        // Converts local midnight at the start of the chosen day to UTC, so it can be compared
        // with period bounds stored in UTC.
        var saleDateUtc = BusinessPeriod.Utc(entry.Date.ToDateTime(TimeOnly.MinValue));
        // A period counts as closed when a Close event's half-open window [StartUtc, EndUtc)
        // contains the sale instant and no later event names it in ReopensId.
        var closedPeriod = await db.AccountingPeriodEvents.AsNoTracking().AnyAsync(p => p.Action == "Close" && p.StartUtc <= saleDateUtc && saleDateUtc < p.EndUtc && !db.AccountingPeriodEvents.Any(r => r.ReopensId == p.Id), ct);
        if (closedPeriod) throw new InvalidOperationException("تاريخ البيع ضمن فترة محاسبية مقفلة. / The sale date falls in a closed accounting period.");
    }
}
