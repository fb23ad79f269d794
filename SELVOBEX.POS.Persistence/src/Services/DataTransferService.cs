/*
 * Brings catalog, party and balance data from a staged SQLite backup into the live database. Both
 * public entry points first call Require for rights and a consistent selection, then open the
 * staged file read-only and run Check on it. PreviewAsync hashes the file, rejects training
 * archives and backups of this same company, and returns counts plus the hash. ImportAsync repeats
 * that preview, insists the hash equals the one the caller was shown, and passes a fresh source
 * context to ImportCoreAsync together with a callback that rehashes the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Settings;
using System.Security.Cryptography;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class DataTransferService : IDataTransfer
{
    private PosDbContext _db;
    public DataTransferService(PosDbContext db) => _db = db;

    /// <summary>
    /// Read-only mode keeps the staged file unchanged, and disabling pooling means no pooled
    /// connection keeps the file open once the context is disposed.
    /// </summary>
    static PosDbContext Source(string file) => new(new DbContextOptionsBuilder<PosDbContext>()
        .UseSqlite(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(file),Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString()).Options, null!);

    /// <summary>
    /// Hashes the raw file bytes; Convert.ToHexString yields uppercase hex, so the ordinal
    /// comparison in ImportAsync needs the caller's hash in the same case.
    /// </summary>
    static string Fingerprint(string file) { using var stream=File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(stream)); }

    async Task Require(DataTransferSelection selection, Guid actor, CancellationToken ct)
    {
        // The import right is checked before the selection or the file is examined.
        await PermissionQueries.RequirePermissionAsync(_db, actor, "backup.importData", ct);
        // At least one of products, customers or suppliers is needed; stock needs products,
        // available serials need both stock and products, and party balances need customers or
        // suppliers. For example, Stock true with Products false throws here.
        if(!selection.Products&&!selection.Customers&&!selection.Suppliers || ((selection.Stock&&!selection.Products)||(selection.AvailableSerials&&(!selection.Stock||!selection.Products))||(selection.PartyBalances&&!selection.Customers&&!selection.Suppliers)))
            throw new ArgumentException("اختيارات النقل غير متوافقة / Invalid transfer selection");
        if(selection.Products){await PermissionQueries.RequirePermissionAsync(_db,actor,"products.manage",ct);await PermissionQueries.RequirePermissionAsync(_db,actor,"categories.manage",ct);}
        if(selection.Customers)await PermissionQueries.RequirePermissionAsync(_db,actor,"customers.manage",ct);
        if(selection.Suppliers)await PermissionQueries.RequirePermissionAsync(_db,actor,"suppliers.manage",ct);
        if(selection.PartyBalances)await PermissionQueries.RequirePermissionAsync(_db,actor,"accounts.opening.manage",ct);
        if(selection.AvailableSerials){await PermissionQueries.RequirePermissionAsync(_db,actor,"products.serial.manage",ct);await PermissionQueries.RequirePermissionAsync(_db,actor,"products.serial.view",ct);}
    }

    static async Task Check(PosDbContext source, CancellationToken ct)
    {
        // Opened explicitly so the raw command below runs on an already open connection.
        await source.Database.OpenConnectionAsync(ct);
        await using var command=source.Database.GetDbConnection().CreateCommand();
        // integrity_check returns the single value ok for a healthy file, so any other first value
        // fails.
        command.CommandText="PRAGMA integrity_check";if(Convert.ToString(await command.ExecuteScalarAsync(ct))!="ok")throw new InvalidDataException("قاعدة المصدر غير سليمة / Source database integrity failed");
        // foreign_key_check yields one row per broken reference, so reading any row fails.
        command.CommandText="PRAGMA foreign_key_check";await using var reader=await command.ExecuteReaderAsync(ct);if(await reader.ReadAsync(ct))throw new InvalidDataException("مراجع قاعدة المصدر غير سليمة / Source database references failed validation");
    }

    public async Task<DataTransferPreview> PreviewAsync(string stagedDatabase, DataTransferSelection selection, Guid actor, CancellationToken ct=default)
    {
        await Require(selection,actor,ct);
        var sha=Fingerprint(stagedDatabase);await using var source=Source(stagedDatabase);await Check(source,ct);
        // Only the presence of this key marks a training archive; its value is not read.
        if(await source.AppSettings.AsNoTracking().AnyAsync(s=>s.Key=="Training.SessionId",ct))throw new InvalidDataException("لا يمكن نقل كتالوج أو أرصدة التدريب للمنشأة الفعلية. / A training archive cannot be used for business data transfer.");
        var settings=await source.AppSettings.AsNoTracking().Where(s=>s.Key=="Company.ProfileId"||s.Key=="Company.Name").ToDictionaryAsync(s=>s.Key,s=>s.Value,ct);
        // A stored identity must be a 32-digit Guid in N format.
        var identity=settings.GetValueOrDefault("Company.ProfileId");if(identity!=null&&!Guid.TryParseExact(identity,"N",out _))throw new InvalidDataException("Invalid source company identity");
        // Backups without a profile id fall back to the earliest created user, ties broken by Id;
        // if that user exists here, the backup came from this database. FirstAsync throws when the
        // source has no users.
        if(identity==null){var originalUser=await source.Users.IgnoreQueryFilters().AsNoTracking().OrderBy(u=>u.CreatedAtUtc).ThenBy(u=>u.Id).Select(u=>u.Id).FirstAsync(ct);if(await _db.Users.IgnoreQueryFilters().AnyAsync(u=>u.Id==originalUser,ct))throw new InvalidOperationException("النسخة القديمة تخص هذه القاعدة؛ استخدم الاستعادة الكاملة / This legacy backup belongs to this database; use full recovery");identity="legacy-"+originalUser.ToString("N");}
        if(await _db.AppSettings.AnyAsync(s=>s.Key=="Company.ProfileId"&&s.Value==identity,ct))throw new InvalidOperationException("المصدر هو المنشأة الحالية؛ استخدم استعادة النسخة الكاملة بدل استيرادها مرتين / Source is this company; use full recovery instead of duplicating data");
        var products=selection.Products?await source.Products.AsNoTracking().Where(p=>!p.IsDeleted).ToListAsync(ct):new List<Product>();
        // Only checked when stock is selected, since only then are quantities carried over.
        if(selection.Stock&&products.Any(p=>p.CurrentQuantity<0m))throw new InvalidOperationException("المصدر يتضمن مخزونًا سالبًا؛ صححه قبل نقل الأرصدة / Resolve negative source stock before importing opening quantities");
        // Unselected parts report zero, and the stock figure is the sum of current quantities over
        // non-deleted products.
        return new(sha,identity,settings.GetValueOrDefault("Company.Name",""),products.Count,selection.Customers?await source.Customers.CountAsync(p=>!p.IsDeleted,ct):0,selection.Suppliers?await source.Suppliers.CountAsync(p=>!p.IsDeleted,ct):0,selection.Stock?products.Sum(p=>p.CurrentQuantity):0m,selection.AvailableSerials?await source.ProductSerials.CountAsync(s=>s.State==ProductSerialState.Available,ct):0);
    }

    public async Task<DataTransferResult> ImportAsync(string stagedDatabase, string expectedSha256, DataTransferSelection selection, Guid actor, CancellationToken ct=default)
    {
        await Require(selection,actor,ct);var preview=await PreviewAsync(stagedDatabase,selection,actor,ct);
        // A different hash means the file was replaced or altered since the user saw the preview.
        if(preview.Sha256!=expectedSha256)throw new InvalidDataException("تغيرت نسخة المصدر بعد المعاينة؛ أعد الفحص / Source changed after preview; inspect it again");
        await using var source=Source(stagedDatabase);await Check(source,ct);
        // The callback lets ImportCoreAsync rehash the file and confirm it still matches the
        // previewed hash.
        return await ImportCoreAsync(source,preview.SourceIdentity,preview.Sha256,selection,actor,ct,()=>Fingerprint(stagedDatabase)==expectedSha256);
    }
}
