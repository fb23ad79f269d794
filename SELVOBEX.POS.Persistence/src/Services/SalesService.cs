/*
 * Completes point-of-sale sales and serves the reads around them. CompleteAsync,
 * CompleteEarlierAsync and CompleteInstallmentAsync all funnel into CompleteCoreAsync. That method
 * checks permission, validates the input and loads products, prices, modifiers, accounts and
 * providers. It then computes the invoice money and checks the fiscal lock. For a cash-only
 * cashier it resolves a cash session, adds the sale, issues stock and movements, saves, posts the
 * journal and, for a dated sale, writes an audit entry. Everything shares the one PosDbContext, so
 * each SaveChangesAsync commits whatever has been tracked up to that point. Receipts, history,
 * employee lists and the fiscal log are permission-gated reads over the same context.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Zatca;
 
namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class SalesService : ISalesService, IEarlierSaleService, IInstallmentSales
{
    /// <summary>
    /// Shared by every query and write in the class; the several SaveChangesAsync calls in
    /// CompleteCoreAsync commit in the order they appear, each flushing everything tracked so far.
    /// </summary>
    private readonly PosDbContext db;
    private readonly ILicenseService? licenses;
    private readonly IFiscalUnitSource? units;
    /// <summary>
    /// When null, GetReceiptAsync, GetHistoryEmployeesAsync, SearchHistoryFilteredAsync and
    /// GetFiscalLogAsync skip their permission check, and the history scope receives a null user.
    /// </summary>
    private readonly Application.Abstractions.ICurrentUser? currentUser;

    /// <summary>
    /// Only the context is required; the other dependencies default to null.
    /// </summary>
    public SalesService(PosDbContext db, ILicenseService? licenses = null,
        IFiscalUnitSource? units = null, Application.Abstractions.ICurrentUser? currentUser = null)
    {
        this.db = db;
        this.licenses = licenses;
        this.units = units;
        this.currentUser = currentUser;
    }

    /// <summary>Active employees offered as a sale's responsible / attribution
    /// choice.  The permission is deliberate: this lists staff names, so the
    /// read stays behind the same authority as the picker it serves.</summary>
    public async Task<IReadOnlyList<SalesEmployeeOption>> GetEmployeesAsync(Guid actorId,
        CancellationToken cancellationToken = default)
    {
        // Listing requires the sale-creation permission; the result is capped at 500 users ordered
        // by username.
        await PermissionQueries.RequirePermissionAsync(db, actorId, PermissionCodes.SalesCreate, cancellationToken);
        return await db.Users.AsNoTracking()
            .Where(u => u.IsActive).OrderBy(u => u.UserName).Take(500)
            .Select(u => new SalesEmployeeOption(u.Id, u.DisplayName))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// A plain sale: no backdating entry and no installment tender, so the invoice is created as a
    /// draft and promotions are applied.
    /// </summary>
    public Task<CompletedSale> CompleteAsync(CompleteSaleInput input, Guid userId, CancellationToken cancellationToken = default)
        => CompleteSaleAsync(userId, input, earlier: null, installment: null, cancellationToken);

    /// <summary>
    /// The receipt of an invoice: its sealed fiscal archive when it has one, otherwise rebuilt from
    /// the stored invoice. Reading it needs the sales history right when a user is signed in.
    /// </summary>
    public async Task<SaleReceipt> GetReceiptAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        if (currentUser is not null) await PermissionQueries.RequirePermissionAsync(db, currentUser.UserId ?? Guid.Empty, PermissionCodes.SalesHistoryView, cancellationToken);
        return await GetFiscalReceiptAsync(invoiceId, cancellationToken) ?? throw new InvalidOperationException("الفاتورة غير موجودة");
    }

    /// <summary>
    /// Only B2B receipts with a signed XML change. An unaccepted document, or one without an
    /// authority reply, marks the receipt as awaiting clearance. An accepted one swaps in the QR
    /// reference from the authority XML when it has one.
    /// </summary>
    internal static SaleReceipt WithClearance(SaleReceipt receipt, FiscalDocument document)
    {
        var fiscal = receipt.Fiscal;
        if (fiscal is null || fiscal.Type != TaxInvoiceType.Standard || string.IsNullOrWhiteSpace(document.SignedXml)) return receipt;
        // Not yet accepted by the authority, or its answer not stored: the clearance is still pending.
        if (document.State != FiscalSubmissionState.Cleared || string.IsNullOrWhiteSpace(document.AuthorityXml))
            return receipt with { Fiscal = fiscal with { AwaitingClearance = true } };
        var reference = ZatcaXml.Reference(ZatcaXml.Parse(document.AuthorityXml), "QR");
        // No embedded QR → keep the reporting one the engine computed for this flow.
        return string.IsNullOrWhiteSpace(reference) ? receipt : receipt with { Fiscal = fiscal with { QrPayload = reference } };
    }

    /// <summary>
    /// Searches without employee, source or fiscal-state filters, returning up to 200 rows by
    /// default.
    /// </summary>
    public Task<IReadOnlyList<SaleHistoryItem>> SearchHistoryAsync(string? query, DateTime? from, DateTime? to, int count = 200, CancellationToken cancellationToken = default)
        => SearchHistoryCoreAsync(query, from, to, count, cancellationToken);

    /// <summary>Active employees for the history employee filter.  It lists
    /// staff names, so it sits behind the same permission as the search it
    /// filters (unlike the sale-entry picker, which is a backoffice write path).</summary>
    public async Task<IReadOnlyList<SalesEmployeeOption>> GetHistoryEmployeesAsync(
        CancellationToken cancellationToken = default)
    {
        if (currentUser is not null)
            await PermissionQueries.RequirePermissionAsync(db, currentUser.UserId ?? Guid.Empty,
                PermissionCodes.SalesHistoryView, cancellationToken);
        // Unlike GetEmployeesAsync, this list is not capped at 500.
        return await db.Users.AsNoTracking()
            .Where(u => u.IsActive).OrderBy(u => u.UserName)
            .Select(u => new SalesEmployeeOption(u.Id, u.DisplayName))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<SaleHistoryItem>> SearchHistoryFilteredAsync(
        SaleHistoryFilter filter, CancellationToken cancellationToken = default)
    {
        if (currentUser is not null) await PermissionQueries.RequirePermissionAsync(db, currentUser.UserId ?? Guid.Empty,
            "sales.history.view", cancellationToken);
        // The source filter is validated before any query runs.
        OperationSourceQueries.Validate(filter.Source);
        return await SearchHistoryCoreAsync(filter.Query, filter.From, filter.To, filter.Count,
            cancellationToken, filter.EmployeeId, filter.Source, filter.FiscalState);
    }

    /// <summary>
    /// Maps payment methods to fixed Arabic display labels; any other value falls back to the enum
    /// name.
    /// </summary>
    private static string PaymentName(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "نقدي",
        PaymentMethod.Card => "شبكة",
        PaymentMethod.Transfer => "تحويل",
        PaymentMethod.Credit => "آجل",
        PaymentMethod.Installment => "تقسيط",
        _ => method.ToString()
    };

    /// <summary>
    /// Creates the sequence row on first use and increments it in memory, so the number is
    /// committed only by the caller's next save. Example: CurrentValue 41 yields "42", or "T-42"
    /// while a training-session setting exists.
    /// </summary>
    private async Task<string> NextNumberAsync(CancellationToken cancellationToken)
    {
        var sequence = await db.DocumentSequences.SingleOrDefaultAsync(x => x.Name == "SalesInvoice", cancellationToken);
        if (sequence is null)
        {
            sequence = new DocumentSequence { Name = "SalesInvoice" };
            db.DocumentSequences.Add(sequence);
        }

        sequence.CurrentValue++;
        var number = sequence.CurrentValue.ToString(CultureInfo.InvariantCulture);
        return await db.AppSettings.AsNoTracking().AnyAsync(x => x.Key == "Training.SessionId", cancellationToken) ? "T-" + number : number;
    }

    /// <summary>Whether this operator may record an earlier-dated sale at all
    /// (the UI gates the affordance by it; the write check re-checks too).
    /// Mirrors the write gates without committing to one: the operation needs
    /// its own grant and no fiscal gate may block a dated invoice.</summary>
    public async Task<bool> CanRecordAsync(Guid actor, CancellationToken ct = default)
    {
        // A remote operation source is always refused, and the operator needs both the create and
        // the record-earlier permissions.
        if (db.OperationSource?.Remote == true
            || !await PermissionQueries.HasPermissionAsync(db, actor, "sales.create", ct)
            || !await PermissionQueries.HasPermissionAsync(db, actor, "sales.recordEarlier", ct))
            return false;
        // A configured fiscal unit rules the dated sale out.
        Dictionary<string, string> setting = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.Mode" || x.Key == "Fiscal.UnitId"
                || x.Key == "Fiscal.EverActivated" || x.Key == "Tax.Enabled"
                || x.Key == "Company.TaxNumber")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Any configured fiscal unit id rules the dated sale out.
        if (!string.IsNullOrWhiteSpace(setting.GetValueOrDefault("Fiscal.UnitId"))) return false;
        string mode = setting.GetValueOrDefault("Fiscal.Mode") ?? "Disabled";
        // In Phase1 mode the dated sale is allowed only while no fiscal document, query filters
        // included, belongs to another environment.
        if (mode == "Phase1") return !await db.FiscalDocuments.IgnoreQueryFilters().AnyAsync(x => x.Environment != "Phase1", ct);
        // In Disabled mode it needs tax not explicitly set to "false" or no company tax number, no
        // EverActivated flag, and no fiscal document. Every other mode returns false.
        return mode == "Disabled" &&
               (!string.Equals(setting.GetValueOrDefault("Tax.Enabled"), "false", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(setting.GetValueOrDefault("Company.TaxNumber"))) &&
               !string.Equals(setting.GetValueOrDefault("Fiscal.EverActivated"), "true", StringComparison.OrdinalIgnoreCase) &&
               // With fiscal mode off, a dated sale is open only while no fiscal document exists at all.
               !await db.FiscalDocuments.IgnoreQueryFilters().AnyAsync(ct);
    }

    /// <summary>The same dated sale edit, in complete mode.  The actor is the
    /// AUTHORITY — presented to revocation and to the permission — never what
    /// appears on the seal: the selling employee comes from the payload.</summary>
    public Task<CompletedSale> CompleteEarlierAsync(CompleteSaleInput input, DateOnly saleDate, string? reason,
        Guid actor, CancellationToken ct = default) => CompleteSaleAsync(actor, input, new(saleDate, reason?.Trim() ?? ""), null, ct);

    /// <summary>
    /// Records the invoice number, sale date and reason. The device name comes from the operation
    /// source's terminal, falling back to the machine name.
    /// </summary>
    private void AddEarlierAudit(SalesInvoice invoice, EarlierEntry entry, Guid actor) => db.AuditLogs.Add(new AuditLog
    {
        UserId = actor, CreatedById = actor, Action = "Sales.RecordEarlier",
        EntityName = nameof(SalesInvoice), EntityId = invoice.Id.ToString("D"),
        DeviceName = db.OperationSource?.TerminalName ?? Environment.MachineName,
        NewValuesJson = JsonSerializer.Serialize(new { Number = invoice.InvoiceNumber, SaleDate = entry.Date, entry.Reason })
    });

    public Task<CompletedSale> CompleteInstallmentAsync(CompleteSaleInput sale, InstallmentTender tender, Guid actor, CancellationToken ct = default)
    {
        // The tender reference is normalised against the amount before the shared sale path sees
        // it.
        var (_, normalisedReference) = InstallmentPolicy.Reference(tender.Reference, tender.Amount, true);
        return CompleteSaleAsync(actor, sale, earlier: null, tender with { Reference = normalisedReference }, ct);
    }

    // A direct service caller passes the same gate as the sale screen: the
    // permission, the eligibility, and one installment tender that carries the
    // whole invoice on its own — no other payments, no export, no quick payment.
    private async Task RequireInstallmentCheckoutAsync(CompleteSaleInput input, InstallmentTender tender, Guid actor, CancellationToken ct)
    {
        // Requires the installment-selling permission and eligibility first. It then demands a
        // request id, no other payments, no export, no quick payment and a non-empty provider.
        await PermissionQueries.RequirePermissionAsync(db, actor, "installments.sell", ct);
        await InstallmentPolicy.RequireEligibleAsync(db, ct);
        if (input.RequestId is null || input.RequestId == Guid.Empty || input.Payments.Count > 0 || input.IsExport
            || input.QuickPayment || tender.ProviderId == Guid.Empty)
            throw new ArgumentException("سجّل التقسيط للفاتورة بالكامل من مسار اعتماد المزود / Use confirmed installment checkout for the entire invoice");
    }

    private async Task<SalePaymentInput> AddInstallmentAsync(SalesInvoice invoice, InstallmentTender tender,
        Guid actor, CancellationToken ct)
    {
        // The provider must be enabled with an active receivable account of the
        // installments-receivable type; otherwise an InvalidOperationException is thrown.
        var provider = await db.InstallmentProviders.Include(p => p.ReceivableAccount).SingleOrDefaultAsync(p => p.Id == tender.ProviderId && p.Enabled
            && p.ReceivableAccount.IsActive && p.ReceivableAccount.Type == FinancialAccountType.InstallmentsReceivable, ct)
            ?? throw new InvalidOperationException("مزود التقسيط غير مفعّل / Installment provider is unavailable");
        // A provider statement is keyed by its reference, so one reference is
        // recorded once per provider.  A sale with no reference still records
        // the full receivable, keyed to the invoice.
        var hasReference = tender.Reference.Length > 0;
        // With no reference, the key is a U+001F control character followed by the invoice id
        // without dashes, so each such sale gets its own key; the duplicate check runs only for
        // real references.
        var referenceKey = hasReference ? tender.Reference : $"\u001F{invoice.Id:N}";
        if (hasReference && await db.InstallmentReceivables.AnyAsync(x => x.ProviderId == provider.Id && x.ProviderReferenceKey == referenceKey, ct))
            throw new InvalidOperationException("مرجع المزود مسجل سابقًا / Provider reference is already recorded");
        // Example: amount 1000, FeeRate 2.5 and FixedFee 1 give 25 + 1 = 26.00, with midpoints
        // rounded away from zero.
        var fee = Math.Round(tender.Amount * provider.FeeRate / 100m + provider.FixedFee, 2, MidpointRounding.AwayFromZero);
        db.InstallmentReceivables.Add(new() { ProviderId = provider.Id, InvoiceId = invoice.Id, ProviderReference = tender.Reference,
            ProviderReferenceKey = referenceKey, Gross = tender.Amount, EstimatedFee = fee, CreatedById = actor });
        // Records the full gross amount against the provider's receivable account, labelled with
        // the provider, invoice number and any reference.
        CashOverShort.Entry(db, provider.ReceivableAccount, tender.Amount, nameof(SalesInvoice), invoice.Id,
            $"تقسيط {provider.Name} — {invoice.InvoiceNumber}" + (hasReference ? $" — {tender.Reference}" : ""), actor);
        return new(PaymentMethod.Installment, tender.Amount, InstallmentPaymentReference.Format(provider.Name, tender.Reference));
    }

    /// <summary>
    /// The sale date and trimmed reason of a dated sale; its presence switches CompleteCoreAsync to
    /// the dated path.
    /// </summary>
    /// <summary>
    /// The one history search behind SearchHistoryAsync and SearchHistoryFilteredAsync: RecentAsync
    /// over invoices, credit notes and debit notes, optionally narrowed to one employee, one
    /// operation source and one fiscal sending state.
    /// </summary>
    private Task<IReadOnlyList<SaleHistoryItem>> SearchHistoryCoreAsync(string? query, DateTime? from, DateTime? to,
        int count, CancellationToken cancellationToken, Guid? employeeId = null, OperationSourceFilter? source = null,
        string? fiscalState = null)
        => RecentAsync(employeeId, source ?? OperationSourceFilter.All, fiscalState, from, to, query, count, cancellationToken);

    /// <summary>
    /// One invoice as a history row: its totals, a payment summary (an installment promise shows
    /// as its own part), the amount credited back by credit notes, its memo and the employee it
    /// is booked to (the sales employee, else its creator).
    /// </summary>
    private static SaleHistoryItem ToHistoryItem(SalesInvoice invoice, IReadOnlyDictionary<Guid, decimal> returned,
        decimal? installmentGross)
    {
        var parts = invoice.Payments.Where(p => p.Amount != 0).GroupBy(p => p.Method)
            .Select(g => $"{PaymentName(g.Key)} {g.Sum(p => p.Amount):N2}").ToList();
        if (installmentGross is { } gross && gross != 0) parts.Add($"{PaymentName(PaymentMethod.Installment)} {gross:N2}");
        return new SaleHistoryItem(invoice.Id, invoice.InvoiceNumber, invoice.InvoiceDateUtc, invoice.Customer?.Name ?? "",
            invoice.GrandTotal, invoice.PaidTotal, invoice.DueTotal, string.Join(" + ", parts),
            ReturnedTotal: returned.GetValueOrDefault(invoice.Id))
        {
            InternalMemo = invoice.InternalMemo,
            EmployeeId = invoice.SalesEmployeeId ?? invoice.CreatedById,
            EmployeeName = invoice.SalesEmployeeName,
        };
    }

    /// <summary>Fills a blank employee name from the users looked up for the page.</summary>
    private static SaleHistoryItem WithEmployeeName(SaleHistoryItem item, IReadOnlyDictionary<Guid, string> names)
        => string.IsNullOrWhiteSpace(item.EmployeeName) && item.EmployeeId is { } id && names.TryGetValue(id, out var name)
            ? item with { EmployeeName = name } : item;

    /// <summary>
    /// The fiscal transition log: sales-side fiscal documents, newest first, one page at a time,
    /// filtered by state name, a number search (document or invoice number) and issue dates. A
    /// document that a later one replaced reads as corrected.
    /// </summary>
    public async Task<FiscalLogPage> GetFiscalLogAsync(FiscalLogFilter filter,
        CancellationToken cancellationToken = default)
    {
        if (currentUser is not null) await PermissionQueries.RequirePermissionAsync(db, currentUser.UserId ?? Guid.Empty,
            PermissionCodes.SalesHistoryView, cancellationToken);
        var size = Math.Clamp(filter.PageSize, 1, 200);
        var skip = Math.Max(0, filter.Page) * size;
        var match = db.FiscalDocuments.IgnoreQueryFilters().AsNoTracking();
        if (filter.State is { Length: > 0 } state && Enum.TryParse<FiscalSubmissionState>(state, true, out var wanted))
            match = match.Where(x => x.State == wanted);
        if (filter.From is { } from) match = match.Where(x => x.CreatedAtUtc >= from);
        if (filter.To is { } to) match = match.Where(x => x.CreatedAtUtc < to);
        var query = (filter.Search ?? "").Trim();
        if (query.Length > 0) match = match.Where(x => x.DocumentNumber.Contains(query) || x.SalesInvoice.InvoiceNumber.Contains(query));
        // The total is counted on the filtered set before paging.
        var total = await match.CountAsync(cancellationToken);
        var rows = await match.OrderByDescending(x => x.CreatedAtUtc).ThenByDescending(x => x.InvoiceCounter)
            .Skip(skip).Take(size)
            .Select(x => new FiscalLogItem(x.Id, x.DocumentNumber, x.DocumentKind, x.InvoiceCounter, x.State.ToString(),
                x.CreatedAtUtc, x.AcceptedUtc, x.Environment, db.FiscalDocuments.Any(r => r.ReplacesDocumentId == x.Id)))
            .ToListAsync(cancellationToken);
        return new FiscalLogPage(rows, total);
    }

    /// <summary>The installment providers a seller may offer, as the sale screen lists them.</summary>
    public Task<IReadOnlyList<InstallmentProviderChoice>> AvailableProvidersAsync(Guid actor, CancellationToken ct = default)
        => InstallmentProvidersAsync(actor, ct);

    private sealed record EarlierEntry(DateOnly Date, string Reason);
}
