using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>Propuesta de código para un producto del preview masivo.</summary>
public sealed record BarcodeProposal(
    Guid ProductId,
    string? Number,
    string Name,
    string Barcode);

/// <summary>Preview del masivo: los que se generarían (excluye los de báscula).</summary>
public sealed record BarcodeBulkPreview(
    IReadOnlyList<BarcodeProposal> Items,
    int ExcludedScaleItems);

/// <summary>Resultado de aplicar el masivo.</summary>
public sealed record BarcodeBulkResult(
    int Generated,
    int Skipped,
    IReadOnlyList<string> Errors);
