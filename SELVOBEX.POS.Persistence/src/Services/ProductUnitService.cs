/*
 * Reads, saves and checks the alternative sales units of a catalogue item. GetAsync and ReadSet
 * return the active options together with the base unit. SaveAsync checks permissions and the
 * editing setting, opens a transaction and then calls ApplyAsync, which validates the input,
 * deactivates options that were left out and upserts the rest before SaveAsync saves and commits.
 * UseBaseSaleUnitsAsync resets the default sale unit. ResolveAsync builds the unit snapshot for a
 * line, and the static helpers compare a saved snapshot or factor with the current one.
 */
using System.Text.Json;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using Microsoft.EntityFrameworkCore;
namespace SELVOBEX.POS.Persistence.Services;

public sealed class ProductUnitService : IProductUnitService
{
    PosDbContext _db;
    public ProductUnitService(PosDbContext db) { _db=db; }
    public async Task<ProductUnitSet> GetAsync(System.Guid productId, System.Guid actorId, System.Threading.CancellationToken ct = default)
    {
        // Any one of the four permissions is enough to read the units, so sales and purchasing
        // users can see them without edit rights.
        if(!await PermissionQueries.HasPermissionAsync(_db, actorId,"products.edit",ct) && !await PermissionQueries.HasPermissionAsync(_db, actorId,"products.manage",ct)
            && !await PermissionQueries.HasPermissionAsync(_db, actorId,"sales.create",ct) && !await PermissionQueries.HasPermissionAsync(_db, actorId,"purchases.manage",ct))
            throw new UnauthorizedAccessException("ليست لديك صلاحية عرض وحدات الصنف / No item-unit access");
        // SingleAsync throws when no non-deleted product has this id.
        return await ReadSet(await _db.Products.AsNoTracking().SingleAsync(x=>x.Id==productId && !x.IsDeleted, ct), ct);
    }
    async Task<ProductUnitSet> ReadSet(Product product,System.Threading.CancellationToken ct)
    {
        var rows = await _db.ProductUnitOptions.AsNoTracking().Where(x=>x.ProductId==product.Id && x.IsActive).ToListAsync(ct);
        // The base unit id is added so its row is loaded with the rest, and Distinct removes
        // repeated ids.
        var ids = rows.Select(x=>x.UnitId).Append(product.UnitId).Distinct().ToArray();
        var units = await _db.Units.AsNoTracking().Where(x=>ids.Contains(x.Id)).ToDictionaryAsync(x=>x.Id,ct);
        // A null DefaultSaleUnitId means the base unit, which matches how ApplyAsync stores it. An
        // option is reported active only when both the option and its unit are active. The base
        // unit comes first with factor 1 and the product's barcode and price, as in ApplyAsync.
        var baseUnit=units[product.UnitId];
        return new ProductUnitSet(product.Id,product.UnitId,product.DefaultSaleUnitId ?? product.UnitId,rows.Select(x=>new ProductUnitDefinition(x.UnitId,units[x.UnitId].NameAr,units[x.UnitId].StandardCode,x.BaseFactor,x.Barcode,x.SalePrice,x.IsActive && units[x.UnitId].IsActive))
            .Prepend(new ProductUnitDefinition(product.UnitId,baseUnit.NameAr,baseUnit.StandardCode,1,product.Barcode,product.SalePrice,baseUnit.IsActive)));
    }
    async Task RequireManage(System.Guid actorId,System.Threading.CancellationToken ct)
    { if(!await PermissionQueries.HasPermissionAsync(_db, actorId,"products.manage",ct)) await PermissionQueries.RequirePermissionAsync(_db, actorId,"products.edit",ct);
      // A missing setting gives null, and bool.TryParse fails on it. A missing, unparsable or
      // false value therefore blocks every edit.
      if(!bool.TryParse(await _db.AppSettings.AsNoTracking().Where(x=>x.Key=="Inventory.AllowProductEditing").Select(x=>x.Value).SingleOrDefaultAsync(ct),out var ok) || !ok)
          throw new InvalidOperationException("تعديل الأصناف غير مفعل / Item editing is disabled"); }
    public async Task SaveAsync(System.Guid productId,IReadOnlyList<ProductUnitOptionInput> additionalUnits,System.Guid defaultSaleUnitId,System.Guid actorId,System.Threading.CancellationToken ct = default)
    {
        await RequireManage(actorId,ct);
        await using var tx = await AtomicWrite.BeginAtomicAsync(_db,ct); try { var product=await _db.Products.SingleAsync(x=>x.Id==productId && !x.IsDeleted,ct); await ApplyAsync(product,additionalUnits,defaultSaleUnitId,actorId,ct); await _db.SaveChangesAsync(ct); await tx.CommitAsync(ct);}
        catch{ await tx.RollbackAsync(CancellationToken.None); _db.ChangeTracker.Clear(); throw;}
    }
    internal async Task ApplyAsync(Product product,IReadOnlyList<ProductUnitOptionInput> additionalUnits,System.Guid defaultSaleUnitId,System.Guid actorId,System.Threading.CancellationToken ct)
    {
        // ApplyAsync never saves anything itself. It only changes tracked entities inside a
        // transaction owned by its caller.
        if(_db.Database.CurrentTransaction is null) throw new InvalidOperationException("Unit configuration requires an active product transaction.");
        ArgumentNullException.ThrowIfNull(additionalUnits);
        // For example, inputs for units A, A and B give 2 distinct ids against a count of 3, so
        // the call throws.
        if(additionalUnits.Select(x=>x.UnitId).Distinct().Count()!=additionalUnits.Count) throw new ArgumentException("وحدة مكررة / Duplicate unit");
        if(additionalUnits.Any(x=>x.UnitId==product.UnitId)) throw new ArgumentException("الوحدة الأساسية تعدل من بطاقة الصنف ولا تكرر هنا / Do not duplicate the base unit");
        var productId=product.Id; var rows=await _db.ProductUnitOptions.Where(x=>x.ProductId==productId).ToListAsync(ct);
        // All units are loaded once for the lookups below. The indexer throws if the product's
        // base unit has no row.
        var units=await _db.Units.AsNoTracking().ToDictionaryAsync(x=>x.Id,ct); var baseUnit=units[product.UnitId];
        // The base unit always has a factor of 1 and takes its barcode and price from the product
        // itself.
        var definitions=new List<ProductUnitDefinition>{new(product.UnitId,baseUnit.NameAr,baseUnit.StandardCode,1,product.Barcode,product.SalePrice,baseUnit.IsActive)};
        foreach(var input in additionalUnits)
        {
            if(!units.TryGetValue(input.UnitId,out var u)) throw new ArgumentException("الوحدة غير موجودة / Unit not found");
            var definition=new ProductUnitDefinition(input.UnitId,u.NameAr,u.StandardCode,input.BaseFactor,input.Barcode,input.SalePrice,input.IsActive && u.IsActive);
            definitions.Add(definition);
            if(definition.Barcode is { } barcode)
            {
                if(barcode.Length>64) throw new ArgumentException("الباركود بحد أقصى64حرفًا / Barcode exceeds 64 characters");
                // IgnoreQueryFilters makes products hidden by global filters count as well. These
                // lookups run again for every input that has a barcode.
                var baseCodes=await _db.Products.AsNoTracking().IgnoreQueryFilters().Where(x=>x.Barcode!=null).Select(x=>x.Barcode!).ToListAsync(ct);
                // Only the row for this same product and unit is excluded, so re-saving an
                // unchanged barcode passes. A barcode equal to the product's own base barcode is
                // still rejected by baseCodes.
                var optionCodes=await _db.ProductUnitOptions.AsNoTracking().Where(x=>(x.ProductId!=productId || x.UnitId!=input.UnitId) && x.Barcode!=null).Select(x=>x.Barcode!).ToListAsync(ct);
                var alternateCodes=await _db.ProductBarcodes.AsNoTracking().Select(x=>x.Barcode).ToListAsync(ct);
                // Barcodes are compared without regard to letter case across product, option and
                // alternate barcodes.
                if(baseCodes.Concat(optionCodes).Concat(alternateCodes).Any(x=>string.Equals(x,barcode,StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("الباركود مستخدم لصنف أو وحدة أخرى / Barcode already reserved");
                var numbers=await CatalogNumbering.LoadAsync(_db,ct);
                // Only barcodes made entirely of digits go through the SafeBarcode check.
                if(barcode.All(char.IsDigit) && !numbers.SafeBarcode(barcode)) throw new ArgumentException("باركود الوحدة يتعارض مع نطاق الميزان / Unit barcode conflicts with scale decoding");
            }
        }
        // Stored options missing from the input are deactivated, not deleted, so their factor,
        // barcode and price are kept.
        foreach(var row in rows.Where(x=>additionalUnits.All(i=>i.UnitId!=x.UnitId)))
        { row.IsActive=false; row.UpdatedById=actorId;
          var u=units[row.UnitId];
          definitions.Add(new(row.UnitId,u.NameAr,u.StandardCode,row.BaseFactor,row.Barcode,row.SalePrice,false));
        }
        new ProductUnitSet(productId,product.UnitId,defaultSaleUnitId,definitions);
        foreach(var input in additionalUnits)
        {
            // There is at most one row per product and unit. An existing row, even an inactive
            // one, is reused and takes the new values.
            var row=rows.SingleOrDefault(x=>x.UnitId==input.UnitId);
            if(row is null) _db.ProductUnitOptions.Add(row=new ProductUnitOption{ProductId=productId,UnitId=input.UnitId,CreatedById=actorId});
            // The barcode is stored trimmed, and a blank barcode is stored as null.
            row.BaseFactor=input.BaseFactor;row.Barcode=string.IsNullOrWhiteSpace(input.Barcode)?null:input.Barcode.Trim();
            row.SalePrice=input.SalePrice;row.IsActive=input.IsActive;row.UpdatedById=actorId;
        }
        // Choosing the base unit as default is stored as null.
        product.DefaultSaleUnitId=defaultSaleUnitId==product.UnitId?null:defaultSaleUnitId;product.UpdatedById=actorId;
    }
    public async Task UseBaseSaleUnitsAsync(IReadOnlyList<System.Guid> productIds,System.Guid actorId,System.Threading.CancellationToken ct = default)
    {
        await RequireManage(actorId,ct);
        // Distinct stops repeated ids from failing the count check below. For example, [P, P]
        // becomes one id and matches one loaded product.
        var ids=productIds.Distinct().ToArray();
        if(ids.Length==0) return;
        await using var tx=await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var products=await _db.Products.Where(x=>ids.Contains(x.Id)).ToListAsync(ct);
            // If any id has no product row, the whole reset is rolled back.
            if(products.Count!=ids.Length) throw new KeyNotFoundException("الصنف غير موجود / Product not found");
            foreach(var product in products)
            {
                product.DefaultSaleUnitId=null;product.UpdatedById=actorId;
            }
            await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
        }
        catch{await tx.RollbackAsync(CancellationToken.None);_db.ChangeTracker.Clear();throw;}
    }
    internal async Task<ProductUnitSnapshot> ResolveAsync(Product product,System.Guid? selectedUnitId,CancellationToken ct)
    { var id=selectedUnitId ?? product.UnitId;
        var unit=await _db.Units.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==id && x.IsActive,ct) ?? throw new ArgumentException("الوحدة غير فعالة أو غير موجودة / Unit inactive or missing");
        // The base unit resolves to factor 1. Any other unit needs an active option for this
        // product, so a box option with a BaseFactor of 12 gives a factor of 12.
        decimal factor=1; if(id!=product.UnitId) factor=(await _db.ProductUnitOptions.AsNoTracking().SingleOrDefaultAsync(x=>x.ProductId==product.Id && x.UnitId==id && x.IsActive,ct) ?? throw new ArgumentException("الوحدة ليست ضمن وحدات الصنف / Unit does not belong to this item")).BaseFactor;
      return new ProductUnitSnapshot(product.Id,id,unit.NameAr,unit.StandardCode,factor){ProductCode=product.ProductNumber};
    }
    internal static ProductUnitSnapshot? ReadSnapshot(string? json,System.Guid productId)
    {
        // A blank value means no snapshot was stored, and the method returns null instead of
        // throwing.
        if(string.IsNullOrWhiteSpace(json)) return null;
        var snapshot=JsonSerializer.Deserialize<ProductUnitSnapshot>(json) ?? throw new InvalidOperationException("لقطة وحدة الفاتورة غير صحيحة / Invalid invoice unit snapshot");
        if(snapshot.ProductId!=productId) throw new InvalidOperationException("وحدة الفاتورة لا تطابق الصنف / Invoice unit snapshot item mismatch");
        return snapshot;
    }
    internal static void RequireDraftUnit(Product product,ProductUnitSnapshot? saved,ProductUnitSnapshot current)
    { if(saved is null ? current.UnitId!=product.UnitId || current.BaseFactor!=1m :
          saved.ProductId!=product.Id || saved.UnitId!=current.UnitId || saved.BaseFactor!=current.BaseFactor)
          throw new InvalidOperationException("تغيرت وحدة الصنف أو معاملها عن المستند المحفوظ؛ أنشئ عرضًا أو طلبًا جديدًا. / Item unit or factor differs from the saved document; create a new quote or request."); }
    internal static void RequireCurrentFactor(decimal? expected,ProductUnitSnapshot current)
    { if(expected is not null && expected.Value!=current.BaseFactor) throw new InvalidOperationException("تغير معامل الوحدة أثناء فتح السلة؛ أعد اختيار الصنف قبل الاعتماد / Unit factor changed while the cart was open; reselect the item before posting"); }
}
