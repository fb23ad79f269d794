using System.Text.Json.Serialization;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Application.Finance;

/// <summary>Resumen persistido de un ingreso, egreso o documento de crédito.</summary>
public sealed record DocumentSummary(Guid Id, bool Purchase, string Number, DateTime Date, string Party, decimal Total, decimal Paid, decimal Due);

/// <summary>Detalle de un artículo ya registrado en un documento.</summary>
public sealed record DocumentLine(
    Guid Id,
    string Name,
    decimal Quantity,
    decimal Price,
    decimal Discount,
    decimal TaxRate,
    decimal Tax = 0m,
    decimal Total = 0m)
{
    /// <summary>Todos los códigos EAN/UPC del mismo producto, incluido el código primario, usados para resolver una lectura.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? LookupBarcodes { get; init; }

    /// <summary>Fotografía de la unidad de venta congelada al momento de registrar.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductUnitSnapshot? UnitSnapshot { get; init; }

    /// <summary>Todos los Identificador Único de la línea; vacío cuando la línea no tiene serie.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }

    /// <summary>Números de serie de la línea que aún pueden devolverse.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ReturnableSerialNumbers { get; init; }

    /// <summary>Indica si la línea registró Identificador Único.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool TracksSerialNumbers { get; init; }

    /// <summary>Total devuelto oficialmente de esta línea.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal ReturnedQuantity { get; init; }

    /// <summary>Devuelto fuera del sistema, mantenido separado para no alterar el stock.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal UnregisteredReturnQuantity { get; init; }
}

/// <summary>Detalle completo y solo lectura de un documento persistido.</summary>
public sealed record DocumentDetails(DocumentSummary Header, IReadOnlyList<DocumentLine> Lines, string Notes, decimal Subtotal = 0m, decimal DiscountTotal = 0m, decimal TaxTotal = 0m, string SupplierInvoiceNumber = null)
{
    /// <summary>Memo interno opcional del documento.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string InternalMemo { get; init; }

    /// <summary>Indica que el documento usa documentos de corrección independientes en lugar de mutar el original.</summary>
    /// <remarks>Solo se serializa en <c>true</c>.</remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UsesIndependentPurchaseCorrections { get; init; }
}
