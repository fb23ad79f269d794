/*
 * A cashier's shift on one cash account: opened with a counted opening cash, it accumulates cash,
 * card and transfer sales, purchases, receipts, payments and expenses. At closing the expected and
 * counted amounts per channel give the differences; a manager may later mark it reconciled.
 * OrderSequence numbers the shift's orders.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Shifts;

public sealed class CashShift : AuditableEntity
{
    public string Number { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public Guid AccountId { get; set; }
    public CashShiftStatus Status { get; set; } = CashShiftStatus.Open;
    public DateTime OpenedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ClosedAtUtc { get; set; }
    public decimal OpeningCash { get; set; }
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal TransferSales { get; set; }
    public decimal CashPurchases { get; set; }
    public decimal Receipts { get; set; }
    public decimal Payments { get; set; }
    public decimal Expenses { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal ActualCash { get; set; }
    public decimal Difference { get; set; }
    public decimal ExpectedCard { get; set; }
    public decimal ActualCard { get; set; }
    public decimal CardDifference { get; set; }
    public decimal ExpectedTransfer { get; set; }
    public decimal ActualTransfer { get; set; }
    public decimal TransferDifference { get; set; }
    /// Per-account expected/counted figures recorded at closing, as JSON.
    public string? AccountReconciliationJson { get; set; }
    public bool IsReconciled { get; set; }
    public DateTime? ReconciledAtUtc { get; set; }
    public Guid? ReconciledById { get; set; }
    public int OrderSequence { get; set; }
    public string? Notes { get; set; }
}

/// Marker whose name tags the account entries that post a shift's over/short at reconciliation.
public static class CashShiftReconciliation
{
}

/// The shift status names callers use; they are CashShiftStatus values.
public static class ShiftStatus
{
    public const CashShiftStatus Open = CashShiftStatus.Open;
    public const CashShiftStatus Closed = CashShiftStatus.Closed;
}

public static class ShiftNumberDisplay
{
    /// Drops the date segment of older long numbers: "SHF-20261015-0042" shows as "SHF-42".
    /// Any other text comes back trimmed and otherwise unchanged.
    public static string Short(string? number)
    {
        var text = (number ?? string.Empty).Trim();
        var match = System.Text.RegularExpressions.Regex.Match(text, "^([A-Z]+-)(?:[0-9]{8}-)?0*([0-9]+)$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value + match.Groups[2].Value : text;
    }
}
