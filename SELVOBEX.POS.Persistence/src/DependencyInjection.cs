/*
 * Registers the SQLite-backed PosDbContext and every application service for dependency injection,
 * all with a scoped lifetime. Within one scope, every service that takes PosDbContext shares the
 * same context and so the same unit of work. Some implementations serve several interfaces, and
 * each line's form decides whether they share one instance or get separate ones.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Application.Updates;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Persistence.Stores;

namespace SELVOBEX.POS.Persistence;

public static class DependencyInjection
{
    public static IServiceCollection AddPersistence(this IServiceCollection services, string databasePath)
    {
        // The null-forgiving operator assumes GetDirectoryName returns a directory, so
        // databasePath must contain a directory part. The folder is created if missing and left
        // alone if it exists.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);

        // Foreign Keys=True makes Microsoft.Data.Sqlite turn on foreign key enforcement each time
        // a connection opens. Both the context and its options are scoped, so each scope gets a
        // fresh context.
        services.AddDbContext<PosDbContext>(
            options => options.UseSqlite($"Data Source={databasePath};Foreign Keys=True"),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        services.AddScoped<IUserStore, UserStore>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IProductPurchasePrices, ProductPurchasePrices>();
        services.AddScoped<IBarcodePurchaseSource, BarcodePurchaseSource>();
        services.AddScoped<IProductMovementService, ProductMovementService>();
        services.AddScoped<ISerialInventoryService, SerialInventoryService>();
        // WarehouseService can be resolved by its concrete type and, through a separate type
        // registration, as IWarehouseLookupService. In one scope these two requests give two
        // distinct instances.
        services.AddScoped<WarehouseService>();
        services.AddScoped<IWarehouseLookupService, WarehouseService>();
        services.AddScoped<IProductUnitService, ProductUnitService>();
        services.AddScoped<IDataCleanupService, DataCleanupService>();
        services.AddScoped<IModifierService, ModifierService>();
        services.AddScoped<IMarketingService, MarketingService>();
        services.AddScoped<IProductSpreadsheetService, ProductSpreadsheetService>();
        services.AddScoped<ICatalogAdminService, CatalogAdminService>();
        services.AddScoped<ILookupService, LookupService>();
        services.AddScoped<IPartnerService, PartnerService>();
        services.AddScoped<IDevicePreferencesService, DevicePreferencesService>();
        services.AddScoped<IShortcutService, ShortcutService>();
        services.AddScoped<IApplicationSettingsService, ApplicationSettingsService>();
        services.AddScoped<IUserAdminService, UserAdminService>();
        services.AddScoped<IReminderService, ReminderService>();
        services.AddScoped<IStaffReminderService, StaffReminderService>();
        services.AddScoped<ISupervisorApprovalService, SupervisorApprovalService>();
        services.AddScoped<IProductBarcodeService, ProductBarcodeService>();
        services.AddScoped<IShelfLabelService, ShelfLabelService>();
        services.AddScoped<IStockExpiryService, StockExpiryService>();
        services.AddScoped<IWarrantyService, WarrantyService>();
        services.AddScoped<IRepairOrderService, RepairOrderService>();
        services.AddScoped<IProductModelService, ProductModelService>();
        services.AddScoped<ITableOrderService, TableOrderService>();
        services.AddScoped<IFitmentService, FitmentService>();
        // SalesService backs three interfaces through three type registrations. Resolving
        // ISalesService and IInstallmentSales in the same scope therefore gives two separate
        // SalesService objects, which still share that scope's PosDbContext.
        services.AddScoped<ISalesService, SalesService>();
        services.AddScoped<IInstallmentSales, SalesService>();
        services.AddScoped<IEarlierSaleService, SalesService>();
        services.AddScoped<IFiscalSettingsService, FiscalService>();
        services.AddScoped<IFiscalAuditService, FiscalAuditService>();
        // CreditNoteService, and DraftDocumentService below, follow the same pattern: one instance
        // per interface per scope.
        services.AddScoped<ICreditNoteService, CreditNoteService>();
        services.AddScoped<IInstallmentRefunds, CreditNoteService>();
        services.AddScoped<IDebitNoteService, DebitNoteService>();
        services.AddScoped<IDraftDocumentService, DraftDocumentService>();
        services.AddScoped<IPurchaseRequestEditor, DraftDocumentService>();
        services.AddScoped<IFinanceService, FinanceService>();
        services.AddScoped<IInstallmentAdministration, InstallmentAdministration>();
        services.AddScoped<IAccountChart, AccountChart>();
        services.AddScoped<ICashierVoucherService, CashierVoucherService>();
        services.AddScoped<IFinanceAdministration, FinanceAdministrationService>();
        services.AddScoped<IVoucherRegister, VoucherRegisterService>();
        services.AddScoped<IDataTransfer, DataTransferService>();
        services.AddScoped<IVoucherCorrectionService, VoucherCorrectionService>();
        // The concrete type is registered once, and both interfaces forward to it through
        // factories, so IEmployeeAccountSetupService and IEmployeeAccountContext share one
        // instance per scope. Changing the factories to type registrations would give each
        // interface its own instance.
        services.AddScoped<EmployeeAccountSetupService>();
        services.AddScoped<IEmployeeAccountSetupService>(sp => sp.GetRequiredService<EmployeeAccountSetupService>());
        services.AddScoped<IEmployeeAccountContext>(sp => sp.GetRequiredService<EmployeeAccountSetupService>());
        services.AddScoped<IEmployeeDeviceAccessService, EmployeeDeviceAccessService>();
        // Built by hand with only IServiceScopeFactory, so EmployeeAuthenticationSessions receives
        // no other constructor dependencies from the resolving scope.
        services.AddScoped<IAuthenticationSessions>(sp => new EmployeeAuthenticationSessions(
            sp.GetRequiredService<IServiceScopeFactory>()));
        services.AddScoped<ICashierConnectionAccess, CashierConnectionAccess>();
        services.AddScoped<IFinancialControlService, FinancialControlService>();
        services.AddScoped<IPerpetualInventoryService, PerpetualInventoryService>();
        services.AddScoped<IDocumentService, DocumentService>();
        services.AddScoped<IDocumentPresentation, DocumentPresentation>();
        services.AddScoped<IFinancialDocumentEdits, FinancialDocumentEdits>();
        services.AddScoped<IPurchaseService, PurchaseService>();
        services.AddScoped<IShiftService, ShiftService>();
        services.AddScoped<IShiftClosingReportService, ShiftClosingReportService>();
        services.AddScoped<IWorkstationDirectory, WorkstationDirectoryService>();
        services.AddScoped<ITerminalBalanceService, TerminalBalanceService>();
        services.AddScoped<IShiftVarianceService, ShiftVarianceService>();
        services.AddScoped<IReportService, ReportService>();
        // OperationTimelineService, like SalesService, is registered once per interface and gives
        // a separate instance for each.
        services.AddScoped<IOperationTimeline, OperationTimelineService>();
        services.AddScoped<IOperationTimelineMoney, OperationTimelineService>();
        services.AddScoped<ICapitalReportService, CapitalReportService>();
        services.AddScoped<ISalesAnalyticsService, SalesAnalyticsService>();
        services.AddScoped<IDatabaseInitializer, DatabaseInitializer>();
        // Update manifests are trusted under the licence's own public keys.
        services.AddScoped<IUpdateService>(_ => new UpdateService(PublicKey.Trusted));

        // Returns the same collection so calls can be chained.
        return services;
    }
}
