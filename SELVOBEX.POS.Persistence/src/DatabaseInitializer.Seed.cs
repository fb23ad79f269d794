/*
 * The body of InitializeAsync: applies every pending migration, then seeds what the program reads
 * on first run. Permissions come from the PermissionCodes catalogue; the Administrator role holds
 * every code except the explicit opt-ins, the Cashier role the selling codes; default settings,
 * POS shortcuts, the standard accounts and the trial sales counter are added by key. A database
 * with no user gets one placeholder administrator that must be completed through
 * InitialAdminSetup (Setup.InitialAdminRequired = "true"). Every step
 * adds only what is missing, so running it again adds nothing twice.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence;

public sealed partial class DatabaseInitializer
{
    private static readonly string[] CashierCodes =
    [
        "sales.create", "sales.history.view", "sales.quickPay", "sales.orderType", "sales.diningLabel",
        "sales.return", "sales.serial.use", "pos.searchVisibility", "products.view", "customers.manage",
        "sales.hold", "sales.print", "sales.paymentResult", "sales.unitPicker", "tables.view", "ui.keyboardConfirm",
    ];

    private static readonly (string Key, string Value, string Description)[] DefaultSettings =
    [
        ("Tax.Enabled", "true", "تفعيل الضريبة"),
        ("Tax.DefaultRate", "15", "نسبة الضريبة الافتراضية"),
        ("Tax.PricesIncludeTax", "true", "أسعار البيع شاملة الضريبة"),
        ("Fiscal.Mode", "Disabled", "وضع الفوترة الإلكترونية"),
        ("Inventory.AllowNegativeStock", "false", "السماح بالمخزون السالب"),
        ("Inventory.Perpetual", "false", "المخزون المستمر"),
        ("Sales.PreventOutOfStock", "false", "منع البيع بدون رصيد"),
        ("Loyalty.Enabled", "false", "تفعيل نقاط الولاء"),
        ("Products.AutoBarcode", "true", "توليد الباركود تلقائيًا"),
        ("Finance.ControlsEnabled", "false", "الرقابة المالية"),
    ];

    private static readonly (string Action, string Name, string Gesture)[] DefaultShortcuts =
    [
        ("POS.EditPrice", "تعديل سعر آخر صنف", "F7"),
        ("POS.EditQuantity", "تعديل كمية آخر صنف", "F6"),
        ("POS.SelectUnit", "اختيار وحدة الصنف", "F8"),
        ("POS.ProductSearch", "البحث عن صنف", "F3"),
        ("POS.SelectCustomer", "اختيار العميل", "F4"),
        ("POS.CashPayment", "الدفع النقدي", "F9"),
        ("POS.CardPayment", "الدفع بالشبكة", "F10"),
        ("POS.TransferPayment", "الدفع بالتحويل", "F11"),
        ("POS.PaymentMenu", "خيارات الدفع", "F12"),
        ("POS.Payment", "الدفع المختلط", "Ctrl+P"),
        ("POS.Print", "إعادة طباعة الفاتورة", "Ctrl+R"),
        ("POS.NewInvoice", "طلب جديد", "F2"),
    ];

    // The accounts the services look up by number: the main cash, bank and card accounts, customer
    // receivables, supplier payables, sales revenue, purchases and the output and input VAT.
    private static readonly (string Number, string Name, AccountType Type)[] StandardAccounts =
    [
        ("1001", "الصندوق الرئيسي / Main cash", AccountType.Cash),
        ("1002", "البنك / Bank", AccountType.Bank),
        ("1003", "الشبكة / Card", AccountType.Card),
        ("1201", "العملاء / Customers", AccountType.Customer),
        ("2101", "الموردون / Suppliers", AccountType.Supplier),
        ("4101", "إيرادات المبيعات / Sales revenue", AccountType.Other),
        ("5201", "المشتريات والمخزون / Purchases", AccountType.Expense),
        ("VAT-OUT", "ضريبة المخرجات / Output VAT", AccountType.Other),
        ("VAT-IN", "ضريبة المدخلات / Input VAT", AccountType.Other),
    ];

    private async Task InitializeCoreAsync(CancellationToken cancellationToken)
    {
        await db.Database.MigrateAsync(cancellationToken);

        // The roles below link permissions by code, so the catalogue is stored first. The codes new
        // to this database (every code on first run) are kept for the roles that already exist.
        var stored = (await db.Permissions.Select(x => x.Code).ToListAsync(cancellationToken)).ToHashSet(StringComparer.Ordinal);
        var added = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (code, name) in PermissionCodes.All)
            if (stored.Add(code) && added.Add(code))
                db.Permissions.Add(new Permission { Code = code, DisplayNameAr = name, Module = code.Split('.')[0] });
        await db.SaveChangesAsync(cancellationToken);

        await SeedRoleAsync("Administrator", "مدير النظام",
            PermissionCodes.All.Keys.Where(x => !PermissionCodes.ExplicitOptIns.Contains(x)).ToArray(), added, cancellationToken);
        await SeedRoleAsync("Cashier", "كاشير", CashierCodes, added, cancellationToken);

        foreach (var (key, value, description) in DefaultSettings)
            await SeedSettingAsync(key, value, description, cancellationToken);
        foreach (var (action, name, gesture) in DefaultShortcuts)
            await SeedShortcutAsync(action, name, gesture, "POS", cancellationToken);
        foreach (var (number, name, type) in StandardAccounts)
            if (!await db.FinancialAccounts.IgnoreQueryFilters().AnyAsync(x => x.Number == number, cancellationToken))
                db.FinancialAccounts.Add(new FinancialAccount { Number = number, Name = name, Type = type, IsSystem = true, ShowOnDashboard = type is AccountType.Cash or AccountType.Bank or AccountType.Card });
        // SalesService counts trial sales in this sequence and reads it with SingleAsync.
        if (!await db.DocumentSequences.AnyAsync(x => x.Name == "CommercialTrialSales", cancellationToken))
            db.DocumentSequences.Add(new DocumentSequence { Name = "CommercialTrialSales", CurrentValue = 0 });
        await db.SaveChangesAsync(cancellationToken);

        // First run: a placeholder administrator with an unusable random password, completed by
        // InitialAdminSetup, which requires exactly one user still marked MustChangePassword.
        if (!await db.Users.IgnoreQueryFilters().AnyAsync(cancellationToken))
        {
            var (hash, salt) = passwordHasher.Hash(Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
            var admin = new User { UserName = "admin", DisplayName = "المدير", PasswordHash = hash, PasswordSalt = salt, MustChangePassword = true };
            db.Users.Add(admin);
            var role = await db.Roles.Where(x => x.Name == "Administrator").Select(x => x.Id).SingleAsync(cancellationToken);
            db.UserRoles.Add(new UserRole { UserId = admin.Id, RoleId = role });
            var flag = await db.AppSettings.SingleOrDefaultAsync(x => x.Key == "Setup.InitialAdminRequired", cancellationToken);
            if (flag is null) db.AppSettings.Add(new AppSetting { Key = "Setup.InitialAdminRequired", Value = "true", DescriptionAr = "إعداد حساب المدير الأول" });
            else flag.Value = "true";
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
