/*
 * The QR text printed on a simplified invoice. A unit-signed invoice already carries its QR (the
 * nine-tag payload ZatcaSigner built), and that payload is used as it is. An invoice without one
 * gets the basic five-tag TLV: seller name, VAT number, issue time in Riyadh time, total with VAT
 * and VAT total, each a tag byte, a length byte and UTF-8 text, all in base64.
 */
using System.Globalization;
using System.Text;

namespace SELVOBEX.POS.Zatca;

public static class ZatcaQr
{
    private static readonly TimeSpan Riyadh = TimeSpan.FromHours(3);

    /// <summary>
    /// The issue time is taken as UTC (an unspecified kind counts as UTC) and written as
    /// yyyy-MM-ddTHH:mm:ss in Riyadh time; amounts are written with two decimals.
    /// </summary>
    public static string Build(string seller, string vat, DateTime issuedUtc, decimal total, decimal vatTotal, string? signedPayload = null)
    {
        if (!string.IsNullOrWhiteSpace(signedPayload)) return signedPayload.Trim();
        if (string.IsNullOrWhiteSpace(seller) || !ZatcaIds.IsVat(vat))
            throw new ArgumentException("اسم البائع والرقم الضريبي الصحيح مطلوبان / Valid seller name and VAT number required");
        if (total < 0 || vatTotal < 0 || vatTotal > total) throw new ArgumentException("Invalid VAT amounts");
        var utc = issuedUtc.Kind == DateTimeKind.Local ? issuedUtc.ToUniversalTime() : DateTime.SpecifyKind(issuedUtc, DateTimeKind.Utc);
        var values = new[]
        {
            seller.Trim(), vat,
            (utc + Riyadh).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            total.ToString("0.00", CultureInfo.InvariantCulture), vatTotal.ToString("0.00", CultureInfo.InvariantCulture),
        };
        using var stream = new MemoryStream();
        for (var i = 0; i < values.Length; i++)
        {
            var bytes = Encoding.UTF8.GetBytes(values[i]);
            if (bytes.Length > 255) throw new ArgumentException("QR field too long: " + (i + 1));
            stream.WriteByte((byte)(i + 1)); stream.WriteByte((byte)bytes.Length); stream.Write(bytes);
        }
        return Convert.ToBase64String(stream.ToArray());
    }
}
