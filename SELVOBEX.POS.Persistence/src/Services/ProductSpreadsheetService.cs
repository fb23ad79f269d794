/*
 * Imports and exports the product catalogue as an Excel workbook that is read straight from its
 * zip package with LINQ to XML. Import checks permission, reads and bounds-checks the item sheet,
 * then applies every row inside one database transaction. Rows create or update products,
 * categories, units, stock movements and cost changes. A single failed row rolls everything back,
 * and after the first save the optional VAT profile columns and the unit sheet are applied to the
 * same tracked products. Export writes the item sheet and a unit sheet whose layout the import
 * reads back.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Exports;
using SELVOBEX.POS.Domain.Catalog;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Every import step works on the one injected PosDbContext, so change-tracker state is shared
/// between the row loop, the tax-profile pass and the unit-sheet pass, and must be cleared whenever
/// an import fails.
/// </summary>
public sealed class ProductSpreadsheetService : IProductSpreadsheetService
{
    /// <summary>
    /// Single context shared by all import steps; later steps find earlier rows' products through
    /// its Local view rather than by querying again.
    /// </summary>
    private readonly PosDbContext db;
    private readonly ICurrentUser currentUser;
    /// <summary>
    /// Column order written by export for the item sheet; import locates columns by header text, so
    /// a re-ordered sheet still imports as long as the required headers exist.
    /// </summary>
    private static readonly string[] Headers = ["رقم الصنف", "اسم الصنف", "الباركود", "المجموعة", "الوحدة", "سعر الشراء", "سعر البيع", "الكمية", "حد إعادة الطلب", "خاضع للضريبة", "نسبة الضريبة", "فعال", "اسم الصنف الإنجليزي", "اسم المجموعة الإنجليزي", "نوع الصنف", "فئة الضريبة", "رمز سبب الضريبة", "وصف سبب الضريبة", "تكلفة المخزون"];
    private const string UnitSheetName = "وحدات الأصناف";
    /// <summary>
    /// Unit-sheet columns; import requires every one of these headers to be present, not only the
    /// ones it reads.
    /// </summary>
    private static readonly string[] UnitHeaders = ["رقم الصنف", "الوحدة", "اسم الوحدة الإنجليزي", "رمز الوحدة", "الرمز الدولي", "المعامل", "الباركود", "سعر البيع", "فعالة للصنف", "أساسية", "افتراضية للبيع", "الوحدة فعالة"];

    /// <summary>
    /// The user argument may be omitted; the import takes its actor from the userId parameter
    /// instead.
    /// </summary>
    public ProductSpreadsheetService(PosDbContext db, ICurrentUser? currentUser = null)
    {
        this.db = db;
        this.currentUser = currentUser!;
    }

    /// <summary>
    /// Export always includes the unit sheet, so the exported workbook has the shape the import
    /// expects.
    /// </summary>
    public Task ExportAsync(string path, CancellationToken ct = default) => ExportWithUnitsAsync(path, ct);

    public async Task<SELVOBEX.POS.Application.Catalog.ProductImportResult> ImportAsync(
        string path,
        Guid userId,
        CancellationToken ct = default)
    {
        // The permission check runs before the file is opened, so a caller without the right reads
        // nothing and changes nothing.
        await PermissionQueries.RequirePermissionAsync(db, userId, "products.manage", ct);
        // Any exception escaping the core, including the post-loop checks that throw, clears the
        // tracker so half-built entities do not leak into later uses of the same context.
        try { return await ImportCoreAsync(path, userId, ct); }
        catch { db.ChangeTracker.Clear(); throw; }
    }

    private async Task<SELVOBEX.POS.Application.Catalog.ProductImportResult> ImportCoreAsync(
        string path,
        Guid userId,
        CancellationToken ct)
    {
        // The first row is the header row, so fewer than two rows means there is no item to
        // import.
        var rows = ReadRows(path);
        if (rows.Count < 2) throw new InvalidOperationException("ملف Excel لا يحتوي على أصناف.");

        // Maps trimmed header text to column index; duplicate header text, including two blank
        // header cells, makes ToDictionary throw before any row is read.
        var map = rows[0].Select((x, i) => (x.Trim(), i)).ToDictionary(x => x.Item1, x => x.i);
        foreach (var required in new[] { "رقم الصنف", "اسم الصنف", "المجموعة", "الوحدة", "سعر البيع", "الكمية" })
            if (!map.ContainsKey(required)) throw new InvalidOperationException("العمود المطلوب غير موجود: " + required);
        // Duplicate item numbers stop the whole import before the transaction starts, so no row
        // can update a product that an earlier row created.
        ValidateProductNumbers(rows, map);

        int inserted = 0, updated = 0;
        var errors = new List<string>();
        // Everything from here to the commit shares this transaction; leaving early by an
        // exception disposes it uncommitted.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        for (int r = 1; r < rows.Count; r++)
        {
            // Each row's failure is caught and recorded, so later rows are still checked and the
            // user sees up to 20 problems at once rather than only the first.
            try
            {
                var row = rows[r];
                // Rows shorter than the header yield blank values for the missing trailing
                // columns.
                static string V(Dictionary<string, int> m, List<string> row, string h) =>
                    m[h] < row.Count ? row[m[h]].Trim() : "";
                // Blank numeric cells count as zero; text is tried first with the invariant
                // culture and then with the current culture, so "1,234.5" is accepted under
                // either.
                static decimal N(Dictionary<string, int> m, List<string> row, string h)
                {
                    var s = V(m, row, h);
                    if (s.Length == 0) return 0;
                    if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ||
                        decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out n)) return n;
                    throw new InvalidOperationException($"قيمة رقمية غير صالحة في {h}: {s}");
                }

                var number = V(map, row, "رقم الصنف");
                var name = V(map, row, "اسم الصنف");
                if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("اسم الصنف فارغ");
                var categoryName = V(map, row, "المجموعة");
                var unitName = V(map, row, "الوحدة");
                if (string.IsNullOrWhiteSpace(categoryName) || string.IsNullOrWhiteSpace(unitName))
                    throw new InvalidOperationException("المجموعة والوحدة مطلوبتان");

                // Local is searched first so two rows naming the same new category share one
                // entity instead of adding it twice before the save.
                var category = db.Categories.Local.FirstOrDefault(x => x.NameAr == categoryName)
                    ?? await db.Categories.FirstOrDefaultAsync(x => x.NameAr == categoryName, ct);
                if (category is null)
                {
                    category = new Category { NameAr = categoryName, CreatedById = userId };
                    db.Categories.Add(category);
                }

                var unit = db.Units.Local.FirstOrDefault(x => x.NameAr == unitName)
                    ?? await db.Units.FirstOrDefaultAsync(x => x.NameAr == unitName, ct);
                if (unit is null)
                {
                    unit = new Unit { NameAr = unitName, Symbol = unitName, CreatedById = userId };
                    db.Units.Add(unit);
                }

                // A blank number never matches, so a row without an item number always creates a
                // new product.
                var p = db.Products.Local.FirstOrDefault(x => x.ProductNumber == number && number != "")
                    ?? await db.Products.FirstOrDefaultAsync(x => x.ProductNumber == number && number != "", ct);
                bool isNew = p is null;
                if (isNew)
                {
                    // A blank number gets a generated one built from the current date and the row
                    // index, so the seventh list row ends in "-00007".
                    p = new Product { ProductNumber = string.IsNullOrWhiteSpace(number) ? $"XLS-{DateTime.Now:yyyyMMdd}-{r:D5}" : number, CreatedById = userId };
                    db.Products.Add(p); inserted++;
                }
                else { p!.UpdatedById = userId; updated++; }

                var oldQty = p!.CurrentQuantity;
                var oldCost = p.Cost;
                var exactQty = N(map, row, "الكمية");
                // Once the product has stock or any inventory movement, its base unit may not
                // change, because existing quantities are counted in that unit.
                if (!isNew && p.UnitId != unit.Id &&
                    (oldQty != 0 || await db.InventoryMovements.AnyAsync(x => x.ProductId == p.Id, ct)))
                    throw new InvalidOperationException("لا يمكن تغيير الوحدة الأساسية بعد وجود رصيد أو حركة / Base unit cannot change after stock activity");

                p.NameAr = name;
                // Optional columns overwrite stored values only when their header exists; the
                // barcode is the exception and becomes null when its column is absent.
                if (map.ContainsKey("اسم الصنف الإنجليزي")) p.NameEn = V(map, row, "اسم الصنف الإنجليزي");
                if (map.ContainsKey("اسم المجموعة الإنجليزي")) category.NameEn = V(map, row, "اسم المجموعة الإنجليزي");
                p.Barcode = map.ContainsKey("الباركود") ? V(map, row, "الباركود") : null;
                if (map.ContainsKey("SKU")) p.Sku = V(map, row, "SKU");
                // Without a purchase-price column an existing product keeps its price and a new
                // one starts at zero.
                var purchase = map.ContainsKey("سعر الشراء") ? N(map, row, "سعر الشراء") : (isNew ? 0 : p.PurchasePrice);
                var explicitStockCost = map.ContainsKey("تكلفة المخزون");
                if (explicitStockCost && string.IsNullOrWhiteSpace(V(map, row, "تكلفة المخزون")))
                    throw new InvalidOperationException("تكلفة المخزون مطلوبة عند وجود عمودها / Stock cost is required when the column is present");
                // For example, an existing product holding 10 units at cost 4 keeps cost 4 when
                // there is no stock-cost column, while the same product at zero quantity takes the
                // purchase price.
                var cost = explicitStockCost ? N(map, row, "تكلفة المخزون")
                    : (isNew || oldQty == 0) ? purchase : p.Cost;
                // Unit derivation from a purchase must never invent cost provenance.
                if (isNew || p.PurchasePrice != purchase || p.UnitId != unit.Id)
                    p.CostSourcePurchaseLineId = null;
                // Navigation properties are set rather than ids, so a category or unit added above
                // in this row is linked before it has been saved.
                p.Category = category;
                p.Unit = unit;
                p.PurchasePrice = purchase;
                // Only a new product gets its cost directly; an existing product's cost change
                // goes through the cost ledger below, which is given the old and new values.
                if (isNew) p.Cost = cost;
                p.SalePrice = N(map, row, "سعر البيع");
                p.CurrentQuantity = exactQty;
                // The reorder level resets to zero when its column is absent, unlike the purchase
                // price.
                p.ReorderLevel = map.ContainsKey("حد إعادة الطلب") ? N(map, row, "حد إعادة الطلب") : 0;
                if (map.ContainsKey("نوع الصنف"))
                {
                    var typeText = V(map, row, "نوع الصنف");
                    // Only these four spellings are accepted, so a blank type cell fails the row
                    // when the column is present.
                    if (typeText is not ("ميزاني" or "مخزني" or "Scale" or "Stock"))
                        throw new InvalidOperationException("نوع الصنف يجب أن يكون ميزاني أو مخزني");
                    p.IsScaleProduct = typeText is "ميزاني" or "Scale";
                }
                // With the column absent, a product is taxable and active by default; with it
                // present, anything that Yes does not accept means false.
                p.IsTaxable = !map.ContainsKey("خاضع للضريبة") || Yes(V(map, row, "خاضع للضريبة"));
                // A blank tax-rate cell stores null, which the later 5 or 15 check does not
                // reject.
                p.TaxRate = map.ContainsKey("نسبة الضريبة") && !string.IsNullOrWhiteSpace(V(map, row, "نسبة الضريبة"))
                    ? N(map, row, "نسبة الضريبة") : null;
                if (p.TaxRate is < 0 or > 100) throw new InvalidOperationException("نسبة الضريبة يجب أن تكون من صفر إلى 100");
                p.IsActive = !map.ContainsKey("فعال") || Yes(V(map, row, "فعال"));
                // The sheet holds the counted quantity, and the movement records the difference:
                // existing 10 and sheet 7 gives a count-out of -3 with balances 10 and 7, while a
                // new product records the whole quantity as its opening balance.
                if (oldQty != exactQty)
                    db.InventoryMovements.Add(new SELVOBEX.POS.Domain.Inventory.InventoryMovement
                    {
                        Product = p,
                        Type = isNew ? SELVOBEX.POS.Domain.Inventory.InventoryMovementType.OpeningBalance
                            : exactQty > oldQty ? SELVOBEX.POS.Domain.Inventory.InventoryMovementType.PositiveAdjustment : SELVOBEX.POS.Domain.Inventory.InventoryMovementType.NegativeAdjustment,
                        QuantityChange = exactQty - oldQty, BalanceBefore = oldQty, BalanceAfter = exactQty,
                        ReferenceType = "ExcelImport", Notes = "استيراد الأصناف من Excel", CreatedById = userId
                    });
                // A present stock-cost column always goes to the ledger, even at an unchanged
                // cost, so that the import is recorded as the source of that cost.
                if (!isNew && (cost != oldCost || explicitStockCost))
                    await new InventoryCostLedger(db).ImportBalanceAsync(p, oldQty, oldCost, cost, explicitStockCost, userId, ct);
            }
            catch (Exception ex) { errors.Add($"الصف {r + 1}: {ex.Message}"); }
        }
        // Any failed row discards every row: the transaction rolls back, tracked entities are
        // dropped, and the result reports zero inserted and updated with the full error count.
        if (errors.Count > 0)
        {
            await transaction.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            return new ProductImportResult(0, 0, errors.Count, errors.Take(20).ToList());
        }

        // These checks run over every tracked product and throw instead of collecting errors, so
        // one bad value cancels the import through the outer catch.
        foreach (var entry in db.ChangeTracker.Entries<Product>())
        {
            entry.Entity.Barcode = string.IsNullOrWhiteSpace(entry.Entity.Barcode) ? null : entry.Entity.Barcode.Trim();
            entry.Entity.Sku = string.IsNullOrWhiteSpace(entry.Entity.Sku) ? null : entry.Entity.Sku.Trim();
            if (entry.Entity.SalePrice < 0 || entry.Entity.PurchasePrice < 0 || entry.Entity.Cost < 0 || entry.Entity.ReorderLevel < 0)
                throw new InvalidOperationException("الملف يحتوي على أسعار أو تكاليف أو حدود طلب سالبة. / The file contains negative prices, costs or reorder levels.");
            // Only taxable products that are added or modified and have an explicit rate are
            // checked; a rate of 5 or 15 passes, and a null rate is left alone.
            if (entry.State is EntityState.Added or EntityState.Modified && entry.Entity.IsTaxable &&
                entry.Entity.TaxRate is { } importedTaxRate && importedTaxRate != 5 && importedTaxRate != 15)
                throw new InvalidOperationException("نسبة الصنف الخاضع في ملف Excel يجب أن تكون 5% أو 15% فقط (BR-KSA-84) / Taxable imported items require Saudi VAT 5% or 15%");
        }
        // Negative stock is allowed only when the setting's value is "true" in any letter case.
        bool allowNegative = await db.AppSettings.AnyAsync(x => x.Key == "Inventory.AllowNegativeStock" && x.Value.ToLower() == "true", ct);
        if (!allowNegative && db.ChangeTracker.Entries<Product>().Any(x => x.Entity.CurrentQuantity < 0))
            throw new InvalidOperationException("الملف يحتوي كميات سالبة غير مسموحة. / Negative stock is not allowed.");
        // Enforce the editing switch at the persistence boundary as well.
        var changedProductIds = db.ChangeTracker.Entries<Product>()
            .Where(x => x.State == EntityState.Added).Select(x => x.Entity.Id).ToHashSet();
        // Opening balances are part of product creation, not ad-hoc adjustments.
        var allowEditing = bool.TryParse(await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Inventory.AllowProductEditing").Select(x => x.Value).SingleOrDefaultAsync(ct), out var enabled) && enabled;
        // With editing disabled, an import may only add products, and any row that matched an
        // existing product cancels the whole file.
        if (!allowEditing && db.ChangeTracker.Entries<Product>().Any(x => x.State == EntityState.Modified))
            throw new InvalidOperationException("تعديل الأصناف غير مفعل؛ لم يحفظ الاستيراد / Item editing disabled; import not saved");
        // The first save gives the unit sheet persisted products to attach options to, and the
        // tax-profile changes made next are written by the second save.
        await db.SaveChangesAsync(ct);
        // Tax profiles are applied after the row loop so they can check the taxable flag and rate
        // each row has just set.
        ImportTaxProfiles(path);
        await ImportUnitSheetAsync(path, userId, changedProductIds, ct);
        await db.SaveChangesAsync(ct);
        // Commit happens only after both later passes succeed; an exception in either leaves the
        // transaction uncommitted.
        await transaction.CommitAsync(ct);
        return new ProductImportResult(inserted, updated, errors.Count, errors.Take(20).ToList());
    }

    /// <summary>
    /// Accepts the affirmative word that export writes, "true" in any letter case, or "1";
    /// everything else, blank included, reads as no.
    /// </summary>
    private static bool Yes(string s) => s.Equals("نعم", StringComparison.OrdinalIgnoreCase) ||
        s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";

    /// <summary>
    /// Returns every worksheet row as a dense list of cell texts; with optional set, a missing
    /// sheet yields an empty list instead of an error.
    /// </summary>
    private static List<List<string>> ReadRows(string path, string sheetPath = "xl/worksheets/sheet1.xml", bool optional = false)
    {
        // Opening through the bounded reader rejects oversized packages before any XML is loaded.
        using var zip = OpenInputWorkbook(path);
        XNamespace n = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var shared = new List<string>();
        // Shared strings are read once; rich-text runs inside one item are joined into a single
        // string.
        if (zip.GetEntry("xl/sharedStrings.xml") is { } strings)
        {
            using var s = strings.Open();
            shared = XDocument.Load(s).Descendants(n + "si")
                .Select(x => string.Concat(x.Descendants(n + "t").Select(t => t.Value))).ToList();
        }
        var entry = zip.GetEntry(sheetPath);
        if (entry is null && optional) return [];
        if (entry is null) throw new InvalidOperationException("ورقة الأصناف غير موجودة / Item worksheet missing");
        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        var rows = new List<List<string>>();
        long totalCells = 0;
        // Rows are taken in document order and their own row-number attribute is ignored, so the
        // row numbers in messages count the row elements present.
        foreach (var r in doc.Descendants(n + "row"))
        {
            // The limit is checked before adding a row, so the header plus 100000 data rows is the
            // largest accepted sheet.
            if (rows.Count >= 100001) throw new ArgumentException("الورقة تتجاوز100000سطر بيانات / Too many worksheet rows");
            var cells = new Dictionary<int, string>();
            foreach (var c in r.Elements(n + "c"))
            {
                // Any formula cell fails the whole read, so cached results are never imported.
                if (c.Element(n + "f") is not null)
                    throw new ArgumentException("حوّل المعادلات إلى قيم قبل الاستيراد؛ لا نعتمد نتائج مخزنة قديمة / Convert formulas to values before import");
                string reference = (string?)c.Attribute("r") ?? "";
                int col = 0;
                // Column letters are read as base 26 from the cell reference, for example "AB12"
                // gives 1*26+2=28, stored at index 27; the digits are ignored.
                foreach (var letter in reference.TakeWhile(char.IsLetter))
                {
                    if (!char.IsAsciiLetter(letter)) throw new ArgumentException("مرجع خلية غير صالح / Invalid cell reference");
                    col = checked(col * 26 + (char.ToUpperInvariant(letter) - 'A' + 1));
                    // 16384 is the column count that "XFD" produces, and the check keeps a long
                    // letter run from growing the index.
                    if (col > 16384) throw new ArgumentException("مرجع خلية يتجاوز حدود Excel / Cell reference exceeds Excel limits");
                }
                // A cell without a reference or a second cell for the same column fails the read;
                // the empty placeholder is what marks the column as taken.
                if (col == 0 || !cells.TryAdd(col - 1, "")) throw new ArgumentException("خلية مكررة أو مرجع غير صالح / Duplicate or invalid cell");
                var t = (string?)c.Attribute("t");
                var v = t == "inlineStr" ? string.Concat(c.Descendants(n + "t").Select(x => x.Value)) : c.Element(n + "v")?.Value ?? "";
                if (t == "s")
                {
                    // A shared-string index must be a non-negative integer inside the loaded
                    // table.
                    if (!int.TryParse(v, out int shareIndex) || shareIndex < 0 || shareIndex >= shared.Count)
                        throw new ArgumentException("مرجع نص مشترك غير صالح / Invalid shared-string reference");
                    v = shared[shareIndex];
                }
                cells[col - 1] = v;
            }
            // Width is the highest used column plus one, and gaps are filled with empty strings so
            // every index up to it is safe to read.
            int width = cells.Count == 0 ? 0 : cells.Keys.Max() + 1;
            totalCells += width;
            // The cap is counted in padded width, so one cell far to the right counts as a whole
            // row of cells.
            if (totalCells > 2_000_000) throw new ArgumentException("نطاق بيانات الورقة كبير جدًا / Worksheet data range exceeds supported limits");
            rows.Add([.. Enumerable.Range(0, width).Select(i => cells.GetValueOrDefault(i, ""))]);
        }
        return rows;
    }

    /// <summary>
    /// Compares numbers ignoring case and skips blanks, so "a1" and "A1" clash but many unnumbered
    /// rows do not.
    /// </summary>
    private static void ValidateProductNumbers(IReadOnlyList<IReadOnlyList<string>> rows, IReadOnlyDictionary<string, int> headers)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int c = headers["رقم الصنف"];
        for (int i = 1; i < rows.Count; i++)
        {
            string n = c < rows[i].Count ? rows[i][c].Trim() : "";
            if (n.Length > 0 && !seen.Add(n))
                throw new InvalidOperationException($"رقم الصنف مكرر في الصف {i + 1}: {n} / Duplicate product number; import cancelled");
        }
    }

    /// <summary>Pre-mutation export of the canonical unit-of-measure model.</summary>
    private async Task ExportWithUnitsAsync(string path, CancellationToken ct)
    {
        // Products are exported by Arabic name, and their options and units are loaded in two
        // set-based queries rather than per product.
        var products = await db.Products.Include(x => x.Category).OrderBy(x => x.NameAr).ToListAsync(ct);
        var productIds = products.Select(x => x.Id).ToArray();
        var options = await db.ProductUnitOptions.Where(x => productIds.Contains(x.ProductId)).ToListAsync(ct);
        // Units are collected from both base units and option units, so option rows can be written
        // with their unit metadata.
        var unitIds = products.Select(x => x.UnitId).Concat(options.Select(x => x.UnitId)).ToHashSet();
        var units = await db.Units.Where(x => unitIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        static ExcelWorkbook.Cell YesNo(bool value) => ExcelWorkbook.T(value ? "نعم" : "لا");
        var unitRows = new List<IReadOnlyList<ExcelWorkbook.Cell>>
        {
            // Item-number join key first, followed by conversions. Column 6 remains barcode.
            new ExcelWorkbook.Cell[] { ExcelWorkbook.T("رقم الصنف"), ExcelWorkbook.T("الوحدة"), ExcelWorkbook.T("اسم الوحدة الإنجليزي"), ExcelWorkbook.T("رمز الوحدة"), ExcelWorkbook.T("الرمز الدولي"), ExcelWorkbook.T("المعامل"), ExcelWorkbook.T("الباركود"), ExcelWorkbook.T("سعر البيع"), ExcelWorkbook.T("فعالة للصنف"), ExcelWorkbook.T("أساسية"), ExcelWorkbook.T("افتراضية للبيع"), ExcelWorkbook.T("الوحدة فعالة") }
        };
        foreach (var p in products)
        {
            // The default-sale flag falls back to the base unit when no default sale unit is set,
            // so each exported product has exactly one default row.
            void AddUnit(Unit unit, decimal factor, string? barcode, decimal price, bool active, bool baseUnit) =>
                unitRows.Add(new ExcelWorkbook.Cell[] { ExcelWorkbook.T(p.ProductNumber), ExcelWorkbook.T(unit.NameAr), ExcelWorkbook.T(unit.NameEn), ExcelWorkbook.T(unit.Symbol), ExcelWorkbook.T(unit.StandardCode),
                    ExcelWorkbook.N(factor), ExcelWorkbook.T(barcode), ExcelWorkbook.N(price), YesNo(active), YesNo(baseUnit),
                    YesNo(unit.Id == (p.DefaultSaleUnitId ?? p.UnitId)), YesNo(unit.IsActive && !unit.IsDeleted) });
            // The base unit row always has factor 1, repeats the product's own barcode and sale
            // price and is active (the item's own flag is on the item sheet), which is what the
            // unit-sheet import demands back, inactive items included.
            if (units.TryGetValue(p.UnitId, out var baseUnit))
                AddUnit(baseUnit, 1m, p.Barcode, p.SalePrice, true, true);
            // Options whose unit was not loaded are skipped instead of failing the export.
            foreach (var option in options.Where(x => x.ProductId == p.Id && units.ContainsKey(x.UnitId)))
                AddUnit(units[option.UnitId], option.BaseFactor, option.Barcode, option.SalePrice, option.IsActive, false);
        }
        // The item sheet is written first, so import reads it as sheet1 by default; a null tax
        // rate is written blank, which import reads back as no rate.
        var bytes = ExcelWorkbook.Create(
            ("الأصناف", [[.. Headers.Select(x => ExcelWorkbook.T(x))], .. products.Select(p =>
                new ExcelWorkbook.Cell[] { ExcelWorkbook.T(p.ProductNumber), ExcelWorkbook.T(p.NameAr), ExcelWorkbook.T(p.Barcode), ExcelWorkbook.T(p.Category?.NameAr), ExcelWorkbook.T(p.Unit.NameAr),
                ExcelWorkbook.N(p.PurchasePrice), ExcelWorkbook.N(p.SalePrice), ExcelWorkbook.N(p.CurrentQuantity), ExcelWorkbook.N(p.ReorderLevel), ExcelWorkbook.T(p.IsTaxable ? "نعم" : "لا"), p.TaxRate is { } rate ? ExcelWorkbook.N(rate) : ExcelWorkbook.T(null), ExcelWorkbook.T(p.IsActive ? "نعم" : "لا"),
                ExcelWorkbook.T(p.NameEn), ExcelWorkbook.T(p.Category?.NameEn), ExcelWorkbook.T(p.IsScaleProduct ? "ميزاني" : "مخزني"), ExcelWorkbook.T(p.TaxCategory), ExcelWorkbook.T(p.TaxReasonCode), ExcelWorkbook.T(p.TaxReasonText), ExcelWorkbook.N(p.Cost)
                }
            )]), (UnitSheetName, unitRows)) ?? throw new InvalidOperationException("تعذر إنشاء الملف المنسق / Failed to create the styled workbook");
        // The file is written only after the whole workbook is built in memory, so a failure
        // leaves no partial file.
        await File.WriteAllBytesAsync(path, bytes, ct);
    }

    /// <summary>
    /// One parsed unit-sheet row; Base and Default are per-product flags, while UnitActive and the
    /// names and codes belong to the shared unit.
    /// </summary>
    private sealed record ImportedUnit(string Number, string Name, string NameEn, string Symbol, string Code, decimal Factor,
        string? Barcode, decimal Price, bool Active, bool Base, bool Default, bool UnitActive);

    /// <summary>
    /// Runs after the first save; createdIds holds products added by this import so that their unit
    /// options are allowed even when editing is disabled.
    /// </summary>
    private async Task ImportUnitSheetAsync(string path, Guid actorId, IReadOnlySet<Guid> createdIds, CancellationToken ct)
    {
        // Legacy/pre-alpha files without the additive sheet remain valid.
        var sheetPath = FindUnitSheet(path);
        if (sheetPath is null) return;
        var rows = ReadRows(path, sheetPath);
        // An existing unit sheet must at least have a header row.
        if (rows.Count == 0) throw new ArgumentException("ورقة وحدات الأصناف فارغة / Empty item-unit sheet");
        if (rows.Count > 100_001) throw new ArgumentException("ورقة الوحدات تتجاوز100000سطر / Too many item-unit rows");
        var map = rows[0].Select((name, i) => (name.Trim(), i)).ToDictionary(x => x.Item1, x => x.i);
        if (UnitHeaders.Any(x => !map.ContainsKey(x))) throw new ArgumentException("أعمدة ورقة وحدات الأصناف غير مكتملة / Missing item-unit columns");
        // Required product join: only a Number returned for this import transaction is allowed.
        var productRows = ReadRows(path);
        // The item sheet is read again so that the unit rows can be matched only to item numbers
        // typed in this file, not to any stored product.
        int numberColumn = productRows[0].FindIndex(x => x.Trim() == "رقم الصنف");
        var importedNumbers = productRows.Skip(1).Where(x => x.Count > numberColumn).Select(x => x[numberColumn].Trim()).Where(x => x.Length > 0).ToHashSet(StringComparer.Ordinal);
        const string UnitNameHeader = "الوحدة", FactorHeader = "المعامل", PriceHeader = "سعر البيع", ActiveHeader = "فعالة للصنف", BaseHeader = "أساسية", DefaultHeader = "افتراضية للبيع";
        var parsed = new List<ImportedUnit>();
        // Blank rows are skipped, and index is the sheet-style row number used in messages.
        foreach (var (row, index) in rows.Skip(1).Select((row, index) => (row, index + 2)))
        {
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            string V(string header) => map[header] < row.Count ? row[map[header]].Trim() : "";
            decimal N(string header)
            {
                // Unit numbers use the invariant culture only and reject negatives, unlike the
                // item sheet, which also accepts the current culture.
                if (!decimal.TryParse(V(header), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || n < 0) throw new ArgumentException($"سطر الوحدات{index}: قيمة غير صحيحة في {header}");
                return n;
            }
            // Flags accept the export's yes and no words, "1" or "0", or "true" or "false"; a
            // blank flag fails the row.
            bool B(string header) => V(header) switch
            {
                "نعم" or "1" => true,
                "لا" or "0" => false,
                var text when bool.TryParse(text, out var value) => value,
                _ => throw new ArgumentException($"سطر الوحدات{index}: اكتب نعم أو لا في {header}")
            };
            string number = V("رقم الصنف");
            string unit = V(UnitNameHeader);
            // A mistyped or copied-down number would otherwise become an unambiguous
            // but unintended join and apply settings to the wrong product.
            if (!importedNumbers.Contains(number) || unit.Length == 0) throw new ArgumentException($"سطر الوحدات{index}: رقم الصنف أو اسم الوحدة غير مطابق لورقة الأصناف");
            parsed.Add(new(number, unit, Empty(V("اسم الوحدة الإنجليزي"))!, V("رمز الوحدة"), Empty(V("الرمز الدولي"))!,
                N(FactorHeader), Empty(V("الباركود")), N(PriceHeader),
                B(ActiveHeader), B(BaseHeader), B(DefaultHeader), B("الوحدة فعالة")));
        }
        // Looked up by number in the tracked products, which holds both the saved rows and any
        // generated numbers, though only typed numbers can match.
        var products = db.Products.Local.Where(x => importedNumbers.Contains(x.ProductNumber)).ToDictionary(x => x.ProductNumber);
        // Excel's empty barcode cell is not an error; a repeated non-empty barcode is.
        if (parsed.Where(x => x.Barcode is not null).GroupBy(x => x.Barcode!, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            throw new ArgumentException("باركود مكرر في ورقة الوحدات / Duplicate unit-sheet barcode");
        // This worksheet otherwise has no product-edit permission floor: a new
        // product may receive options, but unrelated edits remain editing-gated.
        var allowEditing = bool.TryParse(await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Inventory.AllowProductEditing").Select(x => x.Value).SingleOrDefaultAsync(ct), out var enabled) && enabled;
        // Any unit row for a product that existed before the import needs editing enabled.
        if (!allowEditing && parsed.Any(x => products.TryGetValue(x.Number, out var p) && !createdIds.Contains(p.Id)))
            throw new InvalidOperationException("تعديل وحدات الأصناف غير مفعل؛ لم يحفظ الاستيراد / Unit editing disabled; import not saved");
        // All units are loaded so that name lookups and newly added units stay in one in-memory
        // list for the rest of the pass.
        var allUnits = await db.Units.ToListAsync(ct);
        // A unit shared by several products must carry the same English name, symbol, code and
        // active flag on every row that names it.
        var affectedUnits = new Dictionary<Guid, (string Name, string Symbol, string Code, bool Active)>();
        var plans = new List<(Product Product, List<ProductUnitOptionInput> Options, Guid DefaultId)>();
        foreach (var group in parsed.GroupBy(x => x.Number))
        {
            if (!products.TryGetValue(group.Key, out var product)) throw new ArgumentException("الصنف غير موجود في الاستيراد / Item missing from import");
            var imported = group.ToArray();
            // Each product needs exactly one base row and one default row, and no more than 500
            // unit rows.
            if (imported.Count(x => x.Base) != 1 || imported.Count(x => x.Default) != 1 || imported.Length > 500)
                throw new ArgumentException($"الصنف{group.Key}: حدد وحدة أساسية واحدة وافتراضية واحدة، بحد500وحدة / Select one base and one default unit");
            var baseRow = imported.Single(x => x.Base);
            var currentBase = allUnits.Single(x => x.Id == product.UnitId);
            // Worksheet 1 deliberately owns base-unit identity so there is one
            // stock ledger and no conversion can be inferred from two sheets.
            if (baseRow.Name != currentBase.NameAr || baseRow.Factor != 1 || baseRow.Price != product.SalePrice ||
                !string.Equals(baseRow.Barcode, product.Barcode, StringComparison.OrdinalIgnoreCase) || !baseRow.Active)
                throw new ArgumentException($"الصنف{group.Key}: بيانات الأساسية تختلف عن ورقة الأصناف؛ عدل سعرها وباركودها في الورقة الأولى / Base unit differs from the items sheet");
            var options = new List<ProductUnitOptionInput>();
            var defaultId = Guid.Empty;
            var seenUnits = new HashSet<Guid>();
            foreach (var row in imported)
            {
                // Non-base rows find their unit by Arabic name; an unknown name adds a new unit
                // whose symbol falls back to the name.
                var unit = row.Base ? currentBase : allUnits.FirstOrDefault(x => x.NameAr == row.Name);
                if (unit is null) { unit = new Unit { NameAr = row.Name, Symbol = row.Symbol.Length > 0 ? row.Symbol : row.Name, CreatedById = actorId }; db.Units.Add(unit); allUnits.Add(unit); }
                // The same unit twice for one product fails, including a non-base row that names
                // the base unit.
                if (!seenUnits.Add(unit.Id)) throw new ArgumentException($"الصنف{group.Key}: وحدة مكررة / Duplicate item unit");
                var metadata = (row.NameEn, row.Symbol.Length > 0 ? row.Symbol : row.Name, row.Code, row.UnitActive);
                if (affectedUnits.TryGetValue(unit.Id, out var previous) && previous != metadata)
                    throw new ArgumentException("بيانات وحدة القياس العامة متعارضة بين الأسطر / Conflicting shared unit metadata");
                affectedUnits[unit.Id] = metadata;
                // Shared unit metadata is overwritten for every product using that unit, which is
                // why the conflict check above must hold.
                unit.NameEn = row.NameEn; unit.Symbol = metadata.Item2; unit.StandardCode = row.Code;
                unit.IsActive = row.UnitActive; unit.UpdatedById = actorId;
                if (row.Default) defaultId = unit.Id;
                // The base unit is never sent as an option; it is only the default target when
                // flagged.
                if (!row.Base) options.Add(new(unit.Id, row.Factor, row.Barcode, row.Price, row.Active));
            }
            plans.Add((product, options, defaultId));
        }
        // New units are saved before options are applied, so the options refer to stored units.
        await db.SaveChangesAsync(ct);
        var service = new ProductUnitService(db);
        // Each product's options and default unit are handed to the unit service in sheet group
        // order.
        foreach (var plan in plans) await service.ApplyAsync(plan.Product, plan.Options, plan.DefaultId, actorId, ct);
    }

    /// <summary>
    /// Blank cells become null and others are trimmed, so empty barcodes or codes are stored as
    /// absent.
    /// </summary>
    private static string? Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Optional trailing import-only headers keep the baseline
    // workbook importable by earlier installations (stale extra headers are ignored).
    private void ImportTaxProfiles(string path)
    {
        // Reads the item sheet again; the whole pass is skipped when the tax-category column is
        // absent.
        var rows = ReadRows(path); var headers = rows[0].Select((name, i) => (Name: name.Trim(), Index: i)).ToDictionary(x => x.Name, x => x.Index);
        if (!headers.ContainsKey("فئة الضريبة")) return;
        // Tracked products are keyed by number, which holds every product this import touched.
        var products = db.Products.Local.ToDictionary(x => x.ProductNumber);
        foreach (var row in rows.Skip(1))
        {
            string? Cell(string header) => headers.TryGetValue(header, out var index) && index < row.Count ? Empty(row[index]) : null;
            string? number = Cell("رقم الصنف"), category = Cell("فئة الضريبة"), reason = Cell("رمز سبب الضريبة"), text = Cell("وصف سبب الضريبة");
            // Rows without a number are allowed only when all three tax cells are blank as well.
            if (number is null) { if (category is not null || reason is not null || text is not null) throw new ArgumentException("حدد رقم الصنف لاستيراد التصنيف الضريبي / Item number required for VAT profile import"); continue; }
            // A tax-profile spreadsheet must never auto-create a product; item creation remains its own contract.
            if (!products.TryGetValue(number, out var product)) throw new ArgumentException("رقم الصنف الضريبي لا يطابق الاستيراد / VAT item not found");
            // A blank category clears the stored profile, but only when no reason code or text is
            // given.
            if (category is null)
            {
                if (reason is not null || text is not null) throw new ArgumentException("حدد فئة الضريبة لسبب الإعفاء / VAT reason requires a category");
                product.TaxCategory = null; product.TaxReasonCode = null; product.TaxReasonText = null; continue;
            }
            // The rate passed in is the row's rate, or 15 for taxable and 0 otherwise, and the
            // resolved rate then replaces the stored one.
            var profile = SELVOBEX.POS.Domain.Sales.TaxPolicy.Resolve(category, product.TaxRate ?? (product.IsTaxable ? 15m : 0m), reason, text, true);
            // Taxable items must resolve to category "S", and non-taxable items to any other
            // category.
            if (product.IsTaxable != (profile.Category == "S")) throw new ArgumentException("فئة الضريبة لا تطابق خيار خاضع للضريبة / VAT category and taxable flag disagree");
            product.TaxCategory = profile.Category; product.TaxRate = profile.Rate; product.TaxReasonCode = profile.ReasonCode; product.TaxReasonText = profile.ReasonText;
        }
    }

    /// <summary>
    /// Finds the unit sheet by its visible name through the workbook relationships, since its file
    /// name inside the package is not fixed.
    /// </summary>
    private static string? FindUnitSheet(string path)
    {
        using var zip = OpenInputWorkbook(path);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XDocument Load(string entry) { using var s = (zip.GetEntry(entry) ?? throw new ArgumentException("بنية ملف Excel غير مكتملة / Invalid workbook package")).Open(); return XDocument.Load(s); }
        var sheet = Load("xl/workbook.xml").Descendants(ns + "sheet").SingleOrDefault(x => (string?)x.Attribute("name") == UnitSheetName);
        if (sheet is null) return null;
        var id = (string?)sheet.Attribute(rel + "id");
        // The sheet's relationship id must appear exactly once in the relationships file, or
        // Single throws.
        var target = Load("xl/_rels/workbook.xml.rels").Root!.Elements().Single(x => (string?)x.Attribute("Id") == id).Attribute("Target")?.Value ?? "";
        // An absolute target is made relative, so "/xl/worksheets/sheet2.xml" and
        // "worksheets/sheet2.xml" both give "xl/worksheets/sheet2.xml".
        if (target.StartsWith("/xl/", StringComparison.Ordinal)) target = target[4..];
        // Only targets inside the worksheets folder are accepted, which keeps the lookup from
        // leaving that folder.
        if (!target.StartsWith("worksheets/", StringComparison.Ordinal) || target.Contains("..") || target.Contains('\\')) throw new ArgumentException("مسار ورقة الوحدات غير صالح / Invalid unit worksheet relationship");
        return "xl/" + target;
    }

    /// <summary>Bounded package scan before the XML readers materialise content.</summary>
    private static ZipArchive OpenInputWorkbook(string path)
    {
        // Limits are checked on the declared uncompressed sizes before anything is extracted: at
        // most 5000 entries, 64 MiB per entry and 128 MiB in total.
        const int maxEntries = 5000;
        const long maxEntryBytes = 64L * 1024 * 1024, maxPackageBytes = 128L * 1024 * 1024;
        var zip = ZipFile.OpenRead(path);
        try
        {
            if (zip.Entries.Count > maxEntries || zip.Entries.Any(x => x.Length > maxEntryBytes) || zip.Entries.Sum(x => x.Length) > maxPackageBytes)
                throw new ArgumentException("ملف Excel يتجاوز حدود الاستيراد الآمن / Workbook exceeds safe import limits");
            // The caller owns the returned archive and disposes it; on a failed check it is
            // disposed here before rethrowing.
            return zip;
        }
        catch { zip.Dispose(); throw; }
    }
}
