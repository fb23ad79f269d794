/*
 * The default free arrangements of a sales document: the A4 page and the thermal roll, as a new
 * free design starts with them. The designer's "default arrangement" resets a layout to one of
 * these while keeping the layout's source design.
 */
namespace SELVOBEX.POS.Desktop;

internal static class ReceiptFreeDefaults
{
    internal static ReceiptFreeLayout A4() => ReceiptDesigns.NewFree("", true).Free!;

    internal static ReceiptFreeLayout Roll() => ReceiptDesigns.NewFree("", false).Free!;
}
