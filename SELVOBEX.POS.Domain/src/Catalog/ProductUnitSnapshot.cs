/*
 * Holds one product's chosen unit and its factor, as produced by ProductUnitDefinition.Capture,
 * and converts quantities, purchase prices and returns in that unit into base-unit figures. The
 * constructor demands non-empty ids, a name and a positive factor, so every method can multiply or
 * divide by BaseFactor with no zero guard.
 */
using System.Text.Json.Serialization;
namespace SELVOBEX.POS.Domain.Catalog;
public sealed record ProductUnitSnapshot
{
 public ProductUnitSnapshot(Guid productId,Guid unitId,string name,string? standardCode,decimal baseFactor)
 {
  if(productId==Guid.Empty||unitId==Guid.Empty) throw new ArgumentException("هوية الصنف والوحدة مطلوبة / Item and unit identities are required");
  if(string.IsNullOrWhiteSpace(name)) throw new ArgumentException("اسم الوحدة مطلوب / Unit name is required",nameof(name));
  if(baseFactor<=0) throw new ArgumentOutOfRangeException(nameof(baseFactor),"معامل الوحدة يجب أن يكون أكبر من صفر / Unit factor must be positive");
  ProductId=productId;UnitId=unitId;Name=name.Trim();StandardCode=string.IsNullOrWhiteSpace(standardCode)?null:standardCode.Trim();BaseFactor=baseFactor;
 }
 public Guid ProductId{get;} public Guid UnitId{get;} public string Name{get;} public string? StandardCode{get;} public decimal BaseFactor{get;}
 /// <summary>
 /// ProductCode is optional, set only through init, and left out of serialized JSON when null.
 /// </summary>
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? ProductCode{get;init;}
 /// <summary>
 /// Multiplies by the factor: 3 boxes at factor 12 give 36 base units. A positive quantity so small
 /// that the decimal product rounds to zero throws instead of recording no stock.
 /// </summary>
 public decimal ToBaseQuantity(decimal selectedQuantity)
 {
  if(selectedQuantity<0) throw new ArgumentOutOfRangeException(nameof(selectedQuantity),"الكمية لا تكون سالبة / Quantity cannot be negative");
  var result=selectedQuantity*BaseFactor;
  if(selectedQuantity>0&&result==0) throw new ArgumentOutOfRangeException(nameof(selectedQuantity),"الكمية أصغر من دقة الحساب المتاحة / Quantity is below supported arithmetic precision");
  return result;
 }
 /// <summary>
 /// Divides by the factor to get cost per base unit: a box bought at 60 with factor 12 costs 5 per
 /// base unit. A positive price that divides down to zero throws.
 /// </summary>
 public decimal BaseCostFromPurchase(decimal selectedUnitPurchasePrice)
 {
  if(selectedUnitPurchasePrice<0) throw new ArgumentOutOfRangeException(nameof(selectedUnitPurchasePrice),"سعر الشراء لا يكون سالبًا / Purchase price cannot be negative");
  var result=selectedUnitPurchasePrice/BaseFactor;
  if(selectedUnitPurchasePrice>0&&result==0) throw new ArgumentOutOfRangeException(nameof(selectedUnitPurchasePrice),"التكلفة أصغر من دقة الحساب المتاحة / Cost is below supported arithmetic precision");
  return result;
 }
 // المرتجع يشتق بطرح السابق والجديد تراكميًا (لا إعادة تقريب جزء صغير مستقل) لمنع زيادة المرتجع تراكميًا عن الأصل.
 public decimal BaseQuantityForReturn(decimal issuedQuantity,decimal alreadyReturned,decimal requestedReturn)
 {
  // All quantities are in the selected unit; the request must be positive and, added to what was
  // already returned, must not exceed what was issued.
  if(issuedQuantity<=0||alreadyReturned<0||alreadyReturned>issuedQuantity||requestedReturn<=0||requestedReturn>issuedQuantity-alreadyReturned) throw new ArgumentException("كمية المرتجع تتجاوز المتبقي أو غير صحيحة / Invalid return quantity or exceeds remaining quantity");
  // With 5 issued at factor 12 and 2 already returned, a request for 3 gives ToBaseQuantity(5)=60
  // minus ToBaseQuantity(2)=24, so 36. Since each call converts running totals, the base amounts
  // of all returns add up to ToBaseQuantity of the total returned.
  var result=ToBaseQuantity(alreadyReturned+requestedReturn)-ToBaseQuantity(alreadyReturned); if(result<=0) throw new ArgumentException("كمية المرتجع أصغر من دقة المخزون المتاحة / Return quantity is below supported stock precision"); return result;
 }
}
