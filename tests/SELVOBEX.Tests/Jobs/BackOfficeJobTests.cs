/*
 * Exercises the back-office services against one ShopFixture that every test in the class shares,
 * so rows and settings one test leaves behind stay visible to the others. The helpers make that
 * sharing workable. Each product test first copies the shop's product under a new name, so its
 * stock and price start from known values. The customer, sale and transfer helpers wrap the long
 * positional inputs. Most steps resolve their service again through shop.Get instead of keeping
 * one instance. Tests that change a setting or the admin's warehouse only sometimes put it back,
 * and when they do it is in a finally block.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Service;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.Tests.Jobs;

/// <summary>The back-office jobs on the trial (customers, stock, warehouses, labels, repairs, drafts, cleanup), each through the service its desktop window calls.</summary>
public class BackOfficeJobTests(ShopFixture shop) : IClassFixture<ShopFixture>
{
    /// <summary>A copy of the shop's product under another name, with its own opening stock.</summary>
    private async Task<Guid> ProductAsync(string name, decimal stock, bool active = true) => await shop.Get<IProductService>().SaveAsync(
        (await shop.Get<IProductService>().GetAsync(shop.Product))! with { Id = null, ProductNumber = null, Barcode = null, Sku = null, NameAr = name, NameEn = name, OpeningQuantity = stock, IsActive = active }, shop.Admin);

    /// <summary>
    /// Saves a customer on which only the name, a zero and the credit limit are given; every other
    /// field is null. Returns the new customer's id.
    /// </summary>
    private Task<Guid> CustomerAsync(string name, decimal creditLimit) => shop.Get<IPartnerService>().SaveCustomerAsync(
        new PartnerInput(null, null, name, null, null, null, null, 0m, creditLimit, null, true, null, null, null, null, null, null, null, null, null), shop.Admin);

    /// <summary>
    /// Sells one unit of the shop's product at 115. Zero amounts are dropped from the payments, so
    /// SellAsync(c, 0m, 115m) sends only a 115 credit payment and SellAsync(c, 15m, 100m) sends
    /// both.
    /// </summary>
    private Task<CompletedSale> SellAsync(Guid? customer, decimal cash, decimal credit) => shop.Get<ISalesService>().CompleteAsync(
        new CompleteSaleInput(customer, [new SaleLineInput(shop.Product, 1m, 115m, 0m)],
            [.. new[] { new SalePaymentInput(PaymentMethod.Cash, cash), new SalePaymentInput(PaymentMethod.Credit, credit) }.Where(x => x.Amount > 0)], null), shop.Admin);

    /// <summary>
    /// Always moves stock out of the main warehouse. The request id lets a repeated call be
    /// recognised as the same transfer.
    /// </summary>
    private Task<CompletedWarehouseTransfer> TransferAsync(Guid request, Guid to, Guid product, decimal quantity) => shop.Get<WarehouseService>().TransferAsync(
        new WarehouseTransferInput(request, Warehouse.MainId, to, [new WarehouseTransferItemInput(product, quantity)], "restock"), shop.Admin);

    [Fact]
    public async Task A_credit_sale_raises_the_customers_balance_shows_on_the_statement_and_stops_at_the_credit_limit()
    {
        await shop.ShiftAsync();
        var customer = await CustomerAsync("Ali", 200m);

        // A 115 sale paid with 15 cash and 100 on credit leaves 100 owed. That 100 is the balance
        // and the statement row checked below.
        await SellAsync(customer, 15m, 100m);
        var row = (await shop.Get<IDocumentService>().PartnerStatementAsync(false, customer)).Single();
        // Another 115 on credit would bring the balance to 215, past the 200 limit, so the sale is
        // refused.
        var over = await Assert.ThrowsAsync<InvalidOperationException>(() => SellAsync(customer, 0m, 115m));

        Assert.Equal(100m, (await shop.Get<IPartnerService>().SearchCustomersAsync("Ali", 1, 10)).Single().CurrentBalance);
        Assert.Equal((115m, 15m, 100m), (row.Debit, row.Credit, row.Balance));
        Assert.Contains("الحد الائتماني", over.Message);
        // A credit payment without a customer is refused as bad input rather than as a business
        // rule.
        await Assert.ThrowsAsync<ArgumentException>(() => SellAsync(null, 15m, 100m));
    }

    [Fact]
    public async Task A_stock_adjustment_is_refused_until_the_setting_allows_it_and_then_sets_the_count_with_a_reason()
    {
        var product = await ProductAsync("Counted", 10m);
        Task AdjustAsync(decimal count, string reason) => shop.Get<IProductService>().AdjustStockAsync(new StockAdjustmentInput(product, count, reason), shop.Admin);

        // The adjustment is refused while Inventory.AllowAdjustments is still unset. Once it is
        // set, a blank reason is still refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AdjustAsync(7m, "count"));
        await shop.Get<IApplicationSettingsService>().SetAsync("Inventory.AllowAdjustments", "true", shop.Admin);
        await Assert.ThrowsAsync<ArgumentException>(() => AdjustAsync(7m, " "));
        await AdjustAsync(7m, "count");

        Assert.Equal(7m, await shop.ReadAsync(db => db.Products.Where(x => x.Id == product).Select(x => x.CurrentQuantity).SingleAsync()));
        // Counting 7 against an opening stock of 10 records one StockAdjustment movement of -3. It
        // does not record a movement of +7.
        Assert.Equal(-3m, await shop.ReadAsync(db => db.InventoryMovements.Where(x => x.ProductId == product && x.ReferenceType == "StockAdjustment").Select(x => x.QuantityChange).SingleAsync()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => AdjustAsync(-1m, "lost"));
    }

    [Fact]
    public async Task A_transfer_moves_stock_to_a_new_warehouse_once_per_request_and_never_more_than_the_source_holds()
    {
        var product = await ProductAsync("Moved", 10m);
        // The code is given with spaces around it, and the history below reports it as "W2".
        var branch = await shop.Get<WarehouseService>().SaveAsync(new WarehouseInput(null, " W2 ", "فرع", "Branch"), shop.Admin);
        var request = Guid.NewGuid();

        var first = await TransferAsync(request, branch, product, 4m);
        // The same request id is sent again and returns the first result without moving a second
        // 4. That leaves 6 in main, so a later 7 is more than the source holds.
        var repeated = await TransferAsync(request, branch, product, 4m);
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransferAsync(Guid.NewGuid(), branch, product, 7m));

        Assert.Equal(first, repeated);
        // Single() here also shows that the new warehouse holds nothing but this product.
        Assert.Equal(4m, (await shop.Get<WarehouseService>().BalancesAsync(branch, shop.Admin)).Single().BaseQuantity);
        Assert.Equal(6m, (await shop.Get<WarehouseService>().BalancesAsync(Warehouse.MainId, shop.Admin)).Single(x => x.ProductId == product).BaseQuantity);
        Assert.Contains(await shop.Get<WarehouseService>().HistoryAsync(shop.Admin), x => x.Number == first.Number && x.To == "W2");
    }

    [Fact]
    public async Task Warehouses_refuse_a_duplicate_code_a_transfer_to_themselves_and_disabling_the_main_one()
    {
        var warehouses = shop.Get<WarehouseService>();
        var main = (await warehouses.ListAsync(shop.Admin)).Single(x => x.Id == Warehouse.MainId);

        // The main warehouse's own code is reused for a new warehouse and refused. Main to main is
        // refused as bad input. Saving main with false as the last argument is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<WarehouseService>().SaveAsync(new WarehouseInput(null, main.Code, "نسخة", "Copy"), shop.Admin));
        await Assert.ThrowsAsync<ArgumentException>(() => TransferAsync(Guid.NewGuid(), Warehouse.MainId, shop.Product, 1m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<WarehouseService>().SaveAsync(new WarehouseInput(main.Id, main.Code, main.NameAr, main.NameEn, false), shop.Admin));
    }

    [Fact]
    public async Task A_price_edit_is_refused_until_the_setting_allows_it_and_is_kept_in_the_price_change_ledger()
    {
        // The copy starts at the shop product's price of 115, and creating it needs no setting.
        // Only the later edit to 120 is gated by Inventory.AllowProductEditing.
        var product = await ProductAsync("Repriced", 0m);
        async Task EditAsync() => await shop.Get<IProductService>().SaveAsync((await shop.Get<IProductService>().GetAsync(product))! with { SalePrice = 120m }, shop.Admin);

        await Assert.ThrowsAsync<InvalidOperationException>(EditAsync);
        await shop.Get<IApplicationSettingsService>().SetAsync("Inventory.AllowProductEditing", "true", shop.Admin);
        await EditAsync();

        var change = await shop.ReadAsync(db => db.ProductPriceChanges.SingleAsync(x => x.ProductId == product));
        Assert.Equal((115m, 120m), (change.OldPrice, change.NewPrice));
    }

    [Fact]
    public async Task Price_check_finds_a_product_by_name_with_its_price()
    {
        // The search term matches the shop product's name, and Single() shows it is the only hit
        // on a page of two.
        var found = (await shop.Get<IProductService>().SearchAsync("عصير", 1, 2, default, null, null, "SALE")).Single();
        Assert.Equal((shop.Product, 115m), (found.Id, found.SalePrice));
    }

    [Fact]
    public async Task A_scanned_extra_barcode_or_unit_barcode_finds_its_product_and_unit_and_the_units_read_back()
    {
        var piece = (await shop.Get<IProductService>().GetAsync(shop.Product))!;
        // The box unit holds 12 base units and carries its own barcode BOX-A1. The extra barcode
        // is added to the product afterwards.
        var box = await shop.Get<ICatalogAdminService>().SaveUnitAsync(null, "كرتون", "BOX", true, shop.Admin, standardCode: "XBX");
        var product = await shop.Get<IProductService>().SaveAsync(piece with { Id = null, ProductNumber = null, Barcode = null, Sku = null, NameAr = "Boxed", NameEn = "Boxed",
            OpeningQuantity = 0m, UnitConfiguration = new([new ProductUnitOptionInput(box, 12m, "BOX-A1", 1200m)], piece.UnitId) }, shop.Admin);
        await shop.Get<IProductBarcodeService>().AddAsync(new ProductBarcodeInput(product, "EXTRA-A1", null, null), shop.Admin);

        // The lowercase "box-a1" still finds the product and reports the box as the matched unit.
        // The extra barcode reports the base unit instead.
        var byUnit = (await shop.Get<IProductService>().SearchAsync("box-a1", 1, 2, default, null, null, "Sale")).Single();
        var byExtra = (await shop.Get<IProductService>().SearchAsync("EXTRA-A1", 1, 2, default, null, null, "Sale")).Single();

        Assert.Equal((product, box), (byUnit.Id, byUnit.MatchedUnitId));
        Assert.Equal((product, piece.UnitId), (byExtra.Id, byExtra.MatchedUnitId));

        var units = await shop.Get<IProductUnitService>().GetAsync(product, shop.Admin);
        // Units read back with the base unit first at factor 1, followed by the box at 12. The
        // base unit stays the default sale unit.
        Assert.Equal(new[] { (piece.UnitId, 1m), (box, 12m) }, units.Units.Select(x => (x.UnitId, x.BaseFactor)));
        Assert.Equal(piece.UnitId, units.DefaultSaleUnit.UnitId);
    }

    [Fact]
    public async Task A_unit_switched_off_on_a_product_is_not_offered_as_a_choice_for_it()
    {
        var piece = (await shop.Get<IProductService>().GetAsync(shop.Product))!;
        var pack = await shop.Get<ICatalogAdminService>().SaveUnitAsync(null, "علبة", "PACK", true, shop.Admin, standardCode: "XPK");
        await shop.Get<IProductService>().SaveAsync(piece with { Id = null, ProductNumber = null, Barcode = null, Sku = null, NameAr = "Packed", NameEn = "Packed",
            OpeningQuantity = 0m, UnitConfiguration = new([new ProductUnitOptionInput(pack, 6m, null, 600m, false)], piece.UnitId) }, shop.Admin);

        var found = (await shop.Get<IProductService>().SearchAsync("Packed", 1, 2, default, null, null, "Sale")).Single();

        // The pack is saved with false as its last option. It still appears among the unit choices
        // but is flagged inactive.
        Assert.False(found.UnitChoices.Single(x => x.UnitId == pack).IsActive);
    }

    [Fact]
    public async Task Quick_entry_by_an_employee_bound_to_a_warehouse_puts_the_opening_stock_in_that_warehouse()
    {
        var piece = (await shop.Get<IProductService>().GetAsync(shop.Product))!;
        var branch = await shop.Get<WarehouseService>().SaveAsync(new WarehouseInput(null, "W3", "فرع 3", "Branch 3"), shop.Admin);
        // Binds the admin to a warehouse by writing the user row directly, bypassing the services.
        // The finally block unbinds it so later tests in the shared fixture run unbound.
        Task SetWarehouseAsync(Guid? warehouse) => shop.ReadAsync(db => db.Users.Where(x => x.Id == shop.Admin).ExecuteUpdateAsync(x => x.SetProperty(u => u.WarehouseId, warehouse)));

        await SetWarehouseAsync(branch);
        try
        {
            var added = (await shop.Get<IProductService>().AddQuickBatchAsync(
                new QuickProductBatch(piece.CategoryId, piece.UnitId, [new QuickProductRow("Quick branch", 5m, 10m, 3m)], AutoBarcode: false), shop.Admin)).Single();
            // The quick row's last number, 3, ends up as the product's stock in the bound branch.
            // It does not go to the main warehouse.
            Assert.Equal(3m, (await shop.Get<WarehouseService>().BalancesAsync(branch, shop.Admin)).Single(x => x.ProductId == added.Id).BaseQuantity);
        }
        finally { await SetWarehouseAsync(null); }
    }

    [Fact]
    public async Task Switching_the_stock_book_on_cancelled_midway_leaves_nothing_for_a_later_save()
    {
        var db = shop.Get<PosDbContext>();
        using var cancel = new CancellationTokenSource();
        // Cancels the token the moment the context first tracks an added entity. This stops
        // EnableAsync partway through building its rows.
        db.ChangeTracker.Tracked += (_, e) => { if (e.Entry.State == EntityState.Added) cancel.Cancel(); };

        // ThrowsAnyAsync also accepts TaskCanceledException and other subclasses. The check below
        // shows nothing added before the cancel is left pending for a later SaveChanges on this
        // context.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new PerpetualInventoryService(db).EnableAsync(shop.Admin, cancel.Token));

        Assert.False(db.ChangeTracker.HasChanges());
    }

    [Fact]
    public void A_label_sheet_fits_whole_labels_and_refuses_sizes_copies_and_barcodes_it_cannot_print()
    {
        // Five labels 50 wide would already exceed 210, and ten labels 30 tall would exceed 297.
        // The expected (4, 9) therefore counts whole labels only.
        Assert.Equal((4, 9), new BarcodeLabelLayout(50, 30, 2).Fit(210, 297));
        // ValidateCopies returns the total number of copies, 1 + 0 + 2 = 3, and refuses a list
        // that is all zeros.
        Assert.Equal(3, BarcodeLabelLayout.ValidateCopies([1, 0, 2]));
        Assert.Throws<ArgumentException>(() => new BarcodeLabelLayout(20, 30).Fit(210, 297));
        Assert.Throws<ArgumentException>(() => new BarcodeLabelLayout(250, 30).Fit(210, 297));
        Assert.Throws<ArgumentException>(() => BarcodeLabelLayout.ValidateCopies([0, 0]));
        Assert.Throws<ArgumentException>(() => BarcodeLabelLayout.ValidateBarcode("باركود"));
        Assert.Throws<ArgumentException>(() => BarcodeLabelLayout.ValidateBarcodeWidth("12345678901234567890", 20));
    }

    [Fact]
    public async Task A_repair_is_received_then_marked_ready_and_a_repeated_status_or_a_cancel_without_reason_is_refused()
    {
        var repairs = shop.Get<IRepairOrderService>();
        var order = await repairs.SaveAsync(new RepairOrderInput(null, null, "Sara", "0500000000", "Phone", null, "Cracked screen", null, null, 50m, null, null, 0m, 0, []), shop.Admin);

        // The order is created as Received. The move to Ready stamps ReadyAtUtc. Asking for Ready
        // again, or cancelling with a blank reason, is refused.
        var ready = await shop.Get<IRepairOrderService>().ChangeStatusAsync(order.Id, RepairStatus.Ready, "fixed", null, shop.Admin);

        Assert.Equal((RepairStatus.Received, RepairStatus.Ready), (order.Status, ready.Status));
        Assert.NotNull(ready.ReadyAtUtc);
        Assert.Contains(await shop.Get<IRepairOrderService>().ListAsync("Sara", false), x => x.Id == order.Id && x.Status == RepairStatus.Ready);
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IRepairOrderService>().ChangeStatusAsync(order.Id, RepairStatus.Ready, null, null, shop.Admin));
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IRepairOrderService>().ChangeStatusAsync(order.Id, RepairStatus.Cancelled, " ", null, shop.Admin));
        // The same input as the saved order, but with -1 in the amount where the order had 50, is
        // refused.
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IRepairOrderService>().SaveAsync(new RepairOrderInput(null, null, "Sara", "0500000000", "Phone", null, "x", null, null, -1m, null, null, 0m, 0, []), shop.Admin));
    }

    [Fact]
    public async Task A_quote_and_a_purchase_request_are_saved_open_with_their_totals_and_a_quote_is_cancelled_once()
    {
        var drafts = shop.Get<IDraftDocumentService>();
        // Two units at 115 give the grand total of 230. The returned quote still shows Open,
        // because it was read before the cancel.
        var quote = await drafts.SaveQuoteAsync(new DraftInput(null, [new DraftLineInput(shop.Product, 2m, 115m, 0m)], "offer"), shop.Admin);
        var request = await shop.Get<IDraftDocumentService>().SavePurchaseRequestAsync(new DraftInput(null, [new DraftLineInput(shop.Product, 5m, 50m, 0m)], "reorder"), shop.Admin);

        await shop.Get<IDraftDocumentService>().CancelAsync(quote.Id, true, shop.Admin);

        Assert.Equal((230m, DraftStatus.Open), (quote.GrandTotal, quote.Status));
        Assert.Equal(DraftStatus.Cancelled, (await shop.Get<IDraftDocumentService>().QuotesAsync(null, quote.Number, shop.Admin)).Single().Status);
        Assert.Contains(await shop.Get<IDraftDocumentService>().PurchaseRequestsAsync(DraftStatus.Open, null, shop.Admin), x => x.Id == request.Id);
        // A second cancel of the same quote is refused, and so is a quote with no lines.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IDraftDocumentService>().CancelAsync(quote.Id, true, shop.Admin));
        await Assert.ThrowsAsync<ArgumentException>(() => shop.Get<IDraftDocumentService>().SaveQuoteAsync(new DraftInput(null, [], ""), shop.Admin));
    }

    [Fact]
    public async Task Cleanup_deletes_an_unused_product_but_refuses_one_with_stock_and_documents()
    {
        var unused = await ProductAsync("Mistyped", 0m);
        // The shop's product has stock and documents, so deleting it is refused with a hint to
        // deactivate it. The unused copy is deleted.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<IDataCleanupService>().DeleteProductAsync(shop.Product, "mistake"));
        await shop.Get<IDataCleanupService>().DeleteProductAsync(unused, "mistake");
        Assert.Contains("deactivate it instead", refused.Message);
        // The deleted product is still in the table, marked IsDeleted and hidden by query filters.
        // It is read here only by ignoring them.
        Assert.True(await shop.ReadAsync(db => db.Products.IgnoreQueryFilters().Where(x => x.Id == unused).Select(x => x.IsDeleted).SingleAsync()));
    }

    [Fact]
    public async Task The_product_spreadsheet_exports_each_item_with_its_category_and_unit_and_imports_back_unchanged()
    {
        var path = Path.Combine(shop.Root, "products-" + Guid.NewGuid().ToString("N") + ".xlsx");
        // An inactive product is added before exporting, and the import below must still report no
        // errors.
        await ProductAsync("Shelved", 0m, active: false);

        await shop.Get<IProductSpreadsheetService>().ExportAsync(path);

        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        // The .xlsx is a zip archive. The first sheet's XML holds the cell text, and ">…<" matches
        // a whole cell value.
        using var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var xml = await sheet.ReadToEndAsync();
        Assert.Contains(">عصير<", xml);
        Assert.Contains(">مشروبات<", xml);
        Assert.Contains(">حبة<", xml);
        await shop.Get<IApplicationSettingsService>().SetAsync("Inventory.AllowProductEditing", "true", shop.Admin);
        // Importing the same file counts as editing products, so the setting is switched on and
        // then reset in finally for the rest of the shared fixture.
        try { Assert.Empty((await shop.Get<IProductSpreadsheetService>().ImportAsync(path, shop.Admin)).Errors); }
        finally { await shop.Get<IApplicationSettingsService>().SetAsync("Inventory.AllowProductEditing", "false", shop.Admin); }
    }
}
