/*
 * Customer and supplier shapes shared by the partner service and its screens. A list row carries
 * the balances a picker shows, and the system cash party flag is set on the fetched page. The
 * input is the whole editable card; a null id saves a new partner.
 */
using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Application.Partners;

public sealed record PartnerListItem(
    Guid Id,
    string Number,
    string Name,
    string? Mobile,
    decimal OpeningBalance,
    bool IsActive,
    decimal CurrentBalance,
    decimal CreditLimit,
    string? NameEn)
{
    public bool IsSystemCash { get; init; }

    /// <summary>
    /// Credit still open under the limit: a positive balance is owed by the customer, so a limit of
    /// 1000 with 400 owed leaves 600, and a balance beyond the limit leaves 0.
    /// </summary>
    [JsonIgnore]
    public decimal AvailableCredit => Math.Max(0m, CreditLimit - CurrentBalance);

    /// <summary>The caption pickers and dialogs show for the partner.</summary>
    [JsonIgnore]
    public string DisplayName => Name;

    public override string ToString() => Name;
}

public sealed record PartnerInput(
    Guid? Id,
    string? Number,
    string Name,
    string? Mobile,
    string? TaxNumber,
    string? CommercialRegistration,
    string? Address,
    decimal OpeningBalance,
    decimal CreditLimit,
    string? Notes,
    bool IsActive,
    string? Street,
    string? Building,
    string? District,
    string? City,
    string? PostalCode,
    string? Country,
    string? OtherIdType,
    string? OtherId,
    string? NameEn);
