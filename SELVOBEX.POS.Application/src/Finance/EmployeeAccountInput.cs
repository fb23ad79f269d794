/*
 * Records that carry each user's account links and the read model a settings editor loads.
 * EmployeeAccountSetup gathers EmployeeAccountView rows, each wrapping one EmployeeAccountInput
 * with a name, together with parent links, selectable users and initialized cash accounts.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Application.Finance;

/// <summary>
/// Settings for allocating one POS user to a cash account, a card account and optional
/// card settlement, bank and terminal ids, with an optional shift requirement and payment access.
/// </summary>
public sealed record EmployeeAccountInput(
    Guid UserId,
    Guid CashAccountId,
    Guid CardAccountId,
    Guid? CardSettlementAccountId,
    Guid? BankAccountId,
    Guid? TerminalId,
    bool RequireShift = true)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer or a with
    /// expression.
    /// </summary>
    public SalePaymentAccess? PaymentAccess { get; init; }
}

/// <summary>
/// Entry type for EmployeeAccountSetup.Users.
/// </summary>
public sealed record EmployeeAccountPerson(Guid Id, string Name);

/// <summary>
/// Employee is a separate name string; Binding.UserId is the only id that ties the view to a user.
/// </summary>
public sealed record EmployeeAccountView(EmployeeAccountInput Binding, string Employee);

/// <summary>A child-to-parent assignment in the chart of accounts.</summary>
public sealed record AccountParentView(Guid ChildId, Guid ParentId);

/// <summary>
/// Read model for the settings editor: the current bindings, account parent assignments,
/// the available users and the cash accounts that are already initialized.
/// </summary>
public sealed record EmployeeAccountSetup(
    bool Enabled,
    IReadOnlyList<EmployeeAccountView> Bindings,
    IReadOnlyList<AccountParentView> Parents,
    IReadOnlyList<EmployeeAccountPerson> Users,
    IReadOnlyList<Guid> InitializedCashAccounts);
