/*
 * Checks that the ledger's control accounts agree with the subledger totals, reading only through
 * no-tracking queries. Opening amounts adopted into the journal are loaded first, then customer
 * and supplier balances are each passed with their openings to CompareWithAccount against 1201 and
 * 2101. Stock value is compared with the inventory account only when PerpetualInventory reports
 * itself active. Results and findings accumulate in the supplied Collector.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Proof that balances, opening and the GL are views of the same ledger:
/// balances = ledger accounts, opening balances = ledger accounts.
/// Read-only like the reconciler.
/// </summary>
public sealed partial class ConsistencyAuditService
{
    /// <summary>
    /// Only non-zero adoptions are kept, so an entity whose adoption is zero falls back to its own
    /// OpeningBalance. A duplicate (Kind, TargetId) pair makes ToDictionaryAsync throw before any
    /// check runs.
    /// </summary>
    private async Task Add(Collector result, CancellationToken ct)
    {
        // ---------------------------------------------------------------
        // The JOURNAL adopted every opening balance (-> 3201, PosAccounting).
        // What OpeningBalancePosting adopted per entity is therefore the exact amount
        // of each balance that ALREADY sits in its ledger account as an opening line.
        // Adding the book balance raw on top of that line counts the opening once in
        // the subledger and once in the account — a phantom gap the size of every
        // opening. Each subledger has its own sign
        // for the same stored amount (a receivable opening is recorded as negative),
        // so the adoption comes to it with that sign already applied.
        // ---------------------------------------------------------------
        var adopted = await db.OpeningBalancePostings.AsNoTracking()
            .Where(p => p.LegacyOpeningAmount != 0)
            .ToDictionaryAsync(p => new { p.Kind, p.TargetId }, p => p.LegacyOpeningAmount, ct);

        // partners -> 1201 / 2101 (IgnoreQueryFilters like the reconciler)
        var customers = await db.Customers.AsNoTracking().IgnoreQueryFilters()
            .Select(x => new { x.Id, x.CurrentBalance, x.OpeningBalance }).ToListAsync(ct);

        // Each tuple is (current balance, opening). The adopted amount replaces the entity's
        // stored opening when one exists: a customer with balance 500 and adopted −200 contributes
        // (500, −200).
        await CompareWithAccount(result, "RECEIVABLES", "ذمم العملاء / Customer receivables",
            "مجموع (رصيد العميل − افتتاحيه) = رصيد 1201 / Sum of customer balances less openings = account 1201", "1201",
            1m, customers.Select(c => (c.CurrentBalance, adopted.TryGetValue(
                new { Kind = "Customer", TargetId = c.Id }, out var customerOpening) ? customerOpening : c.OpeningBalance)).ToList(), ct);

        // Suppliers are looked up with their own "Supplier" kind. A factor of −1 is
        // passed because the label equates the supplier sum with the negated 2101 balance.
        var suppliers = await db.Suppliers.AsNoTracking().IgnoreQueryFilters()
            .Select(x => new { x.Id, x.CurrentBalance, x.OpeningBalance }).ToListAsync(ct);
        // Supplier balances are signed: negative means the supplier owes us (overpaid /
        // advance), and that credit is what the ledger holds against account 2101.
        await CompareWithAccount(result, "PAYABLES", "ذمم الموردين / Supplier payables",
            "مجموع (رصيد المورد − افتتاحيه) = سالب رصيد 2101 / Sum of supplier balances less openings = −account 2101", "2101",
            -1m, suppliers.Select(s => (s.CurrentBalance, adopted.TryGetValue(
                new { Kind = "Supplier", TargetId = s.Id }, out var supplierOpening) ? supplierOpening : s.OpeningBalance)).ToList(), ct);

        // inventory control: total perpetual stock value = the inventory account. The
        // ACCOUNT (1301) is a queryable entity while the VALUE is a raw SUM, so they can
        // never sit in one tuple — compare in two steps instead.
        if (PerpetualInventory.IsActive(db))
        {
            // The inventory check runs in two steps. Stock value comes from PerpetualInventory,
            // and the account is read in the queries below.
            var stockValue = PerpetualInventory.StockValue(db);
            // If the inventory account row is missing, its balance counts as 0. The whole stock
            // value then shows up as the difference.
            var acctBalance = await db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
                .Where(x => x.Id == PerpetualInventory.InventoryAccountId).Select(x => (decimal?)x.Balance)
                .SingleOrDefaultAsync(ct) ?? 0m;
            // A missing account row or a null number falls back to "1301" so the finding still
            // names an account.
            var acctNo = await db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
                .Where(x => x.Id == PerpetualInventory.InventoryAccountId).Select(x => x.Number)
                .SingleOrDefaultAsync(ct) ?? "1301";

            // The comparison is exact decimal equality with no tolerance, so at most one finding
            // is produced. The difference is the account minus the stock value: stock 1000 against
            // an account of 950 reports −50.
            result.Add("INVENTORY", "حساب المخزون / Inventory account",
                "مجموع (الكمية × متوسط التكلفة) لكل صنف = رصيد حساب المخزون / Sum of quantity × average cost = inventory account", 1,
                ConsistencySeverity.Error,
                stockValue == acctBalance
                    ? Array.Empty<ConsistencyFinding>()
                    : new[] {
                        new ConsistencyFinding("INVENTORY", ConsistencySeverity.Error, "حساب رقابة / Control account", acctNo,
                            $"قيمة المخزون {Money(stockValue)} ورصيد حساب {acctNo} {Money(acctBalance)}؛ الفرق {Money(acctBalance - stockValue)} / Stock value {Money(stockValue)} but account {acctNo} shows {Money(acctBalance)}; difference {Money(acctBalance - stockValue)}") });
        }
    }
}
