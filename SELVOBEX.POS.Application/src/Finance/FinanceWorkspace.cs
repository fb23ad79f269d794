/*
 * Immutable records that carry finance values between screens and services, plus the enum that
 * selects a finance screen; only the inventory status computes anything.
 */
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Application.Finance;

public enum FinanceWorkspace
{
    Transactions,
    Income,
    Expenses,
    Installments,
    Settlements,
    InstallmentProviders,
    InstallmentInstruments,
    InstallmentAdvances,
    Cashbox,
    Bank,
    Reconciliation,
    Accounts,
    Reports
}

public sealed record VoucherClosingReview(
    Guid ShiftId,
    string ShiftNumber,
    string Channel,
    decimal Expected,
    decimal Actual,
    decimal RemainingDifference,
    bool CanCorrectCount,
    string EffectiveAccount);

public sealed record InstallmentSettlementInput(
    Guid ProviderId,
    Guid BankAccountId,
    string StatementReference,
    decimal Fee,
    decimal BankNet,
    IReadOnlyList<InstallmentSettlementLine> Items,
    InstallmentFeeVat? FeeVat = null)
{
    /// <summary>
    /// Each new instance gets a fresh id unless the caller sets one, and a copy made with a
    /// with-expression keeps the original's id.
    /// </summary>
    public Guid RequestId { get; init; } = Guid.NewGuid();
}

public sealed record InstallmentFeeInvoiceInput(
    Guid ProviderId,
    InstallmentFeeVat FeeVat,
    decimal InvoiceFeeTotal,
    IReadOnlyList<Guid> SettlementIds);

public sealed record PerpetualInventoryStatus(
    bool Enabled,
    DateTime? SinceUtc,
    decimal StockValue,
    decimal InventoryBalance)
{
    /// <summary>
    /// Ledger balance minus stock value, so a positive result means the ledger is higher: a balance
    /// of 1000 against stock worth 950 gives 50.
    /// </summary>
    public decimal Difference => InventoryBalance - StockValue;
}

public sealed record TerminalBalanceSnapshot(
    IReadOnlyList<AccountItem> Accounts,
    string? Notice = null);
