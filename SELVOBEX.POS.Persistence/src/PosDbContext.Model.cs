/*
 * Builds the model of the point-of-sale context and holds the save steps the save overrides name
 * but no other piece defines. OnModelCreating applies the column lengths, precisions, keys,
 * indexes and restrict-delete links of the core tables (as recorded by the migrations' target
 * model), then every Configure* group of the other pieces. HasWarehousePostings tells the save
 * whether stock postings are pending; PreparePerpetualInventory books the value change of posted
 * stock on the system stock accounts while perpetual inventory is on; EnforceFinancialControls
 * refuses any change dated inside a closed accounting period.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext
{
    /// <summary>
    /// The order of steps matters. The base call comes first, then the core tables, then each
    /// Configure group, and the cascade-to-restrict sweep runs last. Anything configured after that
    /// sweep would keep whatever cascade its conventions produce.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        base.OnModelCreating(model);
        // The lengths, precisions and indexes set here must stay in step with the migrations.
        // Changing one shows up as a schema difference the next time a migration is generated.
        ConfigureCore(model);
        // Customer and Supplier share one generic configuration, applied once per type.
        ConfigurePartner<Customer>(model);
        ConfigurePartner<Supplier>(model);
        ConfigureUnitOptions(model);
        ConfigureWarehouses(model);
        ConfigureInventoryCosts(model);
        ConfigureEmployeeAccounts(model);
        ConfigureFinanceSetup(model);
        ConfigureFinancialControls(model);
        ConfigureFitments(model);
        ConfigureInstallments(model);
        ConfigureProductPriceChanges(model);
        ConfigureProductBarcodes(model);
        ConfigureProductModels(model);
        ConfigureRemoteCatalog(model);
        ConfigureRepairs(model);
        ConfigureWorkstations(model);
        // Optional discount ceiling in percent (OptionalCashierPaymentAndDiscountControls).
        model.Entity<User>().Property(x => x.MaxDiscountPercent).HasPrecision(5, 2);
        // Links found by convention would cascade; every stored document must outlive a deleted
        // parent row, so they restrict like the configured ones (the cost history keeps its
        // explicit cascade).
        foreach (var key in model.Model.GetEntityTypes().SelectMany(x => x.GetForeignKeys()))
            if (key.DeleteBehavior == DeleteBehavior.Cascade && key.DeclaringEntityType.ClrType != typeof(InventoryCostEvent))
                key.DeleteBehavior = DeleteBehavior.Restrict;
    }

    /// <summary>
    /// Exposing a DbSet on the context also brings its entity into the model. Adding or removing
    /// one of these properties therefore changes the schema that migrations compare against.
    /// </summary>
    public DbSet<WarrantyTemplate> WarrantyTemplates => Set<WarrantyTemplate>();
    public DbSet<ProductWarrantyOption> ProductWarrantyOptions => Set<ProductWarrantyOption>();
    public DbSet<WarrantyGrant> WarrantyGrants => Set<WarrantyGrant>();
    public DbSet<SupervisorApproval> SupervisorApprovals => Set<SupervisorApproval>();
    public DbSet<StockExpiryBatch> StockExpiryBatches => Set<StockExpiryBatch>();
    public DbSet<TableOrder> TableOrders => Set<TableOrder>();

    /// <summary>
    /// True when the save adds inventory movements, adds products, or changes a product's
    /// quantity: the cases PrepareWarehousePostings turns into warehouse postings.
    /// </summary>
    private bool HasWarehousePostings()
    {
        // DetectChanges runs first so that quantities set on tracked products without change
        // notification show as Modified. Without it, the property check below could miss them and
        // the save would skip its warehouse postings.
        ChangeTracker.DetectChanges();
        // An added movement counts on its own. A modified product counts only when CurrentQuantity
        // itself changed, so a save that edits only a product's name or price returns false.
        return ChangeTracker.Entries<InventoryMovement>().Any(x => x.State == EntityState.Added)
            || ChangeTracker.Entries<Product>().Any(x => x.State == EntityState.Added
                || (x.State == EntityState.Modified && x.Property(p => p.CurrentQuantity).IsModified));
    }

    /// <summary>
    /// While perpetual inventory is on, each product moved in this save books the change of its
    /// stock value (quantity × cost, before and after) on the inventory account, against the
    /// account its movements' cause names. Purchases have no counter-account here: the purchase
    /// posting carries the other side. For example, selling 2 of an item costing 5 posts -10 to
    /// inventory and +10 to cost of sales.
    /// </summary>
    private void PreparePerpetualInventory()
    {
        // While Initializing is set, no stock value is booked at all.
        if (Initializing) return;
        // Only movements added in this save are taken. ToArray fixes that set once, before any
        // grouping or posting happens.
        var movements = ChangeTracker.Entries<InventoryMovement>().Where(x => x.State == EntityState.Added)
            .Select(x => x.Entity).ToArray();
        // Nothing is booked when no movement was added or when perpetual inventory is off. The
        // empty check comes first, so IsActive is consulted only when there is something to book.
        if (movements.Length == 0 || !PerpetualInventory.IsActive(this)) return;
        // One timestamp is shared by every posting made in this save.
        var now = DateTime.UtcNow;
        // Each product gets one posting pair, however many movements it has. For example, three
        // sale lines of the same item produce one inventory posting for their combined change in
        // value.
        foreach (var group in movements.GroupBy(x => x.ProductId))
        {
            // The local set is searched first, so a product added or edited in this save is found
            // with its pending values. If it is not tracked, it is loaded with Single, which
            // throws when the id does not exist. A product loaded that way is unchanged, so its
            // before and after values match and it is skipped below.
            var product = Products.Local.SingleOrDefault(x => x.Id == group.Key) ?? Products.Single(x => x.Id == group.Key);
            var entry = Entry(product);
            // A product added in this save had no stock before, so its before value is zero
            // instead of its original values.
            var created = entry.State == EntityState.Added;
            // For an existing product, the original quantity and cost give the value at the start
            // of the save. With quantity × cost, 10 units at 5 that become 20 units at 6 move from
            // 50 to 120, a delta of 70.
            var before = PerpetualInventory.Value(
                created ? 0m : entry.OriginalValues.GetValue<decimal>(nameof(Product.CurrentQuantity)),
                created ? 0m : entry.OriginalValues.GetValue<decimal>(nameof(Product.Cost)));
            var delta = PerpetualInventory.Value(product.CurrentQuantity, product.Cost) - before;
            // A zero delta posts nothing. This covers movements that leave quantity and cost as
            // they were, and products loaded unchanged from the store.
            if (delta == 0m) continue;
            // Movements of one cause book against that cause; a mix counts as differences.
            var causes = group.Select(CauseFor).Distinct().ToArray();
            var cause = causes.Length == 1 ? causes[0] : StockCause.Differences;
            // The first movement's creator acts for the whole group, and that movement's Id is the
            // reference on both postings below.
            var actor = group.First().CreatedById;
            var inventory = PerpetualInventory.Account(this, PerpetualInventory.InventoryAccountId, actor);
            // The inventory account takes delta with its sign: positive when the stock value rose,
            // negative when it fell.
            PerpetualInventory.Post(this, inventory, delta, group.First().Id, DescriptionFor(cause), actor, now);
            // When a counter-account exists it gets -delta, so the two postings of the pair cancel
            // each other. An empty Guid leaves only the inventory side posted.
            var counterpart = CounterpartFor(cause);
            if (counterpart != Guid.Empty)
                PerpetualInventory.Post(this, PerpetualInventory.Account(this, counterpart, actor), -delta,
                    group.First().Id, DescriptionFor(cause), actor, now);
        }
    }

    /// <summary>
    /// Refuses the save when any added, changed or deleted financial row (or the document a line
    /// belongs to) is dated inside a closed accounting period: a Close event with no Reopen event
    /// pointing at it, covering StartUtc up to but not including EndUtc.
    /// </summary>
    private void EnforceFinancialControls()
    {
        // Initializing bypasses the closed-period check entirely.
        if (Initializing) return;
        // Every tracked type is scanned, not only financial ones. FinancialDates supplies, per
        // entry, the dates that are tested.
        var changed = ChangeTracker.Entries()
            .Where(x => x.State is EntityState.Added or EntityState.Modified or EntityState.Deleted).ToArray();
        // With nothing added, changed or deleted, the store is not queried.
        if (changed.Length == 0) return;
        // A Close event counts as reopened once any event names its Id through ReopensId, whatever
        // that event's Action is. The filter runs as one store query. AsNoTracking keeps these
        // rows out of the change tracker that is being checked.
        var closed = AccountingPeriodEvents.AsNoTracking()
            .Where(c => c.Action == "Close" && !AccountingPeriodEvents.Any(r => r.ReopensId == c.Id))
            .Select(c => new { c.StartUtc, c.EndUtc }).ToArray();
        // With no closed period left, there is nothing to compare.
        if (closed.Length == 0) return;
        // Periods are half-open: a date equal to EndUtc passes, while one a moment earlier, or one
        // equal to StartUtc, is refused. The first match throws, which stops the save at this
        // step.
        foreach (var entry in changed)
            foreach (var date in FinancialDates(entry))
                if (closed.Any(c => date >= c.StartUtc && date < c.EndUtc))
                    throw new InvalidOperationException("الفترة المحاسبية مقفلة / Accounting period is closed");
    }

    /// <summary>Additional sale units; matches the table made by ProductAdditionalUnits.</summary>
    private static void ConfigureUnitOptions(ModelBuilder model) =>
        model.Entity<ProductUnitOption>(e =>
        {
            // BaseFactor keeps 12 decimal places, so a factor like one twelfth is held as
            // 0.083333333333. The 28 total digits leave 16 before the point.
            e.Property(x => x.BaseFactor).HasPrecision(28, 12);
            e.Property(x => x.SalePrice).HasPrecision(18, 4);
            // NOCASE makes barcode comparisons ignore ASCII letter case, and that includes the
            // unique index below. So ab12 and AB12 collide.
            e.Property(x => x.Barcode).UseCollation("NOCASE");
            // The filter leaves both null and empty barcodes out of the index. Any number of unit
            // options may lack a barcode, while every non-empty one stays unique.
            e.HasIndex(x => x.Barcode).IsUnique().HasFilter("Barcode IS NOT NULL AND Barcode <> ''");
            // A product can list each unit at most once among its extra sale units.
            e.HasIndex(x => new { x.ProductId, x.UnitId }).IsUnique();
            // Both links restrict: a product or unit still used by a unit option cannot be
            // deleted.
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Unit>().WithMany().HasForeignKey(x => x.UnitId).OnDelete(DeleteBehavior.Restrict);
        });

    /// <summary>
    /// Warehouse stock: one balance row per warehouse and product, movements that post each
    /// inventory movement at most once, and numbered transfers with their lines.
    /// </summary>
    private static void ConfigureWarehouses(ModelBuilder model)
    {
        // Warehouse codes are unique and at most 20 characters long.
        model.Entity<Warehouse>(e =>
        {
            e.Property(x => x.Code).HasMaxLength(20);
            e.Property(x => x.NameAr).HasMaxLength(150);
            e.Property(x => x.NameEn).HasMaxLength(150);
            e.HasIndex(x => x.Code).IsUnique();
        });
        model.Entity<WarehouseBalance>(e =>
        {
            // The composite key is the one-balance-per-warehouse-and-product rule. The separate
            // ProductId index serves lookups by product across warehouses, which the key, led by
            // WarehouseId, does not cover.
            e.HasKey(x => new { x.WarehouseId, x.ProductId });
            e.Property(x => x.Quantity).HasPrecision(18, 4);
            e.HasIndex(x => x.ProductId);
            e.HasOne<Warehouse>().WithMany().HasForeignKey(x => x.WarehouseId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<WarehouseMovement>(e =>
        {
            // The three quantity columns get precision 18,4 through a loop over their names,
            // matching the other stock quantities.
            foreach (var name in new[] { nameof(WarehouseMovement.QuantityChange), nameof(WarehouseMovement.BalanceBefore), nameof(WarehouseMovement.BalanceAfter) })
                e.Property<decimal>(name).HasPrecision(18, 4);
            e.Property(x => x.ReferenceType).HasMaxLength(64);
            // This index covers reading one product's movements in one warehouse in time order.
            e.HasIndex(x => new { x.WarehouseId, x.ProductId, x.CreatedAtUtc });
            // The filtered unique index lets many rows have no InventoryMovementId. A given
            // inventory movement, though, can be posted to a warehouse only once, and a second
            // posting of it fails on insert.
            e.HasIndex(x => x.InventoryMovementId).IsUnique().HasFilter("InventoryMovementId IS NOT NULL");
            // TransferLineId is indexed but not unique, so several movements can share one
            // transfer line.
            e.HasIndex(x => x.TransferLineId);
            e.HasOne<Warehouse>().WithMany().HasForeignKey(x => x.WarehouseId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<WarehouseTransfer>(e =>
        {
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Reason).HasMaxLength(500);
            e.HasIndex(x => x.Number).IsUnique();
            // There are two links to Warehouse, one per direction. Both restrict, so a warehouse
            // named by any transfer cannot be deleted.
            e.HasOne<Warehouse>().WithMany().HasForeignKey(x => x.FromWarehouseId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Warehouse>().WithMany().HasForeignKey(x => x.ToWarehouseId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<WarehouseTransferLine>(e =>
        {
            e.Property(x => x.Quantity).HasPrecision(18, 4);
            e.Property(x => x.BaseQuantity).HasPrecision(18, 4);
            // Position is unique within its transfer, which gives each line a fixed place.
            // Quantity and BaseQuantity are kept side by side at the same precision.
            e.HasIndex(x => new { x.TransferId, x.Position }).IsUnique();
            // Lines reach their transfer through the Lines navigation. Deleting a transfer that
            // still has lines is refused rather than cascading.
            e.HasOne(x => x.Transfer).WithMany(x => x.Lines).HasForeignKey(x => x.TransferId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
    }

    /// <summary>
    /// Money and quantity columns use precision 18,4 throughout. The exception is the totals of
    /// PurchaseRequest and SalesQuote, which are declared at 18,2.
    /// </summary>
    private static void ConfigureCore(ModelBuilder model)
    {
        model.Entity<AuditLog>(e =>
        {
            // Audit rows are indexed both by time and by entity name plus entity id.
            e.HasIndex(x => x.CreatedAtUtc);
            e.HasIndex(x => new { x.EntityName, x.EntityId });
        });
        model.Entity<Category>(e =>
        {
            e.Property(x => x.NameAr).HasMaxLength(150);
            // Arabic category names are unique, so two categories cannot share one.
            e.HasIndex(x => x.NameAr).IsUnique();
        });
        model.Entity<Product>(e =>
        {
            e.Property(x => x.Barcode).HasMaxLength(64);
            e.Property(x => x.Cost).HasPrecision(18, 4);
            e.Property(x => x.CurrentQuantity).HasPrecision(18, 4);
            e.Property(x => x.NameAr).HasMaxLength(250);
            e.Property(x => x.ProductNumber).HasMaxLength(20);
            e.Property(x => x.PurchasePrice).HasPrecision(18, 4);
            e.Property(x => x.ReorderLevel).HasPrecision(18, 4);
            e.Property(x => x.SalePrice).HasPrecision(18, 4);
            e.Property(x => x.Sku).HasMaxLength(64);
            // Only NULL barcodes are left out of this unique index. An empty string counts as a
            // value here and can appear on one product only.
            e.HasIndex(x => x.Barcode).IsUnique().HasFilter("Barcode IS NOT NULL");
            e.HasIndex(x => x.CategoryId);
            e.HasIndex(x => x.NameAr);
            // ProductNumber is unique with no filter, so every stored product number must differ.
            e.HasIndex(x => x.ProductNumber).IsUnique();
            // Sku, like Barcode, is unique only among non-null values.
            e.HasIndex(x => x.Sku).IsUnique().HasFilter("Sku IS NOT NULL");
            e.HasIndex(x => x.UnitId);
            // A category or unit can be deleted only once no product points at it.
            e.HasOne(x => x.Category).WithMany(x => x.Products).HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Unit).WithMany(x => x.Products).HasForeignKey(x => x.UnitId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<ProductModifier>(e =>
        {
            e.Property(x => x.Price).HasPrecision(18, 4);
            // Modifiers are indexed by product together with the IsActive flag.
            e.HasIndex(x => new { x.ProductId, x.IsActive });
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<Promotion>(e =>
        {
            e.Property(x => x.Value).HasPrecision(18, 4);
            // Promotions are indexed by start, end and IsActive together.
            e.HasIndex(x => new { x.StartsUtc, x.EndsUtc, x.IsActive });
        });
        model.Entity<Unit>(e =>
        {
            e.Property(x => x.NameAr).HasMaxLength(80);
            e.Property(x => x.Symbol).HasMaxLength(20);
            e.HasIndex(x => x.NameAr).IsUnique();
        });
        model.Entity<DocumentSequence>(e =>
        {
            // DocumentSequence has no separate Id. Its Name, up to 50 characters, is the key, so
            // each name has exactly one row.
            e.HasKey(x => x.Name);
            e.Property(x => x.Name).HasMaxLength(50);
        });
        model.Entity<AccountEntry>(e =>
        {
            // Each entry stores the balance before and after next to its Amount, keeping the
            // running balance on the row itself.
            e.Property(x => x.Amount).HasPrecision(18, 4);
            e.Property(x => x.BalanceAfter).HasPrecision(18, 4);
            e.Property(x => x.BalanceBefore).HasPrecision(18, 4);
            // The account plus date index serves reading one account's entries in date order.
            e.HasIndex(x => new { x.AccountId, x.EntryDateUtc });
            e.HasOne(x => x.Account).WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<AccountTransfer>(e =>
        {
            e.Property(x => x.Amount).HasPrecision(18, 4);
            e.HasIndex(x => x.FromAccountId);
            // Transfer numbers are unique. From account, to account and date are each indexed on
            // their own.
            e.HasIndex(x => x.Number).IsUnique();
            e.HasIndex(x => x.ToAccountId);
            e.HasIndex(x => x.TransferDateUtc);
            // An account used by any transfer cannot be deleted. TransferReversals links to
            // transfers under the same Restrict rule.
            e.HasOne(x => x.FromAccount).WithMany().HasForeignKey(x => x.FromAccountId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.ToAccount).WithMany().HasForeignKey(x => x.ToAccountId).OnDelete(DeleteBehavior.Restrict);
        });
        // The empty block still registers DocumentRevision as an entity, so its table is shaped by
        // conventions alone.
        model.Entity<DocumentRevision>(e =>
        {
        });
        model.Entity<FinancialAccount>(e =>
        {
            e.Property(x => x.Balance).HasPrecision(18, 4);
            e.Property(x => x.Name).HasMaxLength(150);
            e.Property(x => x.Number).HasMaxLength(30);
            e.HasIndex(x => x.Name);
            // Account numbers are unique, while names are indexed but may repeat.
            e.HasIndex(x => x.Number).IsUnique();
        });
        model.Entity<Voucher>(e =>
        {
            e.Property(x => x.Amount).HasPrecision(18, 4);
            e.HasIndex(x => x.AccountId);
            e.HasIndex(x => x.CounterAccountId);
            e.HasIndex(x => x.CustomerId);
            e.HasIndex(x => x.Number).IsUnique();
            e.HasIndex(x => x.SupplierId);
            e.HasIndex(x => x.VoucherDateUtc);
            // A voucher can point at an account, a counter-account, a customer and a supplier. All
            // four links restrict deletion of the row they point at.
            e.HasOne(x => x.Account).WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.CounterAccount).WithMany().HasForeignKey(x => x.CounterAccountId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Supplier).WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<Permission>(e =>
        {
            e.Property(x => x.Code).HasMaxLength(100);
            e.Property(x => x.Module).HasMaxLength(64);
            e.HasIndex(x => x.Code).IsUnique();
        });
        model.Entity<Role>(e =>
        {
            e.Property(x => x.DisplayNameAr).HasMaxLength(100);
            e.Property(x => x.Name).HasMaxLength(64);
            e.HasIndex(x => x.Name).IsUnique();
        });
        model.Entity<RolePermission>(e =>
        {
            // The composite key lets a role hold each permission at most once. PermissionId gets
            // its own index because the key leads with RoleId.
            e.HasKey(x => new { x.RoleId, x.PermissionId });
            e.HasIndex(x => x.PermissionId);
            e.HasOne(x => x.Permission).WithMany(x => x.RolePermissions).HasForeignKey(x => x.PermissionId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Role).WithMany(x => x.RolePermissions).HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<User>(e =>
        {
            e.Property(x => x.DisplayName).HasMaxLength(150);
            e.Property(x => x.UserName).HasMaxLength(64);
            // User names are unique and at most 64 characters long.
            e.HasIndex(x => x.UserName).IsUnique();
        });
        model.Entity<UserRole>(e =>
        {
            // The composite key lets a user hold each role at most once. RoleId is indexed
            // separately for lookups from the role side.
            e.HasKey(x => new { x.UserId, x.RoleId });
            e.HasIndex(x => x.RoleId);
            e.HasOne(x => x.Role).WithMany(x => x.UserRoles).HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.User).WithMany(x => x.UserRoles).HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<InventoryMovement>(e =>
        {
            e.Property(x => x.BalanceAfter).HasPrecision(18, 4);
            e.Property(x => x.BalanceBefore).HasPrecision(18, 4);
            e.Property(x => x.QuantityChange).HasPrecision(18, 4);
            e.HasIndex(x => new { x.ProductId, x.MovementDateUtc });
            // Movements are indexed by product and date, and also by the reference type and id of
            // what caused them.
            e.HasIndex(x => new { x.ReferenceType, x.ReferenceId });
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<LoyaltyEntry>(e =>
        {
            e.HasIndex(x => new { x.CustomerId, x.CreatedAtUtc });
            // A reference can carry each Kind only once, so a second loyalty entry of the same
            // kind for the same reference fails on insert.
            e.HasIndex(x => new { x.ReferenceId, x.Kind }).IsUnique();
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<PurchaseInvoice>(e =>
        {
            e.Property(x => x.DiscountTotal).HasPrecision(18, 4);
            e.Property(x => x.DueTotal).HasPrecision(18, 4);
            e.Property(x => x.GrandTotal).HasPrecision(18, 4);
            e.Property(x => x.PaidTotal).HasPrecision(18, 4);
            e.Property(x => x.Subtotal).HasPrecision(18, 4);
            e.Property(x => x.TaxTotal).HasPrecision(18, 4);
            e.HasIndex(x => x.InvoiceDateUtc);
            // Purchase invoice numbers are unique across all suppliers.
            e.HasIndex(x => x.InvoiceNumber).IsUnique();
            e.HasIndex(x => x.SupplierId);
            e.HasOne(x => x.Supplier).WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<PurchaseInvoiceLine>(e =>
        {
            e.Property(x => x.DiscountAmount).HasPrecision(18, 4);
            e.Property(x => x.LineTotal).HasPrecision(18, 4);
            e.Property(x => x.Quantity).HasPrecision(18, 4);
            e.Property(x => x.TaxAmount).HasPrecision(18, 4);
            e.Property(x => x.TaxRate).HasPrecision(18, 4);
            e.Property(x => x.UnitPrice).HasPrecision(18, 4);
            e.HasIndex(x => x.ProductId);
            e.HasIndex(x => x.PurchaseInvoiceId);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            // Lines reach their invoice through Lines. An invoice that still has lines cannot be
            // deleted.
            e.HasOne(x => x.PurchaseInvoice).WithMany(x => x.Lines).HasForeignKey(x => x.PurchaseInvoiceId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<FiscalAlert>(e =>
        {
            // FiscalAlert is keyed by its string Key, up to 200 characters, so raising the same
            // key again hits the existing row.
            e.HasKey(x => x.Key);
            e.Property(x => x.Key).HasMaxLength(200);
            e.HasIndex(x => x.ResolvedAtUtc);
        });
        model.Entity<FiscalCorrection>(e =>
        {
            // Each rejected document is corrected once, and each replacement is used once. No two
            // corrections of one root document share an Attempt value.
            e.HasIndex(x => x.RejectedDocumentId).IsUnique();
            e.HasIndex(x => x.ReplacementDocumentId).IsUnique();
            e.HasIndex(x => new { x.RootDocumentId, x.Attempt }).IsUnique();
        });
        model.Entity<FiscalDocument>(e =>
        {
            // These filters split fiscal documents by kind. A replacing row is unique on
            // ReplacesDocumentId. Otherwise, a credit-note row is unique on SalesCreditNoteId, a
            // debit-note row on SalesDebitNoteId, and a row with neither is unique on
            // SalesInvoiceId. So an invoice has one original fiscal document, while its note and
            // replacement documents may repeat its SalesInvoiceId.
            e.HasIndex(x => x.ReplacesDocumentId).IsUnique().HasFilter("\"ReplacesDocumentId\" IS NOT NULL");
            e.HasIndex(x => x.SalesCreditNoteId).IsUnique().HasFilter("\"SalesCreditNoteId\" IS NOT NULL AND \"ReplacesDocumentId\" IS NULL");
            e.HasIndex(x => x.SalesDebitNoteId).IsUnique().HasFilter("\"SalesDebitNoteId\" IS NOT NULL AND \"ReplacesDocumentId\" IS NULL");
            e.HasIndex(x => x.SalesInvoiceId).IsUnique().HasFilter("\"SalesCreditNoteId\" IS NULL AND \"SalesDebitNoteId\" IS NULL AND \"ReplacesDocumentId\" IS NULL");
            e.HasIndex(x => x.Uuid).IsUnique();
            // InvoiceCounter values are unique within each EgsId, and Uuid is unique overall.
            e.HasIndex(x => new { x.EgsId, x.InvoiceCounter }).IsUnique();
            // State plus NextAttemptUtc serves lookups by state in order of the next attempt time.
            e.HasIndex(x => new { x.State, x.NextAttemptUtc });
            e.HasOne(x => x.SalesInvoice).WithMany().HasForeignKey(x => x.SalesInvoiceId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<FiscalSubmissionAttempt>(e =>
        {
            e.HasIndex(x => x.FiscalDocumentId);
            e.HasOne(x => x.FiscalDocument).WithMany().HasForeignKey(x => x.FiscalDocumentId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<FiscalUnitTransition>(e =>
        {
            // A unit can be the source of at most one transition and the target of at most one.
            e.HasIndex(x => x.FromUnitId).IsUnique();
            e.HasIndex(x => x.ToUnitId).IsUnique();
        });
        model.Entity<PurchaseRequest>(e =>
        {
            // Request and quote totals are declared with two decimals, unlike the invoice totals
            // at four.
            e.Property(x => x.DiscountTotal).HasPrecision(18, 2);
            e.Property(x => x.GrandTotal).HasPrecision(18, 2);
            e.Property(x => x.Subtotal).HasPrecision(18, 2);
            e.Property(x => x.TaxTotal).HasPrecision(18, 2);
            e.HasIndex(x => x.Number).IsUnique();
            e.HasIndex(x => x.Status);
        });
        model.Entity<SalesCreditNote>(e =>
        {
            e.Property(x => x.GrandTotal).HasPrecision(18, 4);
            e.Property(x => x.NetTotal).HasPrecision(18, 4);
            e.Property(x => x.TaxTotal).HasPrecision(18, 4);
            e.HasIndex(x => x.Number).IsUnique();
            e.HasIndex(x => x.SalesInvoiceId);
            // A debit note can be the source of at most one credit note. Credit notes with no
            // source are not limited by this index.
            e.HasIndex(x => x.SourceDebitNoteId).IsUnique().HasFilter("\"SourceDebitNoteId\" IS NOT NULL");
            e.HasOne(x => x.SalesInvoice).WithMany().HasForeignKey(x => x.SalesInvoiceId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<SalesCreditNoteLine>(e =>
        {
            e.Property(x => x.NetAmount).HasPrecision(18, 4);
            e.Property(x => x.Quantity).HasPrecision(18, 4);
            e.Property(x => x.TaxAmount).HasPrecision(18, 4);
            e.HasIndex(x => x.CreditNoteId);
            // SourceLineId is indexed but not unique, so several credit lines may point at the
            // same source line.
            e.HasIndex(x => x.SourceLineId);
            e.HasOne(x => x.CreditNote).WithMany(x => x.Lines).HasForeignKey(x => x.CreditNoteId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<SalesDebitNote>(e =>
        {
            e.Property(x => x.DueTotal).HasPrecision(18, 4);
            e.Property(x => x.GrandTotal).HasPrecision(18, 4);
            e.Property(x => x.NetTotal).HasPrecision(18, 4);
            e.Property(x => x.PaidTotal).HasPrecision(18, 4);
            e.Property(x => x.TaxTotal).HasPrecision(18, 4);
            e.HasIndex(x => x.Number).IsUnique();
            e.HasIndex(x => x.SalesInvoiceId);
            e.HasOne(x => x.SalesInvoice).WithMany().HasForeignKey(x => x.SalesInvoiceId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<SalesInvoice>(e =>
        {
            e.Property(x => x.DiscountTotal).HasPrecision(18, 4);
            e.Property(x => x.DueTotal).HasPrecision(18, 4);
            e.Property(x => x.GrandTotal).HasPrecision(18, 4);
            e.Property(x => x.InvoiceNumber).HasMaxLength(30);
            e.Property(x => x.PaidTotal).HasPrecision(18, 4);
            e.Property(x => x.Subtotal).HasPrecision(18, 4);
            e.Property(x => x.TaxTotal).HasPrecision(18, 4);
            e.HasIndex(x => x.CustomerId);
            e.HasIndex(x => x.InvoiceDateUtc);
            // Sales invoice numbers are unique and at most 30 characters long.
            e.HasIndex(x => x.InvoiceNumber).IsUnique();
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<SalesInvoiceLine>(e =>
        {
            e.Property(x => x.DiscountAmount).HasPrecision(18, 4);
            e.Property(x => x.LineTotal).HasPrecision(18, 4);
            e.Property(x => x.Quantity).HasPrecision(18, 4);
            e.Property(x => x.TaxAmount).HasPrecision(18, 4);
            e.Property(x => x.TaxRate).HasPrecision(18, 4);
            e.Property(x => x.UnitCost).HasPrecision(18, 4);
            e.Property(x => x.UnitPrice).HasPrecision(18, 4);
            e.HasIndex(x => x.ProductId);
            e.HasIndex(x => x.SalesInvoiceId);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.SalesInvoice).WithMany(x => x.Lines).HasForeignKey(x => x.SalesInvoiceId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<SalesPayment>(e =>
        {
            e.Property(x => x.Amount).HasPrecision(18, 4);
            e.HasIndex(x => x.SalesInvoiceId);
            // Payments hang off the invoice's Payments collection. An invoice with payments cannot
            // be deleted.
            e.HasOne(x => x.SalesInvoice).WithMany(x => x.Payments).HasForeignKey(x => x.SalesInvoiceId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<SalesQuote>(e =>
        {
            e.Property(x => x.DiscountTotal).HasPrecision(18, 2);
            e.Property(x => x.GrandTotal).HasPrecision(18, 2);
            e.Property(x => x.Subtotal).HasPrecision(18, 2);
            e.Property(x => x.TaxTotal).HasPrecision(18, 2);
            e.HasIndex(x => x.Number).IsUnique();
            e.HasIndex(x => x.Status);
        });
        model.Entity<AppSetting>(e =>
        {
            e.Property(x => x.Key).HasMaxLength(100);
            // Setting keys are unique, one row per key, up to 100 characters.
            e.HasIndex(x => x.Key).IsUnique();
        });
        model.Entity<DeviceSetting>(e =>
        {
            // Each device has at most one settings row.
            e.HasIndex(x => x.DeviceId).IsUnique();
        });
        model.Entity<KeyboardShortcut>(e =>
        {
            e.Property(x => x.ActionCode).HasMaxLength(100);
            e.Property(x => x.Gesture).HasMaxLength(50);
            e.Property(x => x.Scope).HasMaxLength(50);
            // ActionCode is unique, so each action has exactly one shortcut row.
            e.HasIndex(x => x.ActionCode).IsUnique();
        });
        model.Entity<CashShift>(e =>
        {
            // Every shift amount is stored at 18,4: expected, actual, the per-method differences
            // and the sales, purchase, expense, payment and receipt totals.
            e.Property(x => x.ActualCard).HasPrecision(18, 4);
            e.Property(x => x.ActualCash).HasPrecision(18, 4);
            e.Property(x => x.ActualTransfer).HasPrecision(18, 4);
            e.Property(x => x.CardDifference).HasPrecision(18, 4);
            e.Property(x => x.CardSales).HasPrecision(18, 4);
            e.Property(x => x.CashPurchases).HasPrecision(18, 4);
            e.Property(x => x.CashSales).HasPrecision(18, 4);
            e.Property(x => x.Difference).HasPrecision(18, 4);
            e.Property(x => x.ExpectedCard).HasPrecision(18, 4);
            e.Property(x => x.ExpectedCash).HasPrecision(18, 4);
            e.Property(x => x.ExpectedTransfer).HasPrecision(18, 4);
            e.Property(x => x.Expenses).HasPrecision(18, 4);
            e.Property(x => x.OpeningCash).HasPrecision(18, 4);
            e.Property(x => x.Payments).HasPrecision(18, 4);
            e.Property(x => x.Receipts).HasPrecision(18, 4);
            e.Property(x => x.TransferDifference).HasPrecision(18, 4);
            e.Property(x => x.TransferSales).HasPrecision(18, 4);
            // Shift numbers are unique. Shifts are indexed by opening time and by user together
            // with status.
            e.HasIndex(x => x.Number).IsUnique();
            e.HasIndex(x => x.OpenedAtUtc);
            e.HasIndex(x => new { x.UserId, x.Status });
        });
    }
}
