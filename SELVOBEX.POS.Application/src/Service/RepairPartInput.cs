namespace SELVOBEX.POS.Application.Service;

/// <summary>A spare part attached to a repair.</summary>
public sealed record RepairPartInput(Guid ProductId, decimal Quantity, decimal UnitPrice);
