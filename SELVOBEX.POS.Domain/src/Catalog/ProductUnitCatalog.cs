/*
 * Validated unit setups: ProductUnitDefinition is one unit with its factor, barcode and price,
 * ProductUnitSet is one product's units with a base unit and a default sale unit, and
 * ProductUnitCatalog is a group of sets whose barcodes are unique across all of them. Each type
 * checks its rules in the constructor and exposes only getters; a change such as a new default
 * sale unit builds a fresh object, which reruns every check. Capture turns a chosen definition
 * into a ProductUnitSnapshot for conversions.
 */
using System.Runtime.CompilerServices;
namespace SELVOBEX.POS.Domain.Catalog;
public sealed record ProductUnitDefinition
{
 public ProductUnitDefinition(Guid unitId,string name,string? standardCode,decimal baseFactor,string? barcode,decimal salePrice,bool isActive=true)
 {
  if(unitId==Guid.Empty) throw new ArgumentException("حدد وحدة الصنف / Select an item unit",nameof(unitId));
  if(string.IsNullOrWhiteSpace(name)) throw new ArgumentException("اسم الوحدة مطلوب / Unit name is required",nameof(name));
  if(baseFactor<=0) throw new ArgumentOutOfRangeException(nameof(baseFactor),"معامل الوحدة يجب أن يكون أكبر من صفر / Unit factor must be positive");
  if(salePrice<0) throw new ArgumentOutOfRangeException(nameof(salePrice),"سعر البيع لا يكون سالبًا / Selling price cannot be negative");
  // A blank barcode becomes null, meaning none; a non-blank one is trimmed and then rejected if
  // any whitespace or control character remains, so " 123 " becomes "123" while "12 3" throws.
  var normalizedBarcode=string.IsNullOrWhiteSpace(barcode)?null:barcode.Trim();
  if(normalizedBarcode is not null && normalizedBarcode.Any(c=>char.IsWhiteSpace(c) || char.IsControl(c))) throw new ArgumentException("باركود الوحدة لا يحتوي مسافات أو محارف تحكم / Unit barcode cannot contain whitespace or control characters",nameof(barcode));
  UnitId=unitId;Name=name.Trim();StandardCode=string.IsNullOrWhiteSpace(standardCode)?null:standardCode.Trim();
  BaseFactor=baseFactor;Barcode=normalizedBarcode;SalePrice=salePrice;IsActive=isActive;
 }
 public Guid UnitId{get;}public string Name{get;}public string? StandardCode{get;}public decimal BaseFactor{get;}public string? Barcode{get;}public decimal SalePrice{get;}public bool IsActive{get;}
 /// <summary>
 /// Copies the unit id, name, code and factor for the given product; barcode, price and active flag
 /// are not carried into the snapshot.
 /// </summary>
 public ProductUnitSnapshot Capture(Guid productId)=>new(productId,UnitId,Name,StandardCode,BaseFactor);
}
public sealed class ProductUnitSet
{
 public ProductUnitSet(Guid productId,Guid baseUnitId,Guid defaultSaleUnitId,IEnumerable<ProductUnitDefinition> units)
 {
  if(productId==Guid.Empty) throw new ArgumentException("الصنف مطلوب / Item is required",nameof(productId));ArgumentNullException.ThrowIfNull(units);
  // The units must be non-empty, free of null and list each UnitId once.
  var values=units.ToArray();if(values.Length==0 || values.Any(x=>x is null) || values.Select(x=>x.UnitId).Distinct().Count()!=values.Length) throw new ArgumentException("وحدات الصنف فارغة أو مكررة / Item units are empty or duplicated",nameof(units));
  var baseUnit=values.SingleOrDefault(x=>x.UnitId==baseUnitId);
  // The base unit must be in the list, active and have a factor of exactly 1, so every other
  // factor counts base units.
  if(baseUnit is null || baseUnit.BaseFactor!=1m || !baseUnit.IsActive) throw new ArgumentException("الوحدة الأساسية مطلوبة وفعالة ومعاملها 1 / An active base unit with factor 1 is required",nameof(baseUnitId));
  // The default sale unit may be the base unit or any other active unit; an absent or inactive one
  // throws.
  DefaultSaleUnit=values.SingleOrDefault(x=>x.UnitId==defaultSaleUnitId && x.IsActive) ?? throw new ArgumentException("وحدة البيع الافتراضية يجب أن تكون ضمن الوحدات الفعالة / Default sale unit must be an active item unit",nameof(defaultSaleUnitId));
  var barcodes=values.Where(x=>x.Barcode is not null).Select(x=>x.Barcode!).ToArray();
  // Barcodes compare ignoring case, so "ab1" on one unit and "AB1" on another are duplicates;
  // units with no barcode are skipped.
  if(barcodes.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=barcodes.Length) throw new ArgumentException("باركود مكرر بين وحدات الصنف / Duplicate barcode among item units",nameof(units));
  ProductId=productId;BaseUnitId=baseUnitId;Units=Array.AsReadOnly(values);
 }
    public Guid ProductId{get;}
 public Guid BaseUnitId{get;}
 public IReadOnlyList<ProductUnitDefinition> Units{get;}public ProductUnitDefinition DefaultSaleUnit{get;}
 /// <summary>
 /// Inactive units stay in Units but cannot be selected.
 /// </summary>
 public ProductUnitDefinition Select(Guid unitId)=>Units.SingleOrDefault(x=>x.UnitId==unitId && x.IsActive) ?? throw new ArgumentException("الوحدة غير متاحة لهذا الصنف / Unit is unavailable for this item",nameof(unitId));
 /// <summary>
 /// Rebuilds the whole set so the new default passes the same checks; an unknown or inactive unit
 /// throws.
 /// </summary>
 public ProductUnitSet WithDefaultSaleUnit(Guid unitId)=>new(ProductId,BaseUnitId,unitId,Units);
 /// <summary>
 /// Trims the input and matches ignoring case against active units only, so an inactive unit's
 /// barcode gives null here even though it still counts for uniqueness. Uniqueness checked in the
 /// constructor keeps SingleOrDefault from finding two matches.
 /// </summary>
 public ProductUnitDefinition? FindBarcode(string? barcode)=>string.IsNullOrWhiteSpace(barcode)?null:Units.SingleOrDefault(x=>x.IsActive && x.Barcode is not null && string.Equals(x.Barcode,barcode.Trim(),StringComparison.OrdinalIgnoreCase));
}
public sealed class ProductUnitCatalog
{
 public ProductUnitCatalog(IEnumerable<ProductUnitSet> products)
 {
  ArgumentNullException.ThrowIfNull(products);var values=products.ToArray();
  // Product ids must be unique, and barcodes must be unique across every unit of every product,
  // inactive ones included, with the same case-insensitive comparison ProductUnitSet uses.
  if(values.Any(x=>x is null) || values.Select(x=>x.ProductId).Distinct().Count()!=values.Length) throw new ArgumentException("صنف مكرر أو غير صحيح / Duplicate or invalid item",nameof(products));
  var barcodes=values.SelectMany(p=>p.Units).Where(x=>x.Barcode is not null).Select(x=>x.Barcode!).ToArray();
  if(barcodes.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=barcodes.Length) throw new ArgumentException("الباركود مستخدم لوحدة أو صنف آخر / Barcode belongs to another unit or item",nameof(products));
  Products=Array.AsReadOnly(values);
 }
 public IReadOnlyList<ProductUnitSet> Products{get;}
 /// <summary>
 /// Returns a new catalog in which each listed product's default sale unit is its base unit;
 /// unlisted sets are reused as they are, and this catalog is unchanged.
 /// </summary>
 public ProductUnitCatalog UseBaseSaleUnits(IEnumerable<Guid> productIds)
 {
  ArgumentNullException.ThrowIfNull(productIds);var selected=productIds.ToHashSet();
  // Any unknown id throws before anything is built; repeated ids collapse in the hash set, and an
  // empty list gives a catalog with the same sets.
  if(selected.Any(id=>Products.All(p=>p.ProductId!=id))) throw new ArgumentException("أحد الأصناف المحددة غير موجود / A selected item is missing",nameof(productIds));
  return new ProductUnitCatalog(Products.Select(p=>selected.Contains(p.ProductId)?p.WithDefaultSaleUnit(p.BaseUnitId):p));
 }
}
