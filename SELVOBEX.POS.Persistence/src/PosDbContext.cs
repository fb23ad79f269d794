/*
 * Exposes the point-of-sale tables and runs three save-time guards against the tracked changes.
 * EnforceAdditionalAccountAccess groups newly added account entries by creator and passes their
 * account ids to RequireAdditionalAccountUse. That method checks whether any id is the one stored
 * under the Finance.AdditionalCashAccountId setting, and if so requires the
 * accounts.additional.use permission. EnforceFiscalDeletionProtection rejects clearing the fiscal
 * activation flag, any edit or removal of audit rows, and deletion or soft deletion of products
 * and invoices once fiscal mode is or was active. Both guards return early while Initializing is
 * true.
 */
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
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Licensing;

namespace SELVOBEX.POS.Persistence;

public sealed partial class PosDbContext : DbContext
{
    /// <summary>
    /// Optional; when null, HasWebEntitlement is always false.
    /// </summary>
    private readonly ILicenseService? _licenses;
    private int _settlement;
    /// <summary>
    /// The setting is read untracked, so it reflects the stored value and ignores pending edits in
    /// this context. Returns silently when the setting is missing or empty, or when no given id
    /// matches it. SingleOrDefault throws if two rows share the key. Example: the setting holds
    /// account A and accountIds is {A, B}; a user with no role granting accounts.additional.use
    /// gets UnauthorizedAccessException. The permission counts only for an active, non-deleted
    /// user.
    /// </summary>
    internal void RequireAdditionalAccountUse(Guid userId, params Guid[] accountIds)
    {
        var raw = AppSettings.AsNoTracking().Where(x => x.Key == "Finance.AdditionalCashAccountId").Select(x => x.Value).SingleOrDefault();
        if (string.IsNullOrEmpty(raw)) return;
        // A value that is present but not a Guid, or is the empty Guid, is a configuration error
        // rather than "no additional account".
        if (!Guid.TryParse(raw, out var additionalId) || additionalId == Guid.Empty) throw new InvalidOperationException("إعداد الحساب الإضافي غير صالح / Invalid additional account setting");
        if (!accountIds.Contains(additionalId)) return;
        if (!UserRoles.AsNoTracking().Where(x => x.UserId == userId && x.User.IsActive && !x.User.IsDeleted).SelectMany(x => x.Role.RolePermissions).Any(x => x.Permission.Code == "accounts.additional.use"))
            throw new UnauthorizedAccessException("استخدام الحساب الإضافي يتطلب صلاحية مستقلة، بالإضافة لصلاحية العملية / Additional account use requires its own permission as well as the operation permission");
    }

    private void EnforceAdditionalAccountAccess()
    {
        if (Initializing) return;
        // Only entries in the Added state are checked.
        var added = ChangeTracker.Entries<AccountEntry>().Where(x => x.State == EntityState.Added).Select(x => x.Entity).ToArray();
        if (added.Length == 0) return;
        // Entries with a null CreatedById are grouped under Guid.Empty, so they pass only if that
        // id has a role holding the permission.
        foreach (var group in added.GroupBy(x => x.CreatedById))
            RequireAdditionalAccountUse(group.Key ?? Guid.Empty, group.Select(x => x.AccountId == Guid.Empty && x.Account is not null ? x.Account.Id : x.AccountId).Distinct().ToArray());
    }
    private void EnforceFiscalDeletionProtection()
    {
        if (Initializing) return;
        // Refreshes entry states and IsModified flags, so edits made to tracked entities without
        // explicit calls are seen by the checks below.
        ChangeTracker.DetectChanges();
        // The flag may be set but not removed. Example: original "true" and new "false" throws,
        // and deleting the row throws; "false" to "true" passes.
        if (ChangeTracker.Entries<AppSetting>().Any(x => x.Entity.Key == "Fiscal.EverActivated" && (x.State == EntityState.Deleted || (x.State == EntityState.Modified && x.OriginalValues.GetValue<string>("Value") == "true" && x.Entity.Value != "true"))))
            throw new InvalidOperationException("لا يمكن إزالة سجل التفعيل الضريبي / Fiscal activation history cannot be cleared");
        // Any modification or deletion of an AuditLog entry is rejected, before and after fiscal
        // activation.
        if (ChangeTracker.Entries<AuditLog>().Any(x => x.State is EntityState.Deleted or EntityState.Modified)) throw new InvalidOperationException("سجل التدقيق لا يحذف ولا يعدل / Audit records are append-only");
        // Returns unless a product or invoice is deleted outright, or has a property named
        // IsDeleted changed to true. Other edits pass.
        if (!ChangeTracker.Entries().Where(x => x.Entity is Product or SalesInvoice or PurchaseInvoice)
            .Any(x => x.State == EntityState.Deleted || (x.State == EntityState.Modified && x.Properties.Any(p => p.Metadata.Name == nameof(Product.IsDeleted) && p.IsModified && (bool)(p.CurrentValue ?? false))))) return;
        // Any one of these blocks the save: a tracked setting in this save that switches fiscal
        // mode on or sets the flag, the same values already stored, or any fiscal document at all,
        // with query filters ignored.
        if (ChangeTracker.Entries<AppSetting>().Any(x => (x.Entity.Key == "Fiscal.Mode" && x.Entity.Value is "Phase1" or "Phase2") || (x.Entity.Key == "Fiscal.EverActivated" && x.Entity.Value == "true"))
            || AppSettings.AsNoTracking().Any(x => (x.Key == "Fiscal.Mode" && (x.Value == "Phase1" || x.Value == "Phase2")) || (x.Key == "Fiscal.EverActivated" && x.Value == "true"))
            || FiscalDocuments.IgnoreQueryFilters().Any())
            throw new InvalidOperationException("الحذف ممنوع بعد التفعيل الضريبي ولا تتجاوزه صلاحية المالك / Deletion is prohibited after fiscal activation");
    }
    /// <summary>
    /// The license service is optional, so the context can be built without one.
    /// </summary>
    public PosDbContext(DbContextOptions<PosDbContext> options, ILicenseService? licenses = null) : base(options) { _licenses = licenses; }
    /// <summary>
    /// True only when a license service was supplied and WebFeaturePolicy accepts its current
    /// status.
    /// </summary>
    internal bool HasWebEntitlement => _licenses is not null && WebFeaturePolicy.Allows(_licenses.GetStatus());
    /// <summary>
    /// While true, both save-time guards return immediately without checking.
    /// </summary>
    internal bool Initializing { get; set; }
    public DbSet<User> Users => Set<User>();
    public DbSet<UserReminder> UserReminders => Set<UserReminder>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<Promotion> Promotions => Set<Promotion>();
    public DbSet<LoyaltyEntry> LoyaltyEntries => Set<LoyaltyEntry>();
    public DbSet<ProductModifier> ProductModifiers => Set<ProductModifier>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductUnitOption> ProductUnitOptions => Set<ProductUnitOption>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<DeviceSetting> DeviceSettings => Set<DeviceSetting>();
    public DbSet<KeyboardShortcut> KeyboardShortcuts => Set<KeyboardShortcut>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<SalesCreditNote> SalesCreditNotes => Set<SalesCreditNote>();
    public DbSet<SalesDebitNote> SalesDebitNotes => Set<SalesDebitNote>();
    public DbSet<SalesCreditNoteLine> SalesCreditNoteLines => Set<SalesCreditNoteLine>();
    /// <summary>
    /// The fiscal deletion guard queries this set with query filters ignored, so filtered-out rows
    /// still count as activation.
    /// </summary>
    public DbSet<FiscalDocument> FiscalDocuments => Set<FiscalDocument>();
    public DbSet<FiscalSubmissionAttempt> FiscalSubmissionAttempts => Set<FiscalSubmissionAttempt>();
    public DbSet<FiscalAlert> FiscalAlerts => Set<FiscalAlert>();
    public DbSet<FiscalCorrection> FiscalCorrections => Set<FiscalCorrection>();
    public DbSet<FiscalUnitTransition> FiscalUnitTransitions => Set<FiscalUnitTransition>();
    public DbSet<SalesQuote> SalesQuotes => Set<SalesQuote>();
    public DbSet<PurchaseRequest> PurchaseRequests => Set<PurchaseRequest>();
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesInvoiceLine> SalesInvoiceLines => Set<SalesInvoiceLine>();
    public DbSet<SalesPayment> SalesPayments => Set<SalesPayment>();
    public DbSet<InventoryMovement> InventoryMovements => Set<InventoryMovement>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<WarehouseBalance> WarehouseBalances => Set<WarehouseBalance>();
    public DbSet<WarehouseTransfer> WarehouseTransfers => Set<WarehouseTransfer>();
    public DbSet<WarehouseTransferLine> WarehouseTransferLines => Set<WarehouseTransferLine>();
    public DbSet<WarehouseMovement> WarehouseMovements => Set<WarehouseMovement>();
    public DbSet<DocumentSequence> DocumentSequences => Set<DocumentSequence>();
    public DbSet<FinancialAccount> FinancialAccounts => Set<FinancialAccount>();
    public DbSet<AccountEntry> AccountEntries => Set<AccountEntry>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();
    public DbSet<AccountTransfer> AccountTransfers => Set<AccountTransfer>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseInvoiceLine> PurchaseInvoiceLines => Set<PurchaseInvoiceLine>();
    public DbSet<CashShift> CashShifts => Set<CashShift>();
    public DbSet<DocumentRevision> DocumentRevisions => Set<DocumentRevision>();
}
