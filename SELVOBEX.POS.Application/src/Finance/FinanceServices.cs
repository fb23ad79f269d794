/*
 * Immutable records carry finance data between operations, and record equality compares every
 * value, though the serial list compares by reference.
 */
using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Application.Finance;

public sealed record DocumentChange(Guid LineId, decimal Quantity, decimal Price, decimal Discount)
{
    /// <summary>
    /// Left out of JSON when null, so lines without serials emit no property, but an empty list is
    /// still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }
}

public sealed record PurchaseReturnPrint(Guid Id, DateTime Date, string Number, string Reason, DocumentDetails Receipt);
/// <summary>
/// Balance is stored as given and is not derived from Debit and Credit here, and the document link
/// is optional.
/// </summary>
public sealed record LedgerRow(DateTime Date, string Number, string Type, string Description, decimal Debit, decimal Credit, decimal Balance, Guid? DocumentId = null, string? DocumentKind = null);
public sealed record VoucherDetails(Guid Id, string Number, DateTime Date, string Type, string Party, string Account, string CounterAccount, decimal Amount, string Description, string Reference, bool IsVoided);
