/*
 * Private nested enums, usable only from code inside AndroidReceipt.
 */
namespace SELVOBEX.POS.Desktop;
internal static partial class AndroidReceipt
{
    private enum Align { Start, Center, End }

    private enum Decoration { None, Box, Lines, Rule, Heavy, Double, Dashed, Separator, DoubleBox, Top, Bottom, Band }
}
