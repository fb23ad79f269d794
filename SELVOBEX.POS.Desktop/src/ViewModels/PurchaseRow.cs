/*
 * The shape of a purchase grid row as the saved column layouts know it. TableAlignment recognises
 * the purchases grid's last-purchase column by this property name when it moves widths saved
 * before that column existed.
 */
namespace SELVOBEX.POS.Desktop.ViewModels;

internal sealed record PurchaseRow(decimal? LastPurchasePrice);
