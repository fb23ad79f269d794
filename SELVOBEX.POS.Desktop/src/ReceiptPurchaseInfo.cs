/*
 * Defines one immutable positional record that compares by value across all five fields.
 */
namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Paid and Due are stored independently; the record never derives one from the other.
/// </summary>
internal sealed record ReceiptPurchaseInfo(string Supplier, string SupplierVat, string SupplierInvoice, decimal Paid, decimal Due);
