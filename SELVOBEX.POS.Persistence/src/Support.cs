/*
 * Guards changes to the stored fiscal mode, narrows queries of auditable entities by the branch or
 * terminal recorded in their operation origin rows, and keeps the four system stock accounts and
 * their entries. FiscalModePolicy reads the stored mode, treating a missing setting as "Disabled",
 * before any change is saved. FromSource builds a subquery over OperationOrigins, so the filtering
 * runs in the database. PerpetualInventory only adds or changes tracked entities, so the caller
 * must save the context.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence;

internal static class FiscalModePolicy
{
    /// <summary>
    /// Phase2 may only stay Phase2. Disabled is refused when Phase1 or Phase2 is current, when the
    /// EverActivated flag is "true", or when any fiscal document exists. Moves such as Disabled to
    /// Phase1 or Phase1 to Phase2 pass.
    /// </summary>
    internal static async Task RequireTransitionAsync(PosDbContext db, string next, CancellationToken ct = default)
    {
        var current = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.Mode")
            .Select(x => x.Value)
            .SingleOrDefaultAsync(ct) ?? "Disabled";
        if (current == "Phase2" && next != "Phase2")
            throw new InvalidOperationException("لا يمكن إيقاف أو خفض المرحلة الثانية بعد تفعيلها / Cannot downgrade fiscal mode after Phase 2 activation");
        // Because || short-circuits, the two extra queries run only when the current mode is
        // neither Phase1 nor Phase2.
        if (next == "Disabled" && (current is "Phase1" or "Phase2" || await db.AppSettings.AsNoTracking()
            .AnyAsync(x => x.Key == "Fiscal.EverActivated" && x.Value == "true", ct)
                || await db.FiscalDocuments.AsNoTracking().AnyAsync(ct)))
            throw new InvalidOperationException("سبق تفعيل الأرشفة الضريبية؛ احتفظ بوضع الإصدار حتى يستمر البيع / Fiscal archiving was previously enabled; keep an issuance mode so checkout remains available");
    }
}

internal static class OperationSourceQueries
{
    /// <summary>
    /// A null filter passes. Unattributed-only cannot carry ids, and Guid.Empty is refused for
    /// either id.
    /// </summary>
    internal static void Validate(Application.Identity.OperationSourceFilter? filter)
    {
        if (filter?.UnattributedOnly == true && (filter.BranchId is not null || filter.TerminalId is not null))
            throw new ArgumentException("لا يجمع خيار السجلات السابقة مع فرع أو كاشير / Unattributed history cannot be combined with a branch or terminal");
        if (filter?.BranchId == Guid.Empty || filter?.TerminalId == Guid.Empty)
            throw new ArgumentException("Invalid source filter");
    }

    internal static IQueryable<T> FromSource<T>(
        this IQueryable<T> query, PosDbContext db, Application.Identity.OperationSourceFilter? filter)
        where T : AuditableEntity
    {
        Validate(filter);
        // Validation has already run, so a bad filter fails even when it is inactive.
        if (filter?.Active != true) return query;
        // Origins are matched by the short CLR type name, so the stored EntityType must equal
        // typeof(T).Name.
        var type = typeof(T).Name;
        var all = db.OperationOrigins.AsNoTracking().Where(x => x.EntityType == type);
        // Keeps entities that have no origin row of this type.
        if (filter.UnattributedOnly)
            return query.Where(x =>
                !all.Any(o => o.EntityId == x.Id));
        // A null branch or terminal matches any value, so with both null every attributed entity
        // is kept.
        var origins = all.Where(x =>
                (filter.BranchId == null || x.BranchId == filter.BranchId)
                && (filter.TerminalId == null || x.TerminalId == filter.TerminalId))
            .Select(x => x.EntityId);
        return query.Where(x => origins.Contains(x.Id));
    }
}

/// <summary>General-ledger bridge for perpetual stock.</summary>
public static class PerpetualInventory
{
    public const string SettingKey = "Inventory.Perpetual";
    public const string SinceKey = "Inventory.PerpetualSinceUtc";
    public const string Reference = "PerpetualInventory";
    public static readonly Guid InventoryAccountId = SystemStockAccounts.Inventory;
    public static readonly Guid CostOfSalesAccountId = SystemStockAccounts.CostOfSales;
    public static readonly Guid OpeningAccountId = SystemStockAccounts.Opening;
    public static readonly Guid DifferencesAccountId = SystemStockAccounts.Differences;

    private static readonly Dictionary<Guid, (string Number, string Name, AccountType Type)> Definitions = new()
    {
        [InventoryAccountId] = ("1301", "المخزون", AccountType.Asset),
        [CostOfSalesAccountId] = ("5301", "تكلفة البضاعة المباعة", AccountType.Expense),
        [OpeningAccountId] = ("3101", "رصيد مخزون افتتاحي", AccountType.Equity),
        [DifferencesAccountId] = ("5302", "فروقات جرد وتسوية المخزون", AccountType.Expense),
    };

    /// <summary>
    /// For example, 3 × 1.005 = 3.015 rounds to 3.02, and -0.005 rounds to -0.01.
    /// </summary>
    public static decimal Value(decimal quantity, decimal cost) =>
        decimal.Round(quantity * cost, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A missing setting yields null and therefore false. "TRUE" also counts as active.
    /// </summary>
    internal static bool IsActive(PosDbContext db) => string.Equals(
        db.AppSettings.AsNoTracking().Where(x => x.Key == SettingKey).Select(x => x.Value).FirstOrDefault(),
        "true", StringComparison.OrdinalIgnoreCase);

    internal static decimal StockValue(PosDbContext db)
    {
        // Rows hidden by global query filters are included. AsEnumerable moves the rounding into
        // memory, so the total is a sum of per-product rounded values. For example, two products
        // worth 0.005 each give 0.02. Negative quantities lower the total.
        var rows = db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(x => x.CurrentQuantity != 0 && x.Cost != 0)
            .Select(x => new { x.CurrentQuantity, x.Cost }).AsEnumerable();
        return rows.Sum(x => Value(x.CurrentQuantity, x.Cost));
    }

    internal static FinancialAccount Account(PosDbContext db, Guid id, Guid? actor)
    {
        // The Local lookup finds an account added earlier in this context but not yet saved, so it
        // is not created twice.
        var tracked = db.FinancialAccounts.Local.FirstOrDefault(x => x.Id == id);
        var account = tracked ?? db.FinancialAccounts.IgnoreQueryFilters().SingleOrDefault(x => x.Id == id);
        if (account is not null)
        {
            var entry = db.Entry(account);
            // An unchanged account is reloaded to get the stored balance, while pending edits are
            // kept. A reload that finds no row leaves the entry Detached, which the next check
            // rejects.
            if (entry.State == EntityState.Unchanged) entry.Reload();
            if (entry.State == EntityState.Detached || !account.IsSystem || account.IsDeleted || !account.IsActive)
                throw new InvalidOperationException("حساب المخزون المستمر غير متاح / Perpetual inventory account is unavailable");
            return account;
        }
        // An id outside the four definitions throws KeyNotFoundException.
        var def = Definitions[id];
        var number = def.Number;
        // If the number is taken it tries suffixes, for example 1301, then 1301-2, then 1301-3,
        // checking both pending and stored rows.
        for (var n = 2; db.FinancialAccounts.Local.Any(x => x.Number == number)
            || db.FinancialAccounts.IgnoreQueryFilters().Any(x => x.Number == number); n++)
            number = $"{def.Number}-{n}";
        account = new FinancialAccount
        {
            Id = id,
            Number = number,
            Name = def.Name,
            Type = def.Type,
            IsSystem = true,
            IsActive = true,
            ShowOnDashboard = false,
            CreatedById = actor,
        };
        db.FinancialAccounts.Add(account);
        return account;
    }

    internal static void EnsureAccounts(PosDbContext db, Guid? actor)
    {
        // Creates or validates each system account; nothing is saved here.
        foreach (var id in Definitions.Keys) Account(db, id, actor);
    }

    internal static void Post(PosDbContext db, FinancialAccount account, decimal amount,
        Guid referenceId, string description, Guid? actor, DateTime at)
    {
        // A zero amount changes no balance and writes no entry.
        if (amount == 0) return;
        // Before and after are taken from the in-memory balance, so the account should come from
        // Account, which reloads it.
        var before = account.Balance;
        account.Balance = before + amount;
        account.UpdatedById = actor;
        db.AccountEntries.Add(new AccountEntry
        {
            Account = account,
            AccountId = account.Id,
            Type = FinancialEntryType.Adjustment,
            Amount = amount,
            BalanceBefore = before,
            BalanceAfter = account.Balance,
            ReferenceType = Reference,
            ReferenceId = referenceId,
            Description = description,
            EntryDateUtc = at,
            CreatedById = actor,
        });
    }
}
