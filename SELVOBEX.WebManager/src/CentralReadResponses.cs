/*
 * Serves either full or trimmed JSON for each request, chosen by a request header. The trimmed
 * options are built once from an embedded list that maps each type's full name to its allowed
 * properties.
 */
namespace SELVOBEX.WebManager;

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Http;
using SELVOBEX.POS.Application.Identity;

internal static class CentralReadResponses
{
    /// <summary>
    /// This is built when the class is first used, so a missing resource makes every member throw.
    /// </summary>
    private static readonly JsonSerializerOptions Legacy = CreateLegacy();

    private static JsonSerializerOptions CreateLegacy()
    {
        using var stream = typeof(CentralReadResponses).Assembly.GetManifestResourceStream(
            "SELVOBEX.WebManager.Compatibility.central-read-contract-0.10.47.json")
            ?? throw new InvalidOperationException("Legacy read contract missing");
        var shapes = JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)!;
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            // Types not in the list keep all their properties, and names are compared
            // case-sensitively with each property's JSON name.
            if (info.Type.FullName is not { } fullName || !shapes.TryGetValue(fullName, out var fields)) return;
            var include = fields.ToHashSet(StringComparer.Ordinal);
            foreach (var property in info.Properties)
            {
                if (!include.Contains(property.Name))
                    property.ShouldSerialize = static delegate { return false; };
            }
        });
        // This copies CentralRpc.Json so that only the resolver differs.
        return new JsonSerializerOptions(CentralRpc.Json) { TypeInfoResolver = resolver };
    }

    internal static bool Modern(HttpContext context) =>
        context.Request.Headers["X-SELVOBEX-Read-Schema"] == "2";

    internal static JsonSerializerOptions Json(HttpContext context) =>
        Modern(context) ? CentralRpc.Json : Legacy;

    internal static JsonElement Project(HttpContext context, JsonElement result, Type type)
    {
        if (Modern(context) || result.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ||
            type == typeof(void)) return result;
        // The result is read into the target type with the full options, then written again with
        // the trimmed ones.
        var value = JsonSerializer.Deserialize(result, type, CentralRpc.Json)!;
        return JsonSerializer.SerializeToElement(value, type, Legacy);
    }
}
