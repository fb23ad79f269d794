/*
 * Defines the records a receipt renderer reads, plus helpers for fiscal timestamps and the Phase-1
 * QR. FiscalTime turns any DateTime into UTC and then adds three hours for Riyadh time. PhaseOneQr
 * uses that result to build the timestamp field, writes five tag-length-value fields and
 * base64-encodes the bytes. Matches encodes the invoice both ways, so a stored QR in either time
 * form is accepted.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>Buyer identity for a B2B tax invoice. Optional: a simplified (B2C) invoice omits it.</summary>
public sealed record BuyerSnapshot(
    string Name,
    string NameEn,
    string VatNumber,
    string Address,
    string Street,
    string Building,
    string District,
    string City,
    string PostalCode,
    string Country,
    string OtherIdType,
    string OtherId);

/// <summary>
/// The invoice data a receipt renderer needs. Derived from the receipt so the same snapshot that was
/// stamped on it cannot drift between the screen and the printout.
/// </summary>
public sealed record FiscalReceipt(
    TaxInvoiceType Type,
    string QrPayload,
    SellerSnapshot Seller,
    string BuyerVatNumber,
    string BuyerAddress,
    Guid Uuid,
    BuyerSnapshot? Buyer = null,
    DateTime? SupplyDate = null,
    bool IsExport = false,
    string? Environment = null)
{
    /// <summary>
    /// Marked JsonIgnore, so System.Text.Json leaves this flag out of serialized receipts; it can
    /// only be set when the record is created.
    /// </summary>
    [JsonIgnore] public bool AwaitingClearance { get; init; }
}

/// <summary>What still has to be configured before fiscal sales can be recorded.</summary>
public sealed record FiscalReadiness(string Mode, bool PhaseOneReady, bool PhaseTwoReady,
    IReadOnlyList<string> Issues);

/// <summary>
/// Saudi business time. The platform runs in UTC, the locality does not, and a fiscal date that is
/// three hours off the displayed time is a mismatch the customer and the tax authority will hit.
/// </summary>
public static class FiscalTime
{
    /// <summary>UTC+03:00, no daylight saving.</summary>
    public static readonly TimeSpan Riyadh = TimeSpan.FromHours(3);

    /// <summary>
    /// Utc-kind input keeps its ticks unchanged; only Local values have their clock time moved
    /// before being relabelled.
    /// </summary>
    public static DateTime Utc(DateTime value) => value.Kind == DateTimeKind.Local
        ? value.ToUniversalTime()
        // A zone-less value is taken to already be UTC rather than shifted.
        : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>UTC to Riyadh.</summary>
    public static DateTime Local(DateTime utc) => DateTime.SpecifyKind(Utc(utc) + Riyadh, DateTimeKind.Unspecified);
}

/// <summary>
/// The Saudi Phase-1 QR is a TLV stream, not free text. Each field is a tag byte, a length byte and the
/// value: seller, VAT number, invoice timestamp, total, VAT. The result is the base64 string of that stream.
/// </summary>
public static class PhaseOneQr
{
    // - UTC (legacy): what every QR issued before the Riyadh-time fix carries, so they stay valid.
    // - Local (Riyadh, +03:00): the current representation, matching the invoice time shown on screen.
    public static string Encode(string seller, string vat, DateTime utc, decimal total, decimal tax)
        => Encode(seller, vat, utc, total, tax, legacyUtc: false);

    /// <summary>Whether a stored QR encodes the given invoice in either its current or legacy rendering.</summary>
    public static bool Matches(string qr, string seller, string vat, DateTime utc, decimal total, decimal tax)
        => qr == Encode(seller, vat, utc, total, tax, legacyUtc: false)
           || qr == Encode(seller, vat, utc, total, tax, legacyUtc: true);

    /// <summary>
    /// Both public entry points end here; legacyUtc changes only the timestamp field, and every
    /// other field is encoded identically, which is what lets Matches compare whole strings.
    /// </summary>
    static string Encode(string seller, string vat, DateTime utc, decimal total, decimal tax, bool legacyUtc)
    {
        // The VAT number must be exactly fifteen digits that begin and end with 3.
        if (string.IsNullOrWhiteSpace(seller) || !Regex.IsMatch(vat, @"^3[0-9]{13}3$"))
            throw new ArgumentException("اسم البائع والرقم الضريبي الصحيح مطلوبان / Valid seller name and VAT number required");
        // For example, total 115 with tax 15 passes, while tax 120 against total 100 throws.
        if (total < 0 || tax < 0 || tax > total) throw new ArgumentException("Invalid VAT amounts");
        // For an input of 09:30:00 UTC, the legacy form is "…T09:30:00Z" and the local form is
        // "…T12:30:00" with no zone suffix.
        var timestamp = legacyUtc
            ? FiscalTime.Utc(utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            : FiscalTime.Local(utc).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        // Amounts are always written with two decimals and a dot, regardless of the machine
        // culture, so 115 becomes "115.00".
        var values = new[] { seller, vat, timestamp, total.ToString("0.00", CultureInfo.InvariantCulture), tax.ToString("0.00", CultureInfo.InvariantCulture) };
        using var ms = new MemoryStream();
        for (var i = 0; i < values.Length; i++)
        {
            var bytes = Encoding.UTF8.GetBytes(values[i]);
            // The limit is counted in UTF-8 bytes because the length must fit in one byte, so an
            // Arabic seller name reaches it at far fewer characters.
            if (bytes.Length > 255) throw new ArgumentException("QR field exceeds TLV limit");
            // Tags 1 to 5 follow the order of the values array, so reordering that array changes
            // the meaning of every field.
            ms.WriteByte((byte)(i + 1));
            ms.WriteByte((byte)bytes.Length);
            ms.Write(bytes);
        }
        return Convert.ToBase64String(ms.ToArray());
    }
}
