/*
 * The identity of one e-invoicing unit (EGS) as it goes into its certificate request: the unit's
 * UUID and common name, the taxpayer's legal name, VAT number and branch, the unit's address and
 * business category, and the invoice types it issues ("1100" standard and simplified, "1000"
 * standard only, "0100" simplified only). Validate refuses anything the request or the sample
 * invoices could not carry.
 */
namespace SELVOBEX.POS.Zatca;

public sealed record ZatcaUnitProfile(
    string UnitId,
    string CommonName,
    string LegalName,
    string Vat,
    string Branch,
    string Location,
    string Industry,
    string InvoiceType)
{
    public void Validate()
    {
        if (!Guid.TryParseExact(UnitId, "D", out _))
            throw new ArgumentException("معرف الوحدة غير صالح / Invalid unit id");
        if (!ZatcaIds.IsVat(Vat))
            throw new ArgumentException("الرقم الضريبي15رقمًا يبدأ وينتهي بـ3 / VAT number must be 15 digits starting and ending with 3");
        if (InvoiceType is not ("0100" or "1000" or "1100"))
            throw new ArgumentException("Invalid invoice type");
        // Each text is one line of at most 200 characters; the CSR carries them as they are.
        if (new[] { CommonName, LegalName, Branch, Location, Industry }.Any(x => string.IsNullOrWhiteSpace(x) ||
                x.Length > 200 || x.Any(char.IsControl)))
            throw new ArgumentException("أكمل اسم المنشأة والفرع والعنوان والنشاط / Complete the legal name, branch, address and activity");
    }
}
