/*
 * Reading a template's stored layout: Decode lays the JSON saved on a printer route or a thermal
 * design over the template's preset, so keys the JSON lacks keep the preset value, and Effective
 * lists the sections the FIELDS text turns on.
 */
using System.Text.Json.Nodes;

namespace SELVOBEX.POS.Desktop;

internal sealed partial record ReceiptLayoutSettings
{
    private static readonly JsonSerializerOptions CodecOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Empty, malformed or non-object JSON gives the preset itself. Example: "{}" with template
    /// "LARGE" gives the LARGE preset; {"ItemSize":20} changes only the item size.
    /// </summary>
    internal static ReceiptLayoutSettings Decode(string? json, string template)
    {
        var preset = Defaults(template);
        if (string.IsNullOrWhiteSpace(json)) return preset;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject stored) return preset;
            var merged = JsonSerializer.SerializeToNode(preset, CodecOptions)!.AsObject();
            foreach (var (key, value) in stored)
            {
                // Stored keys may differ in case from the property names; the preset's key is
                // replaced so one value per property remains.
                var existing = merged.Select(x => x.Key).FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)) ?? key;
                merged[existing] = value?.DeepClone();
            }
            var layout = merged.Deserialize<ReceiptLayoutSettings>(CodecOptions) ?? preset;
            return string.IsNullOrWhiteSpace(layout.Fields) ? layout with { Fields = DefaultFields } : layout;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return preset;
        }
    }

    /// <summary>
    /// The FIELDS entries, trimmed and upper-cased, limited to the known names; a fresh set each
    /// call so callers may remove from it.
    /// </summary>
    internal HashSet<string> Effective()
        => (Fields ?? DefaultFields).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToUpperInvariant()).Where(x => AllFields.Contains(x)).ToHashSet();
}
