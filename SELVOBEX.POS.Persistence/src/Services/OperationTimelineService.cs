/*
 * Serves the operations timeline to signed-in staff who hold the timeline permission: filter
 * choice lists and single sale or purchase documents. Each public entry first resolves the current
 * user and checks that permission, then queries without change tracking. Document reads also
 * decide whether cost may be shown, allowing it for administrators or holders of the product-cost
 * permission. MoneyScopeSql is a shared SQL fragment that links timeline events to the accounts
 * money moved through.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class OperationTimelineService : IOperationTimeline, IOperationTimelineMoney
{
    /// <summary>
    /// The fragment starts with a comma and reads from events, so it must follow a CTE named events
    /// in the same WITH clause. Each branch yields Kind, Id, AccountId and a method code: account
    /// type 0 gives 0, 2 gives 1, 1 gives 2, others 3, so a type 2 entry yields 1. Instalment
    /// receivables always give 4 and shift open or close give 0. Zero amounts are dropped, sales
    /// keep only entry type 7 or account types 3 and 4, and purchases keep entry type 6 likewise.
    /// </summary>
    private const string MoneyScopeSql = ", money_scope(Kind,Id,AccountId,Method) AS (\n  SELECT e.Kind,e.Id,a.AccountId,CASE f.Type WHEN 0 THEN 0 WHEN 2 THEN 1 WHEN 1 THEN 2 ELSE 3 END\n  FROM events e JOIN AccountEntries a ON a.ReferenceId=e.Id COLLATE NOCASE\n  JOIN FinancialAccounts f ON f.Id=a.AccountId\n  WHERE f.Type IN(0,1,2,3,4) AND CAST(a.Amount AS NUMERIC)<>0\n  AND e.Kind IN('SALE','SALE_RETURN','DEBIT','PURCHASE','PURCHASE_RETURN','RECEIPT','PAYMENT','EXPENSE','VOUCHER_CANCEL','TRANSFER')\n  AND (e.Kind<>'SALE' OR a.Type=7 OR f.Type IN(3,4))\n  AND (e.Kind<>'PURCHASE' OR a.Type=6 OR f.Type IN(3,4))\n  UNION ALL\n  SELECT CASE WHEN r.CreditNoteId IS NULL THEN 'SALE' ELSE 'SALE_RETURN' END,\n         COALESCE(r.CreditNoteId,r.InvoiceId),p.ReceivableAccountId,4\n  FROM InstallmentReceivables r JOIN InstallmentProviders p ON p.Id=r.ProviderId\n  UNION ALL\n  SELECT 'TRANSFER_CANCEL',r.Id,a.AccountId,CASE f.Type WHEN 0 THEN 0 WHEN 2 THEN 1 WHEN 1 THEN 2 ELSE 3 END\n  FROM TransferReversals r JOIN AccountEntries a ON a.ReferenceId=r.ReversingTransferId COLLATE NOCASE AND a.ReferenceType='AccountTransfer'\n  JOIN FinancialAccounts f ON f.Id=a.AccountId WHERE f.Type IN(0,1,2)\n  UNION ALL\n  SELECT e.Kind,e.Id,s.AccountId,0 FROM events e JOIN CashShifts s ON s.Id=e.Id COLLATE NOCASE WHERE e.Kind IN('SHIFT_OPEN','SHIFT_CLOSE')\n  UNION ALL\n  SELECT e.Kind,e.Id,a.AccountId,CASE f.Type WHEN 0 THEN 0 WHEN 2 THEN 1 WHEN 1 THEN 2 ELSE 3 END\n  FROM events e JOIN DocumentRevisions r ON r.Id=e.Id COLLATE NOCASE\n  JOIN AccountEntries a ON a.ReferenceId=r.DocumentId COLLATE NOCASE AND a.CreatedAtUtc=r.CreatedAtUtc\n  JOIN FinancialAccounts f ON f.Id=a.AccountId WHERE e.Kind IN('REVISION','LEGACY_RETURN') AND f.Type IN(0,1,2,3,4) AND CAST(a.Amount AS NUMERIC)<>0\n  UNION ALL\n  SELECT 'SHIFT_SETTLE',s.Id,s.AccountId,CASE f.Type WHEN 0 THEN 0 WHEN 2 THEN 1 ELSE 2 END FROM ShiftVarianceSettlements s JOIN FinancialAccounts f ON f.Id=s.AccountId COLLATE NOCASE WHERE f.Type IN(0,1,2)\n)";
    private readonly PosDbContext _db = db;
    private readonly ICurrentUser _user = session;

    public async Task<OperationTimelineDocument?> DocumentAsync(string kind, Guid id, CancellationToken ct = default)
    {
        // A missing user id throws before any query runs.
        var userId = _user.UserId ?? throw new UnauthorizedAccessException("يلزم تسجيل الدخول / Sign-in required");
        await PermissionQueries.RequirePermissionAsync(_db, userId, "reports.operations.timeline", ct);
        // Administrators short-circuit the ||, so the cost permission is queried only for other
        // users.
        var canSeeCost = PermissionQueries.IsAdministrator(_user) ||
            await PermissionQueries.HasPermissionAsync(_db, userId, PermissionQueries.ProductsCost, ct);
        // Only the two purchase kinds use the purchase reader; every other kind, including an
        // unknown one, is read as a sale.
        return kind is "PURCHASE" or "PURCHASE_RETURN"
            ? await PurchaseDocumentAsync(id, canSeeCost, ct)
            : await SaleDocumentAsync(id, canSeeCost, ct);
    }

    /// <summary>
    /// Same sign-in and timeline permission checks as DocumentAsync, without the cost decision.
    /// </summary>
    private async Task RequireAsync(CancellationToken ct)
    {
        var userId = _user.UserId ?? throw new UnauthorizedAccessException("يلزم تسجيل الدخول / Sign-in required");
        await PermissionQueries.RequirePermissionAsync(_db, userId, "reports.operations.timeline", ct);
    }

#if OPERATION_TIMELINE_OPTIONS_V1
    // Another version of OptionsAsync (OperationTimelineService.Options.cs), written for an options record
    // of users, accounts, parties and warehouses; this model's holds employees and terminals; kept
    // for reference.
    public async Task<OperationTimelineOptions> OptionsAsync(CancellationToken ct = default)
    {
        await RequireAsync(ct);
        // Users come back unordered and uncapped, unlike the party lists below.
        var users = await _db.Users.AsNoTracking().Where(x => x.IsActive).Select(x => new OperationTimelineUser(x.Id, x.DisplayName)).ToListAsync(ct);
        // Only active cash and wallet accounts are offered, in their configured sort order.
        var accounts = await _db.FinancialAccounts.AsNoTracking().Where(x => x.IsActive && (x.Type == FinancialAccountType.Cash || x.Type == FinancialAccountType.Wallet)).OrderBy(x => x.SortOrder).Select(x => new OperationTimelineAccount(x.Id, x.Name, x.Type)).ToListAsync(ct);

        // Ordering comes before Take(500), so with more customers only the first 500 by name
        // appear; suppliers, providers and warehouses share this cap.
        var customers = await _db.Customers.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.Name)
            .Select(x => new OperationTimelineParty(x.Id, x.Name)).Take(500).ToListAsync(ct);
        var suppliers = await _db.Suppliers.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.Name)
            .Select(x => new OperationTimelineParty(x.Id, x.Name)).Take(500).ToListAsync(ct);
        var installmentProviders = await _db.InstallmentProviders.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.Name)
            .Select(x => new OperationTimelineParty(x.Id, x.Name)).Take(500).ToListAsync(ct);
        var warehouses = await _db.Warehouses.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.SortOrder)
            .Select(x => new OperationTimelineWarehouse(x.Id, x.Name)).Take(500).ToListAsync(ct);

        return new OperationTimelineOptions(users, accounts, customers, suppliers, installmentProviders, warehouses);
    }
#endif

    /// <summary>
    /// Both extra arguments of ReadCoreAsync are null, so this entry adds nothing beyond the
    /// filter.
    /// </summary>
    public Task<OperationTimelinePage> ReadAsync(OperationTimelineFilter filter, CancellationToken ct = default)
        => ReadCoreAsync(filter, null, null, ct);

    /// <summary>
    /// The money view of the timeline: the same rows, narrowed to those that moved money through
    /// the chosen account or by the chosen payment method.
    /// </summary>
    public Task<OperationTimelinePage> ReadMoneyAsync(OperationTimelineMoneyFilter filter, CancellationToken ct = default)
        => ReadCoreAsync(filter.Query, filter.AccountId, filter.PaymentMethod, ct);

    /// <summary>
    /// Reads a sale-side document (invoice, sales return or debit note, whichever the id is) as
    /// interpreted by LoadAsync; null when the id is none of them. The interpreted document shows
    /// selling prices only, so the cost decision has nothing to hide here.
    /// </summary>
    private async Task<OperationTimelineDocument?> SaleDocumentAsync(Guid id, bool canSeeCost, CancellationToken ct)
    {
        var kind = await _db.SalesInvoices.AnyAsync(x => x.Id == id, ct) ? "SALE"
            : await _db.SalesCreditNotes.AnyAsync(x => x.Id == id, ct) ? "SALE_RETURN"
            : await _db.SalesDebitNotes.AnyAsync(x => x.Id == id, ct) ? "DEBIT" : null;
        return kind is null ? null : await LoadAsync(kind, id, ct);
    }

    /// <summary>The purchase-side counterpart: a purchase invoice or a purchase return.</summary>
    private async Task<OperationTimelineDocument?> PurchaseDocumentAsync(Guid id, bool canSeeCost, CancellationToken ct)
    {
        var kind = await _db.PurchaseInvoices.AnyAsync(x => x.Id == id, ct) ? "PURCHASE"
            : await _db.PurchaseReturnRecords.AnyAsync(x => x.Id == id, ct) ? "PURCHASE_RETURN" : null;
        return kind is null ? null : await LoadAsync(kind, id, ct);
    }
}
