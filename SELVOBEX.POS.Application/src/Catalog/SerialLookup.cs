using System;

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>
/// Identifies a serial ready for a stock lookup: the product it belongs to, the
/// warehouse the lookup is resolving against, its scanned number, and whether it
/// can be sold.
/// </summary>
public sealed record SerialLookup(
    Guid ProductId,
    Guid WarehouseId,
    string Number,
    bool Available);
