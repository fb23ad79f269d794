/*
 * Builds the display rows for the shift history and variance lists. ShiftHistoryItem takes a
 * ShiftSummary, a blind flag and optional labels, and computes its amount, reconcile and label
 * text once in its constructor. Status, times, approval and notes are instead read from the
 * summary on each access. The two records carry text that is already formatted alongside their
 * source row. Their employee, terminal and branch names come from that row, so they use the same
 * names as ShiftHistoryItem.
 */
using System.Globalization;
using System.Windows.Media;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Shifts;

namespace SELVOBEX.POS.Desktop;

/// <summary>A closed shift's variance that still waits for a settlement decision.</summary>
public sealed record PendingVarianceViewItem(
    ShiftVarianceRow Row,
    string ShiftNumber,
    string ChannelText,
    decimal Expected,
    decimal Actual,
    decimal Difference,
    string DifferenceDisplay,
    string ClosedText)
{
    /// <summary>
    /// These read through to the wrapped row, so they always match it rather than holding a
    /// separate copy.
    /// </summary>
    public string EmployeeName => Row.EmployeeName;
    public string TerminalName => Row.TerminalName;
    public string BranchName => Row.BranchName;
}

/// <summary>A variance that has already been settled and approved.</summary>
public sealed record VarianceHistoryViewItem(
    ShiftVarianceSettlementDto Dto,
    string ShiftNumber,
    string ChannelText,
    decimal Difference,
    string DifferenceDisplay,
    string TreatmentText,
    string AccountName,
    string VoucherNumber,
    string ApprovedByName,
    string ApprovedText,
    string Reason)
{
    public string EmployeeName => Dto.EmployeeName;
    public string TerminalName => Dto.TerminalName;
    public string BranchName => Dto.BranchName;
}

/// <summary>One row of the shift history list.</summary>
public sealed class ShiftHistoryItem
{
    public ShiftSummary Summary { get; }

    public string Number => Summary.Number;

    public string StatusText => Summary.IsOpen
        ? UiLanguage.T("مفتوحة", "Open")
        : UiLanguage.T("مغلقة", "Closed");

    /// <summary>
    /// Both stamps use the same two-line layout of date and then time.
    /// </summary>
    public string OpenedText => BusinessPeriod.Stamp(Summary.OpenedAtUtc, "yyyy-MM-dd\nHH:mm");

    /// <summary>
    /// An open shift has no close time, so a dash is shown instead.
    /// </summary>
    public string ClosedText => Summary.ClosedAtUtc is { } closedAt
        ? BusinessPeriod.Stamp(closedAt, "yyyy-MM-dd\nHH:mm")
        : "—";

    public string SalesDisplay { get; }
    public string CashActualDisplay { get; }
    public string CashDifferenceDisplay { get; }
    public string CardActualDisplay { get; }
    public string CardDifferenceDisplay { get; }
    public string TransferActualDisplay { get; }
    public string TransferDifferenceDisplay { get; }
    public string ReconcileText { get; }
    public string EmployeeName { get; }
    public string TerminalName { get; }
    public string BranchName { get; }

    public string ApprovalText
    {
        get
        {
            // An open shift has nothing to approve yet, so the dash comes before the reconciled
            // check.
            if (Summary.IsOpen) return "—";
            return Summary.IsReconciled
                ? UiLanguage.T("معتمد", "Approved")
                : UiLanguage.T("بانتظار الاعتماد", "Pending approval");
        }
    }

    public Brush ReconcileForeground { get; }

    public string Notes => Summary.Notes ?? "";

    /// <summary>
    /// This is false whenever the count is blind, even if the caller passed true.
    /// </summary>
    public bool AmountsAvailable { get; }

    public bool ProviderVariance { get; }

    /// <summary>
    /// Zero shows a check mark, and any other value carries an explicit sign, for example 12.5
    /// gives "+12.50" and -3 gives "-3.00".
    /// </summary>
    private static string Difference(decimal value) =>
        value == 0m ? "✓" : value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);

    public ShiftHistoryItem(ShiftSummary s, bool blind, string[]? labels = null, bool amountsAvailable = true, bool providerVariance = false)
    {
        Summary = s;
        ProviderVariance = providerVariance;
        AmountsAvailable = amountsAvailable && !blind;
        // Labels are positional: employee, then terminal, then branch. A null or short array gives
        // a dash for each missing slot, so two entries leave the branch as "—".
        EmployeeName = labels is { Length: >= 1 } ? labels[0] : "—";
        TerminalName = labels is { Length: >= 2 } ? labels[1] : "—";
        BranchName = labels is { Length: >= 3 } ? labels[2] : "—";
        // This grey stays for blind and open shifts, because both return before the mismatch
        // colour is chosen.
        ReconcileForeground = Brushes.DimGray;

        // A blind count masks every amount and the reconcile text as well, so nothing about the
        // count is shown.
        if (blind)
        {
            SalesDisplay = CashActualDisplay = CashDifferenceDisplay = CardActualDisplay = CardDifferenceDisplay =
                TransferActualDisplay = TransferDifferenceDisplay = ReconcileText = "••••";
            return;
        }

        // Sales is the sum of the cash, card and transfer sales. It is shown even for open shifts,
        // before the open check below.
        SalesDisplay = AmountsAvailable
            ? $"{s.CashSales + s.CardSales + s.TransferSales:N2} ⃁"
            : UiLanguage.T("غير متاح", "Unavailable");

        if (s.IsOpen)
        {
            CashActualDisplay = CashDifferenceDisplay = CardActualDisplay = CardDifferenceDisplay =
                TransferActualDisplay = TransferDifferenceDisplay = "—";
            ReconcileText = UiLanguage.T("مفتوحة", "Open");
            return;
        }

        CashActualDisplay = $"{s.ActualCash:N2}";
        CashDifferenceDisplay = Difference(s.Difference);
        CardActualDisplay = $"{s.ActualCard:N2}";
        CardDifferenceDisplay = Difference(s.CardDifference);
        TransferActualDisplay = $"{s.ActualTransfer:N2}";
        TransferDifferenceDisplay = Difference(s.TransferDifference);

        // A provider variance marks the row as a mismatch even when all three counted differences
        // are zero.
        var mismatch = ProviderVariance || s.Difference != 0m || s.CardDifference != 0m || s.TransferDifference != 0m;
        ReconcileText = mismatch
            ? UiLanguage.T("غير مطابقة ⚠", "Mismatch ⚠")
            : UiLanguage.T("مطابقة ✓", "Matched ✓");
        ReconcileForeground = mismatch ? ThemeBrushes.Error : ThemeBrushes.Success;
    }
}
