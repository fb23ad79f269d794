/*
 * Runs a read-only stock audit in two passes and adds each pass's mismatches to the shared
 * Collector. The first pass compares every product's stored quantity with the sum of its warehouse
 * balances. The second pass compares every warehouse-and-product balance with the sum of its
 * recorded movements. Both passes load whole tables into memory and group them there. Only rows
 * that disagree run an extra query to build the per-warehouse detail text.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// مدقق التطابق الدوري / Periodic consistency auditor.
///
/// تفحص هذه الخدمة **العلاقات بين الحقول** الحرجة بحثًا عن عدم تطابق صامت لم يمر بأي مسار مُطبَع.
/// كل نوع فحص يكشف فئة مختلفة من التلف.
///
/// هذه عمليات قراءة فقط: لا تُصحح شيئًا. اكتشاف التطابق ثم إصلاحه قرار إداري صريح
/// (ينشئ حركة تعديل موثقة) لا فعل آلي خلف الكواليس.
/// </summary>
public sealed partial class ConsistencyAuditService
{
    // ═══════════════════════════════════════════════════════════════════
    // رصيد الصنف مقابل مستودعاته، ورصيد المستودع مقابل حركاته
    // ═══════════════════════════════════════════════════════════════════

    /// <summary>
    /// رصيد الصنف ينبغي أن يساوي مجموع أرصدته في المستودعات.
    ///
    /// حقل <c>Product.CurrentQuantity</c> مُخزَّن مكرر للقراءة السريعة (شاشة الأصناف،
    /// التنبيه عند الحد الأدنى). عند استبداله مباشرة دون المرور عبر التاريخ وعبر
    /// <c>WarehouseBalance</c> ينفصل الرقمان.
    ///
    /// رصيد الصنف في المستودع ينبغي أن يساوي مجموع حركاته فيه.
    ///
    /// رصيد المستودع يُعدَّل مباشرةً (زيادة/إنقاص) وتُسجَّل الحركة معه. إذا عُدِّل الرصيد
    /// خارج الدوال المخصصة، تبقى الحركة دون رصيد يقابلها — فيظهر الصنف بكمية دون تفسير.
    /// </summary>
    private async Task AuditStockAsync(Collector result, CancellationToken ct)
    {
        // IgnoreQueryFilters keeps products that a global query filter would hide, so they are
        // still checked. The projection loads only the four columns used below.
        var products = await this.db.Products.IgnoreQueryFilters().AsNoTracking()
            .Select(x => new { x.Id, x.ProductNumber, x.NameAr, x.CurrentQuantity })
            .ToListAsync(ct);

        var balances = await this.db.WarehouseBalances.AsNoTracking().ToListAsync(ct);

        var warehouses = await this.db.Warehouses.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.NameAr, ct);

        // Sums each product's balances across all warehouses, for example 3 + 4.5 = 7.5. Products
        // with no balance rows get no entry, so the filter below leaves them out.
        var byProduct = balances.GroupBy(x => x.ProductId)
            .ToDictionary(x => x.Key, x => x.Sum(b => b.Quantity));

        // The checked count is every product loaded, not only those that have balances.
        result.Add(
            "STOCK-WAREHOUSES",
            "رصيد الصنف ومستودعاته / Item stock and its warehouses",
            "رصيد الصنف = مجموع أرصدته في المستودعات / Item quantity = sum of its warehouse balances",
            products.Count,
            ConsistencySeverity.Error,
            products
                .Where(p => byProduct.TryGetValue(p.Id, out var total) && total != p.CurrentQuantity)
                .Select(p =>
                {
                    // The key is present because the filter above kept only products found in
                    // byProduct.
                    var total = byProduct[p.Id];

                    // Runs a synchronous query for each mismatching product to list every
                    // warehouse holding it, one detail line each.
                    var balanceDetails = this.db.WarehouseBalances.AsNoTracking()
                        .Where(db => db.ProductId == p.Id)
                        .Join(this.db.Warehouses, db => db.WarehouseId, w => w.Id, (db, w) => new BalanceDetails(w.NameAr, w.NameEn, w.Code, db.Quantity))
                        .ToList();

                    var dbDetails = new List<string>();

                    foreach (var dt in balanceDetails)
                    {
                        // Shows the English name, falling back to the warehouse code, then to an
                        // empty string.
                        dbDetails.Add($"• المستودع: {dt.Name} ({dt.EnName ?? dt.Code ?? ""}) → الرصيد: {dt.Quantity:N2}");
                    }

                    int dtCount = balanceDetails.Count;

                    return new ConsistencyFinding(
                        Code: "STOCK-WAREHOUSES",
                        Severity: ConsistencySeverity.Error,
                        Kind: Item,
                        Subject: p.ProductNumber,
                        Detail: $"رصيد الصنف «{p.NameAr}» = {p.CurrentQuantity:N2} بينما مجموع مستودعاته = {total:N2}"
                            + $"\nالمتوقع / Expected: {total:N2} (مجموع رصيد الصنف في {dtCount} مستودع)\n" + string.Join("\n", dbDetails)
                            + $"\nالمسجل / Actual: {p.CurrentQuantity:N2}"
                    );
                })
                .ToList());

        // Loads only the warehouse, product and signed change of each movement.
        var moves = await this.db.WarehouseMovements.AsNoTracking()
            .Select(x => new { x.WarehouseId, x.ProductId, x.QuantityChange })
            .ToListAsync(ct);

        // Sums each warehouse-and-product pair's changes, for example +10 and -4 give 6.
        var movementSums = moves.GroupBy(x => (x.WarehouseId, x.ProductId))
            .ToDictionary(x => x.Key, x => x.Sum(m => m.QuantityChange));

        // ToDictionary needs each pair to appear once in balances; a repeated pair throws.
        var balanceOf = balances.ToDictionary(x => (x.WarehouseId, x.ProductId), x => x.Quantity);

        // Union covers pairs that have a balance but no movements, or movements but no balance
        // row, and removes duplicate pairs.
        var pairs = balances.Select(x => (x.WarehouseId, x.ProductId))
            .Union(movementSums.Keys)
            .ToList();

        result.Add(
            "STOCK-MOVEMENTS",
            "رصيد المستودع وحركاته / Warehouse balance and its movements",
            "رصيد الصنف في المستودع = مجموع حركاته فيه / Warehouse balance = sum of its movements",
            pairs.Count,
            ConsistencySeverity.Error,
            pairs
                .Where(pair =>
                {
                    // A missing side counts as zero. Movements summing to 6 against a balance of 5
                    // are reported, while movements summing to 0 with no balance row are not.
                    var inBalance = balanceOf.TryGetValue(pair, out var q) ? q : 0m;
                    var inMoves = movementSums.TryGetValue(pair, out var s) ? s : 0m;
                    return inBalance != inMoves;
                })
                .Select(pair =>
                {
                    // Recomputed here because the filter's locals are not carried into the
                    // projection.
                    var inBalance = balanceOf.TryGetValue(pair, out var q) ? q : 0m;
                    var inMoves = movementSums.TryGetValue(pair, out var s) ? s : 0m;

                    // Fetches this pair's balance row with its warehouse. The result is null when
                    // the pair exists only in movements.
                    var balanceDetails = this.db.WarehouseBalances.AsNoTracking()
                        .Where(db => db.WarehouseId == pair.WarehouseId && db.ProductId == pair.ProductId)
                        .Join(this.db.Warehouses, db => db.WarehouseId, w => w.Id, (db, w) => new BalanceDetails(w.NameAr, w.NameEn, w.Code, db.Quantity))
                        .FirstOrDefault();

                    // Without a balance row the finding uses a fixed Arabic label and zero
                    // quantity.
                    BalanceDetails dt = balanceDetails ?? new BalanceDetails("مستودع غير معروف", null, null, 0);

                    // The name is bilingual only when an English name is present.
                    var warehouseName = !string.IsNullOrWhiteSpace(dt.EnName)
                        ? $"{dt.Name} / {dt.EnName}"
                        : dt.Name;

                    // The reference is the first eight characters of the warehouse id's string
                    // form.
                    return new ConsistencyFinding(
                        Code: "STOCK-MOVEMENTS",
                        Severity: ConsistencySeverity.Error,
                        Kind: Item,
                        Subject: pair.WarehouseId.ToString()[..8],
                        Detail: $"المستودع «{warehouseName}»: رصيد الصنف {inBalance:N2} بينما مجموع حركاته {inMoves:N2}"
                            + $"\nالمتوقع / Expected: {inMoves:N2} (مجموع حركات الصنف في هذا المستودع)"
                            + $"\nرصيد مسجل / Recorded: {inBalance:N2}"
                    );
                })
                .ToList());
    }
}
