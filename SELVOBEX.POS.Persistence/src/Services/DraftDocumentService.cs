/*
 * Validates, prices and stores sales quotes and supplier purchase requests as JSON line lists with
 * cached totals, all through one shared PosDbContext. Every save or edit first checks a
 * permission, then passes the input lines through Lines. Lines loads products, unit snapshots, tax
 * settings, modifiers and serial numbers, and returns the lines to store plus the invoice totals.
 * Create and update writes run inside an atomic transaction; on any failure it is rolled back and
 * the change tracker is cleared. KeepPurchaseRemainderAsync rewrites a request the caller already
 * loaded and leaves saving to that caller, while the list, count and cancel methods read rows or
 * change their status directly.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Every method uses the same injected context, so entities tracked by one call stay visible to
/// later calls on this instance until the tracker is cleared or the context is disposed.
/// </summary>
public sealed class DraftDocumentService(PosDbContext db) : IDraftDocumentService, IPurchaseRequestEditor
{
    /// <summary>Only an OPEN request may be edited — once sent to a supplier
    /// (PO) or fully received or cancelled, its quantities are frozen, so an
    /// in-transit order can never be silently rewritten.</summary>
    public async Task<DraftSummary> UpdatePurchaseRequestAsync(
        Guid id, DraftInput input, Guid userId, CancellationToken ct = default)
    {
        // The permission is checked before the transaction opens, so a refused user never starts a
        // database transaction.
        await Require(userId, "purchases.manage", ct);

        await using var transaction = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            // The request is loaded tracked, so the property assignments below become the UPDATE
            // sent by SaveChangesAsync.
            var request = await db.PurchaseRequests.SingleOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new InvalidOperationException("طلب الشراء غير موجود / Request not found");
            if (request.Status != DraftStatus.Open)
                throw new InvalidOperationException(
                    "طلب الشراء ليس مفتوحًا؛ لا يُعدَّل بعد نقله أو إلغائه / Only an open request is edited");

            // Lines and totals are rebuilt entirely from the new input in purchase mode: stored
            // prices and the sales price and discount permissions are not checked, and every line
            // is taxed as exclusive.
            var (lines, subtotal, discount, tax, total) =
                await Lines(input.Lines, purchase: true, userId, ct);
            // A PartnerId that matches no supplier resolves to null, which clears both SupplierId
            // and SupplierName instead of failing.
            var supplier = input.PartnerId is { } partner
                ? await db.Suppliers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == partner, ct)
                : null;

            request.SupplierId = supplier?.Id;
            request.SupplierName = supplier?.Name;
            request.LinesJson = JsonSerializer.Serialize(lines);
            request.Subtotal = subtotal;
            request.DiscountTotal = discount;
            request.TaxTotal = tax;
            request.GrandTotal = total;
            request.Notes = input.Notes?.Trim();
            request.UpdatedById = userId;
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return Map(request);
        }
        catch
        {
            // RollbackAsync gets no token, so a cancelled call still rolls back. Clearing the
            // tracker drops the half-applied edits, so a later SaveChangesAsync on this shared
            // context cannot write them.
            await transaction.RollbackAsync();
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// A partial GRN leaves the unreceived rest open on the same request,
    /// carrying only the rest.
    /// Lines that arrived complete drop off; a line that arrived short
    /// shrinks to its remainder. Returns false when nothing remains.
    /// </summary>
    internal async Task<bool> KeepPurchaseRemainderAsync(
        PurchaseRequest request, IReadOnlyList<DraftLine> requested,
        IReadOnlyList<(int Index, decimal Quantity)> received, string invoiceNumber,
        Guid userId, CancellationToken ct)
    {
        var arrived = received
            .GroupBy(x => x.Index)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Quantity));
        var remainder = new List<DraftLineInput>();
        for (var index = 0; index < requested.Count; index++)
        {
            var line = requested[index];
            var got = arrived.GetValueOrDefault(index);
            // A serial-tracked line may arrive in full or not at all. A part receipt would leave
            // no way to tell which serial numbers are still owed.
            if (line.SerialNumbers is { Count: > 0 } && got > 0 && got < line.Quantity)
                throw new InvalidOperationException(
                    "أجهزة الطلب ذات الأرقام التسلسلية تُستلم كاملة أو تبقى في الطلب / A device line is received whole or stays in the request");
            var left = line.Quantity - got;
            // Lines that arrived in full, or with more than was ordered, are dropped from the
            // remainder.
            if (left <= 0) continue;
            // The line discount is shared out in proportion to what is left: 10 ordered with a
            // 5.00 discount and 4 received leaves 6, so 5.00 × 6 / 10 = 3.00. With 3 ordered, a
            // 1.00 discount and 1 left, the share is 0.33.
            remainder.Add(new DraftLineInput(
            line.ProductId, left, line.UnitPrice,
            line.Quantity == 0 ? 0 : Math.Round(line.Discount * left / line.Quantity, 2,
                MidpointRounding.AwayFromZero),
            line.LineNote, null)
            {
                UnitId = line.UnitSnapshot?.UnitId,
                ExpectedUnitFactor = line.UnitSnapshot?.BaseFactor,
                SerialNumbers = got == 0 ? line.SerialNumbers : null
            });
        }
        if (remainder.Count == 0) return false;

        // The remainder goes through full revalidation, so a product deleted since the request was
        // made fails the whole receipt here.
        var (lines, subtotal, discount, tax, total) =
            await Lines(remainder, purchase: true, userId, ct);
        request.LinesJson = JsonSerializer.Serialize(lines);
        request.Subtotal = subtotal;
        request.DiscountTotal = discount;
        request.TaxTotal = tax;
        request.GrandTotal = total;
        var tag = $"استلام جزئي: {invoiceNumber} / Partly received: {invoiceNumber}";
        // The partial-receipt tag is added under any notes already on the request, so a series of
        // partial receipts builds up one tag line per invoice.
        request.Notes = string.IsNullOrWhiteSpace(request.Notes)
            ? tag
            : request.Notes.Trim() + "\n" + tag;
        request.UpdatedById = userId;
        // Nothing is saved here. The caller's SaveChangesAsync persists the changed request
        // together with its own receipt work.
        return true;
    }

    private async Task Require(Guid userId, string code, CancellationToken ct)
    {
        if (!await db.HasPermissionAsync(userId, code, ct)) throw new UnauthorizedAccessException("ليست لديك الصلاحية / Permission required");
    }

    private async Task<(List<DraftLine> Lines, decimal Subtotal, decimal Discount, decimal Tax, decimal Total)>
        Lines(IReadOnlyList<DraftLineInput> input, bool purchase, Guid actorId, CancellationToken ct)
    {
        // Between 1 and 500 lines are accepted. Anything else is rejected before any database
        // query runs.
        if (input.Count == 0 || input.Count > 500)
        {
            throw new ArgumentException("أضف صنفًا واحدًا على الأقل / Add at least one item");
        }

        if (input.Any(x => x.Quantity <= 0 || x.UnitPrice < 0 || x.Discount < 0))
        {
            throw new ArgumentException("تحقق من الكميات والأسعار / Check quantities and prices");
        }

        // Duplicate product ids collapse into one query key. The count comparison then fails if
        // any distinct id is missing or soft-deleted.
        var ids = input.Select(x => x.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Include(x => x.Unit).Where(x => ids.Contains(x.Id) && !x.IsDeleted)
            .ToDictionaryAsync(x => x.Id, ct);
        if (products.Count != ids.Count)
        {
            throw new InvalidOperationException("أحد الأصناف غير موجود / An item no longer exists");
        }
        var settings = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Tax.Enabled" || x.Key == "Tax.DefaultRate" || x.Key == "Tax.PricesIncludeTax")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Tax stays on unless Tax.Enabled parses as a boolean: a missing or unreadable value gives
        // true, and only a parsed "false" turns tax off.
        bool taxEnabled =
            !bool.TryParse(settings.GetValueOrDefault("Tax.Enabled"), out var hasTax) || hasTax;
        // Inclusive pricing needs tax to be on and Tax.PricesIncludeTax to parse as true. A
        // missing or unreadable value means prices exclude tax.
        bool pricesIncludeTax = taxEnabled
            && bool.TryParse(settings.GetValueOrDefault("Tax.PricesIncludeTax"), out bool inclusive)
            && inclusive;
        // The rate is parsed with the invariant culture, so the value must use a dot decimal
        // separator. Otherwise the rate is 15.
        decimal defaultRate = decimal.TryParse(settings.GetValueOrDefault("Tax.DefaultRate"),
                System.Globalization.CultureInfo.InvariantCulture, out var parsedRate)
            ? parsedRate : 15m;
        var lines = new List<DraftLine>();
        var calculations = new List<InvoiceLineCalculation>();
        // SALES-L3: item discounts are subject to the same cap as invoices.
        decimal manualGross = 0, manualDiscount = 0;
        // Serials are compared after normalization, with ordinal comparison across every line of
        // the document, so one device cannot appear twice in a single quote or request.
        var usedSerials = new HashSet<string>(StringComparer.Ordinal);
        // Both permissions are looked up once per call, and only for sales. Purchases skip the
        // price and discount checks.
        bool mayPrice = purchase || await db.HasPermissionAsync(actorId, "sales.changePrice", ct);
        bool mayDiscount = purchase || await db.HasPermissionAsync(actorId, "sales.discount", ct);
        foreach (var line in input)
        {
            var product = products[line.ProductId];
            // Without a UnitId the product's base unit is used with factor 1. Otherwise
            // ProductUnitService resolves the chosen unit and its factor.
            var unit = line.UnitId is null
                ? new ProductUnitSnapshot(product.Id, product.UnitId, product.Unit.NameAr,
                    product.Unit.StandardCode, 1m) { ProductCode = product.ProductNumber }
                : await new ProductUnitService(db).ResolveAsync(product, line.UnitId, ct);
            ProductUnitService.RequireCurrentFactor(line.ExpectedUnitFactor, unit);
            if (!purchase)
            {
                // The reference price is the product's sale price for the base unit. For another
                // unit it is the sale price of the active unit option, and SingleAsync throws if
                // there is no such option.
                decimal stored = unit.UnitId == product.UnitId ? product.SalePrice :
                    await db.ProductUnitOptions.AsNoTracking()
                        .Where(x => x.ProductId == product.Id && x.UnitId == unit.UnitId && x.IsActive)
                        .Select(x => x.SalePrice).SingleAsync(ct);
                // Any difference from the stored price, higher or lower, needs sales.changePrice.
                if (line.UnitPrice != stored && !mayPrice)
                    throw new UnauthorizedAccessException(
                        "ليست لديك صلاحية تغيير سعر عرض السعر / Quote price change permission required");
                if (line.Discount > 0 && !mayDiscount)
                    throw new UnauthorizedAccessException(
                        "ليست لديك صلاحية الخصم في عرض السعر / Quote discount permission required");
            }
            IReadOnlyList<string>? serials = null;
            if (line.SerialNumbers is { Count: > 0 } entered)
            {
                if (!product.TracksSerialNumbers || product.IsScaleProduct)
                    throw new ArgumentException("الصنف لا يتتبع أرقام الأجهزة / Item is not serial tracked");
                var options = await new SerialInventoryService(db).GetOptionsAsync(ct);
                if (!options.Enabled)
                    throw new InvalidOperationException("ميزة التسلسلي غير مفعلة / Serial tracking is disabled");
                await Require(actorId, purchase
                    ? "products.serial.manage" : "sales.serial.use", ct);
                // Serial numbers are counted in base pieces: 2 boxes with factor 6 allow up to 12
                // serials. A quantity of 1.5 at factor 1 gives a fraction and is refused.
                var pieces = line.Quantity * unit.BaseFactor;
                if (pieces != decimal.Truncate(pieces) || entered.Count > pieces)
                    throw new ArgumentException("عدد الأرقام يتجاوز كمية الأجهزة / Invalid device quantity");
                var result = new List<string>();
                foreach (var number in entered)
                {
                    var normalized = SerialNumber.Normalize(number);
                    if (!usedSerials.Add(normalized))
                        throw new ArgumentException("الرقم التسلسلي مكرر / Duplicate serial");
                    // A sale may only use an existing serial of this same product that is in the
                    // Available state. The stored number is written to the line, not the text the
                    // user typed.
                    if (!purchase)
                    {
                        var serial = await db.ProductSerials.AsNoTracking()
                            .SingleOrDefaultAsync(x => x.NormalizedNumber == normalized, ct);
                        if (serial is null || serial.ProductId != product.Id || serial.State != ProductSerialState.Available)
                            throw new InvalidOperationException("الجهاز غير متاح للصنف / Device is unavailable");
                        result.Add(serial.Number);
                    }
                    else result.Add(number.Trim());
                }
                serials = result;
            }
            // Products in categories Z, E and O, non-taxable products, and all products when tax
            // is off get rate 0. Otherwise the product's own rate is used, or the default rate if
            // it has none.
            bool taxable = taxEnabled && product.IsTaxable &&
                product.TaxCategory is not ("Z" or "E" or "O");
            decimal rate = taxable ? product.TaxRate ?? defaultRate : 0m;
            IReadOnlyList<Guid>? chosen = line.ModifierIds;
            // Only active, non-deleted modifiers of this product add to the price. Chosen ids that
            // match none of them add nothing.
            decimal modifiers = chosen is { Count: > 0 }
                ? (await db.ProductModifiers.AsNoTracking()
                    .Where(x => x.ProductId == product.Id && chosen.Contains(x.Id) && !x.IsDeleted && x.IsActive)
                    .Select(x => x.Price).ToListAsync(ct)).Sum() : 0m;
            // The gross and discount used for the discount cap are rounded to 2 places per line
            // before summing. Example: 3 × (2.50 + 0.50) adds 9.00.
            manualGross += Math.Round(line.Quantity * (line.UnitPrice + modifiers),
                2, MidpointRounding.AwayFromZero);
            manualDiscount += Math.Round(line.Discount, 2, MidpointRounding.AwayFromZero);
            // Purchase lines are always taxed as exclusive. Only sales lines follow the
            // inclusive-prices setting, and the Excl part of the inclusive result is used.
            bool inclusiveLine = !purchase && pricesIncludeTax;
            var calc = inclusiveLine
                ? TaxInclusivePricing.CalculateLine(
                    line.Quantity, line.UnitPrice + modifiers, line.Discount, rate).Excl
                : InvoiceCalculator.CalculateLine(
                    line.Quantity, line.UnitPrice + modifiers, line.Discount, rate);
            calculations.Add(calc);
            lines.Add(new DraftLine(
            product.Id, product.NameAr, product.NameEn, line.Quantity,
            line.UnitPrice, line.Discount, rate,
            calc.Tax, calc.Total, line.LineNote?.Trim(),
            purchase ? null : line.ModifierIds)
            { UnitSnapshot = unit, SerialNumbers = serials });
        }
        // The cap is checked once against the totals of all lines, after every line is validated,
        // and only for quotes.
        if (!purchase)
            await SalesDiscountLimit.RequireAsync(db, actorId, manualGross, manualDiscount, ct);
        // The document totals come from the per-line calculations through InvoiceCalculator, not
        // from adding up the stored DraftLine values here.
        var invoice = InvoiceCalculator.CalculateInvoice(calculations);
        return (lines, invoice.Subtotal, invoice.DiscountTotal, invoice.TaxTotal, invoice.GrandTotal);
    }

    /// <summary>
    /// The prefix gets a dash added ("Q-" or "PR-"). Any name other than "SalesQuote" takes its
    /// existing numbers from purchase requests. Query filters are ignored so rows hidden by filters
    /// still count as used numbers.
    /// </summary>
    private Task<string> Next(string name, string prefix, CancellationToken ct) =>
        SequentialDocumentNumbers.NextAsync(db, name, prefix + "-",
            name == "SalesQuote"
                ? db.SalesQuotes.IgnoreQueryFilters().Select(x => x.Number)
                : db.PurchaseRequests.IgnoreQueryFilters().Select(x => x.Number), ct);

    public async Task<DraftSummary> SaveQuoteAsync(DraftInput input, Guid userId, CancellationToken ct = default)
    {
        // A quote needs both the general sale-creation permission and the quote-creation
        // permission.
        await Require(userId, "sales.create", ct);
        await Require(userId, "sales.quotes.create", ct);
        await using var transaction = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            // Lines runs before the number is taken, so invalid input never uses up a sequence
            // number inside the transaction.
            var (lines, subtotal, discount, tax, total) = await Lines(input.Lines, false, userId, ct);
            var customer = input.PartnerId is { } id
                ? await db.Customers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct)
                : null;
            var quote = new SalesQuote
            {
                Number = await Next("SalesQuote", "Q", ct),
                CustomerId = customer?.Id,
                CustomerName = customer?.Name,
                LinesJson = JsonSerializer.Serialize(lines),
                Subtotal = subtotal,
                DiscountTotal = discount,
                TaxTotal = tax,
                GrandTotal = total,
                Notes = input.Notes?.Trim(),
                ValidUntilUtc = input.ValidUntilUtc,
                CreatedById = userId
            };
            db.SalesQuotes.Add(quote);
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return Map(quote);
        }
        catch
        {
            await transaction.RollbackAsync();
            db.ChangeTracker.Clear();
            throw;
        }
    }

    public async Task<DraftSummary> SavePurchaseRequestAsync(DraftInput input, Guid userId, CancellationToken ct = default)
    {
        await Require(userId, "purchases.manage", ct);
        await using var transaction = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            // Purchase mode skips the price and discount permission checks and the cap, but serial
            // permissions still apply.
            var (lines, subtotal, discount, tax, total) = await Lines(input.Lines, true, userId, ct);
            var supplier = input.PartnerId is { } id
                ? await db.Suppliers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct)
                : null;
            var request = new PurchaseRequest
            {
                Number = await Next("PurchaseRequest", "PR", ct),
                SupplierId = supplier?.Id,
                SupplierName = supplier?.Name,
                LinesJson = JsonSerializer.Serialize(lines),
                Subtotal = subtotal,
                DiscountTotal = discount,
                TaxTotal = tax,
                GrandTotal = total,
                Notes = input.Notes?.Trim(),
                CreatedById = userId
            };
            db.PurchaseRequests.Add(request);
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return Map(request);
        }
        catch
        {
            await transaction.RollbackAsync();
            db.ChangeTracker.Clear();
            throw;
        }
    }

    public async Task<IReadOnlyList<DraftSummary>> QuotesAsync(DraftStatus? status, string? search, Guid userId, CancellationToken ct = default)
    {
        await Require(userId, "sales.quotes.view", ct);
        var query = db.SalesQuotes.AsNoTracking();
        if (status is not null) query = query.Where(x => x.Status == status);
        if (!string.IsNullOrWhiteSpace(search)) query = query.Where(x => x.Number.Contains(search) || (x.CustomerName ?? "").Contains(search));
        // At most 300 quotes are returned, newest first. Search matches the number or the customer
        // name, and a missing name counts as empty.
        var rows = await query.OrderByDescending(x => x.CreatedAtUtc).Take(300).ToListAsync(ct);
        var results = rows.Select(Map).ToList();
        // Serial numbers are blanked from every line unless the user may view product serials or
        // use them in sales. Totals and other line fields are left as they are.
        bool canSerial =
            await db.HasPermissionAsync(userId, "products.serial.view", ct) ||
            await db.HasPermissionAsync(userId, "sales.serial.use", ct);
        if (!canSerial)
            results = [.. results.Select(x => x with
            {
                Lines = [.. x.Lines.Select(line => line with { SerialNumbers = null })]
            })];
        return results;
    }

    public async Task<IReadOnlyList<DraftSummary>> PurchaseRequestsAsync(DraftStatus? status, string? search, Guid userId, CancellationToken ct = default)
    {
        await Require(userId, "purchases.manage", ct);
        var query = db.PurchaseRequests.AsNoTracking();
        if (status is not null) query = query.Where(x => x.Status == status);
        if (!string.IsNullOrWhiteSpace(search)) query = query.Where(x => x.Number.Contains(search) || (x.SupplierName ?? "").Contains(search));
        var rows = await query.OrderByDescending(x => x.CreatedAtUtc).Take(300).ToListAsync(ct);
        var results = rows.Select(Map).ToList();
        // For purchase requests only products.serial.view reveals serial numbers.
        if (!await db.HasPermissionAsync(userId, "products.serial.view", ct))
            results = [.. results.Select(x => x with
            {
                Lines = [.. x.Lines.Select(line => line with { SerialNumbers = null })]
            })];
        return results;
    }

    public async Task<int> OpenPurchaseRequestCountAsync(Guid userId, CancellationToken ct = default)
    {
        // Either the manage or the view permission is enough for the count. The view check runs
        // only when manage is missing.
        if (!await db.HasPermissionAsync(userId, "purchases.manage", ct))
            await Require(userId, "purchases.view", ct);
        return await db.PurchaseRequests.AsNoTracking()
            .CountAsync(r => r.Status == DraftStatus.Open, ct);
    }

    public async Task CancelAsync(Guid id, bool quote, Guid userId, CancellationToken ct = default)
    {
        // Cancelling a quote needs both quote-creation and quote-view permission. Cancelling a
        // purchase request needs purchases.manage.
        await Require(userId, quote ? "sales.quotes.create" : "purchases.manage", ct);
        if (quote) await Require(userId, "sales.quotes.view", ct);
        if (quote)
        {
            // SingleAsync throws when the id does not exist, before the status check.
            var row = await db.SalesQuotes.SingleAsync(x => x.Id == id, ct);
            if (row.Status != DraftStatus.Open) throw new InvalidOperationException("عرض السعر ليس مفتوحًا / Quote is not open");
            row.Status = DraftStatus.Cancelled;
            row.UpdatedById = userId;
        }
        else
        {
            var row = await db.PurchaseRequests.SingleAsync(x => x.Id == id, ct);
            if (row.Status != DraftStatus.Open) throw new InvalidOperationException("طلب الشراء ليس مفتوحًا / Request is not open");
            row.Status = DraftStatus.Cancelled;
            row.UpdatedById = userId;
        }
        // Cancellation changes only the status and the updating user. Lines and totals stay as
        // they were.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A stored JSON null reads as an empty line list.
    /// </summary>
    private static List<DraftLine> Read(string json) =>
        JsonSerializer.Deserialize<List<DraftLine>>(json) ?? [];
    private static DraftSummary Map(SalesQuote x) =>
        new(x.Id, x.Number, x.CreatedAtUtc, x.CustomerName, x.CustomerId,
            x.GrandTotal, x.Status, x.Notes, x.ValidUntilUtc, Read(x.LinesJson),
            x.Subtotal, x.DiscountTotal, x.TaxTotal);

    /// <summary>
    /// Purchase requests have no validity date, so that field is always null.
    /// </summary>
    private static DraftSummary Map(PurchaseRequest x) =>
        new(x.Id, x.Number, x.CreatedAtUtc, x.SupplierName, x.SupplierId,
            x.GrandTotal, x.Status, x.Notes, null, Read(x.LinesJson),
            x.Subtotal, x.DiscountTotal, x.TaxTotal);
}
