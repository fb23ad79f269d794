/*
 * Declares the data a receipt is built from. Row records describe one printable line with optional
 * cells, QR, image or parts, and Item and Option hold line-item and option data. Facts gathers a
 * SaleReceipt with its print options, layout settings and language into one object. It picks
 * Arabic or English labels, formats money through the shared Cur helper, and works out the date,
 * party label, QR payload and quantity totals from the receipt each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal static partial class AndroidReceipt
{
    private sealed partial record Row
    {
        public string Text { get; init; }
        public double Size { get; init; }
        public bool Bold { get; init; }
        public Align Align { get; init; }
        public Decoration Decoration { get; init; }
        public IReadOnlyList<Cell>? Cells { get; init; }
        public bool Shaded { get; init; }
        public string? Qr { get; init; }
        public bool CellBorders { get; init; }
        public string? Key { get; init; }
        public string? Image { get; init; }
        public double ImageWidth { get; init; }
        public string? Role { get; init; }
        public bool Inverted { get; init; }
        public int? Frame { get; init; }
        public IReadOnlyList<Part>? Parts { get; init; }
        public bool Dotted { get; init; }
    }

    private sealed record Item(
        string Name,
        string NameEn,
        List<string> Extras,
        string Code,
        IReadOnlyList<string> Serials,
        string UnitName,
        string UnitCode,
        decimal Quantity,
        decimal UnitPrice,
        decimal Total,
        decimal Discount,
        string Note);

    private sealed record Option(Guid Id, string NameAr, string NameEn, decimal Price);

    /// <summary>
    /// The required members must be set in the object initializer; the lists start empty and are
    /// filled by callers after construction.
    /// </summary>
    private sealed class Facts
    {
        internal required SaleReceipt R { get; init; }
        internal required ReceiptPrintOptions O { get; init; }
        internal required ReceiptLayoutSettings L { get; init; }
        internal required bool English { get; init; }
        internal required HashSet<string> Fields { get; init; }
        internal bool Fiscal => R.Fiscal is not null;
        internal bool Tax { get; init; }

        internal IReadOnlyList<(string Text, bool Bold)> Branch { get; init; } = Array.Empty<(string, bool)>();
        internal List<string> Notices { get; } = new();
        internal List<Item> Items { get; } = new();
        internal List<(string Label, string Value, string Secondary)> Totals { get; } = new();
        internal List<(string Label, string Value, bool Refund)> Payments { get; } = new();

        /// <summary>
        /// Returns the second argument when English is true, otherwise the first.
        /// </summary>
        internal string T(string ar, string en) => English ? en : ar;

        internal string Cur(decimal value) => AndroidReceipt.Cur(value, O);

        internal string? Seller { get; init; }
        internal string? SellerEn { get; init; }
        internal string? Address { get; init; }
        internal string? Phone { get; init; }
        internal string? Cr { get; init; }
        internal string? Vat { get; init; }
        internal required string Title { get; init; }
        /// <summary>
        /// Converts InvoiceDateUtc through BusinessPeriod.Local and formats it with the invariant
        /// culture, so digits and separators stay the same in either language.
        /// </summary>
        internal string Date =>
            SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(R.InvoiceDateUtc).ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Only PurchaseInvoice and PurchaseReturn get the supplier label; every other kind,
        /// including an unknown one, gets the customer label.
        /// </summary>
        internal string Party => (R.DocumentKind is "PurchaseInvoice" or "PurchaseReturn") ? T("المورد: ", "Supplier: ") : T("العميل: ", "Customer: ");
        internal string? Customer { get; init; }
        internal string? Cashier { get; init; }
        internal string? Order { get; init; }
        internal string? OrderType { get; init; }
        internal (string Label, string Value) Grand { get; init; }
        internal string? Footer { get; init; }
        internal string? Policy { get; init; }
        /// <summary>
        /// An empty payload counts as missing, so null means there is no QR to print.
        /// </summary>
        internal string? Qr => R.Fiscal?.QrPayload is { Length: > 0 } q ? q : null;
        /// <summary>
        /// Sums quantities rather than counting lines: two lines of 1.5 and 2 give a Count of 3.5,
        /// while Lines gives 2.
        /// </summary>
        internal decimal Count => R.Lines.Sum(x => x.Quantity);
        internal int Lines => R.Lines.Count;
    }
}
