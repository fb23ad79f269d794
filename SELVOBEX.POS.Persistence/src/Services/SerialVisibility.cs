/*
 * Returns the receipt unchanged when the user holds the serial-view permission; otherwise returns
 * a copy with every line's serial numbers cleared.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Persistence.Services;

internal static class SerialVisibility
{
    internal static async Task<SaleReceipt> ReceiptAsync(
        PosDbContext db,
        SaleReceipt receipt,
        ICurrentUser? user,
        CancellationToken ct)
    {
        // Skips the permission query when no line has serial numbers.
        if (receipt.Lines.All(x => x.SerialNumbers is null)) return receipt;
        // A null user or null UserId counts as not allowed.
        var allowed = user?.UserId is { } userId
            && await PermissionQueries.HasPermissionAsync(db, userId, "products.serial.view", ct);
        if (allowed) return receipt;
        return receipt with
        {
            Lines = [.. receipt.Lines.Select(x => x with { SerialNumbers = null })]
        };
    }
}
