/*
 * Decides whether installment checkout and refunds may go ahead on this database context, and
 * validates provider references with their amounts. SupportsCashier gates remote cashiers on a
 * contract flag. EligibleAsync adds training, fiscal-mode and tax checks read from stored
 * settings. The Require methods turn those answers into exceptions, CheckEligibilityAsync and
 * UsabilityError turn them into messages for the sales screen, and Reference normalizes and
 * checks a reference together with its amount.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using System.Text;

namespace SELVOBEX.POS.Persistence.Services;

internal static class InstallmentPolicy
{
    /// <summary>
    /// A context with no OperationSource, or one that isn't remote, always passes; a remote one
    /// passes only when CashierInstallmentContractV1 is set.
    /// </summary>
    internal static bool SupportsCashier(PosDbContext db) =>
        db.OperationSource?.Remote != true || db.CashierInstallmentContractV1;
    internal static void RequireCashierSupport(PosDbContext db)
    { if (!SupportsCashier(db)) throw new UnauthorizedAccessException("افتح مستند التقسيط من الرئيسي أو من كاشير محدث يدعم التقسيط / Open this installment document on the main device or on an updated cashier"); }
    internal static async Task<bool> EligibleAsync(PosDbContext db, CancellationToken ct)
    {
        if (!SupportsCashier(db)) return false;
        var settings = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Tax.Enabled" || x.Key == "Company.TaxNumber" || x.Key == "Fiscal.Mode" || x.Key == "Fiscal.EverActivated" || x.Key == "Training.SessionId")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Any Training.SessionId row blocks installments, whatever its value.
        if (settings.ContainsKey("Training.SessionId"))
            return false;
        var fiscalMode = settings.GetValueOrDefault("Fiscal.Mode") ?? "Disabled";
        // A missing Fiscal.Mode counts as Disabled. In Phase1 or Phase2, tax must be "true" and
        // the company tax number must pass TaxPolicy.ValidVat.
        if (fiscalMode is "Phase1" or "Phase2")
            return string.Equals(settings.GetValueOrDefault("Tax.Enabled"), "true", StringComparison.OrdinalIgnoreCase)
                && TaxPolicy.ValidVat(settings.GetValueOrDefault("Company.TaxNumber"));
        // In Disabled mode, tax set to "false" with a non-blank tax number blocks, as does a past
        // activation or any fiscal document, counted across query filters. Any other mode returns
        // false.
        return fiscalMode == "Disabled"
            && (!string.Equals(settings.GetValueOrDefault("Tax.Enabled"), "false", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(settings.GetValueOrDefault("Company.TaxNumber")))
            && !string.Equals(settings.GetValueOrDefault("Fiscal.EverActivated"), "true", StringComparison.OrdinalIgnoreCase)
            && !await db.FiscalDocuments.IgnoreQueryFilters().AnyAsync(ct);
    }
    internal static async Task RequireEligibleAsync(PosDbContext db, CancellationToken ct)
    {
        // Runs first so a remote cashier gets the access error, not the settings error.
        RequireCashierSupport(db);
        if (!await EligibleAsync(db, ct))
            throw new InvalidOperationException("تحقق من وضع الفوترة والضريبة قبل تسجيل التقسيط أو المرتجع. التقسيط غير متاح في التدريب / Check invoicing and VAT settings before installment checkout or refunds. Installments are unavailable in training mode");
    }
    /// <summary>
    /// The same gate as RequireEligibleAsync, answered as a message: null when installment
    /// checkout may go ahead, otherwise the reason it may not.
    /// </summary>
    internal static async Task<string?> CheckEligibilityAsync(PosDbContext db, CancellationToken ct)
    {
        if (!SupportsCashier(db))
            return "افتح مستند التقسيط من الرئيسي أو من كاشير محدث يدعم التقسيط / Open this installment document on the main device or on an updated cashier";
        return await EligibleAsync(db, ct) ? null
            : "تحقق من وضع الفوترة والضريبة قبل تسجيل التقسيط أو المرتجع. التقسيط غير متاح في التدريب / Check invoicing and VAT settings before installment checkout or refunds. Installments are unavailable in training mode";
    }

    /// <summary>
    /// Why a provider cannot take installment sales, or null when it can: its receivable account
    /// must exist, be active and undeleted and be an asset account; with checkRegistration the
    /// account must also carry its ledger number.
    /// </summary>
    internal static string? UsabilityError(FinancialAccount? receivableAccount, bool checkRegistration = false)
    {
        if (receivableAccount is null)
            return "حساب مستحقات المزود غير موجود / The provider receivable account is missing";
        if (!receivableAccount.IsActive || receivableAccount.IsDeleted)
            return "حساب مستحقات المزود غير فعال / The provider receivable account is inactive";
        if (receivableAccount.Type != AccountType.Asset)
            return "حساب مستحقات المزود ليس حساب أصول / The provider receivable account is not an asset account";
        if (checkRegistration && string.IsNullOrWhiteSpace(receivableAccount.Number))
            return "حساب مستحقات المزود غير مسجل برقم / The provider receivable account has no ledger number";
        return null;
    }

    internal static (string Trimmed, string Comparison) Reference(string? value, decimal amount, bool allowEmpty = false)
    {
        // FormKC folds compatibility characters, for example a full-width digit into its ASCII
        // form. Comparison is the upper-cased copy, for case-insensitive matching.
        var trimmed = (value ?? "").Trim().Normalize(NormalizationForm.FormKC);
        var comparison = trimmed.ToUpperInvariant();
        var invalidCharacter = false;
        for (var i = 0; i < trimmed.Length && !invalidCharacter; i++)
            invalidCharacter = char.IsControl(trimmed[i]);
        // Because && binds tighter than ||, allowEmpty only excuses an empty reference, and the
        // length and control-character limits always apply. Comparison is checked separately
        // because upper-casing can lengthen a string.
        if (!allowEmpty && trimmed.Length == 0 || trimmed.Length > 100 || comparison.Length > 100 || invalidCharacter)
            throw new ArgumentException("اكتب مرجعًا من المزود حتى 100 حرف / Enter the provider reference of up to 100 characters");
        // The amount is checked even when an empty reference was allowed.
        if (amount <= 0 || amount > 999999999999m) throw new ArgumentOutOfRangeException(nameof(amount));
        CurrencyAmount.RequirePrecision(amount, nameof(amount));
        return (trimmed, comparison);
    }
}
