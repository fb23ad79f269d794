/*
 * Defines the records for paging the fiscal invoice log and the rules that check a seller's
 * tax-invoicing setup. Validate reads the mode and a string map of company fields. It gathers
 * every problem into a list instead of stopping at the first one, and returns that list.
 * FiscalSetupException carries such a list to the screen.
 */
using System;
using System.Collections.Generic;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// Every member has a default, so new FiscalLogFilter() asks for Page 0 with 50 rows and no state,
/// search or date limits.
/// </summary>
public sealed record FiscalLogFilter(
    string? State = null,
    string? Search = null,
    DateTime? From = null,
    DateTime? To = null,
    int Page = 0,
    int PageSize = 50);

public sealed record FiscalLogItem(
    Guid Id,
    string Number,
    string Kind,
    long Icv,
    string State,
    DateTime IssuedAtUtc,
    DateTime? AcceptedAtUtc,
    string Environment,
    bool Corrected);

public sealed record FiscalLogPage(IReadOnlyList<FiscalLogItem> Rows, int Total);

/// <summary>
/// Company is keyed by field names such as Name, TaxNumber, Building and PostalCode. Validate reads
/// only those keys and never reads IntegrationDueDate.
/// </summary>
public sealed record FiscalSetupInput(
    string Mode,
    IReadOnlyDictionary<string, string> Company,
    DateTime? IntegrationDueDate);

/// <summary>
/// One actionable problem with a single setup field; the Arabic text is the
/// sentence a cashier reads on screen, with the English alongside.
/// </summary>
public sealed record FiscalFieldIssue(string Field, string Arabic, string English);

/// <summary>
/// Raised when saving the setup would leave the seller profile unable to
/// build a valid invoice; the field/message pairs are shown beside the inputs.
/// </summary>
public sealed class FiscalSetupException : ArgumentException
{
    public FiscalSetupException(IReadOnlyList<FiscalFieldIssue> issues)
        : base("Fiscal setup fields need review")
    {
        Issues = issues;
    }

    public IReadOnlyList<FiscalFieldIssue> Issues { get; }
}

/// <summary>
/// Plain-language rules for the seller profile. Rejecting a value while the
/// mode is saved would otherwise block the merchant with a schema-like name;
/// instead the screen shows the reason next to the input the cashier edited.
/// </summary>
public static class FiscalSetupValidation
{
    /// <summary>
    /// An empty IdentifierScheme is treated as CRN before this list is checked.
    /// </summary>
    public static readonly string[] IdentifierSchemes = ["CRN", "MOM", "MLS", "700", "SAG", "OTH"];

    /// <summary>
    /// Conservative rules, not the full ZATCA validator. The CRN and the
    /// 15-digit VAT number are disjoint identifiers; merchants type one into
    /// the other's box, and the seller block would then carry a wrong number.
    /// </summary>
    public static IReadOnlyList<FiscalFieldIssue> Validate(FiscalSetupInput input)
    {
        // Each check appends here instead of returning, so one save can report several fields, and
        // the same field more than once.
        var issues = new List<FiscalFieldIssue>();

        // A missing key or a null value becomes an empty string, and trimming makes a value of
        // only spaces count as empty.
        string V(string key) => input.Company.GetValueOrDefault(key)?.Trim() ?? "";

        void Error(string field, string ar, string en) => issues.Add(new FiscalFieldIssue(field, ar, en));

        // The match is exact and case-sensitive. A value such as "phase2" is reported here and
        // then counts as not fiscal in every later check.
        if (input.Mode is not ("Disabled" or "Phase1" or "Phase2"))
            Error("Mode", "اختر وضع الفوترة من القائمة.", "Select an invoicing mode from the list.");

        var fiscal = input.Mode is "Phase1" or "Phase2";
        if (fiscal && V("Name").Length == 0)
            Error("Name", "أدخل اسم المنشأة كما في التسجيل الضريبي.", "Enter the legal seller name from the VAT registration.");

        // The invoice QR code carries this name, and that field is bounded
        // at 255 bytes. Arabic letters take more than one byte each in UTF-8,
        // so the count in UTF-8 is the figure that binds.
        if (System.Text.Encoding.UTF8.GetByteCount(V("Name")) > 255)
            Error("Name", "اسم المنشأة طويل جدًا لرمز الفاتورة؛ الحد 255 بايت.", "Seller name exceeds the QR limit of 255 UTF-8 bytes.");

        // Outside Phase1 and Phase2 an empty VAT number is accepted, but a typed one must still
        // match. "300000000000003" passes, while a ten-digit registration number fails on length.
        if (fiscal || V("TaxNumber").Length > 0)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(V("TaxNumber"), "^3[0-9]{13}3$"))
                Error("TaxNumber",
                    "الرقم الضريبي 15 رقمًا إنجليزيًا، يبدأ وينتهي بالرقم 3. لا تكتب السجل التجاري هنا.",
                    "VAT number must contain 15 ASCII digits, starting and ending with 3. This is not the commercial registration.");
        }

        if (fiscal && V("Address").Length == 0)
            Error("Address", "أدخل عنوان المنشأة الذي سيظهر على الفاتورة.", "Enter the seller address to display on invoices.");

        var scheme = V("IdentifierScheme");
        if (scheme.Length == 0) scheme = "CRN";
        if (!IdentifierSchemes.Contains(scheme))
            Error("IdentifierScheme", "اختر نوع المعرف من القائمة؛ لا تكتب رمزًا غير معتمد.", "Choose an identifier type from the list.");

        // This is checked only when filled. Under CRN with no Identifier, "1010-123" is reported
        // here and again under Identifier.
        if (V("CommercialRegistration").Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(V("CommercialRegistration"), "^[0-9]+$"))
            Error("CommercialRegistration", "اكتب رقم السجل التجاري فقط، دون مسافات أو شرطات.", "Enter commercial registration digits only, without spaces or dashes.");

        var identifier = V("Identifier");
        // Under CRN with no explicit identifier, the commercial registration number becomes the
        // identifier for the checks that follow.
        if (identifier.Length == 0 && scheme == "CRN")
            identifier = V("CommercialRegistration");

        if (identifier.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(identifier, "^[a-zA-Z0-9]+$"))
            Error("Identifier", "المعرف يقبل أرقامًا وحروفًا إنجليزية فقط، دون مسافات أو شرطات.", "The identifier accepts ASCII letters and digits only, without spaces or dashes.");

        // Phase 2 also needs a structured address and an identifier. Phase 1 only requires the
        // name, VAT number and free-text address checked above.
        if (input.Mode == "Phase2")
        {
            foreach (var field in new[] { "Street", "District", "City" })
            {
                if (V(field).Length == 0)
                    Error(field, "هذا الحقل مطلوب لإعداد العنوان المنظم للمرحلة الثانية.", "This field is required for the Phase 2 structured address.");
            }

            // Under CRN the issue is attached to CommercialRegistration, because filling that box
            // alone satisfies the fallback above.
            if (identifier.Length == 0)
                Error(scheme == "CRN" ? "CommercialRegistration" : "Identifier",
                    scheme == "CRN"
                        ? "أدخل السجل التجاري أو رقم معرف البائع لنوع السجل التجاري."
                        : "أدخل رقم الرخصة أو المعرف الموافق للنوع المختار.",
                    "Enter the seller identifier matching the selected type.");
        }

        // In Phase 2 an empty building number fails the four-digit pattern, so it is reported as
        // required. In other modes only a filled value is checked, and the postal code below
        // follows the same rule with five digits.
        if (input.Mode == "Phase2" || V("Building").Length > 0)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(V("Building"), "^[0-9]{4}$"))
                Error("Building", "رقم المبنى أربع خانات كما في العنوان الوطني.", "Building number must contain four digits from the national address.");
        }

        if (input.Mode == "Phase2" || V("PostalCode").Length > 0)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(V("PostalCode"), "^[0-9]{5}$"))
                Error("PostalCode", "الرمز البريدي خمس خانات كما في العنوان الوطني.", "Postal code must contain five digits from the national address.");
        }

        return issues;
    }
}
