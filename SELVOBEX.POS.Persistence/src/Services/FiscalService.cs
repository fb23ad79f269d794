/*
 * Saves seller and fiscal-mode settings, reports whether the shop can issue tax invoices, and
 * builds a fiscal document for each sale, all through one shared PosDbContext. SaveSetupAsync
 * writes the Company.* and Fiscal.* rows in AppSettings in one transaction. GetReadinessAsync and
 * ArchiveAsync read those rows back. ArchiveAsync branches on Fiscal.Mode: it returns nothing when
 * Disabled, builds a local QR and receipt snapshot in Phase1, and passes a receipt to the unit's
 * sealing step in Phase2. In Phase 1 the document and counter are only added to the context, so
 * the caller's SaveChanges makes them permanent.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Implements the settings contract and also exposes ArchiveAsync internally for the sales flow;
/// every method works on the injected context rather than its own.
/// </summary>
public sealed class FiscalService : IFiscalSettingsService
{
    /// <summary>
    /// Shared with the caller, so pending changes tracked here are saved or discarded together with
    /// the caller's work.
    /// </summary>
    private PosDbContext db;
    /// <summary>
    /// May be null; it is always handed to LicenseAccess.Require rather than checked here.
    /// </summary>
    private SELVOBEX.POS.Licensing.Services.ILicenseService? licenses;
    /// <summary>
    /// Optional source of enrolled units, passed straight to FiscalPhaseTwo.OpenUnit in readiness
    /// checks and Phase 2 issuance.
    /// </summary>
    private IFiscalUnitSource? units;

    public FiscalService(PosDbContext db,
        SELVOBEX.POS.Licensing.Services.ILicenseService? licenses = null,
        IFiscalUnitSource? units = null)
    { this.db = db; this.licenses = licenses; this.units = units; }

    /// <summary>
    /// Overwrites the seller/fiscal settings as one atomic unit.
    /// Switching to Phase 2 is not done through this generic settings save.
    /// </summary>
    public async Task SaveSetupAsync(FiscalSetupInput input, Guid userId,
        CancellationToken ct = default)
    {
        // Permission is checked before the licence and before input validation, so an unauthorised
        // user gets the permission error even for invalid input.
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "settings.manage", ct))
            throw new UnauthorizedAccessException("Settings management permission required / صلاحية إدارة الإعدادات مطلوبة");
        // Saving (re)writes the fiscal configuration; requires a valid license. Disabling it stays possible.
        LicenseAccess.Require(licenses, input.Mode != "Disabled");

        // Validation runs before the transaction opens, so bad input never takes a database lock.
        var invalidFields = FiscalSetupValidation.Validate(input);
        if (invalidFields.Count > 0) throw new FiscalSetupException(invalidFields);

        string[] companyKeys = ["Name", "NameEn", "TaxNumber", "CommercialRegistration",
            "Address", "Street", "Building", "District", "City", "PostalCode",
            "IdentifierScheme", "Identifier"];
        // All twelve keys are always written: a key missing from input.Company is stored as an
        // empty string, so a save clears fields the form did not send.
        var values = companyKeys.ToDictionary(x => "Company." + x, x => input.Company.GetValueOrDefault(x)?.Trim() ?? "");
        // A blank identifier scheme falls back to "CRN", the same default ArchiveAsync applies
        // when it reads the setting.
        if (values["Company.IdentifierScheme"].Length == 0) values["Company.IdentifierScheme"] = "CRN";
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        // Read inside the transaction so the mode check and the write see the same state; a
        // missing row counts as "Disabled".
        var currentMode = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.Mode")
            .Select(x => x.Value)
            .SingleOrDefaultAsync(ct) ?? "Disabled";
        // When Phase2 is requested, the transition is checked against the current mode, so it is
        // treated as no change; other modes are checked as requested.
        await FiscalModePolicy.RequireTransitionAsync(
            db, input.Mode == "Phase2" ? currentMode : input.Mode, ct);
        // Runs after the policy check: once the stored mode is Phase2, every save is refused,
        // including one that only edits seller data.
        if (currentMode == "Phase2")
            throw new InvalidOperationException("المرحلة الثانية مفعلة؛ وضع الفوترة وبيانات البائع ثابتة. للتعديل تواصل مع الدعم / Phase 2 is active: mode and seller data are fixed; contact support");
        // A settings save must never flip the mode to Phase 2 on its own.
        values["Fiscal.Mode"] = input.Mode == "Phase2" ? currentMode : input.Mode;
        // Stored as yyyy-MM-dd with the invariant culture, the exact format GetReadinessAsync
        // parses; a null date stores "" and clears the deadline.
        values["Fiscal.IntegrationDueDate"] = input.IntegrationDueDate?.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // The flag is only ever set to "true" here, never reset, so switching back to Disabled
        // leaves it in place.
        if (input.Mode == "Phase1" || currentMode == "Phase2")
            values["Fiscal.EverActivated"] = "true";

        try
        {
            // Reuse existing rows; add the missing ones.
            var settings = await db.AppSettings
                .Where(x => values.Keys.Contains(x.Key))
                .ToDictionaryAsync(x => x.Key, ct);
            foreach (var item in values)
            {
                // Keys with no row yet get a new AppSetting with its creator recorded; existing
                // rows keep their creator and only gain an updater.
                if (!settings.TryGetValue(item.Key, out var setting))
                {
                    setting = new AppSetting { Key = item.Key, CreatedById = userId };
                    db.AppSettings.Add(setting);
                }
                setting.Value = item.Value; setting.UpdatedById = userId;
            }
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            // Rolling back and then clearing the tracker keeps the rejected AppSetting entities
            // out of a later SaveChanges on the same shared context.
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    public async Task<FiscalReadiness> GetReadinessAsync(CancellationToken ct = default)
    {
        // Loads every setting; ToDictionaryAsync throws if two rows share a key.
        var settings = await db.AppSettings.AsNoTracking()
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.GetValueOrDefault("Company.Name")))
            issues.Add("Seller Arabic name / اسم البائع العربي");
        // Accepts exactly 15 digits that begin and end with 3, e.g. 300000000000003; an empty or
        // missing value fails.
        if (!Regex.IsMatch(settings.GetValueOrDefault("Company.TaxNumber") ?? "", "^3[0-9]{13}3$"))
            issues.Add("Valid VAT registration number / الرقم الضريبي الصحيح");
        if (string.IsNullOrWhiteSpace(settings.GetValueOrDefault("Company.Address")))
            issues.Add("Seller address / عنوان البائع");
        // Only an explicit "false" raises an issue; a missing or unparsable Tax.Enabled counts as
        // enabled.
        if (bool.TryParse(settings.GetValueOrDefault("Tax.Enabled"), out var taxEnabled) && !taxEnabled)
            issues.Add("VAT calculation disabled / حساب الضريبة معطل");
        // Skipped once the mode is Phase2; the >= comparison on local business dates means the
        // block already applies on the due day itself.
        if (settings.GetValueOrDefault("Fiscal.Mode") != "Phase2" &&
            DateTime.TryParseExact(
                settings.GetValueOrDefault("Fiscal.IntegrationDueDate"),
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var dueDate) &&
            BusinessPeriod.Local(DateTime.UtcNow).Date >= dueDate.Date)
            issues.Add("موعد إلزام الربط المحدد وصل؛ تكامل المرحلة الثانية غير مكتمل، لا يجوز الاستمرار بالمرحلة الأولى / Configured integration due date reached; Phase 2 must be completed before further issuance");
        // Phase 1 QR TLV values are limited to 255 UTF-8 bytes.
        if (Encoding.UTF8.GetByteCount(settings.GetValueOrDefault("Company.Name") ?? "") > 255)
            issues.Add("اسم البائع يتجاوز طول QR / Seller name exceeds QR TLV byte limit");
        // Fixed before the checks below run, so the issues they append (setup validation and scope
        // notes) never change this result.
        var ready = issues.Count == 0;
        // Strips the eight-character "Company." prefix, e.g. "Company.TaxNumber" becomes
        // "TaxNumber", to rebuild the form's input.
        var setup = settings
            .Where(x => x.Key.StartsWith("Company.", StringComparison.Ordinal))
            .ToDictionary(x => x.Key[8..], x => x.Value);
        // Validates the stored company data as a Phase2 setup; an issue is skipped when its Arabic
        // text already appears inside an earlier message, which avoids duplicates.
        foreach (var issue in FiscalSetupValidation.Validate(new FiscalSetupInput(
            "Phase2", setup, DateTime.TryParseExact(settings.GetValueOrDefault("Fiscal.IntegrationDueDate"),
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var integrationDue) ? integrationDue : null)))
        {
            if (!issues.Any(x => x.Contains(issue.Arabic, StringComparison.Ordinal)))
                issues.Add($"{issue.Arabic} / {issue.English}");
        }
        var phase2 = false;
        if (settings.GetValueOrDefault("Fiscal.Mode") == "Phase2")
        {
            // Tries a simplified-invoice unit first and falls back to a standard one; if both
            // fail, only the simplified failure's message is reported.
            IFiscalUnitSigner? unit = null;
            try { unit = FiscalPhaseTwo.OpenUnit(settings, units, TaxInvoiceType.Simplified); }
            catch (Exception simplifiedUnavailable)
            {
                try { unit = FiscalPhaseTwo.OpenUnit(settings, units, TaxInvoiceType.Standard); }
                catch { issues.Add(simplifiedUnavailable.Message); }
            }
            // The unit is disposed once its scope has been read; phase2 becomes true only when
            // some unit opened.
            if (unit is not null) using (unit)
            {
                // Scope is whatever this unit supports — nothing hard-coded.
                phase2 = true;
                // Lists only the invoice types the opened unit reports, so the scope note follows
                // the unit rather than the settings.
                var supports = new[]{(unit.SupportsSimplified ? "المبسطة" : null),
                    (unit.SupportsStandard ? "القياسية للشركات (B2B)" : null)}
                    .Where(x => x is not null);
                var supports_en = new[]{(unit.SupportsSimplified ? "simplified" : null),
                    (unit.SupportsStandard ? "standard (B2B)" : null)}
                    .Where(x => x is not null);
                // The scope text goes into the issues list even when the shop is ready, so Issues
                // also carries informational notes.
                issues.Add($"نطاق وحدة الفوترة: الفواتير {string.Join(" و", supports)} ومرتجعاتها وإشعارات المدين. الجاهزية التقنية ليست اعتمادًا رسميًا. / Unit scope: {string.Join(" and ", supports_en)} invoices, their credit and debit notes. Technical readiness is not certification.");
            }
        }
        else
            issues.Add("يلزم ربط وحدة الفوترة وتفعيل المرحلة الثانية لاختبار جاهزيتها؛ نوعا الفواتير (المبسطة والقياسية) يحددهما ربط الوحدة. الجاهزية التقنية ليست اعتمادًا رسميًا. / Link a fiscal unit and activate Phase 2 to check its readiness; the invoice types (simplified, standard) follow the unit link. Technical readiness is not certification.");
        return new FiscalReadiness(settings.GetValueOrDefault("Fiscal.Mode") ?? "Disabled", ready, phase2, issues);
    }

    /// <summary>
    /// Returns null when fiscal mode is Disabled, hands Phase2 to the sealing path, and otherwise
    /// builds an unsaved Phase 1 document; any exception aborts issuance before anything is added
    /// to the context.
    /// </summary>
    internal async Task<FiscalDocument?> ArchiveAsync(SalesInvoice invoice,
        TaxInvoiceType type, Guid userId, CancellationToken ct,
        SalePaymentInput? installment = null)
    {
        var settings = await db.AppSettings.AsNoTracking()
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        var mode = settings.GetValueOrDefault("Fiscal.Mode") ?? "Disabled";
        if (mode == "Disabled") return null;
        // Issuing a tax invoice requires a valid license.
        LicenseAccess.Require(licenses, true);

        // The Phase 2 path returns here before the Phase 1 readiness check.
        if (mode == "Phase2")
            return await IssuePhaseTwoAsync(invoice, type, userId, settings, ct, installment);
        if (mode != "Phase1") throw new InvalidOperationException("وضع الفوترة غير معروف / Unknown invoicing mode");

        // Reads the settings a second time; any readiness issue blocks issuance, and the message
        // lists them all joined with bullets.
        var readiness = await GetReadinessAsync(ct);
        if (!readiness.PhaseOneReady)
            throw new InvalidOperationException(
                "تعذر إصدار الفاتورة / Fiscal issuance blocked: " +
                string.Join(" • ", readiness.Issues));
        string Company(string key) => settings.GetValueOrDefault("Company." + key) ?? "";
        var seller = new SellerSnapshot(Company("Name"), Company("NameEn"), Company("TaxNumber"),
            Company("CommercialRegistration"),
            Company("Address"), Company("Street"), Company("Building"), Company("District"),
            Company("City"), Company("PostalCode"), "SA",
            string.IsNullOrWhiteSpace(Company("IdentifierScheme")) ? "CRN" : Company("IdentifierScheme"),
            string.IsNullOrWhiteSpace(Company("Identifier")) ? null : Company("Identifier"));
        // A standard invoice needs a customer with a non-blank Address; the customer name itself
        // is not checked here.
        if (type == TaxInvoiceType.Standard &&
            (invoice.Customer is null ||
             string.IsNullOrWhiteSpace(invoice.Customer.Address)))
            throw new ArgumentException("الفاتورة الضريبية القياسية تتطلب اسم العميل وعنوانه / Standard invoice requires customer and address");
        // A malformed buyer VAT number is rejected on standard invoices.
        if (type == TaxInvoiceType.Standard && !string.IsNullOrWhiteSpace(invoice.Customer?.TaxNumber) &&
            !Regex.IsMatch(invoice.Customer.TaxNumber, "^3[0-9]{13}3$"))
            throw new ArgumentException("رقم العميل الضريبي غير صحيح / Invalid buyer VAT number");
        // The same export rule is repeated in IssuePhaseTwoAsync, so both paths reject simplified
        // exports.
        if (invoice.IsExport && type == TaxInvoiceType.Simplified)
            throw new ArgumentException("التصدير يتطلب الفاتورة القياسية / Export requires standard invoice");
        // Every line's tax category, rate and reason must resolve and validate; the first invalid
        // line throws and nothing is built.
        foreach (var line in invoice.Lines)
            TaxPolicy.Validate(TaxPolicy.Resolve(line.TaxCategory, line.TaxRate,
                line.TaxReasonCode, line.TaxReasonText));
        var customer = invoice.Customer;
        // For exports the buyer VAT number is dropped from the snapshot, so the receipt's buyer
        // VAT field is then null as well.
        var buyer = customer is null ? null : new BuyerSnapshot(customer.Name, customer.NameEn,
            invoice.IsExport ? null : customer.TaxNumber,
            customer.Address ?? "", customer.Street ?? "", customer.Building ?? "",
            customer.District ?? "", customer.City ?? "", customer.PostalCode ?? "",
            customer.Country,
            // Use stored identity scheme if available; legacy CR backfill
            // derives the scheme only when a commercial registration exists
            // (consumer/national-ID buyers remain unspecified and use OtherId).
            customer.OtherIdType ??
                (string.IsNullOrWhiteSpace(customer.CommercialRegistration) ? null : "CRN"),
            customer.OtherId ?? customer.CommercialRegistration);
        // The scheme is trimmed and upper-cased, defaulting to "CRN"; indexing settings is reached
        // only when GetValueOrDefault found a non-blank value, so the key exists.
        seller = seller with { IdentifierScheme = string.IsNullOrWhiteSpace(
            settings.GetValueOrDefault("Company.IdentifierScheme")) ? "CRN" :
            settings["Company.IdentifierScheme"].Trim().ToUpperInvariant() };
        // A blank Company.Identifier falls back to the seller's commercial registration number.
        seller = seller with { Identifier = string.IsNullOrWhiteSpace(
            settings.GetValueOrDefault("Company.Identifier")) ? seller.CommercialRegistration :
            settings["Company.Identifier"].Trim() };
        // No-tax education/healthcare must be blocked when the buyer lacks a verifiable national ID.
        if (invoice.Lines.Any(x => x.TaxReasonCode is "VATEX-SA-EDU" or "VATEX-SA-HEA") &&
            (buyer?.OtherIdType != "NAT" || string.IsNullOrWhiteSpace(buyer?.OtherId)))
            throw new ArgumentException("العميل يتطلب هوية وطنية لهذه المعاملة / Buyer national ID is required for EDU/HEA");

        // SalesEmployeeName takes precedence; otherwise the issuing user's DisplayName is loaded,
        // and SingleAsync throws if that user does not exist.
        var employee = invoice.SalesEmployeeName ?? await db.Users
            .Where(x => x.Id == userId).Select(x => x.DisplayName).SingleAsync(ct);
        var document = new FiscalDocument
        {
            SalesInvoiceId = invoice.Id, DocumentNumber = invoice.InvoiceNumber,
            InvoiceType = type, EgsId = "Local-Phase1", State = FiscalSubmissionState.PhaseOneArchived,
            CreatedById = userId,
            Environment = "Phase1"
        };
        // The counter row is created on first use and incremented in memory; the new value is
        // stored only when the caller saves the context.
        var counter = await db.DocumentSequences.SingleOrDefaultAsync(x => x.Name == "FiscalCounter", ct);
        if (counter is null) { counter = new DocumentSequence { Name = "FiscalCounter" }; db.DocumentSequences.Add(counter); }
        document.InvoiceCounter = ++counter.CurrentValue;
        // A QR encoding failure aborts issuance before the document is added.
        document.QrPayload = PhaseOneQr.Encode(seller.NameAr, seller.VatNumber,
            invoice.InvoiceDateUtc, invoice.GrandTotal, invoice.TaxTotal);
        // The installment joins only the receipt's payment list; invoice.Payments itself is left
        // unchanged.
        var payments = invoice.Payments
            .Select(x => new SalePaymentInput(x.Method, x.Amount, x.Reference)).ToList();
        if (installment is not null) payments.Add(installment);
        // The receipt embeds the QR payload and the new document's Uuid, so the snapshot matches
        // the stored document.
        var receipt = new SaleReceipt(invoice.InvoiceNumber, invoice.InvoiceDateUtc,
            invoice.Customer?.Name, employee,
            invoice.Lines.Select(InvoiceLineDisplay.Receipt).ToList(),
            invoice.Subtotal, invoice.DiscountTotal, invoice.TaxTotal,
            invoice.GrandTotal, payments, invoice.Notes, invoice.OrderNumber,
            new FiscalReceipt(type, document.QrPayload, seller, buyer?.VatNumber,
                invoice.Customer?.Address, document.Uuid, buyer, invoice.SupplyDate,
                invoice.IsExport),
            OrderType: invoice.OrderType, DiningLabel: invoice.DiningLabel);
        document.SellerSnapshotJson = JsonSerializer.Serialize(seller);
        document.ReceiptSnapshotJson = JsonSerializer.Serialize(receipt);
        // Hashes the exact JSON string that is stored, as uppercase hex; re-serialising the
        // receipt differently would not reproduce this hash.
        document.SnapshotSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.ReceiptSnapshotJson)));

        // Only added to the context; the caller's SaveChanges persists it together with the
        // counter.
        db.FiscalDocuments.Add(document);
        return document;
    }

    private async Task<FiscalDocument> IssuePhaseTwoAsync(SalesInvoice invoice, TaxInvoiceType type, Guid userId,
        IReadOnlyDictionary<string, string> settings, CancellationToken ct,
        SalePaymentInput? installment)
    {
        // Checked before the unit is opened, so an export misuse fails without touching the unit.
        if (invoice.IsExport && type == TaxInvoiceType.Simplified)
            throw new InvalidOperationException("التصدير يتطلب الفاتورة القياسية للشركات / Export requires a standard invoice");
        // Opens a unit for this invoice type for a new document, unlike the readiness probe;
        // it is disposed when the method returns.
        using var unit = FiscalPhaseTwo.OpenUnit(settings, units, type, newDocument: true);
        // Because && binds tighter than ||, this rejects a missing customer or a customer whose
        // Address and Street are both blank; either one is enough.
        if (type == TaxInvoiceType.Standard &&
            (invoice.Customer is null || string.IsNullOrWhiteSpace(invoice.Customer.Address) &&
             string.IsNullOrWhiteSpace(invoice.Customer.Street)))
            throw new ArgumentException("الفاتورة الضريبية القياسية تتطلب اسم العميل وعنوانه الوطني / Standard invoice requires customer and national address");
        if (type == TaxInvoiceType.Standard && !string.IsNullOrWhiteSpace(invoice.Customer?.TaxNumber) &&
            !Regex.IsMatch(invoice.Customer.TaxNumber, "^3[0-9]{13}3$"))
            throw new ArgumentException("رقم العميل الضريبي غير صحيح / Invalid buyer VAT number");
        foreach (var line in invoice.Lines)
            TaxPolicy.Validate(TaxPolicy.Resolve(line.TaxCategory, line.TaxRate,
                line.TaxReasonCode, line.TaxReasonText));
        // Seller details come from the unit's seller combined with the settings, not from the
        // Company.* rows alone.
        var seller = FiscalPhaseTwo.Seller(unit.Seller, settings);
        var customer = invoice.Customer;
        var buyer = customer is null ? null : new BuyerSnapshot(customer.Name, customer.NameEn,
            invoice.IsExport ? null : customer.TaxNumber, customer.Address ?? "", customer.Street ?? "",
            customer.Building ?? "", customer.District ?? "", customer.City ?? "", customer.PostalCode ?? "",
            customer.Country, customer.OtherIdType ?? (string.IsNullOrWhiteSpace(customer.CommercialRegistration) ? null : "CRN"),
            customer.OtherId ?? customer.CommercialRegistration);
        var employee = invoice.SalesEmployeeName ?? await db.Users
            .Where(x => x.Id == userId).Select(x => x.DisplayName).SingleAsync(ct);
        var payments = invoice.Payments
            .Select(x => new SalePaymentInput(x.Method, x.Amount, x.Reference)).ToList();
        if (installment is not null) payments.Add(installment);
        // The QR field is left empty and a fresh Guid is used, since the unit's sealing step
        // produces the final document.
        var receipt = new SaleReceipt(invoice.InvoiceNumber, invoice.InvoiceDateUtc,
            invoice.Customer?.Name, employee,
            invoice.Lines.Select(InvoiceLineDisplay.Receipt).ToList(),
            invoice.Subtotal, invoice.DiscountTotal, invoice.TaxTotal,
            invoice.GrandTotal, payments, invoice.Notes, invoice.OrderNumber,
            new FiscalReceipt(type, "", seller, buyer?.VatNumber, buyer?.Address,
                Guid.NewGuid(), buyer, invoice.SupplyDate, invoice.IsExport),
            OrderType: invoice.OrderType, DiningLabel: invoice.DiningLabel);
        // Unlike Phase 1, the document comes back from SealAsync rather than being built and added
        // here.
        return await FiscalPhaseTwo.SealAsync(db, unit!, receipt, invoice.Id, creditNoteId: null, userId: userId, ct: ct);
    }
}
