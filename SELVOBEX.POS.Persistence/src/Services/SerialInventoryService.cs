/*
 * Device (serial number) stock. Each registered device is one ProductSerial row in one warehouse,
 * and every change of its state or place adds a ProductSerialEvent. Registered devices never exceed
 * the warehouse's physical quantity; the rest of that quantity is "unregistered". The public reads
 * and RegisterAsync are permission-gated; the internal Receive, Sell, Return and PhysicalQuantity
 * calls are made by the purchase, sale and return flows inside their own transactions, so nothing
 * here saves except RegisterAsync.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class SerialInventoryService(PosDbContext db) : ISerialInventoryService
{
    /// <summary>Setting switches: tracking, selling units without a chosen serial, and
    /// printing serials on the invoice. Missing or unparsable values read as false.</summary>
    public async Task<SerialOptions> GetOptionsAsync(CancellationToken ct = default)
    {
        var values = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Serial.Enabled" || x.Key == "Serial.AllowUnassignedSales" || x.Key == "Print.ShowSerialNumbers")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        bool Flag(string key) => bool.TryParse(values.GetValueOrDefault(key), out var value) && value;
        return new SerialOptions(Flag("Serial.Enabled"), Flag("Serial.AllowUnassignedSales"), Flag("Print.ShowSerialNumbers"));
    }

    /// <summary>Devices in stock for one product and warehouse, with their purchase cost.</summary>
    public async Task<SerialStockSummary> GetStockAsync(Guid productId, Guid warehouseId, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.serial.view", ct);
        return await SummaryAsync(productId, warehouseId, withCost: true, ct);
    }

    /// <summary>The same list for the sale screen: any seller may pick devices, but costs stay hidden.</summary>
    public async Task<SerialStockSummary> GetSaleStockAsync(Guid productId, Guid warehouseId, Guid actor, CancellationToken ct = default)
    {
        if (!await PermissionQueries.HasPermissionAsync(db, actor, "sales.serial.use", ct))
            await PermissionQueries.RequirePermissionAsync(db, actor, "products.serial.view", ct);
        return await SummaryAsync(productId, warehouseId, withCost: false, ct);
    }

    public async Task<SerialLookup> FindAsync(string number, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.serial.view", ct);
        var normalized = SerialNumber.Normalize(number);
        var serial = await db.ProductSerials.AsNoTracking().SingleOrDefaultAsync(x => x.NormalizedNumber == normalized, ct)
            ?? throw new InvalidOperationException("الرقم التسلسلي غير مسجل / Serial number not found");
        return new SerialLookup(serial.ProductId, serial.WarehouseId, serial.Number, serial.State == ProductSerialState.Available);
    }

    /// <summary>Registers numbers for devices already counted in the warehouse's stock, so the
    /// registered count never exceeds the physical quantity.</summary>
    public async Task RegisterAsync(Guid productId, Guid warehouseId, IReadOnlyList<string> numbers, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.serial.manage", ct);
        var product = await db.Products.SingleAsync(x => x.Id == productId, ct);
        if (!product.TracksSerialNumbers) throw new InvalidOperationException("الصنف لا يتتبع الأجهزة / The item does not track devices");
        var normalized = Distinct(numbers);
        if (normalized.Count == 0) throw new ArgumentException("أدخل رقمًا تسلسليًا واحدًا على الأقل / Enter at least one serial number");
        var registered = await db.ProductSerials.CountAsync(x => x.ProductId == productId && x.WarehouseId == warehouseId && x.State == ProductSerialState.Available, ct);
        if (registered + normalized.Count > PhysicalQuantity(productId, warehouseId))
            throw new InvalidOperationException("عدد الأرقام يتجاوز الكمية غير المسجلة / More serials than unregistered stock");
        var keys = normalized.Select(x => x.Normalized).ToList();
        if (await db.ProductSerials.AnyAsync(x => keys.Contains(x.NormalizedNumber), ct))
            throw new InvalidOperationException("أحد الأرقام مسجل سابقًا / A serial number is already registered");
        foreach (var (number, key) in normalized)
            Add(new ProductSerial { ProductId = productId, WarehouseId = warehouseId, Number = number, NormalizedNumber = key, State = ProductSerialState.Available, AcquisitionCost = product.Cost, CreatedById = actor },
                "Register", productId, null, actor);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Warehouse quantity of the product, preferring the tracked (unsaved) balance row.</summary>
    internal decimal PhysicalQuantity(Guid productId, Guid warehouseId)
        => db.WarehouseBalances.Local.FirstOrDefault(x => x.ProductId == productId && x.WarehouseId == warehouseId)?.Quantity
            ?? db.WarehouseBalances.AsNoTracking().Where(x => x.ProductId == productId && x.WarehouseId == warehouseId).Select(x => x.Quantity).FirstOrDefault();

    /// <summary>Puts purchased devices into stock at their purchase cost; a number that left stock
    /// earlier (sold, returned to the supplier) comes back under the same record. Returns the JSON
    /// list stored on the purchase line, or null when no serials were given.</summary>
    internal async Task<string?> ReceiveAsync(Product product, Guid warehouseId, decimal baseQuantity, IReadOnlyList<string>? serialNumbers,
        Guid invoiceId, Guid lineId, decimal unitCost, Guid userId, CancellationToken ct)
    {
        var normalized = Distinct(serialNumbers);
        if (normalized.Count == 0) return null;
        if (!product.TracksSerialNumbers) throw new InvalidOperationException("الصنف لا يتتبع الأجهزة / The item does not track devices");
        if (baseQuantity != decimal.Truncate(baseQuantity) || normalized.Count > baseQuantity)
            throw new InvalidOperationException("عدد الأرقام يتجاوز الكمية المستلمة / More serials than received units");
        foreach (var (number, key) in normalized)
        {
            var serial = await FindTrackedAsync(key, ct);
            if (serial is null)
            {
                Add(new ProductSerial { ProductId = product.Id, WarehouseId = warehouseId, Number = number, NormalizedNumber = key, State = ProductSerialState.Available, PurchaseLineId = lineId, AcquisitionCost = unitCost, CreatedById = userId },
                    "Purchase", invoiceId, lineId, userId);
                continue;
            }
            if (serial.ProductId != product.Id || serial.State == ProductSerialState.Available)
                throw new InvalidOperationException("الرقم التسلسلي مسجل في المخزون: " + number);
            serial.State = ProductSerialState.Available; serial.WarehouseId = warehouseId; serial.SaleLineId = null;
            serial.PurchaseLineId = lineId; serial.AcquisitionCost = unitCost; serial.UpdatedById = userId;
            AddEvent(serial, "Purchase", invoiceId, lineId, userId);
        }
        return JsonSerializer.Serialize(normalized.Select(x => x.Normalized).ToArray());
    }

    /// <summary>Takes the chosen devices out of stock for a sale line. Units sold without a serial
    /// must fit the unregistered stock, and need the AllowUnassignedSales switch when the item
    /// tracks devices. Returns the serial JSON, the summed purchase cost of the devices that carry
    /// one, and how many units that cost covers.</summary>
    internal async Task<(string? Json, decimal ValuedCost, decimal ValuedUnits)> SellWithCostAsync(Product product, Guid warehouseId, decimal baseQuantity,
        IReadOnlyList<string>? serialNumbers, Guid invoiceId, Guid lineId, Guid userId, CancellationToken ct)
    {
        var normalized = Distinct(serialNumbers);
        if (normalized.Count > baseQuantity) throw new InvalidOperationException("عدد الأرقام يتجاوز الكمية المباعة / More serials than sold units");
        var unassigned = baseQuantity - normalized.Count;
        if (product.TracksSerialNumbers && unassigned > 0)
        {
            var options = await GetOptionsAsync(ct);
            var registered = await db.ProductSerials.CountAsync(x => x.ProductId == product.Id && x.WarehouseId == warehouseId && x.State == ProductSerialState.Available, ct);
            // Registered devices on the shelf must be picked by number unless the switch allows it.
            if (options.Enabled && !options.AllowUnassignedSales && registered > 0)
                throw new InvalidOperationException("اختر أرقام الأجهزة المباعة / Select the serial numbers sold");
        }
        if (normalized.Count == 0) return (null, 0m, 0m);
        decimal valuedCost = 0m, valuedUnits = 0m;
        foreach (var (number, key) in normalized)
        {
            var serial = await FindTrackedAsync(key, ct);
            if (serial is null || serial.ProductId != product.Id || serial.WarehouseId != warehouseId || serial.State != ProductSerialState.Available)
                throw new InvalidOperationException("الجهاز غير متاح في هذا المستودع: " + number);
            serial.State = ProductSerialState.Sold; serial.SaleLineId = lineId; serial.UpdatedById = userId;
            AddEvent(serial, "Sale", invoiceId, lineId, userId);
            if (serial.AcquisitionCost > 0) { valuedCost += serial.AcquisitionCost; valuedUnits++; }
        }
        return (JsonSerializer.Serialize(normalized.Select(x => x.Normalized).ToArray()), valuedCost, valuedUnits);
    }

    /// <summary>Brings returned devices of a sale line back into the line's warehouse. Only
    /// devices recorded as sold on that line can come back, and no more than the restocked
    /// quantity. Returns the serial JSON for the credit-note line, or null without serials.</summary>
    internal async Task<string?> ReturnAsync(SalesInvoiceLine line, decimal restock, IReadOnlyList<string>? serialNumbers,
        Guid noteId, Guid returnLineId, Guid userId, CancellationToken ct)
    {
        var normalized = Distinct(serialNumbers);
        if (normalized.Count == 0) return null;
        if (normalized.Count > restock) throw new InvalidOperationException("عدد الأرقام يتجاوز الكمية المرتجعة / More serials than returned units");
        var sold = SerialNumber.Read(line.SerialNumbersJson).Select(SerialNumber.Normalize).ToHashSet(StringComparer.Ordinal);
        foreach (var (number, key) in normalized)
        {
            var serial = await FindTrackedAsync(key, ct);
            if (!sold.Contains(key) || serial is null || serial.State != ProductSerialState.Sold || serial.SaleLineId != line.Id)
                throw new InvalidOperationException("الجهاز لم يُبع في هذا السطر: " + number);
            serial.State = ProductSerialState.Available; serial.WarehouseId = line.WarehouseId ?? serial.WarehouseId; serial.SaleLineId = null; serial.UpdatedById = userId;
            AddEvent(serial, "SalesReturn", noteId, returnLineId, userId);
        }
        return JsonSerializer.Serialize(normalized.Select(x => x.Normalized).ToArray());
    }

    private async Task<SerialStockSummary> SummaryAsync(Guid productId, Guid warehouseId, bool withCost, CancellationToken ct)
    {
        var quantity = PhysicalQuantity(productId, warehouseId);
        var items = await db.ProductSerials.AsNoTracking()
            .Where(x => x.ProductId == productId && x.WarehouseId == warehouseId && x.State == ProductSerialState.Available)
            .OrderBy(x => x.Number).ToListAsync(ct);
        return new SerialStockSummary(quantity, items.Count, Math.Max(0m, quantity - items.Count),
            items.Select(x => new SerialStockItem(x.Id, x.ProductId, x.WarehouseId, x.Number, x.State.ToString(), withCost ? x.AcquisitionCost : null)).ToList());
    }

    /// <summary>Trimmed numbers with their normalized keys; blanks are dropped and a repeated
    /// number is refused.</summary>
    private static List<(string Number, string Normalized)> Distinct(IReadOnlyList<string>? numbers)
    {
        var result = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in numbers ?? [])
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var key = SerialNumber.Normalize(raw);
            if (!seen.Add(key)) throw new ArgumentException("رقم تسلسلي مكرر: " + raw.Trim());
            result.Add((raw.Trim(), key));
        }
        return result;
    }

    private async Task<ProductSerial?> FindTrackedAsync(string normalized, CancellationToken ct)
        => db.ProductSerials.Local.FirstOrDefault(x => x.NormalizedNumber == normalized)
            ?? await db.ProductSerials.SingleOrDefaultAsync(x => x.NormalizedNumber == normalized, ct);

    private void Add(ProductSerial serial, string kind, Guid referenceId, Guid? referenceLineId, Guid userId)
    {
        db.ProductSerials.Add(serial);
        AddEvent(serial, kind, referenceId, referenceLineId, userId);
    }

    private void AddEvent(ProductSerial serial, string kind, Guid referenceId, Guid? referenceLineId, Guid userId)
        => db.ProductSerialEvents.Add(new ProductSerialEvent
        {
            SerialId = serial.Id, ProductId = serial.ProductId, WarehouseId = serial.WarehouseId, Kind = kind,
            ReferenceId = referenceId, ReferenceLineId = referenceLineId, AcquisitionCost = serial.AcquisitionCost, CreatedById = userId,
        });
}
