/*
 * Describes one item in a warehouse transfer detail for JSON output, with optional serial numbers
 * and a serial line joined by an Arabic comma that JSON never carries.
 */
using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>
/// إحدى أصناف حركة الشحن المعروضة في تفصيل الحالة.
/// </summary>
public sealed record WarehouseTransferDetailItem(
    string ProductNumber,
    string Name,
    decimal BaseQuantity)
{
    /// <summary>
    /// When null, the property is left out of JSON, and SerialText gives an empty string.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SerialNumbers { get; init; }

    /// <summary>
    /// السلاسل مجمعة على سطر عربي لأن الشاشة أصلاً تعرض الصنف الواحد في صف واحد.
    /// </summary>
    [JsonIgnore]
    public string SerialText => string.Join("، ", SerialNumbers ?? []);
}
