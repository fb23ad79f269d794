/*
 * Holds warranty records built from sold invoice lines, plus a per-line warranty text record;
 * Active and AwaitingActivation judge a claim from the grant, the returned quantity, the start
 * kind and the dates, and AwaitingActivation skips the returned-quantity test, so a fully returned
 * unit can still read as awaiting activation.
 */
namespace SELVOBEX.POS.Application.Catalog;

using SELVOBEX.POS.Domain.Catalog;

/// <summary>
/// One sold unit's warranty, derived from the invoice it left on - the single read
/// model a manager's warranty register and a customer's card both draw from.
/// </summary>
public sealed record WarrantyRecord(
    Guid InvoiceId,
    string InvoiceNumber,
    DateTime SoldAtUtc,
    string Customer,
    string Phone,
    Guid ProductId,
    string Product,
    string ProductEn,
    IReadOnlyList<string> Serials,
    decimal Quantity,
    decimal Returned,
    Guid? GrantId,
    string Warranty,
    string WarrantyEn,
    string Kind,
    string Provider,
    int Months,
    WarrantyStart Start,
    DateTime? StartsOn,
    DateTime? EndsOn,
    string ClaimMethod,
    string Terms)
{
    /// <summary>
    /// Whether the claim still stands <paramref name="today"/>: there is a grant
    /// to stand, goods to stand it for, and the period has not run. What a
    /// register narrowing calls "active".
    ///
    /// A delayed term with no start on record stands: it has run from neither
    /// end, so neither has run out. Saying otherwise would turn "the shop holds
    /// the paper" into "the shop forfeits the paper", and only the shop can tell
    /// if trouble was reported within the window.
    /// </summary>
    public bool Active(DateTime today)
    {
        // No grant, or every sold unit handed back, ends the claim: with Quantity 2, Returned 2
        // gives false, while Returned 1 goes on to the date tests.
        if (GrantId is not { } || Returned >= Quantity)
        {
            return false;
        }

        // This test must run before the end-date test, which returns false whenever EndsOn is
        // null.
        if (Start == WarrantyStart.Activation && StartsOn is null)
        {
            return true;
        }

        // The end day counts as active, but the comparison includes the time of day, so a today
        // later in the day than end gives false.
        return EndsOn is { } end && end >= today;
    }

    /// <summary>Granted, recorded as delayed, and not yet started.</summary>
    public bool AwaitingActivation =>
        GrantId is not null && Start == WarrantyStart.Activation && StartsOn is null;
}

/// <summary>
/// One sale line evaluated for a warranty - what a customer is shown beside the
/// product they bought.
/// </summary>
public sealed record InvoiceWarrantyLine(
    Guid ProductId,
    string Product,
    string Serial,
    string Text,
    string TextEn);
