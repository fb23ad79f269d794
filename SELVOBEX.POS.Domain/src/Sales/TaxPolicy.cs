/*
 * VAT classification of a line or product under the Saudi e-invoicing rules. Categories: S
 * (standard rate), Z (zero rate), E (exempt) and O (out of scope). Z, E and O carry a VATEX reason
 * code and text; S carries none. Resolve normalises a category, rate and reason (a missing category
 * follows the rate) and, when asked, validates the result; Validate throws ArgumentException for an
 * inconsistent profile; ValidVat checks a Saudi VAT registration number.
 */
namespace SELVOBEX.POS.Domain.Sales;

public sealed record TaxProfile(string Category, decimal Rate, string? ReasonCode, string? ReasonText);

public static class TaxPolicy
{
    public const string OutOfScopeCode = "VATEX-SA-OOS";

    /// Reason codes allowed per category, with the authority's standard reason text.
    static readonly Dictionary<string, (string Category, string Text)> Reasons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VATEX-SA-29"] = ("E", "Financial services mentioned in Article 29 of the VAT Regulations"),
        ["VATEX-SA-29-7"] = ("E", "Life insurance services mentioned in Article 29 of the VAT Regulations"),
        ["VATEX-SA-30"] = ("E", "Real estate transactions mentioned in Article 30 of the VAT Regulations"),
        ["VATEX-SA-32"] = ("Z", "Export of goods"),
        ["VATEX-SA-33"] = ("Z", "Export of services"),
        ["VATEX-SA-34-1"] = ("Z", "The international transport of Goods"),
        ["VATEX-SA-34-2"] = ("Z", "International transport of passengers"),
        ["VATEX-SA-34-3"] = ("Z", "Services directly connected and incidental to a Supply of international passenger transport"),
        ["VATEX-SA-34-4"] = ("Z", "Supply of a qualifying means of transport"),
        ["VATEX-SA-34-5"] = ("Z", "Any services relating to Goods or passenger transportation, as defined in article twenty five of these Regulations"),
        ["VATEX-SA-35"] = ("Z", "Medicines and medical equipment"),
        ["VATEX-SA-36"] = ("Z", "Qualifying metals"),
        ["VATEX-SA-EDU"] = ("Z", "Private education to citizen"),
        ["VATEX-SA-HEA"] = ("Z", "Private healthcare to citizen"),
        ["VATEX-SA-MLTRY"] = ("Z", "Supply of qualified military goods"),
        // The authority leaves the out-of-scope text free; this is the default shown.
        [OutOfScopeCode] = ("O", "Not subject to VAT"),
    };

    /// A null category means rate > 0 is standard (S) and rate 0 is out of scope (O). For Z, E
    /// and O the rate becomes 0, and a blank reason text takes the code's standard text.
    public static TaxProfile Resolve(string? category, decimal rate, string? reasonCode, string? reasonText, bool validate = false)
    {
        var code = string.IsNullOrWhiteSpace(category) ? (rate > 0 ? "S" : "O") : category.Trim().ToUpperInvariant();
        TaxProfile profile;
        if (code == "S")
            profile = new(code, rate, null, null);
        else
        {
            var reason = string.IsNullOrWhiteSpace(reasonCode) ? (code == "O" ? OutOfScopeCode : null) : reasonCode.Trim().ToUpperInvariant();
            var text = string.IsNullOrWhiteSpace(reasonText)
                ? reason is not null && Reasons.TryGetValue(reason, out var known) ? known.Text : null
                : reasonText.Trim();
            profile = new(code, 0m, reason, text);
        }
        if (validate) Validate(profile);
        return profile;
    }

    public static void Validate(TaxProfile profile)
    {
        if (profile.Category is not ("S" or "Z" or "E" or "O"))
            throw new ArgumentException("فئة ضريبة غير معروفة / Unknown VAT category");
        if (profile.Category == "S")
        {
            if (profile.Rate <= 0 || profile.Rate > 100 || decimal.Round(profile.Rate, 2) != profile.Rate)
                throw new ArgumentException("الفئة القياسية تحتاج نسبة موجبة / Standard rate needs a positive rate");
            if (profile.ReasonCode is not null)
                throw new ArgumentException("الفئة القياسية بلا سبب إعفاء / Standard rate takes no exemption reason");
            return;
        }
        if (profile.Rate != 0)
            throw new ArgumentException("الصفرية والمعفاة وخارج النطاق بنسبة صفر / Zero, exempt and out-of-scope lines have a 0 rate");
        if (profile.ReasonCode is null || !Reasons.TryGetValue(profile.ReasonCode, out var reason) || reason.Category != profile.Category)
            throw new ArgumentException("سبب الإعفاء لا يطابق فئة الضريبة / Exemption reason does not match the VAT category");
        if (string.IsNullOrWhiteSpace(profile.ReasonText))
            throw new ArgumentException("نص سبب الإعفاء مطلوب / Exemption reason text is required");
    }

    /// A Saudi VAT number: 15 digits, starting and ending with 3.
    public static bool ValidVat(string? vat)
    {
        var value = vat?.Trim();
        return value is { Length: 15 } && value.All(char.IsAsciiDigit) && value[0] == '3' && value[^1] == '3';
    }
}
