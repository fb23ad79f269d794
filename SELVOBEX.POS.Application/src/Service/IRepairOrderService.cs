/*
 * Runs repair orders from intake to delivery: saving orders and changing their status, listing
 * them and reading their history, technicians, the repair policy and part-display settings,
 * billing and delivery against a sales invoice, commission, rework, part search and costs, and
 * reports. Two capability strings let clients detect repair support and its permission resources,
 * and two string constants name settings keys for part cost display and the parts category. Most
 * calls carry the acting user; reading one order, its history, the list and the policy do not.
 */
namespace SELVOBEX.POS.Application.Service;

public interface IRepairOrderService
{
    /// <summary>Declares release-gated after-sales support.</summary>
    public const string Capability = "repairs-v1";

    /// <summary>Declares the Repair/RepairPart permission resources.</summary>
    public const string AccessCapability = "repair-permissions-v1";
    public const string ShowPartCostKey = "Repairs.ShowPartCost";
    public const string PartsCategoryKey = "Repairs.PartsCategoryId";
    Task<RepairOrderView> SaveAsync(RepairOrderInput input, Guid actor, CancellationToken ct = default);
    /// <summary>
    /// A status change may carry a note and a sales invoice number, and both are optional.
    /// </summary>
    Task<RepairOrderView> ChangeStatusAsync(Guid id, Domain.Service.RepairStatus status,
        string? note, string? salesInvoiceNumber, Guid actor, CancellationToken ct = default);

    /// <summary>Always receiving; ready-unpaid ones get a second attention treatment.</summary>
    Task<IReadOnlyList<RepairOrderView>> ListAsync(string? query, bool includeClosed,
        CancellationToken ct = default);

    Task<RepairOrderView> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<RepairOrderEventView>> HistoryAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<RepairTechnicianView>> TechniciansAsync(bool includeInactive,
        CancellationToken ct = default);

    /// <summary>For the picker: active technicians, plus inactive ones already on a repair.</summary>
    Task<IReadOnlyList<RepairTechnicianView>> TechnicianCandidatesAsync(Guid actor, CancellationToken ct = default);

    Task SaveTechnicianAsync(RepairTechnicianInput input, Guid actor, CancellationToken ct = default);
    Task<RepairPolicy> PolicyAsync(CancellationToken ct = default);
    Task SavePolicyAsync(RepairPolicy policy, Guid actor, CancellationToken ct = default);

    /// <summary>Part-line category filter plus the cost column.</summary>
    Task SaveDisplayPolicyAsync(string categoryIds, bool showPartCost, Guid actor,
        CancellationToken ct = default);

    /// <summary>Current filter (comma or newline separated ids), for the settings form.</summary>
    Task<IReadOnlyList<string>> ReadDisplayPolicyAsync(Guid actor, CancellationToken ct = default);

    Task<RepairBilling> BillingAsync(Guid id, Guid actor, CancellationToken ct = default);
    /// <summary>
    /// Delivering a billed repair links it to a sales invoice by id, while ChangeStatusAsync takes
    /// an invoice number string instead.
    /// </summary>
    Task<RepairOrderView> DeliverBilledAsync(Guid id, Guid salesInvoiceId, Guid actor,
        CancellationToken ct = default);
    Task<RepairOrderView> SetCommissionAsync(Guid id, bool cancelled, string? reason, Guid actor,
        CancellationToken ct = default);
    /// <summary>
    /// Rework is received against the original order's id with a new problem text.
    /// </summary>
    Task<RepairOrderView> ReceiveReworkAsync(Guid originalId, string problem, Guid actor,
        CancellationToken ct = default);
    Task<RepairPartSearch> SearchPartsAsync(string query, bool allItems, Guid actor,
        CancellationToken ct = default);
    /// <summary>
    /// Costs are looked up for a batch of product ids in one call.
    /// </summary>
    Task<IReadOnlyList<RepairPartCost>> PartCostsAsync(IReadOnlyList<Guid> productIds, Guid actor,
        CancellationToken ct = default);
    Task<RepairReport> ReportAsync(RepairReportFilter filter, Guid actor, CancellationToken ct = default);
}
