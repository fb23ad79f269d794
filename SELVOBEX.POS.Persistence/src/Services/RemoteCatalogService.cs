/*
 * Stores and reviews proposals to add products to the catalogue that arrive as JSON from a remote
 * source. Read validates and parses a payload. ReceiveAsync canonicalises the payload, hashes it,
 * checks the sender and stores one pending request per source and external id. ReviewAsync later
 * rejects the request, or approves it by re-reading the stored payload, checking the sender again
 * and creating the products with opening stock. Both public methods need a change tracker with no
 * pending edits. Each runs in its own transaction and clears the tracker if it fails.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.IO;
using SELVOBEX.POS.Application.Catalog;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class RemoteCatalogService
{
    /// <summary>
    /// Uses Web defaults, so names are camelCase and matched without regard to case. Disallowing
    /// unmapped members makes an unknown property fail deserialisation instead of being dropped.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    private readonly PosDbContext db;
    public RemoteCatalogService(PosDbContext db) => this.db = db;
    /// <summary>
    /// Throws InvalidDataException for any payload outside the accepted shape. It is also used on
    /// the stored canonical JSON, so approval applies the same rules again.
    /// </summary>
    public static RemoteCatalogBatch Read(string raw)
    {
        // The limit is counted in UTF-8 bytes, not characters, so multi-byte text reaches it
        // sooner.
        if (System.Text.Encoding.UTF8.GetByteCount(raw) > 131072)
            throw new InvalidDataException("Catalog proposal exceeds its limit");
        var batch = JsonSerializer.Deserialize<RemoteCatalogBatch>(raw, Json)
            ?? throw new InvalidDataException("Invalid catalog proposal");
        // A null SnapshotId becomes empty and fails the pattern, because the pattern needs 1 to 96
        // letters, digits, underscores or hyphens. A batch must have 1 to 50 rows.
        if (batch.SchemaVersion != 1 || batch.CategoryId == Guid.Empty || batch.UnitId == Guid.Empty
            || batch.WarehouseId == Guid.Empty
            || !Regex.IsMatch(batch.SnapshotId ?? "", "^[A-Za-z0-9_-]{1,96}$")
            || batch.Rows == null || batch.Rows.Count < 1 || batch.Rows.Count > 50)
            throw new InvalidDataException("Invalid catalog proposal scope or row count");
        foreach (var r in batch.Rows)
        {
            // The name length is counted after trimming, while the control-character test runs on
            // the untrimmed name. The barcode is optional and may have at most 64 characters.
            if (r == null || string.IsNullOrWhiteSpace(r.Name) || r.Name.Trim().Length > 250
                || r.Name.Any(char.IsControl) || (r.Barcode?.Length ?? 0) > 64
                || r.Barcode?.Any(char.IsControl) == true) throw new InvalidDataException("Invalid catalog item name or barcode");
            // Purchase price, sale price and opening quantity share one rule: 0 to 999999999 with
            // at most four decimal places. For example, 1.23456 rounds to 1.2346, which is not
            // equal, so it is rejected; 1.2300 passes.
            foreach (var price in new[] { r.PurchasePrice, r.SalePrice, r.Quantity })
                if (price < 0m || price > 999999999m || decimal.Round(price, 4) != price)
                    throw new InvalidDataException("Invalid catalog price or opening quantity");
        }
        return batch;
    }
    /// <summary>
    /// Checks the sender's account, permissions, policy stamp, warehouse scope, tax basis, category
    /// and unit. It runs on receipt and again on approval, so a change made in between blocks
    /// approval.
    /// </summary>
    private async Task RequireSenderAsync(Guid sender, string stamp, RemoteCatalogBatch batch, CancellationToken ct)
    {
        var user = await db.Users.AsNoTracking().SingleOrDefaultAsync(u => u.Id == sender &&
            u.IsActive && !u.IsDeleted && !u.MustChangePassword, ct)
            ?? throw new UnauthorizedAccessException("حساب مرسل الإضافة غير فعال / Proposal author is inactive");
        var codes = await new SELVOBEX.POS.Persistence.Stores.UserStore(db).GetPermissionCodesAsync(sender, ct);
        // The sender needs all four codes. The stamp computed now from the user and codes must
        // also equal the stamp supplied with the proposal.
        if (!(new[] { "web.access", "web.productsAdd", "products.manage", "products.view" }).All(codes.Contains)
            || SELVOBEX.POS.Persistence.Stores.UserStore.PolicyStamp(user, codes) != stamp)
            throw new UnauthorizedAccessException("تغيرت صلاحية المرسل؛ أعد ربط المتابعة / Author's account policy changed; reconnect follow-up");
        if (batch.AutoBarcode && !codes.Contains("products.barcodeGenerate"))
            throw new UnauthorizedAccessException("توليد الباركود يحتاج صلاحية / Barcode generation permission required");
        if (!(await new WarehouseService(db).ListAsync(sender, ct)).Any(w => w.Id == batch.WarehouseId && w.IsActive))
            throw new UnauthorizedAccessException("مستودع الافتتاح خارج صلاحية المرسل / Opening warehouse is outside the author's scope");
        const string priceKey = "Tax.PricesIncludeTax";
        var settings = await db.AppSettings.AsNoTracking().Where(s => s.Key == priceKey || s.Key == "Tax.Enabled")
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // Tax counts as enabled when Tax.Enabled is missing or not a boolean, while inclusion
        // counts only when it parses as true. For example, Tax.Enabled "false" makes the left side
        // false, so the batch must have SalePricesIncludeTax false.
        if (((!bool.TryParse(settings.GetValueOrDefault("Tax.Enabled"), out var vat) || vat) &&
             bool.TryParse(settings.GetValueOrDefault(priceKey), out var include) && include)
            != batch.SalePricesIncludeTax) throw new InvalidOperationException("تغير إعداد شمول ضريبة البيع بعد إعداد الطلب؛ ارفض الطلب وأعد إرساله بالأسعار الصحيحة / Sales VAT inclusion changed; reject and resubmit with the correct price basis");

        if (!await db.Categories.AnyAsync(c => c.Id == batch.CategoryId && c.IsActive && !c.IsDeleted, ct)
            || !await db.Units.AnyAsync(u => u.Id == batch.UnitId && u.IsActive && !u.IsDeleted, ct))
            throw new InvalidOperationException("القسم أو الوحدة غير متاح / Category or unit unavailable");
    }
    /// <summary>
    /// Receiving the same source and external id again returns the stored request. This works only
    /// if company, sender, stamp and payload hash all match.
    /// </summary>
    public async Task<RemoteCatalogRequest> ReceiveAsync(string source, Guid company, string external,
        Guid sender, string stamp, string raw, CancellationToken ct = default)
    {
        RequireCleanContext();
        if (!Regex.IsMatch(source ?? "", "^[A-Za-z0-9_-]{1,96}$")
            || !Regex.IsMatch(external ?? "", "^[A-Za-z0-9_-]{1,96}$")) throw new InvalidDataException("Invalid remote catalog identity");
        var batch = Read(raw);
        // The hash is taken over the re-serialised batch rather than the raw text. Payloads that
        // differ only in layout or property order therefore give the same hash.
        var canonical = JsonSerializer.Serialize(batch, Json);
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)));
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            // The duplicate lookup and the insert share one transaction.
            var old = await db.RemoteCatalogRequests.SingleOrDefaultAsync(r => r.SourceId == source && r.ExternalId == external, ct);
            if (old != null)
            {
                if (old.CompanyId != company || old.SubmitterId != sender || old.PolicyStamp != stamp || old.PayloadSha256 != hash)
                    throw new InvalidOperationException("مرجع الإضافة مستخدم لمحتوى مختلف / Proposal identity is already used");
                await tx.CommitAsync(ct);
                return old;
            }
            // A replay returns before this check. An identical resend therefore still succeeds
            // after the sender loses rights or the pending limit is reached.
            await RequireSenderAsync(sender, stamp, batch, ct);
            // At most 200 requests from one source may be in review at once.
            if (await db.RemoteCatalogRequests.CountAsync(r => r.SourceId == source && r.State == "review", ct) >= 200)
                throw new InvalidOperationException("راجع الإضافات المعلقة قبل استلام المزيد / Review pending catalog proposals first");
            var request = new RemoteCatalogRequest { SourceId = source, CompanyId = company, ExternalId = external,
                SubmitterId = sender, PolicyStamp = stamp, PayloadJson = canonical, PayloadSha256 = hash,
                CreatedById = sender };
            db.RemoteCatalogRequests.Add(request);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return request;
        }
        catch { await tx.RollbackAsync(); db.ChangeTracker.Clear(); throw; }
    }
    /// <summary>
    /// Returns the products created, or an empty list on rejection.
    /// </summary>
    public async Task<IReadOnlyList<QuickProductResult>> ReviewAsync(Guid id, string source, Guid company,
        bool approve, string reason, Guid reviewer, CancellationToken ct = default)
    {
        RequireCleanContext();
        if (db.OperationSource?.Remote == true) throw new UnauthorizedAccessException("اعتماد الإضافة من الرئيسي / Review proposals on the primary");
        await PermissionQueries.RequirePermissionAsync(db, reviewer, "products.manage", ct);
        await PermissionQueries.RequirePermissionAsync(db, reviewer, "web.productsAdd", ct);
        reason = (reason ?? "").Trim();
        // The reason is trimmed first and must then be 3 to 500 characters with no control
        // characters.
        if (reason.Length is < 3 or > 500 || reason.Any(char.IsControl)) throw new ArgumentException("اكتب نتيجة مراجعة واضحة / Enter a clear review reason");
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            // SingleAsync throws unless the id belongs to the given source and company.
            var request = await db.RemoteCatalogRequests.SingleAsync(r => r.Id == id && r.SourceId == source && r.CompanyId == company, ct);
            // Approving an already completed request returns its saved results instead of creating
            // the products again. Any other repeat review throws on the next check.
            if (request.State == "completed" && approve)
            {
                await tx.CommitAsync(ct);
                return JsonSerializer.Deserialize<List<QuickProductResult>>(request.ProductsJson, Json) ?? [];
            }
            if (request.State != "review") throw new InvalidOperationException("تمت مراجعة الإضافة مسبقًا / Proposal was already reviewed");
            IReadOnlyList<QuickProductResult> added = Array.Empty<QuickProductResult>();
            if (approve)
            {
                var batch = Read(request.PayloadJson);
                await RequireSenderAsync(request.SubmitterId, request.PolicyStamp, batch, ct);
                // The reviewer must also be able to use the opening warehouse, as well as the
                // sender.
                if (!(await new WarehouseService(db).ListAsync(reviewer, ct)).Any(w => w.Id == batch.WarehouseId && w.IsActive))
                    throw new UnauthorizedAccessException("مستودع الافتتاح خارج صلاحية المراجع / Opening warehouse is outside the reviewer's scope");
                var products = new ProductService(db);
                // Uses the category's next number when there is one, and the general product
                // number otherwise.
                var number = await products.GetNextCategoryNumberAsync(batch.CategoryId, ct)
                    ?? await products.GetNextProductNumberAsync(ct);
                added = await products.AddQuickBatchAsync(new QuickProductBatch(batch.CategoryId, batch.UnitId,
                    batch.Rows.Select(r => new QuickProductRow(r.Name, r.PurchasePrice, r.SalePrice, r.Quantity, null, r.Barcode)).ToArray(),
                    batch.IsTaxable, number, batch.AutoBarcode) { OpeningWarehouseId = batch.WarehouseId }, reviewer, ct);
                request.ProductsJson = JsonSerializer.Serialize(added, Json);
            }
            request.State = approve ? "completed" : "rejected";
            // The message lists at most the first 20 product numbers.
            request.Result = approve ? $"اعتمدت الإضافة: {added.Count} صنفًا. الأرقام: {string.Join("، ", added.Take(20).Select(p => p.Number))}. {reason}" : "لم تُعتمد الإضافة: " + reason;
            request.ReviewedById = reviewer; request.ReviewedAtUtc = DateTime.UtcNow;
            request.UpdatedById = reviewer;
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return added;
        }
        catch { await tx.RollbackAsync(); db.ChangeTracker.Clear(); throw; }
    }
    /// <summary>
    /// A failed review clears the whole change tracker, and a save inside the transaction would
    /// write every tracked change. Unrelated pending edits would be lost or committed, so they are
    /// refused up front.
    /// </summary>
    private void RequireCleanContext()
    {
        if (db.ChangeTracker.HasChanges())
            throw new InvalidOperationException("احفظ التعديلات الأخرى أو ألغها قبل مراجعة الإضافة / Save or cancel other edits before reviewing a proposal");
    }
}
