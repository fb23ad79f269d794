/*
 * Sets the database rules for financial-control records and vehicle fitments in this part of the
 * context, and works out which posting dates a pending change touches. The two configure methods
 * take the model builder and add unique and filtered unique indexes, four-place decimal precision,
 * case-insensitive text and restrict-delete links. FinancialDates reads one change-tracker entry
 * and yields dates from the entity's own date columns. For line and payment rows it also yields
 * the parent document's date, found through the change tracker or the database. The DbSet
 * properties give access to fitments and installment-provider sales.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using System.Linq.Expressions;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    private static void ConfigureFinancialControls(ModelBuilder model)
    {
        model.Entity<VoucherReversal>(e =>
        {
            // The unique VoucherId means a voucher can have at most one reversal row.
            e.HasIndex(x => x.VoucherId).IsUnique();
            e.HasIndex(x => x.Number).IsUnique();
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Reason).HasMaxLength(1000);
            // Restrict means a voucher that still has a reversal row pointing at it cannot be
            // deleted.
            e.HasOne(x => x.Voucher).WithMany().HasForeignKey(x => x.VoucherId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<InvoiceDueTerm>().HasIndex(x => new { x.Purchase, x.InvoiceId, x.Sequence }).IsUnique();
        // The filter leaves out rows whose ReversesId is null, so any number of plain allocations
        // can exist, but at most one allocation can reverse a given allocation.
        model.Entity<SettlementAllocation>().HasIndex(x => x.ReversesId).IsUnique().HasFilter("ReversesId IS NOT NULL");
        // This index is not unique, so an invoice can have many allocations.
        model.Entity<SettlementAllocation>().HasIndex(x => new { x.Purchase, x.InvoiceId });
        model.Entity<SettlementAllocation>().Property(x => x.Amount).HasPrecision(18, 4);
        model.Entity<SettlementAllocation>().HasOne<Voucher>().WithMany().HasForeignKey(x => x.VoucherId).OnDelete(DeleteBehavior.Restrict);
        // As with allocations, at most one event can reopen a given event, and events with a null
        // ReopensId are not limited.
        model.Entity<AccountingPeriodEvent>().HasIndex(x => x.ReopensId).IsUnique().HasFilter("ReopensId IS NOT NULL");
        // Importing a file with the same hash twice for one account breaks this index, but the
        // same file can still be imported for a different account.
        model.Entity<BankStatement>().HasIndex(x => new { x.AccountId, x.ImportSha256 }).IsUnique();
        model.Entity<BankStatement>().Property(x => x.OpeningBalance).HasPrecision(18, 4);
        model.Entity<BankStatement>().Property(x => x.ClosingBalance).HasPrecision(18, 4);
        model.Entity<BankStatement>().HasOne<FinancialAccount>().WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
        // Ordinal must be unique within a statement, so two lines of one statement cannot share a
        // position.
        model.Entity<BankStatementLine>().HasIndex(x => new { x.StatementId, x.Ordinal }).IsUnique();
        model.Entity<BankStatementLine>().Property(x => x.Amount).HasPrecision(18, 4);
        model.Entity<BankStatementLine>().HasOne<BankStatement>().WithMany().HasForeignKey(x => x.StatementId).OnDelete(DeleteBehavior.Restrict);
        model.Entity<BankReconciliationEvent>().HasOne<BankStatement>().WithMany().HasForeignKey(x => x.StatementId).OnDelete(DeleteBehavior.Restrict);
        model.Entity<BankReconciliationEvent>().HasIndex(x => x.ReversesId).IsUnique().HasFilter("ReversesId IS NOT NULL");
    }

    /// <summary>
    /// Yields dates lazily, so database lookups happen only while the caller enumerates. An entry
    /// can yield no dates, one date or several, and the same date can repeat.
    /// </summary>
    private IEnumerable<DateTime> FinancialDates(EntityEntry entry)
    {
        string name = entry.Metadata.ClrType.Name;
        // Matches on the CLR type name. An unlisted type yields no dates of its own but may still
        // yield a parent date below, and CashShift yields both its open and close times.
        string[] dateProperties = name switch
        {
            "SalesInvoice" or "PurchaseInvoice" => ["InvoiceDateUtc"],
            "AccountEntry" => ["EntryDateUtc"],
            "Voucher" => ["VoucherDateUtc"],
            "AccountTransfer" => ["TransferDateUtc"],
            "InventoryMovement" => ["MovementDateUtc"],
            "InventoryCostEvent" => ["PostedAtUtc"],
            "CashShift" => ["OpenedAtUtc", "ClosedAtUtc"],
            "InstallmentReceivable" or "InstallmentSettlement" => ["CreatedAtUtc"],
            "LoyaltyEntry" or "VoucherReversal" or "SalesCreditNote" or
            "WarehouseTransfer" or "WarehouseMovement" or "ShiftAccountPolicy" or "ProductSerialEvent" or
            "EmployeeCashInitialization" or "ShiftCardSweep" or "SalesDebitNote" or "VoucherClosingCorrection" or "PurchaseReturnRecord" or "DocumentRevision" => ["CreatedAtUtc"],
            _ => Array.Empty<string>()
        };
        // A Modified entry is read twice, first with current values and then with original values,
        // so an edited date yields both the new and the old date. Deleted entries use original
        // values, and every other state uses current values.
        foreach (bool original in entry.State == EntityState.Modified
            ? new[] { false, true }
            : new[] { entry.State == EntityState.Deleted })
        {
            PropertyValues values = original ? entry.OriginalValues : entry.CurrentValues;
            foreach (string property in dateProperties)
                if (entry.Metadata.FindProperty(property) is not null && values[property] is DateTime date) yield return date;
            DateTime? owned = null;
            if (name is "SalesInvoiceLine" or "SalesPayment")
            {
                // The key comes from the same value set, so a line moved from invoice A to invoice
                // B yields A's date on the original pass and B's date on the current pass.
                Guid invoice = values.GetValue<Guid>("SalesInvoiceId");
                var tracked = ChangeTracker.Entries<SalesInvoice>().FirstOrDefault(x => x.Entity.Id == invoice);
                // A tracked parent wins, so an unsaved invoice date is used. Otherwise the
                // database is queried with query filters ignored.
                owned = tracked?.Entity.InvoiceDateUtc ?? SalesInvoices.IgnoreQueryFilters().AsNoTracking()
                    .Where(x => x.Id == invoice).Select(x => (DateTime?)x.InvoiceDateUtc).SingleOrDefault();
            }
            else if (name == "PurchaseInvoiceLine")
            {
                Guid invoice = values.GetValue<Guid>("PurchaseInvoiceId");
                var tracked = ChangeTracker.Entries<PurchaseInvoice>().FirstOrDefault(x => x.Entity.Id == invoice);
                owned = tracked?.Entity.InvoiceDateUtc ?? PurchaseInvoices.IgnoreQueryFilters().AsNoTracking()
                    .Where(x => x.Id == invoice).Select(x => (DateTime?)x.InvoiceDateUtc).SingleOrDefault();
            }
            else if (name == "SalesCreditNoteLine")
            {
                Guid note = values.GetValue<Guid>("CreditNoteId");
                var tracked = ChangeTracker.Entries<SalesCreditNote>().FirstOrDefault(x => x.Entity.Id == note);
                owned = tracked?.Entity.CreatedAtUtc ?? SalesCreditNotes.AsNoTracking().Where(x => x.Id == note)
                    .Select(x => (DateTime?)x.CreatedAtUtc).SingleOrDefault();
            }
            else if (name == "WarehouseTransferLine")
            {
                Guid transfer = values.GetValue<Guid>("TransferId");
                // For transfer lines the database is checked first, and the tracked transfer is
                // used only when the query finds no row, as with a transfer that has not been
                // saved yet.
                owned ??= WarehouseTransfers.AsNoTracking().Where(x => x.Id == transfer)
                    .Select(x => (DateTime?)x.CreatedAtUtc).SingleOrDefault();
                owned ??= ChangeTracker.Entries<WarehouseTransfer>().FirstOrDefault(x => x.Entity.Id == transfer)?.Entity.CreatedAtUtc;
            }
            // At most one parent date is yielded per pass.
            if (owned is { } ownerDate) yield return ownerDate;
        }
    }
    public DbSet<ProductFitment> ProductFitments => Set<ProductFitment>();
    private static void ConfigureFitments(ModelBuilder model)
    {
        model.Entity<ProductFitment>(e =>
        {
            // NOCASE makes SQLite compare these columns without regard to ASCII letter case, so
            // lookups and the index treat values that differ only in case as equal.
            e.Property(x => x.Make).HasMaxLength(60).UseCollation("NOCASE");
            e.Property(x => x.Model).HasMaxLength(80).UseCollation("NOCASE");
            e.Property(x => x.Note).HasMaxLength(120);
            // Not unique, so one make and model can list several products.
            e.HasIndex(x => new { x.Make, x.Model });
            e.HasIndex(x => x.ProductId);
        });
    }

    public bool CashierInstallmentContractV1 { get; set; }
    public DbSet<InstallmentProvider> InstallmentProviders => Set<InstallmentProvider>();
    public DbSet<InstallmentReceivable> InstallmentReceivables => Set<InstallmentReceivable>();
    public DbSet<InstallmentSettlement> InstallmentSettlements => Set<InstallmentSettlement>();
    public DbSet<InstallmentAllocation> InstallmentAllocations => Set<InstallmentAllocation>();
    public DbSet<InstallmentFeeInvoice> InstallmentFeeInvoices => Set<InstallmentFeeInvoice>();
    public DbSet<InstallmentFeeInvoiceLink> InstallmentFeeInvoiceLinks => Set<InstallmentFeeInvoiceLink>();
}
