/*
 * Appends the optional fields of a receipt line to its printed name: the unit it was sold in,
 * the serial numbers of tracked devices and the line note, each as the print options allow. A
 * tax invoice keeps the unit of any line sold in another unit than the base one, whatever the
 * options say, because the unit is part of the invoiced quantity.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal static class ReceiptItemFields
{
    /// <summary>True for a fiscal receipt with at least one line sold in a non-base unit.</summary>
    internal static bool KeepsUnit(SaleReceipt receipt) =>
        receipt.Fiscal is not null && receipt.Lines.Any(x => x.UnitSnapshot is not null);

    /// <summary>One serial number as printed: trimmed, with its label.</summary>
    internal static string Serial(string number) => "S/N " + number.Trim();

    internal static string Append(string name, ReceiptLine line, ReceiptPrintOptions options, bool english, bool keepUnit)
    {
        var text = name;
        var unit = line.UnitSnapshot?.Name ?? line.UnitCode;
        if ((options.ShowUnit || keepUnit) && line.UnitSnapshot is not null && !string.IsNullOrWhiteSpace(unit))
            text += " (" + unit + ")";
        if (options.ShowSerialNumbers && line.SerialNumbers is { Count: > 0 } serials)
            text += "\n" + string.Join("\n", serials.Select(Serial));
        if (options.ShowItemNotes && !string.IsNullOrWhiteSpace(line.LineNote) && !text.Contains(line.LineNote, StringComparison.Ordinal))
            text += "\n" + (english ? "Note: " : "ملاحظة: ") + line.LineNote.Trim();
        return text;
    }
}
