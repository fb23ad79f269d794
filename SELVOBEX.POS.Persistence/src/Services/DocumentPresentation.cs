/*
 * Reports discount totals and purchase-return refund breakdowns after a permission check made
 * against the current user and then the database. For sales, totals come from invoices, then
 * credit notes and debit notes, whose totals are read from stored receipt JSON. Ids that match no
 * document are absent from the result.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class DocumentPresentation : IDocumentPresentation
{
    private readonly PosDbContext _db;
    private readonly ICurrentUser _user;
    public DocumentPresentation(PosDbContext db, ICurrentUser user) { _db = db; _user = user; }
    /// <summary>
    /// Purchase queries need purchases.view and all others need sales.history.view. A caller with
    /// no user id or without the permission fails before the database check.
    /// </summary>
    private async Task Require(bool purchase)
    {
        var permission = purchase ? "purchases.view" : "sales.history.view";
        if (_user.UserId is not { } user || !_user.HasPermission(permission)) throw new UnauthorizedAccessException("Permission required");
        await PermissionQueries.RequirePermissionAsync(_db, user, permission);
    }
    public async Task<IReadOnlyDictionary<Guid,decimal>> DiscountsAsync(bool purchase, IReadOnlyList<Guid> ids)
    {
        await Require(purchase);
        // The cap runs after the permission check, so callers without permission see the
        // permission error first.
        if (ids.Count > 500) throw new ArgumentException("Maximum 500 documents");
        if (purchase) return await _db.PurchaseInvoices.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.DiscountTotal);
        var result = await _db.SalesInvoices.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.DiscountTotal);
        var returnValues = await _db.SalesCreditNotes.AsNoTracking().Where(x => ids.Contains(x.Id)).Select(x => new { x.Id, x.ReceiptJson }).ToListAsync();
        // Credit-note totals are negated and replace any entry with the same id, so a return
        // discount of 5 is reported as -5. A receipt that deserialises to null throws.
        foreach (var x in returnValues) result[x.Id] = -(System.Text.Json.JsonSerializer.Deserialize<SaleReceipt>(x.ReceiptJson) ?? throw new InvalidOperationException("Invalid return archive")).DiscountTotal;
        var debitValues = await _db.SalesDebitNotes.AsNoTracking().Where(x => ids.Contains(x.Id)).Select(x => new { x.Id, x.ReceiptJson }).ToListAsync();
        foreach (var x in debitValues) result[x.Id] = (System.Text.Json.JsonSerializer.Deserialize<SaleReceipt>(x.ReceiptJson) ?? throw new InvalidOperationException("Invalid debit archive")).DiscountTotal;
        return result;
    }
    public async Task<IReadOnlyList<SalePaymentInput>> PurchaseRefundAsync(Guid returnId)
    {
        await Require(true);
        var row = await _db.PurchaseReturnRecords.AsNoTracking().SingleOrDefaultAsync(x => x.Id == returnId);
        if (row is null) return Array.Empty<SalePaymentInput>();
        var payments = new List<SalePaymentInput>();
        // The refund becomes one payment whose method follows the account type. A missing account
        // makes SingleAsync throw, and any other account type throws.
        if (row.RefundTotal > 0 && row.RefundAccountId is { } account)
        {
            var type = await _db.FinancialAccounts.Where(x => x.Id == account).Select(x => x.Type).SingleAsync();
            payments.Add(new(type switch { Domain.Finance.AccountType.Cash => PaymentMethod.Cash, Domain.Finance.AccountType.Bank => PaymentMethod.Transfer, Domain.Finance.AccountType.Wallet => PaymentMethod.Wallet, _ => throw new InvalidOperationException("Invalid refund account") }, row.RefundTotal, null));
        }
        // Due reduction adds a second entry, so a return refunding 30 and taking 20 off the due
        // yields two payments.
        if (row.DueReduction > 0) payments.Add(new(PaymentMethod.Credit, row.DueReduction, null));
        return payments;
    }
}
