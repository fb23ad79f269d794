/*
 * Writes one audit-log row when a protected read happens (a product movement sheet is opened,
 * purchase prices are read). The row is saved at once, before the data is queried, so the read is
 * recorded even if the query later fails. AuditEvents holds the action names these rows use.
 */
using SELVOBEX.POS.Domain.Auditing;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Action names of audited reads.</summary>
internal static class AuditEvents
{
    internal const string ProductMovementOpened = "Product.MovementOpened";
    internal const string PurchasePriceRead = "Product.PurchasePriceRead";
}

internal static class AuditBridge
{
    /// <summary>Adds and saves an audit row for a read by <paramref name="userId"/>; the detail
    /// text (a product id, a count) is stored as the new-values snapshot.</summary>
    internal static async Task RecordReadAsync(PosDbContext db, Guid? userId, string action, string detail,
        CancellationToken ct = default)
    {
        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId, CreatedById = userId, Action = action, EntityName = "Read",
            NewValuesJson = System.Text.Json.JsonSerializer.Serialize(new { Detail = detail }),
            DeviceName = db.OperationSource?.TerminalName ?? Environment.MachineName,
        });
        await db.SaveChangesAsync(ct);
    }
}
