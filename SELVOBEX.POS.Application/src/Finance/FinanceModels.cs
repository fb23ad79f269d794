/*
 * Immutable records carry ledger account data out to views, with labels computed on each read, and
 * carry account and voucher form values in.
 */
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Application.Finance;

public sealed record AccountItem(
    Guid Id,
    string Number,
    string Name,
    AccountType Type,
    decimal Balance,
    bool ShowOnDashboard,
    bool IsActive)
{
    /// <summary>
    /// Computed from Id on every read rather than stored with the record.
    /// </summary>
    public bool IsAutomaticStockAccount => SystemStockAccounts.IsControlled(Id);

    /// <summary>
    /// Any account type not matched above falls to the final catch-all label, so enum values added
    /// later still display.
    /// </summary>
    public string TypeName => Type switch
    {
        AccountType.Cash => "نقدي",
        AccountType.Bank => "تحويل/بنك",
        AccountType.Card => "شبكة وبطاقات",
        AccountType.Customer => "ذمم عملاء",
        AccountType.Supplier => "ذمم موردين",
        AccountType.Expense => "مصروفات",
        _ => "أخرى"
    };

    /// <summary>
    /// For example, Number "101" and Name "Main" give "101 — Main".
    /// </summary>
    public string DisplayName => Number + " — " + Name;
}

public sealed record AccountInput(
    Guid? Id,
    string Number,
    string Name,
    AccountType Type,
    decimal OpeningBalance,
    bool ShowOnDashboard,
    bool IsActive);

public sealed record AdditionalAccountOptions(
    Guid? Id,
    string Name,
    bool Enabled,
    decimal Balance);

public sealed record VoucherInput(
    VoucherType Type,
    Guid AccountId,
    Guid CounterAccountId,
    decimal Amount,
    string PartyName,
    string? Description,
    string? Reference,
    Guid? CustomerId = null,
    Guid? SupplierId = null,
    bool SettleOutstandingOnly = false);
