/*
 * Keeps the list of service methods that a connected cashier may call through the central server,
 * and turns their JSON arguments into the values a call needs. The static constructor fills one
 * shared list by calling Add for each contract, service name, permission expression and write
 * flag. Add finds each named method by reflection and gives each write method a command kind.
 * Callers then use Resolve to find an entry, Allowed to test the user's permissions against that
 * entry's expression, and Decode to build the argument array. IdleSessionPolicy separately reads
 * and applies a per-user idle timeout in minutes.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
namespace SELVOBEX.POS.Application.Identity;
/// <summary>
/// One registered remote operation: the service name used on the wire, the contract interface, the
/// reflected method, its permission expression, whether it writes, and its command kind, which is
/// empty for reads.
/// </summary>
public sealed record CentralRpcMethod(string Service, Type Contract, MethodInfo Method,
    string Permission, bool Write, string CommandKind)
{
    /// <summary>
    /// Recomputed on every access. CancellationToken parameters are never sent, so these are the
    /// parameters that the JSON argument array must match one to one, in declaration order.
    /// </summary>
    public IReadOnlyList<ParameterInfo> WireParameters => Method.GetParameters()
        .Where(x => x.ParameterType != typeof(CancellationToken)).ToArray();
    /// <summary>
    /// For a generic return type such as Task&lt;ProductDto&gt;, this unwraps it to ProductDto. A
    /// non-generic return type, such as a plain Task, gives object.
    /// </summary>
    public Type ResultType => Method.ReturnType.IsGenericType ? Method.ReturnType.GenericTypeArguments[0] : typeof(object);
}
public static class CentralRpc
{
    /// <summary>
    /// Permission expression that Allowed accepts for any caller without looking at the permission
    /// set; in this class it is used only for a staff member's own reminder inbox, acknowledge and
    /// snooze.
    /// </summary>
    public const string SignedInUser = "@signed-in";
    /// <summary>
    /// Filled only through Add. The static constructor runs before any member of the class is first
    /// used, so All and Resolve see the full list; a method that is never added cannot be resolved.
    /// </summary>
    private static readonly List<CentralRpcMethod> Methods = [];
    /// <summary>
    /// Each call registers one or more space-separated method names of one contract under a single
    /// permission expression. The same contract appears several times so that different methods can
    /// need different permissions or write flags.
    /// </summary>
    static CentralRpc()
    {
        // A pipe means either permission is enough: purchases.view or sales.history.view.
        Add<IDocumentPresentation>("documentPresentation", "purchases.view|sales.history.view", false, "DiscountsAsync");
        Add<IDocumentPresentation>("documentPresentation", "purchases.view", false, "PurchaseRefundAsync");
        Add<IFinancialDocumentEdits>("financialEdits", "vouchers.edit", false, "CanEditVoucherAsync");
        Add<IFinancialDocumentEdits>("financialEdits", "transfers.edit", false, "CanEditTransferAsync");
        Add<IFinancialDocumentEdits>("financialEdits", "vouchers.edit", true, "EditVoucherAsync");
        Add<IFinancialDocumentEdits>("financialEdits", "transfers.edit", true, "EditTransferAsync");
        Add<IReminderService>("reminders", "reminders.manage", false, "ListAsync DueCountAsync");
        Add<IReminderService>("reminders", "reminders.manage", true, "SaveAsync CompleteAsync DeleteAsync");
        Add<IStaffReminderService>("staffReminders", SignedInUser, false, "InboxAsync");
        Add<IStaffReminderService>("staffReminders", SignedInUser, true, "AcknowledgeAsync SnoozeAsync");
        Add<IStaffReminderService>("staffReminders", "reminders.supervise", false, "OverviewAsync EmployeesAsync");
        Add<IStaffReminderService>("staffReminders", "reminders.manage|reminders.supervise", true, "SaveAsync DeleteAsync");
        Add<IProductService>("products", "sales.create|products.view|products.manage", false, "HasCatalogMatchAsync SearchAsync AnyFavoriteAsync");
        Add<IBarcodePurchaseSource>("purchaseLabels", "products.barcode.importPurchase", false, "SearchAsync LinesAsync");
        Add<IProductService>("products", "products.manage|products.edit", false, "GetAsync");
        Add<IProductService>("products", "products.manage|products.create|products.edit", false, "GetNextProductNumberAsync GetNextCategoryNumberAsync");
        Add<IProductService>("products", "products.manage", false, "GetStockCostAsync");
        Add<IProductService>("products", "products.manage|products.create|products.edit", true, "SaveAsync");
        Add<IProductService>("products", "products.manage|products.create", true, "AddQuickBatchAsync");
        Add<IProductService>("products", "products.manage|products.adjustStock", true, "AdjustStockAsync");
        Add<IProductPurchasePrices>("productPrices", "products.purchasePrice.view", false, "ReadAsync");
        // The ampersand binds tighter than the pipe, so each alternative pairs barcodeGenerate with
        // manage, create or edit. A user holding only products.create does not pass.
        Add<IProductService>("products", "products.barcodeGenerate&products.manage|products.barcodeGenerate&products.create|products.barcodeGenerate&products.edit", true, "GenerateBarcodeAsync");
        Add<IProductService>("products", "products.barcodeGenerate&products.manage|products.barcodeGenerate&products.edit", true, "GenerateMissingBarcodeAsync");
        Add<IProductService>("products", "sales.create|products.view|products.manage", true, "SetFavoriteAsync");
        Add<ILookupService>("lookups", "sales.create|products.view|products.manage|repairs.policy.manage", false, "GetCategoriesAsync GetUnitsAsync");
        Add<IWarehouseLookupService>("warehouses", "sales.create|products.view|products.manage", false, "ListAsync");
        Add<IModifierService>("modifiers", "sales.create|products.view|products.manage", false, "GetAsync");
        Add<IModifierService>("modifiers", "products.manage", true, "SaveAsync");
        Add<IMarketingService>("loyalty", "sales.create", false, "GetLoyaltyAsync");
        Add<ISerialInventoryService>("serials", "sales.create|products.view|products.manage", false, "GetOptionsAsync");
        Add<ISerialInventoryService>("serials", "products.serial.view", false, "GetStockAsync");
        Add<ISerialInventoryService>("serials", "sales.serial.use", false, "GetSaleStockAsync FindAsync");
        Add<ISerialInventoryService>("serials", "products.serial.manage", true, "RegisterAsync");
        Add<IProductUnitService>("units", "products.manage|products.edit", false, "GetAsync");
        Add<IProductUnitService>("units", "products.manage|products.edit", true, "SaveAsync");
        Add<IProductMovementService>("movement", "products.movement.view", false, "RunAsync");
        Add<ISalesService>("sales", "sales.create", false, "GetEmployeesAsync");
        Add<ISalesService>("sales", "sales.create", true, "CompleteAsync");
        Add<IInstallmentSales>("installmentSales", "sales.create&installments.sell", false, "AvailableProvidersAsync");
        Add<IInstallmentSales>("installmentSales", "sales.create&installments.sell", true, "CompleteInstallmentAsync");
        Add<IInstallmentRefunds>("installmentRefunds", "sales.return&installments.refund", false, "RefundSourceAsync");
        Add<IInstallmentRefunds>("installmentRefunds", "sales.return&installments.refund", true, "CreateInstallmentRefundAsync");
        // Three separate registrations on one line. GetReceiptAsync is open to any of three sale
        // permissions, the history search methods need sales.history.view, and GetFiscalLogAsync
        // needs reports.view.
        Add<ISalesService>("sales", "sales.history.view|sales.create|sales.return", false, "GetReceiptAsync"); Add<ISalesService>("sales", "sales.history.view", false, "SearchHistoryAsync GetHistoryEmployeesAsync SearchHistoryFilteredAsync"); Add<ISalesService>("sales", "reports.view", false, "GetFiscalLogAsync");
        Add<IDebitNoteService>("debits", "sales.history.view", false, "GetReceiptAsync");
        Add<ICreditNoteService>("returns", "sales.return", false, "GetLinesAsync");
        Add<ICreditNoteService>("returns", "sales.return|sales.history.view", false, "GetReceiptAsync");
        Add<ICreditNoteService>("returns", "sales.return", true, "CreateAsync CreateWithRefundAccountAsync");
        Add<IShiftService>("shifts", "shifts.manage|sales.create", false, "GetCurrentAsync");
        Add<IShiftService>("shifts", "shifts.manage", false, "GetEmployeeSalesAsync GetAccountBalancesAsync GetClosingLinesAsync RefreshAsync GetRecentAsync");
        Add<IShiftService>("shifts", "shifts.closingBalances", false, "GetClosingEvidenceAsync GetProviderVarianceShiftsAsync GetChannelStatementAsync");
        Add<IShiftService>("shifts", "shifts.manage", false, "GetHistoryLabelsAsync");
        // Joining with a pipe makes any one of these eight permissions enough to read employee
        // accounts.
        Add<IEmployeeAccountContext>("employeeAccounts", string.Join("|", ["shifts.manage", "sales.create", "purchases.manage", "accounts.manage", "vouchers.create", "vouchers.receipt.create", "vouchers.payment.create", "vouchers.expense.create"]), false, "ReadAsync");
        Add<ICashierConnectionAccess>("connectionAccess", "cashiers.connection.manage", false, "CanManageAsync");
        Add<ICashierVoucherService>("cashierVouchers", "vouchers.create|vouchers.receipt.create|vouchers.payment.create|vouchers.expense.create", false, "ReadAccountsAsync ReadAsync");
        Add<ICashierVoucherService>("cashierVouchers", "vouchers.create|vouchers.receipt.create|vouchers.payment.create|vouchers.expense.create", true, "CreateAsync");
        Add<IShiftService>("shifts", "shifts.manage", true, "OpenAsync CloseAsync CloseCountedAsync");
        Add<IShiftClosingReportService>("closing", "shifts.manage", false, "ReadAsync");
        Add<IDraftDocumentService>("quotes", "sales.quotes.view", false, "QuotesAsync");
        Add<IDraftDocumentService>("requests", "purchases.manage|purchases.view", false, "OpenPurchaseRequestCountAsync");
        Add<IDraftDocumentService>("quotes", "sales.quotes.create", true, "SaveQuoteAsync CancelAsync");
        Add<IPartnerService>("partners", "sales.create|customers.manage|vouchers.create|vouchers.receipt.create", false, "SearchCustomersAsync");
        Add<IPartnerService>("partners", "vouchers.create|vouchers.payment.create", false, "SearchSuppliersAsync");
        Add<IPartnerService>("partners", "customers.manage", false, "GetAsync");
        Add<IPartnerService>("partners", "customers.manage", true, "SaveCustomerAsync");
        Add<IPurchaseService>("purchase", "sales.showLastPurchase", false, "GetLastPurchaseBasePriceAsync");
        Add<IApplicationSettingsService>("settings", "sales.create|products.view|products.manage|repairs.receive|repairs.work|repairs.policy.manage|repairs.technicians.manage|repairs.reports.view|reports.view|shifts.manage|sales.history.view|sales.return|vouchers.create|vouchers.receipt.create|vouchers.payment.create|vouchers.expense.create", false, "GetAsync");
        Add<IApplicationSettingsService>("settings", "settings.manage|sales.screenLayout|pos.searchVisibility", true, "SetAsync");
        Add<IShortcutService>("shortcuts", "sales.create", false, "GetAllAsync");
        Add<IDevicePreferencesService>("preferences", "sales.create", false, "GetAsync");
        Add<IDevicePreferencesService>("preferences", "sales.create", true, "SaveAsync");
        Add<IFinanceService>("finance", "shifts.manage|sales.return|accounts.manage|dashboard.balances", false, "GetAccountsAsync");
        Add<IFinanceService>("finance", "sales.create", false, "GetAdditionalAccountAsync");
        Add<IAccountChart>("accountChart", "accounts.manage", false, "ReadParentsAsync");
        Add<ITerminalBalanceService>("balances", "accounts.manage|dashboard.balances", false, "ReadAsync");
        Add<IWorkstationDirectory>("sources", "reports.view|accounts.manage|dashboard.balances", false, "ReadAsync");
        Add<IReportService>("reports", "reports.view", false, "GetEmployeesAsync RunAsync");
        Add<IOperationTimeline>("timeline", "reports.operations.timeline", false, "OptionsAsync ReadAsync DocumentAsync");
        Add<IOperationTimelineMoney>("timelineMoney", "reports.operations.timeline", false, "MoneyAccountsAsync ReadMoneyAsync");
        Add<ISalesAnalyticsService>("analytics", "reports.view", false, "RunAsync");
        Add<ICapitalReportService>("capital", "reports.view&reports.profit&accounts.manage", false, "GetAsync");
        const string repairRead = "repairs.work|repairs.receive";
        // Built from repairRead, so anyone who may work on or receive repairs also passes, as do
        // holders of the three repair management permissions.
        const string repairManage = repairRead + "|repairs.reports.view|repairs.technicians.manage|repairs.policy.manage";
        Add<IRepairOrderService>("repairs", repairManage, false, "ListAsync GetAsync HistoryAsync TechniciansAsync PolicyAsync");
        Add<IRepairOrderService>("repairs", "repairs.reports.view", false, "ReportAsync");
        Add<IRepairOrderService>("repairs", "repairs.work", false, "SearchPartsAsync");
        Add<IRepairOrderService>("repairs", "repairs.technicians.manage", false, "TechnicianCandidatesAsync");
        Add<IRepairOrderService>("repairs", "reports.profit|sales.showLastPurchase", false, "PartCostsAsync");
        Add<IRepairOrderService>("repairs", repairRead, true, "SaveAsync ReceiveReworkAsync");
        Add<IRepairOrderService>("repairs", "repairs.work", true, "ChangeStatusAsync");
        Add<IRepairOrderService>("repairs", "sales.create&repairs.work", true, "BillingAsync DeliverBilledAsync");
        Add<IRepairOrderService>("repairs", "repairs.technicians.manage", true, "SaveTechnicianAsync SetCommissionAsync");
        Add<IRepairOrderService>("repairs", "repairs.policy.manage", true, "SavePolicyAsync SaveDisplayPolicyAsync");
        Add<IRepairOrderService>("repairs", "repairs.policy.manage", false, "ReadDisplayPolicyAsync");
    }
    public static IReadOnlyList<CentralRpcMethod> All => Methods;
    /// <summary>
    /// Looks up by wire service name and method name. If two entries share both, SingleOrDefault
    /// throws InvalidOperationException. An unknown pair throws UnauthorizedAccessException, so an
    /// unlisted method is refused the same way as a denied one.
    /// </summary>
    public static CentralRpcMethod Resolve(string service, string method) => Methods.SingleOrDefault(x => x.Service == service && x.Method.Name == method)
        ?? throw new UnauthorizedAccessException("هذه العملية غير متاحة من الكاشير المرتبط / Method is unavailable on a connected cashier");
    /// <summary>
    /// Matches by contract type and method name only, so overloads are not told apart. Add already
    /// requires each registered name to be unique on its contract.
    /// </summary>
    public static CentralRpcMethod Resolve(Type contract, MethodInfo method) =>
        Methods.SingleOrDefault(x => x.Contract == contract && x.Method.Name == method.Name)
        ?? throw new UnauthorizedAccessException("هذه العملية غير متاحة من الكاشير المرتبط / Method is unavailable on a connected cashier");
    /// <summary>
    /// Splits on the pipe into alternatives and then on the ampersand into permissions that must
    /// all be held. For example, with the set {sales.create} and the expression
    /// sales.create&amp;repairs.work, the single group fails because repairs.work is missing, so
    /// the result is false.
    /// </summary>
    public static bool Allowed(IReadOnlySet<string> permissions, string expression) => expression == SignedInUser
        || expression.Split('|').Any(group => group.Split('&').All(permissions.Contains));
    public static object?[] Decode(CentralRpcMethod method, IReadOnlyList<JsonElement> arguments, Guid actor,
        string deviceKey, CancellationToken ct)
    {
        // The caller must send exactly one JSON element per non-token parameter, including
        // parameters that are overwritten below.
        if (arguments.Count != method.WireParameters.Count) throw new ArgumentException("معاملات الطلب غير صحيحة / Invalid request arguments");
        var ownerParameters = method.Method.GetParameters();
        // The variable result follows the full parameter list, while next follows the JSON array,
        // which has no slots for CancellationToken.
        var result = new object?[ownerParameters.Length]; int next = 0;
        for (var i = 0; i < ownerParameters.Length; i++)
        {
            var parameter = ownerParameters[i];
            if (parameter.ParameterType == typeof(CancellationToken)) result[i] = ct;
            else
            {
                // The element is consumed even when the value is replaced afterwards, so the
                // client must still send a placeholder in that position to keep the later
                // arguments aligned.
                var element = arguments[next++];
                // Parameters named actor, actorId or userId always receive the signed-in user's
                // id, whatever the client sent. Only IDevicePreferencesService has its deviceId
                // replaced with the connection's device key.
                if (parameter.Name is "actor" or "actorId" or "userId") result[i] = actor;
                else if (method.Contract == typeof(IDevicePreferencesService) && parameter.Name == "deviceId") result[i] = deviceKey;
                else
                {
                    // Uses the shared options below. Malformed JSON, or JSON of the wrong shape,
                    // makes Deserialize throw JsonException before any method is invoked.
                    result[i] = JsonSerializer.Deserialize(element, parameter.ParameterType, Json);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. Nesting deeper than 48 levels,
    /// or any JSON property with no matching member, is rejected with JsonException.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { MaxDepth = 48, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Called from the static constructor while the list is being filled. Each space-separated name
    /// becomes its own entry sharing the same service, contract, permission and write flag.
    /// </summary>
    internal static void Add<T>(string service, string permission, bool write, string names)
    {
        foreach (var name in names.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Single throws unless exactly one public method on T has this name, so overloaded
            // methods cannot be registered.
            var ownerMethod = typeof(T).GetMethods().Single(x => x.Name == name);
            // Four installment and financial-edit writes get fixed kinds. Every other name becomes
            // the service name plus a short form: for example, AcknowledgeAsync under
            // staffReminders gives staffReminders.ack, and CloseCountedAsync under shifts drops
            // Async and is lowercased to shifts.closecounted.
            var kind = name switch
            {
                "CompleteInstallmentAsync" when service == "installmentSales" => "installments.sale",
                "CreateInstallmentRefundAsync" when service == "installmentRefunds" => "installments.refund",
                "EditVoucherAsync" when service == "financialEdits" => "financial.editVoucher",
                "EditTransferAsync" when service == "financialEdits" => "financial.editTransfer",
                _ => service + "." + (name switch { "AcknowledgeAsync" => "ack", "SaveDisplayPolicyAsync" => "displayPolicy", "CompleteAsync" => "complete", "CreateWithRefundAccountAsync" => "refund", "GenerateMissingBarcodeAsync" => "missingBarcode", "GenerateBarcodeAsync" => "barcode", "SetFavoriteAsync" => "favorite", _ => name.Replace("Async", "").ToLowerInvariant() })
            };
            // Read entries store an empty command kind, so only write operations carry one.
            Methods.Add(new(service, typeof(T), ownerMethod, permission, write, write ? kind : ""));
        }
    }
}
public static class IdleSessionPolicy
{
    /// <summary>
    /// Settings key prefix; each user's idle limit is stored under this prefix followed by the user
    /// id.
    /// </summary>
    public const string Prefix = "Security.IdleMinutes.User.";
    public const string Capability = "idle-session-v1";
    /// <summary>
    /// The D format writes the GUID as 32 hex digits with hyphens, so every user maps to one fixed
    /// key.
    /// </summary>
    public static string Key(Guid user) => Prefix + user.ToString("D");
    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, spaces or separators. A null value,
    /// unparsable text, or a value outside 0 to 1440 all give 0; for example, 90 gives 90, while -5
    /// or 2000 give 0.
    /// </summary>
    public static int Read(string? value) => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) && minutes is >= 0 and <= 1440 ? minutes : 0;
    /// <summary>
    /// Zero minutes means no timeout. Otherwise the session expires once the idle time reaches the
    /// limit: with 15 minutes, an idle time of exactly 15:00 already counts as expired.
    /// </summary>
    public static bool Expired(TimeSpan idle, int minutes) => minutes > 0 && idle >= TimeSpan.FromMinutes(minutes);
}
