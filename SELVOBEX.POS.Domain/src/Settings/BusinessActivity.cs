/*
 * The company's business activity (setting Company.ActivityType). Restaurants, cafés and bakeries
 * use dine-in/takeaway order types and table labels; shops do not. Telecom and electronics shops
 * track devices by serial number by default (setting Serial.Enabled). "Unspecified" keeps the
 * current settings, so dining stays allowed while no activity is chosen.
 */
namespace SELVOBEX.POS.Domain.Settings;

public static class BusinessActivity
{
    public const string Unspecified = "Unspecified";
    /// The setting an activity's serial-tracking default is written to.
    public const string TrackingKey = "Serial.Enabled";

    public sealed record Choice(string Code, string Arabic, string English, bool Dining, bool TracksDevices)
    {
        /// The stored value; the same as Code.
        public string Value => Code;
    }

    public static readonly IReadOnlyList<Choice> Choices =
    [
        new(Unspecified, "غير محدد", "Unspecified", true, false),
        new("Retail", "محل تجاري", "Retail shop", false, false),
        new("Supermarket", "سوبرماركت", "Supermarket", false, false),
        new("Restaurant", "مطعم", "Restaurant", true, false),
        new("Cafe", "مقهى", "Café", true, false),
        new("Bakery", "مخبز", "Bakery", true, false),
        new("Telecom", "اتصالات", "Telecom", false, true),
        new("Electronics", "إلكترونيات", "Electronics", false, true),
        new("Pharmacy", "صيدلية", "Pharmacy", false, false),
        new("Services", "خدمات", "Services", false, false),
    ];

    static Choice? Find(string? code)
        => Choices.FirstOrDefault(x => string.Equals(x.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static bool IsValid(string? code) => Find(code) is not null;

    /// No stored activity counts as Unspecified, which allows dining.
    public static bool AllowsDining(string? code)
        => string.IsNullOrWhiteSpace(code) || (Find(code)?.Dining ?? false);

    public static bool TracksDevicesByDefault(string? code) => Find(code)?.TracksDevices ?? false;

    /// Display name in Arabic or English; an unknown code is shown as stored.
    public static string Name(string? code, bool english)
        => Find(string.IsNullOrWhiteSpace(code) ? Unspecified : code) is { } choice
            ? english ? choice.English : choice.Arabic
            : code ?? string.Empty;
}

/// How a paid receipt is printed: preview first, print then preview, or print only.
public static class ReceiptPrintFlow
{
    public const string PreviewFirst = "PreviewFirst";
    public const string DirectThenPreview = "DirectThenPreview";
    public const string DirectOnly = "DirectOnly";

    /// A stored Print.ReceiptFlow wins; without one, the older Print.ShowDialog flag decides
    /// (dialog on = PreviewFirst, off = DirectOnly).
    public static string Resolve(string? stored, bool legacyShowDialog)
        => stored?.Trim() switch
        {
            PreviewFirst => PreviewFirst,
            DirectThenPreview => DirectThenPreview,
            DirectOnly => DirectOnly,
            _ => legacyShowDialog ? PreviewFirst : DirectOnly,
        };
}
