/*
 * Data tools for removing entries made by mistake. AvailableAsync tells the settings screen whether
 * the signed-in user may use a deletion tool: CleanupPolicy must pass for the permission (session
 * and stored grant, usable subscription). DeleteProductAsync removes an item that nothing refers to
 * (no sale, purchase, return, stock movement, serial or stock left) by marking it deleted and
 * writes the reason to the audit log. Once fiscal mode is or was active the context's own guard
 * refuses the deletion.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class DataCleanupService(PosDbContext db, ICurrentUser user, ILicenseService? licenses = null) : IDataCleanupService
{
    public async Task<bool> AvailableAsync(string permission, CancellationToken cancellationToken = default)
    {
        try
        {
            await CleanupPolicy.Require(db, licenses, user, permission, cancellationToken);
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    public async Task DeleteProductAsync(Guid id, string reason, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new ArgumentException("اكتب سبب الحذف / Enter the reason for the deletion");
        await CleanupPolicy.Require(db, licenses, user, "products.delete", cancellationToken);
        var actor = user.UserId!.Value;
        var product = await db.Products.SingleOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken)
            ?? throw new InvalidOperationException("الصنف غير موجود / Item not found");
        // Any document or stock history keeps the item: only an unlinked entry may be removed.
        var linked = product.CurrentQuantity != 0m
            || await db.SalesInvoiceLines.AnyAsync(x => x.ProductId == id, cancellationToken)
            || await db.PurchaseInvoiceLines.AnyAsync(x => x.ProductId == id, cancellationToken)
            || await db.InventoryMovements.AnyAsync(x => x.ProductId == id, cancellationToken)
            || await db.WarehouseMovements.AnyAsync(x => x.ProductId == id && x.QuantityChange != 0m, cancellationToken)
            || await db.ProductSerials.AnyAsync(x => x.ProductId == id, cancellationToken)
            || await db.RepairOrderParts.AnyAsync(x => x.ProductId == id, cancellationToken);
        if (linked)
            throw new InvalidOperationException("الصنف مرتبط بمستندات أو مخزون؛ أوقفه بدل حذفه / Item has documents or stock; deactivate it instead");
        product.IsDeleted = true;
        product.IsActive = false;
        product.DeletedAtUtc = DateTime.UtcNow;
        product.DeletedById = actor;
        product.UpdatedById = actor;
        db.AuditLogs.Add(new AuditLog
        {
            UserId = actor,
            CreatedById = actor,
            Action = "Product.Delete",
            EntityName = "Product",
            EntityId = id.ToString(),
            OldValuesJson = JsonSerializer.Serialize(new { product.ProductNumber, product.NameAr }),
            NewValuesJson = JsonSerializer.Serialize(new { Reason = reason.Trim() }),
            DeviceName = Environment.MachineName
        });
        await db.SaveChangesAsync(cancellationToken);
    }
}
