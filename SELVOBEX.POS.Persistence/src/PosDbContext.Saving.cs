/*
 * Gates and shapes every save of the point-of-sale context. It maps business partners onto one
 * shared table with four-decimal money columns. It offers narrow save paths for password changes
 * and recovery that reject any other pending change. The ordinary save overrides run the license
 * and access checks first. When stock postings are pending, they prepare them inside a
 * serializable transaction opened here, then run the remaining preparation and control steps
 * before the base save. The async save with only a cancellation token also stamps audit times.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    /// <summary>
    /// Fixes a decimal property at precision 18, scale 4, so a value such as 12345.6789 is stored
    /// exactly, with up to 14 digits before the point.
    /// </summary>
    private static void Money<TEntity>(EntityTypeBuilder<TEntity> entity, System.Linq.Expressions.Expression<Func<TEntity, decimal>> property)
        where TEntity : class
    {
        entity.Property(property).HasPrecision(18, 4);
    }

    private static void ConfigurePartner<T>(ModelBuilder modelBuilder) where T : BusinessPartner
    {
        modelBuilder.Entity<T>(entity =>
        {
            // Each partner type keeps its own table (Customers, Suppliers), so shared columns are
            // configured identically on each call.
            entity.ToTable(typeof(T).Name + "s");
            entity.Property(x => x.Number).HasMaxLength(20).IsRequired();
            entity.Property(x => x.Name).HasMaxLength(200).IsRequired();
            entity.Property(x => x.IsActive);
            entity.Property(x => x.IsDeleted);
            Money(entity, x => x.OpeningBalance);
            Money(entity, x => x.CurrentBalance);
            // A partner number stays unique even after the partner is soft-deleted.
            entity.HasIndex(x => x.Number).IsUnique();
            entity.HasIndex(x => x.Name);
            entity.HasIndex(x => x.Mobile);
        });
        // Only the customer type has a credit limit, so the precision is applied only when
        // configuring that type.
        if (typeof(T) == typeof(Customer))
        {
            modelBuilder.Entity<Customer>().Property(x => x.CreditLimit).HasPrecision(18, 4);
        }
    }

    /// <summary>
    /// Saves only a user's own password change; any other added, modified or deleted entry aborts
    /// the save with nothing written.
    /// </summary>
    internal async Task<int> SaveAuthenticatedPasswordAsync(Guid userId, CancellationToken ct)
    {
        // Refreshes entry states so edits made directly on tracked objects are seen by the filter
        // below.
        ChangeTracker.DetectChanges();
        foreach (var entry in ChangeTracker.Entries().Where(x => x.State is EntityState.Added or
                     EntityState.Modified or EntityState.Deleted))
        {
            // Passes only when the row is the given user's, stamped as updated by that same user,
            // and every changed column is one of the five password or audit fields.
            if (entry.Entity is User user && user.Id == userId && entry.State == EntityState.Modified
                && user.UpdatedById == userId && entry.Properties.Where(x => x.IsModified)
                    .All(x => x.Metadata.Name is nameof(User.PasswordHash) or nameof(User.PasswordSalt)
                        or nameof(User.MustChangePassword) or nameof(User.UpdatedById) or nameof(User.UpdatedAtUtc)))
            {
                continue;
            }

            throw new InvalidOperationException(
                "احفظ أو ألغِ التغييرات الأخرى قبل تغيير كلمة المرور. / Save or discard other changes before changing the password.");
        }

        // Calls the base save directly, so the license, access and posting steps of the overrides
        // do not run for this save.
        return await base.SaveChangesAsync(acceptAllChangesOnSuccess: true, cancellationToken: ct);
    }

    /// <summary>
    /// Like the password path, but for recovery it accepts any user's row and no audit columns,
    /// plus pending recovery settings.
    /// </summary>
    internal async Task<int> SaveRecoveryChangesAsync(CancellationToken ct)
    {
        ChangeTracker.DetectChanges();
        foreach (var entry in ChangeTracker.Entries().Where(x => x.State is EntityState.Added or
                     EntityState.Modified or EntityState.Deleted))
        {
            // Recovery settings may be added or modified under the "Recovery.Pending." prefix,
            // compared ordinally; deleting one is rejected.
            if (entry.Entity is AppSetting setting && setting.Key.StartsWith(
                    "Recovery.Pending.", StringComparison.Ordinal) && entry.State != EntityState.Deleted)
                continue;
            if (entry.Entity is User && entry.State == EntityState.Modified
                && entry.Properties.Where(x => x.IsModified).All(x => x.Metadata.Name is nameof(User.PasswordHash)
                    or nameof(User.PasswordSalt) or nameof(User.MustChangePassword)))
                continue;
            throw new InvalidOperationException(
                "احفظ أو ألغِ التغييرات الأخرى قبل استعادة كلمة المرور. / Save or discard other changes before recovering the password.");
        }
        return await base.SaveChangesAsync(true, ct);
    }

    /// <summary>Commercial commands and fiscal sequence mutations require an
    /// active license; the 100-invoice trial remains read-only afterwards.</summary>
    private void EnforceCommercialAccess()
    {
        EnforceFiscalDeletionProtection();
        // The fiscal deletion check above runs even while initializing or when no license status
        // source is set; the license checks below do not.
        if (Initializing || _licenses is null) return;
        var license = _licenses.GetStatus();
        if (license.Status == Licensing.Models.LicenseStatus.Trial)
        {
            ChangeTracker.DetectChanges();
            foreach (var e in ChangeTracker.Entries().Where(x => x.State is EntityState.Added or
                         EntityState.Modified or EntityState.Deleted))
            {
                var typeName = e.Entity.GetType().Name;
                // During trial these types are blocked for any add, modify or delete, matched by
                // runtime type name.
                if (typeName is "PurchaseInvoice" or "SalesCreditNote" or "PurchaseInvoiceLine" or
                    "SalesCreditNoteLine" or "PurchaseCreditNote" or "Role" or "RolePermission" or
                    "FiscalDocument" or "FiscalSubmissionAttempt")
                {
                    throw new InvalidOperationException(
                        "هذا الإجراء غير متاح في النسخة التجريبية. / This operation requires a paid subscription.");
                }
                // A supplier may change during trial only through an update touching just its
                // current balance and update stamps; adding or deleting one throws.
                if (e.Entity is Supplier && (e.State != EntityState.Modified || e.Properties.Where(
                        x => x.IsModified).Any(x => x.Metadata.Name is not
                        (nameof(Supplier.CurrentBalance) or nameof(AuditableEntity.UpdatedById) or
                         nameof(AuditableEntity.UpdatedAtUtc)))))
                {
                    throw new InvalidOperationException(
                        "إدارة الموردين تتطلب اشتراكًا مفعلًا. / Supplier management requires activation.");
                }
                // User rows may change during trial only while the setup setting
                // "Setup.InitialAdminRequired" reads exactly "true".
                if (e.Entity is User && !AppSettings.AsNoTracking().Any(x => x.Key == "Setup.InitialAdminRequired"
                    && x.Value == "true"))
                {
                    throw new InvalidOperationException(
                        "إدارة حسابات الموظفين تتطلب اشتراكًا مفعلًا. / User management requires activation.");
                }
                // Trial sales invoices may be created but never modified or deleted.
                if (e.Entity is SalesInvoice && e.State != EntityState.Added)
                {
                    throw new InvalidOperationException(
                        "تعديل الفواتير غير متاح في النسخة التجريبية. / Invoice changes require activation.");
                }
            }
            // Reads the trial counter sequence; if that row is absent the count is 0.
            long sold = DocumentSequences.AsNoTracking().Where(x => x.Name == "CommercialTrialSales")
                .Select(x => x.CurrentValue).SingleOrDefault();
            // Query filters are ignored so hidden or soft-deleted invoices still count toward the
            // limit.
            long invoices = SalesInvoices.IgnoreQueryFilters().LongCount();
            // The larger of counter and invoice count decides, e.g. counter 97 and 100 stored
            // invoices gives 100, which blocks any pending change.
            if (Math.Max(sold, invoices) >= 100 && ChangeTracker.HasChanges())
            {
                throw new InvalidOperationException(
                    "انتهت تجربة 100 فاتورة. النظام متاح للتصفح فقط؛ فعّل اشتراكك للمتابعة. / Trial ended; read-only access.");
            }
        }
        else if (!license.IsValid && ChangeTracker.HasChanges())
        {
            // With an ended license in settlement mode and an open settlement scope, any change
            // except adding a sales or purchase invoice may be saved.
            if (license.Settlement && _settlement > 0)
            {
                ChangeTracker.DetectChanges();
                if (ChangeTracker.Entries().Any(x => x.State == EntityState.Added
                    && x.Entity is SalesInvoice or
                        PurchaseInvoice))
                    throw new InvalidOperationException(license.MessageAr);
                return;
            }
            throw new InvalidOperationException(license.Settlement
                ? license.MessageAr
                : "الاشتراك غير ساري؛ التصفح فقط. / Read-only: subscription is not active.");
        }
    }

    /// <summary>
    /// Each call raises the settlement count that the access check reads; while it is above zero,
    /// settlement saves are allowed.
    /// </summary>
    internal IDisposable BeginSettlement()
    {
        _settlement++;
        return new SettlementScope(this);
    }

    /// <summary>
    /// Returns a settlement scope only when the license status reports settlement; otherwise null,
    /// which a using statement accepts.
    /// </summary>
    internal IDisposable? SettlementIfEnded() => _licenses?.GetStatus().Settlement == true ? BeginSettlement() : null;

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        EnforceCommercialAccess(); EnforceAdditionalAccountAccess(); EnforceEmployeeWarehouseWrites();
        // A serializable transaction is opened only for stock postings with no transaction already
        // open; an outer transaction is left for its owner to commit.
        var stock = HasWarehousePostings();
        using IDbContextTransaction? transaction = stock && Database.CurrentTransaction is null
            ? Database.BeginTransaction(IsolationLevel.Serializable)
            : null;
        try
        {
            // Postings are prepared after the transaction starts, so their reads and the final
            // write share the same isolation.
            if (stock) PrepareWarehousePostings();
            PrepareSerialIntegrity(); PrepareInventoryCostAudit(); PreparePerpetualInventory();
            EnforceFinancialControls(); EnforceEmployeeAccountHistory(); EnforceFinanceSetupHistory(); PreparePriceChanges(); PrepareWarrantyGrants(); PrepareOperationOrigins();
            // The synchronous path never stamps audit times.
            int saved = base.SaveChanges(acceptAllChangesOnSuccess);
            transaction?.Commit();
            return saved;
        }
        catch
        {
            transaction?.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Only this overload stamps audit times; the overload taking an accept flag passes false.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) =>
        SaveWarehouseChangesAsync(acceptAllChangesOnSuccess: true, stampTimes: true, cancellationToken);

    public override Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default) =>
        SaveWarehouseChangesAsync(acceptAllChangesOnSuccess, stampTimes: false, cancellationToken);

    private async Task<int> SaveWarehouseChangesAsync(
        bool acceptAllChangesOnSuccess,
        bool stampTimes,
        CancellationToken cancellationToken)
    {
        EnforceCommercialAccess(); EnforceAdditionalAccountAccess(); EnforceEmployeeWarehouseWrites();
        var stock = HasWarehousePostings();
        await using IDbContextTransaction? transaction = stock && Database.CurrentTransaction is null
            ? await Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken)
            : null;
        try
        {
            if (stock) PrepareWarehousePostings();
            PrepareSerialIntegrity(); PrepareInventoryCostAudit(); PreparePerpetualInventory();
            EnforceFinancialControls(); EnforceEmployeeAccountHistory(); EnforceFinanceSetupHistory(); PreparePriceChanges(); PrepareWarrantyGrants(); PrepareOperationOrigins();
            // Stamping runs after all preparation steps, so entries those steps added or modified
            // are stamped too.
            if (stampTimes) StampAuditTimes();
            var saved = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            if (transaction is not null)
                await transaction.CommitAsync(cancellationToken);
            return saved;
        }
        catch
        {
            if (transaction is not null)
                await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    private void StampAuditTimes()
    {
        // One timestamp for the whole save, so every entry written together carries the same time.
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries<AuditableEntity>())
        {
            // Deleted and unchanged entries are left as they are; added rows get only a created
            // time.
            if (entry.State == EntityState.Added)
                entry.Entity.CreatedAtUtc = now;
            else if (entry.State == EntityState.Modified)
                entry.Entity.UpdatedAtUtc = now;
        }
    }

    /// <summary>
    /// Each access returns the set from Set, so these properties hold no state of their own.
    /// </summary>
    public DbSet<FinancialAccountParent> FinancialAccountParents => Set<FinancialAccountParent>();
    public DbSet<EmployeeAccountBinding> EmployeeAccountBindings => Set<EmployeeAccountBinding>();
    public DbSet<EmployeeCashInitialization> EmployeeCashInitializations => Set<EmployeeCashInitialization>();
    public DbSet<ShiftAccountPolicy> ShiftAccountPolicies => Set<ShiftAccountPolicy>();
    public DbSet<ShiftCardSweep> ShiftCardSweeps => Set<ShiftCardSweep>();
    public DbSet<VoucherClosingCorrection> VoucherClosingCorrections => Set<VoucherClosingCorrection>();
}
