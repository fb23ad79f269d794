namespace SELVOBEX.POS.Application.Catalog;

/// <summary>
/// Serial tracking settings: whether serials are tracked, whether a serial not
/// assigned to a unit may still be sold, and whether serials print on the invoice.
/// </summary>
public sealed record SerialOptions(
    bool Enabled,
    bool AllowUnassignedSales,
    bool PrintOnInvoice);
