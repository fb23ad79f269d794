/*
 * Maintains a per-product ledger of moving-average stock cost events and keeps the product's cost
 * and the variance control accounts in step with it. Receipts, corrections and extended sales go
 * through ApplyAsync, which needs an open database transaction and a product quantity the caller
 * has already updated. Cost reviews and imports write their own events directly. Every path first
 * ensures an opening event exists, then takes the next per-product sequence, counting unsaved
 * tracked events so that several postings in one unit of work number consecutively. Nothing here
 * saves changes; the caller's transaction and SaveChanges commit the events, account entries and
 * product edits together.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Persistence.Services;

internal sealed class InventoryCostLedger
{
    /// <summary>
    /// Fixed ids for the two system control accounts: EnsureControlAccountAsync finds or creates
    /// them by id, and RealizedVarianceAsync filters entries by the variance id.
    /// </summary>
    internal static readonly Guid VarianceAccountId = Guid.Parse("936a3e62-cc62-46d3-8975-35b5daea46a1");
    internal static readonly Guid OffsetAccountId = Guid.Parse("936a3e62-cc62-46d3-8975-35b5daea46a2");
    internal const string VarianceReference = "StockCostVariance";

    private PosDbContext db;
    public InventoryCostLedger(PosDbContext db) { this.db = db; }

    /// <summary>
    /// Quantity and cost are formatted with the invariant culture so the same stock state yields
    /// the same hex SHA-256 token on any thread culture; including the sequence makes any later
    /// posting invalidate an earlier token.
    /// </summary>
    internal static string ReviewToken(Guid productId, decimal quantity, decimal cost, long sequence)
    {
        var invariant = CultureInfo.InvariantCulture;
        var raw = productId.ToString("N") + "|" + quantity.ToString("G29", invariant)
                + "|" + cost.ToString("G29", invariant) + "|" + sequence.ToString(invariant);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    internal async Task ValidateReviewAsync(Product product, string token,
        CancellationToken ct)
    {
        // Only saved events count here, and a product with none uses sequence 0, matching a token
        // issued before any history existed.
        var last = await db.InventoryCostEvents.Where(x => x.ProductId == product.Id)
            .Select(x => (long?)x.Sequence).MaxAsync(ct) ?? 0;
        var expected = ReviewToken(product.Id, product.CurrentQuantity, product.Cost, last);
        if (string.IsNullOrWhiteSpace(token) || token != expected)
        {
            throw new InvalidOperationException(
                "تغير الرصيد أو التكلفة منذ فتح المراجعة؛ حدّث البيانات قبل التسوية"
                + " / Stock or cost changed; refresh the review before saving");
        }

    }

/// <summary>
/// The date range is half-open, from inclusive and to exclusive. Only the variance-account side is
/// summed, not the offset, and the sum is taken in memory, so an empty range returns 0.
/// </summary>
internal static async Task<decimal> RealizedVarianceAsync(PosDbContext db,
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        var amounts = await db.AccountEntries.AsNoTracking()
            .Where(x => x.AccountId == InventoryCostLedger.VarianceAccountId
                && x.ReferenceType == InventoryCostLedger.VarianceReference
                && x.EntryDateUtc >= from && x.EntryDateUtc < to)
            .Select(x => x.Amount).ToListAsync(ct);
        return amounts.Sum();
    }

    private async Task<long> NextSequenceAsync(Guid productId, CancellationToken ct)
    {
        // Events already in the database and events added but not yet saved are both considered.
        // Example: nothing stored and EnsureOpeningAsync just added sequence 1, so the result is
        // max(0, 1) + 1 = 2.
        var stored = await db.InventoryCostEvents.Where(x => x.ProductId == productId)
            .Select(x => (long?)x.Sequence).MaxAsync(ct) ?? 0;
        var pending = db.ChangeTracker.Entries<InventoryCostEvent>()
            .Where(x => x.State == EntityState.Added && x.Entity.ProductId == productId)
            .Select(x => x.Entity.Sequence).DefaultIfEmpty(0).Max();
        return Math.Max(stored, pending) + 1;
    }

    private async Task EnsureOpeningAsync(Product product, decimal quantity, decimal cost,
        Guid actor, CancellationToken ct)
    {
        // The Local check sees an opening added earlier in the same unit of work that the database
        // query cannot yet see, which stops a second opening with sequence 1.
        var exists = db.InventoryCostEvents.Local.Any(x => x.ProductId == product.Id)
            || await db.InventoryCostEvents.AnyAsync(x => x.ProductId == product.Id, ct);
        if (exists) return;

        // A product still in the Added state is new stock, so its opening counts as received; an
        // existing product without history gets an opening that is flagged for review.
        var newlyTracked = db.Entry(product).State == EntityState.Added;
        db.InventoryCostEvents.Add(new InventoryCostEvent
        {
            ProductId = product.Id, Sequence = 1,
            Kind = newlyTracked ? InventoryCostEventKind.Opening
                : InventoryCostEventKind.LegacyOpening,
            QuantityBefore = 0m, QuantityAfter = quantity,
            CostBefore = 0m, CostAfter = cost,
            ValueBefore = 0m,
            ValueAfter = InventoryAverageCost.Round(quantity * cost),
            InventoryValueChange = InventoryAverageCost.Round(quantity * cost),
            ProvisionalOpening = quantity != 0m && (!newlyTracked || cost == 0m),
            ReferenceType = "Product", ReferenceId = product.Id,
            Reason = newlyTracked ? "رصيد افتتاحي / Opening balance"
                : "تكلفة الرصيد المسجلة قبل المتوسط؛ تحتاج مراجعة"
                  + " / Recorded legacy opening, review required",
            CreatedById = actor
        });
    }

    internal async Task ReceiveAsync(Product product, decimal beforeQuantity, decimal beforeCost,
        decimal quantity, decimal value, InventoryCostEventKind kind, string reference,
        Guid referenceId, Guid actor, CancellationToken ct = default, string? reason = null)
    {
        var change = InventoryAverageCost.Receive(beforeQuantity, beforeCost, quantity, value);
        await ApplyAsync(product, change, kind, reference, referenceId, actor, reason, ct);
    }

    internal async Task CorrectAsync(Product product, decimal beforeQuantity, decimal beforeCost,
        decimal quantityChange, decimal valueChange, InventoryCostEventKind kind,
        string reference, Guid referenceId, Guid actor, string reason,
        CancellationToken ct = default)
    {
        var change = InventoryAverageCost.Correct(
            beforeQuantity, beforeCost, quantityChange, valueChange);
        await ApplyAsync(product, change, kind, reference, referenceId, actor, reason, ct);
    }

    private async Task ApplyAsync(Product product, AverageCostChange change,
        InventoryCostEventKind kind, string reference, Guid referenceId, Guid actor,
        string? reason, CancellationToken ct)
    {
        // The checks run before anything is tracked, so a failure leaves the product and the
        // ledger untouched.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Cost posting requires the stock transaction");
        // Callers must apply the stock movement to the product first, because the change's
        // QuantityAfter has to equal the product's current quantity.
        if (product.CurrentQuantity != change.QuantityAfter)
            throw new InvalidOperationException("Cost and stock quantities do not match");

        // The opening must be added before NextSequenceAsync runs, so that it takes sequence 1 and
        // this event takes the next number.
        await EnsureOpeningAsync(product, change.QuantityBefore, change.CostBefore, actor, ct);
        product.Cost = change.CostAfter;
        product.UpdatedById = actor;
        var costEvent = new InventoryCostEvent
        {
            ProductId = product.Id, Sequence = await NextSequenceAsync(product.Id, ct),
            Kind = kind,
            QuantityBefore = change.QuantityBefore, QuantityAfter = change.QuantityAfter,
            CostBefore = change.CostBefore, CostAfter = change.CostAfter,
            ValueBefore = change.ValueBefore, ValueAfter = change.ValueAfter,
            InventoryValueChange = change.InventoryValueChange,
            RealizedCostVariance = change.RealizedCostVariance,
            ReferenceType = reference, ReferenceId = referenceId,
            Reason = reason is null ? null
                     : (reason.Length > 500 ? reason[..497] + "..." : reason),
            CreatedById = actor
        };
        db.InventoryCostEvents.Add(costEvent);
        // The event is tracked before its variance is posted, and the posting reads the event's
        // RealizedCostVariance.
        await PostVarianceAsync(costEvent, actor, ct);
    }

    internal async Task RevalueAsync(Product product, decimal newCost, string reason,
        Guid actor, bool explicitReview, CancellationToken ct = default)
    {
        if (newCost < 0m) throw new ArgumentOutOfRangeException(nameof(newCost));
        // The 500-character limit is checked on the untrimmed reason, while the stored reason is
        // trimmed.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 500)
            throw new ArgumentException(
                "سبب تسوية التكلفة مطلوب بحد أقصى500حرف / Cost adjustment reason is required, max 500 characters");
        // Re-costing an empty product outside an explicit review needs only products.manage; any
        // other revaluation needs products.adjustStockCost.
        if (product.CurrentQuantity == 0m && !explicitReview)
            await PermissionQueries.RequirePermissionAsync(db, actor, "products.manage", ct);
        else await PermissionQueries.RequirePermissionAsync(db, actor,
                 "products.adjustStockCost", ct);
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Cost review requires a transaction");

        var before = product.Cost;
        // The opening records the stock at the cost before the change, so the history keeps the
        // value that is being revised.
        await EnsureOpeningAsync(product, product.CurrentQuantity, before, actor, ct);
        product.Cost = InventoryAverageCost.Round(newCost);
        product.UpdatedById = actor;
        // Example: quantity 10, old cost 2, new cost 2.5 gives values 20 and 25 and a value change
        // of 5. No variance is posted for a review.
        var oldValue = InventoryAverageCost.Round(product.CurrentQuantity * before);
        var newValue = InventoryAverageCost.Round(product.CurrentQuantity * product.Cost);
        db.InventoryCostEvents.Add(new InventoryCostEvent
        {
            ProductId = product.Id, Sequence = await NextSequenceAsync(product.Id, ct),
            Kind = InventoryCostEventKind.ManualRevaluation,
            QuantityBefore = product.CurrentQuantity, QuantityAfter = product.CurrentQuantity,
            CostBefore = before, CostAfter = product.Cost,
            ValueBefore = oldValue, ValueAfter = newValue,
            InventoryValueChange = newValue - oldValue,
            ReviewsOpening = explicitReview,
            ReferenceType = "Product", ReferenceId = product.Id,
            Reason = reason.Trim(), CreatedById = actor
        });
    }

    internal async Task ExtendSaleAsync(Product product,
        decimal beforeQuantity, decimal beforeCost, decimal extraSnapshotCost,
        Guid referenceId, Guid actor, string reason, CancellationToken ct = default)
    {
        // beforeValue is the stock value before the sale and previousCost is the remaining
        // quantity at the unchanged average cost. The extra snapshot cost is taken out of
        // inventory, and whatever beforeValue minus extra minus previousCost leaves becomes the
        // realized variance. Example: 10 units at 3 gives 30, 7 left gives 21, extra 8 leaves a
        // variance of 1.
        var beforeValue = InventoryAverageCost.Round(beforeQuantity * beforeCost);
        var previousCost = InventoryAverageCost.Round(
            product.CurrentQuantity * beforeCost);
        var extra = InventoryAverageCost.Round(extraSnapshotCost);
        var change = new AverageCostChange(beforeQuantity, product.CurrentQuantity,
            beforeCost, beforeCost, beforeValue, previousCost, -extra,
            InventoryAverageCost.Round(beforeValue - extra - previousCost));
        await ApplyAsync(product, change, InventoryCostEventKind.SalesCorrection,
            "SalesInvoice", referenceId, actor, reason, ct);
    }

    internal async Task ImportBalanceAsync(Product product, decimal beforeQuantity,
        decimal beforeCost, decimal newCost, bool explicitCost, Guid actor,
        CancellationToken ct = default)
    {
        // products.manage is always required, even before newCost is validated.
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.manage", ct);
        if (newCost < 0m) throw new ArgumentOutOfRangeException(nameof(newCost));
        var mayReview = await PermissionQueries.HasPermissionAsync(db, actor,
            "products.adjustStockCost", ct);
        // Changing the cost of stock already on hand needs cost-adjustment permission; importing
        // onto zero stock or at an unchanged cost does not.
        if (beforeQuantity != 0m && newCost != beforeCost && !mayReview)
            throw new UnauthorizedAccessException(
                "استيراد تغيير تكلفة رصيد قائم يحتاج صلاحية تسوية تكلفة المخزون"
                + " / Importing a stock revaluation requires cost-adjustment permission");
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Import cost posting requires a transaction");

        await EnsureOpeningAsync(product, beforeQuantity, beforeCost, actor, ct);
        product.Cost = InventoryAverageCost.Round(newCost);
        // Quantity may change as well as cost here: the before value uses the given quantity and
        // cost, and the after value uses the product's current quantity and new cost.
        var beforeValue = InventoryAverageCost.Round(beforeQuantity * beforeCost);
        var value = InventoryAverageCost.Round(product.CurrentQuantity * product.Cost);
        db.InventoryCostEvents.Add(new InventoryCostEvent
        {
            ProductId = product.Id, Sequence = await NextSequenceAsync(product.Id, ct),
            Kind = InventoryCostEventKind.ManualRevaluation,
            QuantityBefore = beforeQuantity, QuantityAfter = product.CurrentQuantity,
            CostBefore = beforeCost, CostAfter = product.Cost,
            ValueBefore = beforeValue, ValueAfter = value,
            InventoryValueChange = value - beforeValue,
            ReviewsOpening = explicitCost && mayReview,
            ReferenceType = "ExcelImport", ReferenceId = product.Id,
            Reason = "استيراد تكلفة ورصيد مخزون / Imported stock cost and balance",
            CreatedById = actor
        });
    }

    private async Task PostVarianceAsync(InventoryCostEvent costEvent, Guid actor,
        CancellationToken ct)
    {
        // Rounded to 2 places with midpoints away from zero, for example 1.005 to 1.01; a variance
        // that rounds to 0 posts nothing.
        var amount = decimal.Round(costEvent.RealizedCostVariance, 2, MidpointRounding.AwayFromZero);
        if (amount == 0m) return;
        // Each entry records the balance before and after the change and references the cost
        // event's Id and PostedAtUtc.
        static void Apply(FinancialAccount account, decimal change,
            InventoryCostEvent evt, PosDbContext db, Guid actor)
        {
            var before = account.Balance;
            account.Balance = before + change;
            account.UpdatedById = actor;
            db.AccountEntries.Add(new AccountEntry
            {
                Account = account, Type = FinancialEntryType.Adjustment, Amount = change,
                BalanceBefore = before, BalanceAfter = account.Balance,
                ReferenceType = VarianceReference, ReferenceId = evt.Id,
                Description = "تسوية تكلفة مخزون غير نقدية / Non-cash inventory cost adjustment",
                EntryDateUtc = evt.PostedAtUtc, CreatedById = actor
            });
        }
        var variance = await EnsureControlAccountAsync(VarianceAccountId, "AVG-EXP",
            "فروقات تكلفة المخزون", AccountType.Expense, actor, ct);
        // The variance account receives +amount and the offset account −amount, so each posting's
        // two entries sum to zero.
        Apply(variance, amount, costEvent, db, actor);
        var offset = await EnsureControlAccountAsync(OffsetAccountId, "AVG-ADJ",
            "مقابل تسوية تقييم المخزون", AccountType.Other, actor, ct);
        Apply(offset, -amount, costEvent, db, actor);
    }

    private async Task<FinancialAccount> EnsureControlAccountAsync(Guid id,
        string number, string label, AccountType type, Guid actor, CancellationToken ct)
    {
        // Local is checked first so that an account created earlier in the same unsaved unit of
        // work is reused rather than added twice.
        var account = db.FinancialAccounts.Local.FirstOrDefault(x => x.Id == id)
            ?? await db.FinancialAccounts.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (account is not null)
        {
            // An existing account with this id is used only if it is a system account of the
            // expected type that is active and not deleted; otherwise posting fails.
            if (account.Type != type || !account.IsSystem || account.IsDeleted || !account.IsActive)
                throw new InvalidOperationException(
                    "حساب تسوية تكلفة المخزون غير متاح / Inventory cost adjustment account is unavailable");
            return account;
        }
        var candidate = number;
        var suffix = 1;
        // If the preferred number is already taken, suffixes start at 2, giving for example
        // AVG-EXP-2, then AVG-EXP-3, until a number is free both locally and in the database.
        while (db.FinancialAccounts.Local.Any(x => x.Number == candidate)
               || await db.FinancialAccounts.AnyAsync(x => x.Number == candidate, ct))
            candidate = $"{number}-{++suffix}";
        account = new FinancialAccount
        {
            Id = id, Number = candidate, Name = label, Type = type,
            IsSystem = true, IsActive = true, ShowOnDashboard = false,
            CreatedById = actor
        };
        db.FinancialAccounts.Add(account);
        return account;
    }
}
