/*
 * Reads the data and compares records that should agree: control-account balances against party
 * balances, item stock against warehouse balances and movement totals, and invoice totals against
 * amounts recorded against them. It also flags tax-authority submissions that are rejected or past
 * their deadline. Each check turns mismatches into Error-severity findings with bilingual text.
 * The number lookups at the end map document ids to display numbers in single queries.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// فحص السلامة المالية — "trust but verify" made a procedure.
///
/// هذا الحساب لا يثبت أن النظام أخطأ؛ إنه يقارن ما يراه النظام بعضه ببعض ويعرض ما لا يتطابق —
/// فالخطأ يراه صاحب الشأن قبل أن يلاحظه مفتش التحصيل (حساب مورد يُسدَّد من حساب إيراد) أو مرجع
/// الزكاة بعد سنين.
///
/// حرصان لا يقبلان التفاوض. أولاً: قراءة فقط — لا تعدّل شيئاً ولا تصلح شيئاً، فاحتمال تخريب ما
/// يشتبه فيه أسوأ من السهو. ثانياً: كل فرق يذكر تفسيره الشائع إلى جانب لفظه، وإلا تعلّم صاحب
/// المحل تجاهل الناتج، فيصير العكس أسوأ.
/// </summary>
public sealed partial class ConsistencyAuditService
{
    // كل حساب مساوٍ لمجموع من يملكه / every control account agrees with the sum of its owners
    private async Task CheckControlAccountAsync(Collector result, string code, string title, string rule,
        string account, decimal sign, IReadOnlyList<(decimal Current, decimal Opening)> parties,
        CancellationToken ct)
    {
        // A missing account reads as zero rather than failing. More than one account with the same
        // number makes SingleOrDefaultAsync throw.
        var balance = (await db.FinancialAccounts.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.Number == account).Select(x => (decimal?)x.Balance)
            .SingleOrDefaultAsync(ct).ConfigureAwait(false)).GetValueOrDefault();
        // Each party contributes its movement since opening. For example, current 500 and opening
        // 200 adds 300.
        var partiesTotal = parties.Sum(x => x.Current - x.Opening);
        // The sign puts the account balance in the same direction as the party totals. For
        // example, sign -1 and balance -300 gives 300.
        var ledger = sign * balance;
        // The check is always recorded with the party count. A finding is added only on an exact
        // decimal mismatch, with no tolerance. For example, parties 300 against ledger 280 reports
        // a difference of 20.
        result.Add(code, title, rule, parties.Count, ConsistencySeverity.Error,
            partiesTotal != ledger
                ? [new ConsistencyFinding(code, ConsistencySeverity.Error, "حساب رقابة / Control account", account,
                    $"مجموع حركة الأرصدة {Money(partiesTotal)} وحساب {account} يساوي {Money(ledger)}؛ الفرق {Money(partiesTotal - ledger)}. قد يعود لبيانات من إصدار سبق ربط الذمم بالحساب / Party balances total {Money(partiesTotal)} but account {account} shows {Money(ledger)}; difference {Money(partiesTotal - ledger)} (possibly data from a version before the link)",
                    null)]
                : Array.Empty<ConsistencyFinding>());
    }

    /// <summary>
    /// The adopted amount for ("Customer", id) is taken off the opening balance, so it counts as
    /// movement. For example, opening 200 with 50 adopted and current 500 contributes 350. With no
    /// entry, the opening balance is unchanged.
    /// </summary>
    private static (decimal Current, decimal Opening) CustomerParty(Guid id, decimal currentBalance,
        decimal openingBalance, IReadOnlyDictionary<(string Kind, Guid TargetId), decimal> adopted) =>
        (currentBalance, openingBalance - adopted.GetValueOrDefault(("Customer", id)));

    /// <summary>
    /// Same adjustment as for customers, keyed by "Supplier".
    /// </summary>
    private static (decimal Current, decimal Opening) SupplierParty(Guid id, decimal currentBalance,
        decimal openingBalance, IReadOnlyDictionary<(string Kind, Guid TargetId), decimal> adopted) =>
        (currentBalance, openingBalance - adopted.GetValueOrDefault(("Supplier", id)));

    /// <summary>
    /// The check is strictly greater-than. An invoice missing from the dictionary counts as zero,
    /// so any positive sum against it is flagged.
    /// </summary>
    private static bool ExceedsInvoiceTotal(Guid invoiceId, IEnumerable<decimal> grandTotals,
        IReadOnlyDictionary<Guid, decimal> grand) =>
        grandTotals.Sum() > grand.GetValueOrDefault(invoiceId);

    /// <summary>
    /// A product with no warehouse entry is compared against zero. For example, quantity 5 with no
    /// warehouse rows is reported as 5 against 0.
    /// </summary>
    private static IEnumerable<ConsistencyFinding> WarehouseTotalFindings(
        IEnumerable<(Guid Id, string ProductNumber, string NameAr, decimal CurrentQuantity)> products,
        IReadOnlyDictionary<Guid, decimal> byProduct) =>
        products.Where(x => x.CurrentQuantity != byProduct.GetValueOrDefault(x.Id))
            .Select(x => new ConsistencyFinding("STOCK-WAREHOUSES", ConsistencySeverity.Error, Item,
                x.ProductNumber + " — " + x.NameAr,
                $"رصيد الصنف {Quantity(x.CurrentQuantity)} ومجموع المستودعات {Quantity(byProduct.GetValueOrDefault(x.Id))} / Item quantity {Quantity(x.CurrentQuantity)} but warehouses total {Quantity(byProduct.GetValueOrDefault(x.Id))}",
                null));

    /// <summary>
    /// Keys are warehouse-product pairs. A pair missing from either dictionary counts as zero on
    /// that side.
    /// </summary>
    private static IEnumerable<ConsistencyFinding> MovementFindings(
        IEnumerable<(Guid WarehouseId, Guid ProductId)> keys,
        IReadOnlyDictionary<(Guid WarehouseId, Guid ProductId), decimal> balanceOf,
        IReadOnlyDictionary<(Guid WarehouseId, Guid ProductId), decimal> moves,
        IReadOnlyDictionary<Guid, string> warehouses,
        IReadOnlyList<(Guid Id, string ProductNumber, string NameAr, decimal CurrentQuantity)> products)
    {
        // Searches the product list once per finding. When a product is not found, it falls back
        // to the first eight characters of its id.
        string ProductName(Guid id) =>
            products.Where(x => x.Id == id).Select(x => x.ProductNumber + " — " + x.NameAr).FirstOrDefault()
            ?? id.ToString().Substring(0, 8);

        // A warehouse id with no name shows as "?".
        return keys.Where(x => balanceOf.GetValueOrDefault(x) != moves.GetValueOrDefault(x))
            .Select(x => new ConsistencyFinding("STOCK-MOVEMENTS", ConsistencySeverity.Error, Item,
                ProductName(x.ProductId) + " @ " + warehouses.GetValueOrDefault(x.WarehouseId, "?"),
                $"الرصيد {Quantity(balanceOf.GetValueOrDefault(x))} ومجموع الحركات {Quantity(moves.GetValueOrDefault(x))} / Balance {Quantity(balanceOf.GetValueOrDefault(x))} but movements total {Quantity(moves.GetValueOrDefault(x))}",
                null));
    }

    /// <summary>
    /// A rejected submission is always overdue. A null deadline compares as false, so an unrejected
    /// submission without a deadline is never overdue.
    /// </summary>
    private static bool IsFiscalSubmissionOverdue(FiscalSubmissionState state, DateTime? reportByUtc, DateTime now) =>
        state == FiscalSubmissionState.Rejected || reportByUtc < now;

    /// <summary>
    /// Ids with no matching row are simply absent from the returned dictionary.
    /// </summary>
    private Task<Dictionary<Guid, string>> CreditNoteNumbersAsync(List<Guid> ids, CancellationToken ct) =>
        db.SalesCreditNotes.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct);

    /// <summary>
    /// Same lookup for debit notes.
    /// </summary>
    private Task<Dictionary<Guid, string>> DebitNoteNumbersAsync(List<Guid> ids, CancellationToken ct) =>
        db.SalesDebitNotes.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct);

    /// <summary>
    /// Only this lookup ignores global query filters, so purchase invoices those filters would hide
    /// still resolve to numbers.
    /// </summary>
    private Task<Dictionary<Guid, string>> PurchaseInvoiceNumbersAsync(List<Guid> ids, CancellationToken ct) =>
        db.PurchaseInvoices.IgnoreQueryFilters().AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.InvoiceNumber, ct);

    /// <summary>
    /// Same lookup for vouchers.
    /// </summary>
    private Task<Dictionary<Guid, string>> VoucherNumbersAsync(List<Guid> ids, CancellationToken ct) =>
        db.Vouchers.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct);

    /// <summary>
    /// Same lookup for voucher reversals.
    /// </summary>
    private Task<Dictionary<Guid, string>> VoucherReversalNumbersAsync(List<Guid> ids, CancellationToken ct) =>
        db.VoucherReversals.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct);

    /// <summary>
    /// Same lookup for account transfers.
    /// </summary>
    private Task<Dictionary<Guid, string>> AccountTransferNumbersAsync(List<Guid> ids, CancellationToken ct) =>
        db.AccountTransfers.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct);
}
