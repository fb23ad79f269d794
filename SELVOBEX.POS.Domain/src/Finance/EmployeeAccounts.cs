/*
 * Employee-owned money accounts and the history written when shifts close. A binding gives one user
 * their own cash and card accounts (optionally a card settlement and a bank account, and a
 * terminal); a cash initialization records the counted balance when such an account was first
 * adopted. A shift's account policy snapshots the accounts in force when it opened; a card sweep
 * moves the shift's card net to settlement through a transfer; a closing correction records how a
 * voucher reversed after its shift closed was carried into the books. FinancialAccountParent links
 * an account under a parent account. All of these are append-only.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class EmployeeAccountBinding : AuditableEntity
{
    public Guid UserId { get; set; }
    public Guid CashAccountId { get; set; }
    public Guid CardAccountId { get; set; }
    public Guid? CardSettlementAccountId { get; set; }
    public Guid? BankAccountId { get; set; }
    public Guid? TerminalId { get; set; }
    public bool RequireShift { get; set; }
}

public sealed class EmployeeCashInitialization : AuditableEntity
{
    public Guid CashAccountId { get; set; }
    public decimal OriginalBalance { get; set; }
    public decimal CountedBalance { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class FinancialAccountParent : AuditableEntity
{
    public Guid ChildId { get; set; }
    public Guid ParentId { get; set; }
}

public sealed class ShiftAccountPolicy : AuditableEntity
{
    public Guid ShiftId { get; set; }
    /// Book balance of the cash account when the shift opened.
    public decimal CashOpeningBook { get; set; }
    public Guid CardAccountId { get; set; }
    public Guid CardSettlementAccountId { get; set; }
    public Guid? BankAccountId { get; set; }
}

public sealed class ShiftCardSweep : AuditableEntity
{
    public Guid ShiftId { get; set; }
    public decimal RecordedNet { get; set; }
    /// Null when there was nothing to move.
    public Guid? TransferId { get; set; }
}

public sealed class VoucherClosingCorrection : AuditableEntity
{
    public Guid VoucherId { get; set; }
    public Guid ReversalId { get; set; }
    public Guid ShiftId { get; set; }
    public Guid OriginalAccountId { get; set; }
    public Guid EffectiveAccountId { get; set; }
    public Guid? PostedVarianceAccountId { get; set; }
    public Guid? AppliedOpenShiftId { get; set; }
    /// "Cash", "Card" or "Bank".
    public string Channel { get; set; } = string.Empty;
    public string Treatment { get; set; } = string.Empty;
    public decimal ExpectedCorrection { get; set; }
}
