/*
 * Before changes are saved, this part of the context turns pending work in the change tracker into
 * extra rows. For each newly added sales invoice line whose product has an active default warranty
 * template, it adds warranty grants: one per serial number, or a single grant when the line has no
 * serials. It also maps branches, cashier terminals, terminal presence, operation origins and
 * stored cashier operation results. It rejects any edit or delete of a stored origin or operation
 * result. Each newly added document of a fixed set of types gets one origin row, stamped with the
 * current operation source.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    private void PrepareWarrantyGrants()
    {
        // Only lines in the Added state are considered, so editing a saved line never creates new
        // grants.
        var lines = ChangeTracker.Entries<SalesInvoiceLine>()
            .Where(entry => entry.State == EntityState.Added)
            .Select(entry => entry.Entity)
            .ToList();
        // Returning here skips the database query when nothing new was sold.
        if (lines.Count == 0) return;

        // Distinct product ids feed the Contains filter below, so each product is queried once.
        var productIds = lines.Select(line => line.ProductId).Distinct().ToList();
        var templates = WarrantyTemplates.AsNoTracking();
        // Default options are joined to active templates. After ToList, the grouping runs in
        // memory and keeps one template per product.
        var defaults = ProductWarrantyOptions.AsNoTracking()
            .Join(templates, option => option.TemplateId, template => template.Id,
                (option, template) => new { o = option, t = template })
            .Where(x => x.o.IsDefault && x.t.IsActive && productIds.Contains(x.o.ProductId))
            .Select(x => new { x.o.ProductId, Template = x.t })
            .ToList()
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.First().Template);
        if (defaults.Count == 0) return;

        // Every tracked invoice is indexed by Id, whatever its state, so a line can find its
        // invoice's date without a query.
        var saleDates = ChangeTracker.Entries<SalesInvoice>()
            .Select(entry => entry.Entity)
            .ToDictionary(invoice => invoice.Id);

        foreach (var line in lines)
        {
            // A line gets no grant if its product has no default template or its quantity is zero
            // or negative.
            if (!defaults.TryGetValue(line.ProductId, out var template) || line.Quantity <= 0) continue;
            // The invoice's date is used when the invoice is tracked, otherwise the current UTC
            // time; the value goes through BusinessPeriod.Local and is cut to its date.
            var saleDate = BusinessPeriod.Local(saleDates.TryGetValue(line.SalesInvoiceId, out var invoice)
                ? invoice.InvoiceDateUtc
                : DateTime.UtcNow).Date;
            var serials = SerialNumber.Read(line.SerialNumbersJson);
            // For example, a line of quantity 3 with no serials gives one grant of quantity 3. A
            // line with serials A and B gives two grants of quantity 1 each, whatever the line's
            // quantity.
            var rows = serials.Count == 0
                ? [(Serial: null, Quantity: line.Quantity)]
                : serials.Select(serial => (Serial: (string?)serial, Quantity: 1m));
            foreach (var row in rows)
            {
                WarrantyGrant grant = new()
                {
                    SalesInvoiceId = line.SalesInvoiceId,
                    SaleLineId = line.Id,
                    ProductId = line.ProductId,
                    SerialNumber = row.Serial,
                    Quantity = row.Quantity,
                    CreatedById = line.CreatedById,
                };
                // The template and sale date are handed to CopyFrom after the sale fields are set.
                grant.CopyFrom(template, saleDate);
                // Adding the grant to the set makes it part of the same save.
                WarrantyGrants.Add(grant);
            }
        }
    }

    public DbSet<BusinessBranch> BusinessBranches => Set<BusinessBranch>();
    public DbSet<CashierTerminal> CashierTerminals => Set<CashierTerminal>();
    public DbSet<OperationOrigin> OperationOrigins => Set<OperationOrigin>();
    public DbSet<CashierOperation> CashierOperations => Set<CashierOperation>();
    public DbSet<TerminalPresence> TerminalPresences => Set<TerminalPresence>();

    /// <summary>
    /// The source is looked up from the connection's data source each time the property is read;
    /// null means no terminal context.
    /// </summary>
    public OperationSource? OperationSource => OperationSourceScope.ForDatabase(Database.GetDbConnection().DataSource);

    private static void ConfigureWorkstations(ModelBuilder model)
    {
        model.Entity<BusinessBranch>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Code).IsUnique();
            e.Property(x => x.Code).HasMaxLength(24);
            e.Property(x => x.Name).HasMaxLength(100);
        });
        model.Entity<CashierTerminal>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.DeviceId).IsUnique();
            // Each cash account can belong to at most one terminal, while card and bank accounts
            // may be shared.
            e.HasIndex(x => x.CashAccountId).IsUnique();
            e.HasIndex(x => x.CardAccountId);
            e.HasIndex(x => x.BankAccountId);
            e.Property(x => x.Name).HasMaxLength(100);
            e.Property(x => x.DeviceId).HasMaxLength(80);
            e.Property(x => x.SecretHash).HasMaxLength(64);
            // Restrict stops a branch or cash account from being deleted while a terminal still
            // points to it.
            e.HasOne(x => x.Branch).WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.CashAccount).WithMany().HasForeignKey(x => x.CashAccountId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<OperationOrigin>(e =>
        {
            // The composite key allows only one origin per entity type and id.
            e.HasKey(x => new { x.EntityType, x.EntityId });
            e.HasIndex(x => new { x.BranchId, x.TerminalId, x.CreatedUtc });
            e.Property(x => x.EntityType).HasMaxLength(64);
            e.Property(x => x.TerminalName).HasMaxLength(100);
            e.Property(x => x.BranchName).HasMaxLength(100);
        });
        model.Entity<TerminalPresence>(e =>
        {
            // Keyed by terminal, so each terminal has exactly one presence row.
            e.HasKey(x => x.TerminalId);
            e.Property(x => x.ClientVersion).HasMaxLength(32);
            e.Property(x => x.Address).HasMaxLength(64);
        });
        model.Entity<CashierOperation>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => new { x.TerminalId, x.UserId, x.CreatedUtc });
            e.Property(x => x.Kind).HasMaxLength(24);
            e.Property(x => x.PayloadHash).HasMaxLength(64);
        });
        model.Entity<User>()
            .HasOne<Warehouse>().WithMany()
            .HasForeignKey(x => x.WarehouseId)
            .OnDelete(DeleteBehavior.Restrict);
    }

    private void PrepareOperationOrigins()
    {
        // These checks run first, so a save that edits or deletes stored origins or results fails
        // before any origin is added.
        if (ChangeTracker.Entries<OperationOrigin>().Any(x => x.State is EntityState.Modified or EntityState.Deleted))
            throw new InvalidOperationException("لا يمكن تعديل مصدر عملية محفوظة / Stored origin is immutable");
        if (ChangeTracker.Entries<CashierOperation>().Any(x => x.State is EntityState.Modified or EntityState.Deleted))
            throw new InvalidOperationException("لا يمكن تعديل نتيجة عملية محفوظة / Stored command result is immutable");
        var source = OperationSource;
        // Without a source, new documents get no origin rows.
        if (source is null) return;
        // ToArray takes a snapshot first, because adding origins inside the loop changes the
        // tracker's entries.
        foreach (var entry in ChangeTracker.Entries<AuditableEntity>().Where(x => x.State == EntityState.Added).ToArray())
        {
            // The match uses the runtime type name, so only these exact class names receive
            // origins.
            var type = entry.Entity.GetType().Name;
            if (type is not (nameof(SalesInvoice) or nameof(PurchaseInvoice)
                or "Voucher" or nameof(AccountEntry) or nameof(InventoryMovement)
                or nameof(WarehouseMovement) or nameof(WarehouseTransfer) or nameof(AccountTransfer) or nameof(CashShift)
                or nameof(ShiftOpeningCount) or nameof(ShiftCardSweep)
                or nameof(SalesCreditNote) or nameof(SalesCreditNoteLine) or nameof(SalesDebitNote) or nameof(PurchaseReturnRecord)
                or nameof(InventoryCostEvent) or nameof(OpeningBalancePosting) or nameof(OpeningBalanceCorrection) or nameof(VoucherReversal) or nameof(VoucherClosingCorrection) or nameof(TransferReversal) or nameof(DataTransferBatch)
                or nameof(InstallmentSettlement) or nameof(InstallmentFeeInvoice) or nameof(CardFeeCharge)
                or nameof(SalesInvoiceLine) or nameof(PurchaseInvoiceLine) or nameof(DocumentRevision)
                or nameof(EmployeeCashInitialization)))
                continue;
            var id = entry.Entity.Id;
            // Skipping entries that already have a local origin avoids a duplicate key within the
            // same save.
            if (OperationOrigins.Local.Any(x => x.EntityType == type && x.EntityId == id)) continue;
            OperationOrigins.Add(new OperationOrigin
            {
                EntityType = type,
                EntityId = id,
                TerminalId = source.TerminalId,
                BranchId = source.BranchId,
                UserId = source.UserId ?? entry.Entity.CreatedById,
                TerminalName = source.TerminalName,
                BranchName = source.BranchName,
            });
        }
    }
}
