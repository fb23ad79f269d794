/*
 * Completes point-of-sale sales and serves the reads around them. CompleteAsync,
 * CompleteEarlierAsync and CompleteInstallmentAsync all funnel into CompleteCoreAsync. That method
 * checks permission, validates the input and loads products, prices, modifiers, accounts and
 * providers. It then computes the invoice money and checks the fiscal lock. For a cash-only
 * cashier it resolves a cash session, adds the sale, issues stock and movements, saves, posts the
 * journal and, for a dated sale, writes an audit entry. Everything shares the one PosDbContext, so
 * each SaveChangesAsync commits whatever has been tracked up to that point. Receipts, history,
 * employee lists and the fiscal log are permission-gated reads over the same context.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Zatca;
 
namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class SalesService : ISalesService, IEarlierSaleService, IInstallmentSales
{
    /// <summary>
    /// Shared by every query and write in the class; the several SaveChangesAsync calls in
    /// CompleteCoreAsync commit in the order they appear, each flushing everything tracked so far.
    /// </summary>
    private readonly PosDbContext db;
    private readonly ILicenseService? licenses;
    private readonly IFiscalUnitSource? units;
    /// <summary>
    /// When null, GetReceiptAsync, GetHistoryEmployeesAsync, SearchHistoryFilteredAsync and
    /// GetFiscalLogAsync skip their permission check, and the history scope receives a null user.
    /// </summary>
    private readonly Application.Abstractions.ICurrentUser? currentUser;

    /// <summary>
    /// Only the context is required; the other dependencies default to null.
    /// </summary>
    public SalesService(PosDbContext db, ILicenseService? licenses = null,
        IFiscalUnitSource? units = null, Application.Abstractions.ICurrentUser? currentUser = null)
    {
        this.db = db;
        this.licenses = licenses;
        this.units = units;
        this.currentUser = currentUser;
    }

    /// <summary>Active employees offered as a sale's responsible / attribution
    /// choice.  The permission is deliberate: this lists staff names, so the
    /// read stays behind the same authority as the picker it serves.</summary>
    public async Task<IReadOnlyList<SalesEmployeeOption>> GetEmployeesAsync(Guid actorId,
        CancellationToken cancellationToken = default)
    {
        // Listing requires the sale-creation permission; the result is capped at 500 users ordered
        // by username.
        await PermissionQueries.RequirePermissionAsync(db, actorId, PermissionCodes.SalesCreate, cancellationToken);
        return await db.Users.AsNoTracking()
            .Where(u => u.IsActive).OrderBy(u => u.Username).Take(500)
            .Select(u => new SalesEmployeeOption(u.Id, u.Name, u.Username))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// A plain sale: no backdating entry and no installment tender, so the invoice is created as a
    /// draft and promotions are applied.
    /// </summary>
    public Task<CompletedSale> CompleteAsync(CompleteSaleInput input, Guid userId, CancellationToken cancellationToken = default)
        => CompleteCoreAsync(input, userId, earlier: null, cancellationToken);

    /// <summary>
    /// Single path for every sale kind. A non-null earlier marks a dated sale, which is created
    /// Completed, skips promotions and gets an audit entry. Installment is forwarded untouched to
    /// AddSaleAsync.
    /// </summary>
    private async Task<CompletedSale> CompleteCoreAsync(CompleteSaleInput input, Guid userId, EarlierEntry? earlier,
        CancellationToken cancellationToken, InstallmentTender? installment = null)
    {
        await PermissionQueries.RequirePermissionAsync(db, userId, PermissionCodes.SalesCreate, cancellationToken);
        // A quick checkout completes the whole sale from its short list, so a
        // supplied schedule is never looked at — a client that sets one must
        // not be able to end up with a schedule recorded alongside a terminal
        // quick payment.  Normalised once, before every consumer reads it.
        if (input.QuickPayment) input = input with { Payments = [], IsExport = false };
        // Each line needs a quantity above zero with at most three decimals, and a non-negative
        // price and discount with at most two. A price override may not also name a price list.
        // Example: quantity 1.2345 rounds to 1.235, which differs, so the sale is rejected. The
        // sale needs a request id and 1 to 200 lines.
        if (input.RequestId == Guid.Empty || input.Lines.Count == 0 || input.Lines.Count > 200 || input.Lines.Any(l => 
            l.Quantity <= 0 || l.Quantity != decimal.Round(l.Quantity, 3) ||
            l.UnitPrice < 0 || decimal.Round(l.UnitPrice, 2) != l.UnitPrice ||
            l is { HasPriceOverride: true, PriceListId: not null } ||
            l.DiscountAmount < 0 || decimal.Round(l.DiscountAmount, 2) != l.DiscountAmount))
            throw new ArgumentException("Invalid sale");
        // The invoice-level discount follows the same rule as line discounts: non-negative and at
        // most two decimals.
        if (input.DiscountAmount < 0 || decimal.Round(input.DiscountAmount, 2) != input.DiscountAmount)
            throw new ArgumentException("Invalid invoice discount");
        // A line with an empty product id must carry a description.
        if (input.Lines.Any(l => l.ProductId == Guid.Empty && string.IsNullOrWhiteSpace(l.Description)))
            throw new ArgumentException("Lines without a product require a description");
        // The terminal code may be at most 50 characters, and the method must be absent, "Card" or
        // "Network". A "Card" payment may not carry a terminal code.
        if (input.CardTerminalSym is { Length: > 50 } || input.CardPaymentMethod is not (null or "Card" or "Network") ||
            (input.CardPaymentMethod == "Card" && input.CardTerminalSym is { Length: > 0 }))
            throw new ArgumentException("Invalid card payment metadata");

        // SingleAsync throws when the user id does not exist, so an unknown user fails before any
        // work is done.
        var cashier = await db.Users.AsNoTracking().Where(x => x.Id == userId).Select(x => new
        {
            x.IsCashOnly, x.CashSessionId, x.NonCashAllowed, x.Department, x.Name
        }).SingleAsync(cancellationToken);
        // Id DESC tie-break: two rapid sales of a tariffed line share a RateMinute
        // and the same ValidFrom — the higher id is the latest-edited one.
        List<ProductPriceList> spanList = input.Lines.Where(l => l.PriceListId is not null).Select(l => l.PriceListId!.Value).Distinct()
            .Select(id => new ProductPriceList(Guid.Empty, id) { PriceList = null!, Product = null! })
            .Concat(input.Lines.Where(l => l.PriceListId is null).Select(l => new ProductPriceList(Guid.Empty, Guid.Empty) { PriceList = null!, Product = null! }))
            .ToList();
        // When any line is an IMEI unit, the commission-rule includes below are left out of the
        // product and modifier queries.
        var hasImeiLines = input.Lines.Any(l => l.ImeiUnitId is not null);
        var lineProductIds = input.Lines.Select(l => l.ProductId).Distinct().ToArray();
        // Loads each line product with its price lists and only the prices valid on the invoice
        // date. Those prices are ordered newest rate minute, then newest ValidFrom, then highest
        // id.
        IQueryable<Product> productsQuery = db.Products
            .Include(x => x.PriceLists).ThenInclude(x => x.PriceList)
            .Include(x => x.Prices.Where(p => p.ValidFrom <= input.InvoiceDate
                && (p.ValidTo == null || p.ValidTo >= input.InvoiceDate))
                .OrderByDescending(p => p.RateMinute).ThenByDescending(p => p.ValidFrom).ThenByDescending(p => p.Id))
            .ThenInclude(p => p.PriceList)
            .Where(x => input.Lines.Select(l => l.ProductId).Contains(x.Id));
        if (!hasImeiLines)
            productsQuery = productsQuery.Include(x => x.CommissionRule);
        // Keyed by product id; later lookups like products[l.ProductId] throw when a line's
        // product was not found.
        var products = await productsQuery.ToDictionaryAsync(x => x.Id, cancellationToken);
        // Precompute once inside the transaction — inside the grouping selectors
        // the EF translator embeds `input` as a constant and breaks.
        var inputLinesByCommissionRule = input.Lines
            .GroupBy(l => products[l.ProductId].CommissionRuleId ?? Guid.Empty)
            .ToDictionary(g => g.Key, g => g.Count());
        // The placeholders carry Guid.Empty, so only real price lists remain.
        var spanPriceLists = spanList.Select(bridge => bridge.PriceListId).Where(id => id != Guid.Empty).Distinct();
        // Pairs each line product on a referenced price list with every price valid on the invoice
        // date. A product therefore appears once per matching price.
        var spanCompatibleProducts = await db.ProductPriceLists
            .Where(x => spanPriceLists.Contains(x.PriceListId) && lineProductIds.Contains(x.ProductId))
            .Join(db.Prices.Where(p => p.ValidFrom <= input.InvoiceDate
                && (p.ValidTo == null || p.ValidTo >= input.InvoiceDate)),
                bridge => bridge.ProductId, price => price.ProductId, (bridge, price) => new { bridge, price })
            .OrderByDescending(x => x.price.RateMinute).ThenByDescending(x => x.price.ValidFrom).ThenByDescending(x => x.price.Id)
            .Select(x => new { x.bridge.ProductId, x.bridge.PriceListId })
            .ToListAsync(cancellationToken);
        // For each price list, counts the distinct commission rules among its compatible products,
        // with no rule counted as Guid.Empty; lines without a list map to Guid.Empty with 0.
        // Example: list A with products on R1, R1 and none gives A → 2.
        var spanStatus = input.Lines.GroupBy(l => l.PriceListId)
            .Select(g => new { PriceListId = g.Key, CommissionRuleId = g.Key is { } id
                ? spanCompatibleProducts.Where(x => x.PriceListId == id).Select(x => x.ProductId)
                    .Select(productId => products[productId].CommissionRuleId ?? Guid.Empty).Distinct().Count()
                : 0 })
            .ToDictionary(x => x.PriceListId ?? Guid.Empty, x => x.CommissionRuleId);
        // Only active modifiers belonging to the line products are offered to the calculator,
        // keyed by modifier id.
        IQueryable<ProductModifier> modifierQuery = db.ProductModifiers.Where(x => x.Active
            && input.Lines.Select(l => l.ProductId).Contains(x.ProductId));
        if (!hasImeiLines)
            modifierQuery = modifierQuery.Include(x => x.CommissionRule);
        var activeModifiers = await modifierQuery.ToDictionaryAsync(x => x.Id, cancellationToken);
        var modifierCommissionRuleIds = activeModifiers.Values.Select(x => x.CommissionRuleId).Where(x => x != null).Distinct().ToArray();
        // Loads the rules the modifiers point to, together with each rule's product and that
        // product's own rule.
        var modifierCommissionRules = await db.CommissionRules
            .Include(x => x.Product).ThenInclude(x => x.CommissionRule)
            .Where(x => modifierCommissionRuleIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // Read separately from the cashier projection above; it scopes both cash accounts and the
        // warehouse check.
        var branchId = await db.Users.AsNoTracking().Where(x => x.Id == userId).Select(x => x.BranchId).SingleAsync(cancellationToken);
        // Accounts available to the sale are active ones that are either global or belong to the
        // cashier's branch.
        var cashAccounts = await db.FinancialAccounts.Where(x => x.IsActive
            && (x.BranchId == null || x.BranchId == branchId)).ToDictionaryAsync(x => x.Id, cancellationToken);
        // Providers named in payments are kept only when enabled with an active receivable
        // account; any other id is simply absent from the dictionary.
        var providers = input.Payments.Select(p => p.InstallmentProviderId).OfType<Guid>().Distinct().ToArray();
        var offeredProviders = await db.InstallmentProviders
            .Include(x => x.ReceivableAccount)
            .Where(x => providers.Contains(x.Id) && x.Enabled && x.ReceivableAccount.IsActive).ToDictionaryAsync(x => x.Id, cancellationToken);

        // The cash handed over must be non-negative with at most two decimals.
        if (input.CashGiven < 0 || decimal.Round(input.CashGiven, 2) != input.CashGiven)
            throw new ArgumentException("Invalid cash tender amount");
        InvoiceMoney money;
        try
        {
            // Rounding enabled means cash prices are ending in the nearest x.00/x.25/x.50/x.75 (SAR).
            var rounding = ParseRoundingAmount(await GetSettingAsync(Keys.BillingRounding, "0", cancellationToken));
            // All pricing, discounts, rounding and commission happen here. Its
            // InvalidOperationException is rethrown as OperationRejectedException with the same
            // message.
            money = InvoiceMoneyCalculator.Calculate(input, products, spanList, activeModifiers, spanStatus, modifierCommissionRules,
                inputLinesByCommissionRule, rounding, cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            throw new OperationRejectedException(ex.Message);
        }
        var lines = money.Lines.Cast<SalesInvoiceLine>().ToList();
        // The tracked stock lines returned here drive every stock query, issue and movement below.
        var (consignmentReceived, sold, trackedStockLines, trackedStockQuantity) = SalesStockRules.ValidateLinesAndInventory(input, lines, products);
        // The books close at a business day; sales receipt voucher dates are checked exactly as typed by cashiers.
        var restrictedClosed = await db.JournalLines.AnyAsync(x => x.Entry!.Date == input.InvoiceDate && !x.Entry!.IsPosted && x.Entry.ReversesId == null, cancellationToken) && await PreviousClosedAsync(input.InvoiceDate, cancellationToken);
        if (restrictedClosed)
        {
            throw new InvalidOperationException("Fiscal period is locked");
        }

        var isCashOnly = cashier.IsCashOnly;
        // All stock, posting and auditing below run only for a cashier flagged cash-only; any
        // other cashier reaches the UnauthorizedAccessException at the end of the method.
        if (isCashOnly)
        {
            // A supplied approval token switches on the supervisor-approval path.
            var requiresCashierAuthority = input.CashierApprovalToken is not null;
            // Trainees stay available, but no-show trainings expire automatically and stale cashier sessions are
            // disabled, preventing old trainee links from authorizing invoices forever.
            var activeCashier = await db.UserSessions.AsNoTracking().Where(x => x.UserId == userId && x.RevokedAt == null && UserSessionPolicy.IsOperational(x))
                .Select(x => (Guid?)x.Id).FirstOrDefaultAsync(cancellationToken);
            
            var sourceDepartment = cashier.Department;

            User? supervisor = null;
            UserSession? cashierSession = null;
            if (requiresCashierAuthority)
            {
                // The token must have at least 32 characters and the user must hold an operational
                // session.
                if (input.CashierApprovalToken is not { Length: >= 32 } || activeCashier is null)
                {
                    throw new UnauthorizedAccessException();
                }

                // Only the SHA-256 of the UTF-8 token is compared. The match must be that same
                // session, still unrevoked, with an active user.
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input.CashierApprovalToken));
                cashierSession = await db.UserSessions.Include(x => x.User)
                    .FirstOrDefaultAsync(x => x.Id == activeCashier && x.RefreshTokenHash != null
                        && x.RefreshTokenHash == hash && x.RevokedAt == null && x.User!.IsActive, cancellationToken);
                if (cashierSession is null)
                {
                    throw new UnauthorizedAccessException();
                }

                supervisor = await db.Users.Include(x => x.Role)
                    .FirstOrDefaultAsync(x => x.Id == input.AuthorizedByUserId && x.IsActive, cancellationToken);
                // The approver must be active, a different user from the cashier, in the cashier's
                // department, and hold the user-management permission.
                if (supervisor is null || supervisor.Id == userId || supervisor.Department != sourceDepartment
                    || !await PermissionQueries.HasPermissionAsync(db,supervisor.Id, PermissionCodes.UsersManage, cancellationToken))
                {
                    throw new UnauthorizedAccessException();
                }

                // An explicitly chosen cash session must be the one assigned to the user of the
                // approving session.
                if (input.CashSessionId is not null && input.CashSessionId != cashierSession.User!.CashSessionId)
                {
                    throw new DomainException("يجب أن يكون الكاشير المسند للصندوق هو من يعتمد البيع");
                }
            }

            // Resolution order: the approving session user's cash session, then the input's, then
            // the cashier's own. With none of them, a session is opened for the sale below.
            var resolvedCashSessionId = requiresCashierAuthority && cashierSession!.User!.CashSessionId is not null
                ? cashierSession.User.CashSessionId
                : input.CashSessionId ?? cashier.CashSessionId;

            // Cash amounts move between operators through the movement table; the real safe is not affected by cash-only trainees.
            CashSession session;
            try
            {
                // An existing session id goes through ProtectedOpenSessionAsync; otherwise
                // EnsureOpenSessionForSaleAsync supplies one for the user and branch. A rejection
                // from either is rethrown as DomainException.
                session = resolvedCashSessionId is { } existingCashSessionId
                    ? await CashSessionWriter.ProtectedOpenSessionAsync(db, existingCashSessionId, cancellationToken)
                    : await CashSessionManager.EnsureOpenSessionForSaleAsync(db, userId, branchId, cancellationToken);
            }
            catch (OperationRejectedException ex)
            {
                throw new DomainException(ex.Message);
            }

            // A plain sale is created as Draft and a dated one as Completed.
            var created = await AddSaleAsync(input, userId, money, trackedStockLines, consignmentReceived, cashAccounts,
                offeredProviders, session, earlier is null ? SaleStatuses.Draft : SaleStatuses.Completed, cancellationToken, installment);
            var invoice = created.Invoice;
            // With no invoice there is nothing to issue or post, so the result is returned
            // unchanged.
            if (invoice is null)
            {
                return created;
            }

            if (requiresCashierAuthority)
            {
                // The approving session is disabled (keeping any earlier timestamp) and revoked,
                // so one approval token authorizes at most one completed sale.
                cashierSession!.DisabledAt ??= DateTime.UtcNow;
                await RevocationGuard.RevokeAsync(db, cashierSession.Id, cancellationToken);
            }

            // Negative stock is intentionally allowed at the sale point; the ledger still records the exact movement so
            // inventory reports show receiving/distribution/adjustment exceptions instead of hiding counting mistakes.
            // Consignment vouchers do not consume stock.
            Guid? warehouse = await db.Warehouses.AsNoTracking()
                .Where(x => x.Id == input.WarehouseId && x.BranchId == branchId)
                .Select(x => (Guid?)x.Id)
                .SingleOrDefaultAsync(cancellationToken)
                ?? throw new DomainException("المخزن غير موجود أو غير تابع لفرع الكاشير");
            var date = input.InvoiceDate;
            // A dated sale derives its lock date from its sale date; a plain sale passes null.
            var lockDate = BusinessClock.SarLockDate(earlier?.Date);
            // Same unposted-entry test as before, but this time decided by LockedPriorDayAsync
            // against the lock date.
            if (await db.JournalLines.AnyAsync(x => x.Entry!.Date == date && !x.Entry!.IsPosted && x.Entry.ReversesId == null, cancellationToken))
                { var lockedPriorDayCache = await LockedPriorDayAsync(lockDate, cancellationToken); if (lockedPriorDayCache) throw new OperationRejectedException(Errors.FiscalPeriodLocked); }
            // Posting quantity is the sale reservation. Lock each product in Id order so
            // concurrent sales cannot both see enough stock and then overdraw it at save time.
            var productIds = trackedStockLines
                .Select(x => x.ProductId)
                .Distinct()
                .Order()
                .ToList();
            // Products with no balance row in this warehouse are absent from the dictionary rather
            // than mapped to zero.
            var currentStock = await db.Database
                .SqlQuery<ProductStockResult>(
                    $"""
                    SELECT [ProductId] AS [Value] FROM [StockBalances]
                    WHERE [ProductId] IN ({SqlList(productIds)}) AND [WarehouseId] = {sqlLiteral(warehouse.Value)} ORDER BY [ProductId]
                    """)
                .ToDictionaryAsync(x => x.Value, x => x.Quantity, cancellationToken);

            // Oversell is refused for products that do not allow negative stock.
            var soldByProduct = trackedStockLines.GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
            // A product is denied when it forbids negative stock and either its balance is below
            // the quantity sold or it has no balance row while selling a positive quantity.
            var negativeStockDenied = productIds.Where(productId =>
            {
                var balance = currentStock.GetValueOrDefault(productId);
                var currentStockLine = currentStock.ContainsKey(productId) ? balance : (decimal?)null;
                return !products[productId].NegativeStockAllowed && (currentStockLine.HasValue ? currentStockLine.Value < soldByProduct[productId] : soldByProduct[productId] > 0);
            }).ToList();
            if (!BusinessClock.NegativeStockAllowed(negativeStockDenied.Count) && negativeStockDenied.Any(productId => products[productId].NegativeStockAllowed))
            {
                throw new OperationRejectedException(Errors.NegativeStockForbidden);
            }

            // Unlike the check above, a product with no balance row is never counted as
            // insufficient here.
            var insufficientStock = productIds.Where(productId =>
            {
                var balance = currentStock.GetValueOrDefault(productId);
                return currentStock.ContainsKey(productId) && balance < soldByProduct[productId];
            }).ToHashSet();
            // The first batch per product is the earliest one.
            var dbBatches = insufficientStock.Count == 0
                ? new Dictionary<Guid, (Guid BatchId, decimal Quantity)>()
                : await SqlListQueries.ToDictionary(db,
                    $"""
                    SELECT b.[ProductId] AS [Key], b.[Id] AS [BatchId], COALESCE(b.[Quantity] - COALESCE(SUM(i.[Quantity]), 0), 0) AS [Quantity]
                    FROM [StockBatches] b LEFT JOIN [StockIssues] i ON i.[BatchId] = b.[Id] WHERE b.[WarehouseId] = {sqlLiteral(warehouse.Value)} AND b.[ProductId] IN ({SqlList(insufficientStock)})
                    GROUP BY b.[Id], b.[ProductId], b.[Quantity]
                    ORDER BY CASE WHEN b.[ExpiryDate] IS NULL THEN 1 ELSE 0 END, b.[ExpiryDate], b.[ReceivedAt]
                    """, "Key", r => (BatchId: (Guid)r["BatchId"]!, Quantity: (decimal)r["Quantity"]!), cancellationToken);
            // Tracks which short products have already taken the database batch, so only the first
            // line of each product is tied to it.
            var issuesBatchSeenProducts = new HashSet<Guid>();
            var issues = new List<StockIssue>();
            foreach (var l in trackedStockLines)
            {
                // A line is a negative sale when its product allows negative stock and its
                // quantity exceeds the balance, taken as 0 without a row. Example: balance 2 and
                // line quantity 5 is a negative sale.
                var isNegativeSale = products[l.ProductId].NegativeStockAllowed
                    && l.Quantity > currentStock.GetValueOrDefault(l.ProductId);
                // A line that names its own batch loads it unlocked for a negative sale and locked
                // otherwise; a line naming none gets null.
                var lineBatch = l.BatchId is { } linkedBatch
                    ? isNegativeSale
                        ? await StockBatchQueries.MutableAsync(db, input.WarehouseId, new()
                            { Id = linkedBatch, ProductId = l.ProductId }, false, cancellationToken)
                        : await StockBatchQueries.MutableLockedAsync(db, input.WarehouseId, new()
                            { Id = linkedBatch, ProductId = l.ProductId }, false, cancellationToken)
                    : null;
                // Batch choice for an issue: the line's own batch first. Otherwise, a short
                // product gets the earliest database batch on its first line and null on later
                // ones, and a product with enough stock gets null.
                issues.Add(isNegativeSale
                    ? new StockIssue { ProductId = l.ProductId, BatchId = lineBatch?.Id, ImeiUnitId = l.ImeiUnitId, Quantity = l.Quantity, InvoiceId = invoice.Id }
                    : new StockIssue { ProductId = l.ProductId, BatchId = lineBatch?.Id ?? (!insufficientStock.Contains(l.ProductId)
                        ? (Guid?)null
                        : issuesBatchSeenProducts.Add(l.ProductId) ? dbBatches.GetValueOrDefault(l.ProductId).BatchId : null), ImeiUnitId = l.ImeiUnitId, Quantity = l.Quantity, InvoiceId = invoice.Id });
                // Every tracked line also writes an outgoing movement with the negated quantity,
                // dated with the invoice date.
                db.Movements.Add(new StockMovement { ProductId = l.ProductId, WarehouseId = warehouse.Value, Quantity = l.Quantity * -1, BatchId = lineBatch?.Id, ImeiUnitId = l.ImeiUnitId, Type = "Sale", InvoiceId = invoice.Id, Date = date });
            }
            // Balances change by the negated sum per product and batch pair. Example: two lines of
            // P on batch B with 2 and 3 produce one delta of -5.
            await BalanceRecomputer.ApplyDeltasAsync(db,
                trackedStockLines.GroupBy(l => new { l.ProductId, l.BatchId })
                    .Select(g => new BalanceDelta(g.Key.ProductId, warehouse.Value, g.Key.BatchId, null, -g.Sum(l => l.Quantity), date)), cancellationToken);

            db.StockIssues.AddRange(issues);

            // Stock, issues, movements and the invoice are committed before any journal posting.
            await db.SaveChangesAsync(cancellationToken);
            // Post journal using current credit policy and actual quantities sold.
            if (earlier is not null)
            {
                // For a dated sale, line price lists are cleared before the earlier-sale
                // validation runs.
                foreach (var l in invoice.Lines)
                {
                    l.PriceListId = null;
                }

                await ValidateEarlierAsync(earlier, input, userId, cancellationToken);
            }
            // Promotions apply only to plain sales, and a second save happens only when
            // ApplyPromotions reports a positive count.
            if (earlier is null && ApplyPromotions(invoice, input) > 0)
            {
                await db.SaveChangesAsync(cancellationToken);
            }

            // Posting receives the lock result from the start and the lock date computed above.
            await PostSaleJournalAsync(invoice, restrictedClosed, lockDate, userId, cancellationToken);
            // The charge registry and the inventory commit together: a failed
            // posting must leave neither a routing card to report nor a
            // revocable ticket for the document it never routed.
            await UnitNotifier.AfterCommitAsync(db, userId, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            if (earlier is not null)
            {
                // Recorded with the sale itself, so the permission, the posting
                // and its justification cannot succeed apart from one another.
                AddEarlierAudit(invoice, earlier, userId);
                // The audit entry is saved after the sale's own saves and only for dated sales.
                await db.SaveChangesAsync(cancellationToken);
            }

            return created;
        }

        throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// Fails with InvalidOperationException when the invoice does not exist or lies outside the
    /// caller's history scope.
    /// </summary>
    public async Task<SaleReceipt> GetReceiptAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        if (currentUser is not null) await PermissionQueries.RequirePermissionAsync(db, currentUser.UserId ?? Guid.Empty, PermissionCodes.SalesHistoryView, cancellationToken);
        var invoice = await SalesHistoryQueries.ApplyScope(db.SalesInvoices.AsNoTracking().Where(x => x.Id == invoiceId),
            currentUser, SalesHistoryPermissions.From(currentUser?.Permissions)).Select(InvoiceQueries.ShapeProjection)
            .FirstOrDefaultAsync(cancellationToken) ?? throw new InvalidOperationException("الفاتورة غير موجودة");
        SaleReceipt receipt = InvoiceQueries.ToReceipt(invoice);
        // ZATCA QR on the on-screen receipt too (reprints, Sales Entry F8) —
        // same line the thermal one carries.
        receipt = receipt with { ZatcaQrText = invoice.InvoiceType == TaxInvoiceType.Simplified.ToString() && invoice.IssueDate is not null
            ? ZatcaQr.Build(invoice.Seller ?? "", invoice.SellerTaxNumber ?? "", invoice.IssueDate.Value,
                invoice.Total, invoice.TaxTotal, invoice.QrCodePayload) : null };
        // Once the authority has ACCEPTED the document, its response carries the
        // clearance stamp — which makes the QR valid and printable for a B2B tax
        // invoice (reporting still yields the reporting form).  The last seal is
        // the DISPLAYED document's own, not the newest of the invoice's chain:
        // a later credit note seals its own row and must not re-clear this one.
        // The kind must agree too — both kinds carry the same Number prefix, so
        // a redirection to the OTHER kind's row must read as no clearance.
        FiscalDocument? lastDoc = string.IsNullOrEmpty(receipt.RetiredInvoiceRenderedXml)
            ? null : await FiscalLookups.SealForDisplayedAsync(db, invoice, invoice.RetiredInvoiceNumber, cancellationToken);
        FiscalDocument? cleared = await FiscalLookups.LastClearanceAsync(db, invoice, cancellationToken);
        // A stored clearance takes precedence over the displayed document's seal.
        return WithClearance(receipt, (cleared ?? lastDoc)!);
    }

    /// <summary>
    /// Only B2B receipts with a signed XML change. An unaccepted document, or one without an
    /// authority reply, marks the receipt as awaiting clearance. An accepted one swaps in the QR
    /// reference from the authority XML when it has one.
    /// </summary>
    internal static SaleReceipt WithClearance(SaleReceipt receipt, FiscalDocument document)
    {
        var fiscal = receipt.Fiscal;
        if (fiscal is null || fiscal.Type != TaxInvoiceType.B2b || string.IsNullOrWhiteSpace(document.SignedXml)) return receipt;
        // Not yet accepted by the authority, or its answer not stored: the clearance is still pending.
        if (document.State != FiscalSubmissionState.Accepted || string.IsNullOrWhiteSpace(document.AuthorityXml))
            return receipt with { Fiscal = fiscal with { AwaitingClearance = true } };
        var reference = ZatcaXml.Reference(ZatcaXml.Parse(document.AuthorityXml), "QR");
        // No embedded QR → keep the reporting one the engine computed for this flow.
        return string.IsNullOrWhiteSpace(reference) ? receipt : receipt with { Fiscal = fiscal with { QrPayload = reference } };
    }

    /// <summary>
    /// Searches without employee, source or fiscal-state filters, returning up to 200 rows by
    /// default.
    /// </summary>
    public Task<IReadOnlyList<SaleHistoryItem>> SearchHistoryAsync(string? query, DateTime? from, DateTime? to, int count = 200, CancellationToken cancellationToken = default)
        => SearchHistoryCoreAsync(query, from, to, count, cancellationToken);

    /// <summary>Active employees for the history employee filter.  It lists
    /// staff names, so it sits behind the same permission as the search it
    /// filters (unlike the sale-entry picker, which is a backoffice write path).</summary>
    public async Task<IReadOnlyList<SalesEmployeeOption>> GetHistoryEmployeesAsync(
        CancellationToken cancellationToken = default)
    {
        if (currentUser is not null)
            await PermissionQueries.RequirePermissionAsync(db, currentUser.UserId ?? Guid.Empty,
                PermissionCodes.SalesHistoryView, cancellationToken);
        // Unlike GetEmployeesAsync, this list is not capped at 500.
        return await db.Users.AsNoTracking()
            .Where(u => u.IsActive).OrderBy(u => u.Username)
            .Select(u => new SalesEmployeeOption(u.Id, u.Name, u.Username))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<SaleHistoryItem>> SearchHistoryFilteredAsync(
        SaleHistoryFilter filter, CancellationToken cancellationToken = default)
    {
        if (currentUser is not null) await PermissionQueries.RequirePermissionAsync(db, currentUser.UserId ?? Guid.Empty,
            "sales.history.view", cancellationToken);
        // The source filter is validated before any query runs.
        OperationSourceQueries.Validate(filter.Source);
        return await SearchHistoryCoreAsync(filter.Query, filter.From, filter.To, filter.Count,
            cancellationToken, filter.EmployeeId, filter.Source, filter.FiscalState);
    }

    /// <summary>
    /// Maps payment methods to fixed Arabic display labels; any other value falls back to the enum
    /// name.
    /// </summary>
    private static string PaymentName(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "نقدي",
        PaymentMethod.Card => "شبكة",
        PaymentMethod.Transfer => "تحويل",
        PaymentMethod.Credit => "آجل",
        PaymentMethod.Installment => "تقسيط",
        _ => method.ToString()
    };

    /// <summary>
    /// Creates the sequence row on first use and increments it in memory, so the number is
    /// committed only by the caller's next save. Example: CurrentValue 41 yields "42", or "T-42"
    /// while a training-session setting exists.
    /// </summary>
    private async Task<string> NextNumberAsync(CancellationToken cancellationToken)
    {
        var sequence = await db.DocumentSequences.SingleOrDefaultAsync(x => x.Name == "SalesInvoice", cancellationToken);
        if (sequence is null)
        {
            sequence = new DocumentSequence { Name = "SalesInvoice" };
            db.DocumentSequences.Add(sequence);
        }

        sequence.CurrentValue++;
        var number = sequence.CurrentValue.ToString(CultureInfo.InvariantCulture);
        return await db.AppSettings.AsNoTracking().AnyAsync(x => x.Key == "Training.SessionId", cancellationToken) ? "T-" + number : number;
    }

    /// <summary>Whether this operator may record an earlier-dated sale at all
    /// (the UI gates the affordance by it; the write check re-checks too).
    /// Mirrors the write gates without committing to one: the operation needs
    /// its own grant and no fiscal gate may block a dated invoice.</summary>
    public async Task<bool> CanRecordAsync(Guid actor, CancellationToken ct = default)
    {
        // A remote operation source is always refused, and the operator needs both the create and
        // the record-earlier permissions.
        if (db.OperationSource?.Remote == true
            || !await PermissionQueries.HasPermissionAsync(db, actor, "sales.create", ct)
            || !await PermissionQueries.HasPermissionAsync(db, actor, "sales.recordEarlier", ct))
            return false;
        // A configured fiscal unit rules the dated sale out.
        Dictionary<string, string> setting = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Fiscal.Mode" || x.Key == "Fiscal.UnitId"
                || x.Key == "Fiscal.EverActivated" || x.Key == "Tax.Enabled"
                || x.Key == "Company.TaxNumber")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Any configured fiscal unit id rules the dated sale out.
        if (!string.IsNullOrWhiteSpace(setting.GetValueOrDefault("Fiscal.UnitId"))) return false;
        string mode = setting.GetValueOrDefault("Fiscal.Mode") ?? "Disabled";
        // In Phase1 mode the dated sale is allowed only while no fiscal document, query filters
        // included, belongs to another environment.
        if (mode == "Phase1") return !await db.FiscalDocuments.IgnoreQueryFilters().AnyAsync(x => x.Environment != "Phase1", ct);
        // In Disabled mode it needs tax not explicitly set to "false" or no company tax number, no
        // EverActivated flag, and no fiscal document. Every other mode returns false.
        return mode == "Disabled" &&
               (!string.Equals(setting.GetValueOrDefault("Tax.Enabled"), "false", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(setting.GetValueOrDefault("Company.TaxNumber"))) &&
               !string.Equals(setting.GetValueOrDefault("Fiscal.EverActivated"), "true", StringComparison.OrdinalIgnoreCase) &&
               // With fiscal mode off, a dated sale is open only while no fiscal document exists at all.
               !await db.FiscalDocuments.IgnoreQueryFilters().AnyAsync(ct);
    }

    /// <summary>The same dated sale edit, in complete mode.  The actor is the
    /// AUTHORITY — presented to revocation and to the permission — never what
    /// appears on the seal: the selling employee comes from the payload.</summary>
    public Task<CompletedSale> CompleteEarlierAsync(CompleteSaleInput input, DateOnly saleDate, string? reason,
        Guid actor, CancellationToken ct = default) => CompleteCoreAsync(input, actor, new(saleDate, reason?.Trim() ?? ""), ct);

    /// <summary>
    /// Records the invoice number, sale date and reason. The device name comes from the operation
    /// source's terminal, falling back to the machine name.
    /// </summary>
    private void AddEarlierAudit(SalesInvoice invoice, EarlierEntry entry, Guid actor) => db.AuditLogs.Add(new AuditLog
    {
        UserId = actor, CreatedById = actor, Action = "Sales.RecordEarlier",
        EntityName = nameof(SalesInvoice), EntityId = invoice.Id.ToString("D"),
        DeviceName = db.OperationSource?.TerminalName ?? Environment.MachineName,
        NewValuesJson = JsonSerializer.Serialize(new { Number = invoice.InvoiceNumber, SaleDate = entry.Date, entry.Reason })
    });

    public async Task<FiscalLogPage> GetFiscalLogAsync(FiscalLogFilter filter,
        CancellationToken cancellationToken = default)
    {
        if (currentUser is not null) await PermissionQueries.RequirePermissionAsync(db, currentUser.UserId ?? Guid.Empty,
            PermissionCodes.SalesHistoryView, cancellationToken);
        // Example: Skip -5 becomes 0, Take 0 becomes 1 and Take 500 becomes 200.
        var skip = Math.Max(0, filter.Skip);
        var take = Math.Clamp(filter.Take, 1, 200);
        // The entities, not their projection, feed the read: what a row
        // DOES at the authority ("البيان التفصيلي") is derived here from the
        // same state/XML pair the reporting screen reads, so it cannot drift
        // from the states the rest of the system reasons about.
        var match = db.FiscalDocuments.IgnoreQueryFilters().Where(x => !x.IsLocalProvision).AsQueryable();
        if (filter.Unit is { Length: > 0 } unit) match = match.Where(x => x.SndUnit == unit);
        if (filter.State is { Length: > 0 }) match = match.Where(x => x.State == filter.State);
        if (filter.From is { } from) match = match.Where(x => x.SndIssueTimeUtc >= from);
        if (filter.To is { } to) match = match.Where(x => x.SndIssueTimeUtc < to);
        var query = (filter.Query ?? "").Trim();
        // A text query matches the document hash, or the linked invoice's number or issue number.
        if (query.Length > 0) match = match.Where(x => x.SndHash!.Contains(query) ||
            db.SalesInvoices.IgnoreQueryFilters().Any(s => s.Id == x.InvoiceId && (s.InvoiceNumber.Contains(query) || (s.IssueNumber != null && s.IssueNumber.Contains(query)))));
        // The total is counted on the filtered set before paging.
        var total = await match.CountAsync(cancellationToken);
        // Ordered newest issue time first, then highest counter; the join to invoices supplies the
        // numbers shown.
        var page = await match.OrderByDescending(x => x.SndIssueTimeUtc).ThenByDescending(x => x.SndCounter)
            .Skip(skip).Take(take).Join(db.SalesInvoices.IgnoreQueryFilters(), x => x.InvoiceId, x => x.Id, (doc, s) => new { doc, number = s.InvoiceNumber, s.IssueNumber })
            .Select(x => new { x.doc.SndUnit, x.number, x.IssueNumber, x.doc.SndCounter, x.doc.State, x.doc.SndIssueTimeUtc, x.doc.SubmittedAt, x.doc.Errors })
            .ToListAsync(cancellationToken);
        // The displayed number prefers the issue number over the invoice number.
        return new(total, page.Select(x => new FiscalLogItem(
            x.SndUnit, x.IssueNumber ?? x.number, x.SndCounter, x.State, x.SndIssueTimeUtc, x.SubmittedAt, x.Errors)).ToList());
    }

    /// <summary>Active payment methods of the installment type, each with its
    /// gate verdict — the feature gate's and one banking check per method (the
    /// one rule every screen shows instead of the raw message).  Banking & the
    /// sales screen read the same answer.</summary>
    public async Task<IReadOnlyList<InstallmentProviderChoice>> AvailableProvidersAsync(Guid actor, CancellationToken ct = default)
    {
        // Enabled only with the installment-selling permission and an eligibility check that
        // returns no error.
        var enabled = await PermissionQueries.HasPermissionAsync(db, actor, PermissionCodes.InstallmentsSell, ct)
            && await InstallmentPolicy.CheckEligibilityAsync(db, ct) is null;
        var providers = await db.InstallmentProviders.Where(p => p.Enabled).Include(p => p.ReceivableAccount)
            .OrderBy(p => p.Name).ToListAsync(ct);
        // When not enabled, each method shows a fixed Arabic label instead of the provider name.
        var methods = providers.Select(p => new PaymentMethodInfo(
            InstallmentProviderId.Encode(p.Id), enabled ? p.Name : "التقسيط غير مفعّل", true, !enabled, PaymentMethodKind.Installment)).ToList();
        // Choices pair with methods by index. A provider usability error is checked only when
        // installments are enabled.
        return providers.Select((p, i) => new InstallmentProviderChoice(methods[i], enabled ? InstallmentPolicy.UsabilityError(p.ReceivableAccount, checkRegistration: true) : null)).ToList();
    }

    public Task<CompletedSale> CompleteInstallmentAsync(CompleteSaleInput sale, InstallmentTender tender, Guid actor, CancellationToken ct = default)
    {
        // The tender reference is normalised against the amount before the shared sale path sees
        // it.
        var (_, normalisedReference) = InstallmentPolicy.Reference(tender.Reference, tender.Amount, true);
        return CompleteCoreAsync(sale, actor, earlier: null, ct, tender with { Reference = normalisedReference });
    }

    // A direct service caller passes the same gate as the sale screen: the
    // permission, the eligibility, and one installment tender that carries the
    // whole invoice on its own — no other payments, no export, no quick payment.
    private async Task RequireInstallmentCheckoutAsync(CompleteSaleInput input, InstallmentTender tender, Guid actor, CancellationToken ct)
    {
        // Requires the installment-selling permission and eligibility first. It then demands a
        // request id, no other payments, no export, no quick payment and a non-empty provider.
        await PermissionQueries.RequirePermissionAsync(db, actor, "installments.sell", ct);
        await InstallmentPolicy.RequireEligibleAsync(db, ct);
        if (input.RequestId is null || input.RequestId == Guid.Empty || input.Payments.Count > 0 || input.IsExport
            || input.QuickPayment || tender.ProviderId == Guid.Empty)
            throw new ArgumentException("سجّل التقسيط للفاتورة بالكامل من مسار اعتماد المزود / Use confirmed installment checkout for the entire invoice");
    }

    private async Task<SalePaymentInput> AddInstallmentAsync(SalesInvoice invoice, InstallmentTender tender,
        Guid actor, CancellationToken ct)
    {
        // The provider must be enabled with an active receivable account of the
        // installments-receivable type; otherwise an InvalidOperationException is thrown.
        var provider = await db.InstallmentProviders.Include(p => p.ReceivableAccount).SingleOrDefaultAsync(p => p.Id == tender.ProviderId && p.Enabled
            && p.ReceivableAccount.IsActive && p.ReceivableAccount.Type == FinancialAccountType.InstallmentsReceivable, ct)
            ?? throw new InvalidOperationException("مزود التقسيط غير مفعّل / Installment provider is unavailable");
        // A provider statement is keyed by its reference, so one reference is
        // recorded once per provider.  A sale with no reference still records
        // the full receivable, keyed to the invoice.
        var hasReference = tender.Reference.Length > 0;
        // With no reference, the key is a U+001F control character followed by the invoice id
        // without dashes, so each such sale gets its own key; the duplicate check runs only for
        // real references.
        var referenceKey = hasReference ? tender.Reference : $"\u001F{invoice.Id:N}";
        if (hasReference && await db.InstallmentReceivables.AnyAsync(x => x.ProviderId == provider.Id && x.ProviderReferenceKey == referenceKey, ct))
            throw new InvalidOperationException("مرجع المزود مسجل سابقًا / Provider reference is already recorded");
        // Example: amount 1000, FeeRate 2.5 and FixedFee 1 give 25 + 1 = 26.00, with midpoints
        // rounded away from zero.
        var fee = Math.Round(tender.Amount * provider.FeeRate / 100m + provider.FixedFee, 2, MidpointRounding.AwayFromZero);
        db.InstallmentReceivables.Add(new() { ProviderId = provider.Id, InvoiceId = invoice.Id, ProviderReference = tender.Reference,
            ProviderReferenceKey = referenceKey, Gross = tender.Amount, EstimatedFee = fee, CreatedById = actor });
        // Records the full gross amount against the provider's receivable account, labelled with
        // the provider, invoice number and any reference.
        CashOverShort.Entry(db, provider.ReceivableAccount, tender.Amount, nameof(SalesInvoice), invoice.Id,
            $"تقسيط {provider.Name} — {invoice.InvoiceNumber}" + (hasReference ? $" — {tender.Reference}" : ""), actor);
        return new(PaymentMethod.Installment, tender.Amount, InstallmentPaymentReference.Format(provider.Name, tender.Reference));
    }

    /// <summary>
    /// The sale date and trimmed reason of a dated sale; its presence switches CompleteCoreAsync to
    /// the dated path.
    /// </summary>
    /// <summary>
    /// The one history search behind SearchHistoryAsync and SearchHistoryFilteredAsync: RecentAsync
    /// over invoices, credit notes and debit notes, optionally narrowed to one employee, one
    /// operation source and one fiscal sending state.
    /// </summary>
    private Task<IReadOnlyList<SaleHistoryItem>> SearchHistoryCoreAsync(string? query, DateTime? from, DateTime? to,
        int count, CancellationToken cancellationToken, Guid? employeeId = null, OperationSourceFilter? source = null,
        string? fiscalState = null)
        => RecentAsync(employeeId, source ?? OperationSourceFilter.All, fiscalState, from, to, query, count, cancellationToken);

    /// <summary>
    /// One invoice as a history row: its totals, a payment summary (an installment promise shows
    /// as its own part), the amount credited back by credit notes, its memo and the employee it
    /// is booked to (the sales employee, else its creator).
    /// </summary>
    private static SaleHistoryItem ToHistoryItem(SalesInvoice invoice, IReadOnlyDictionary<Guid, decimal> returned,
        decimal? installmentGross)
    {
        var parts = invoice.Payments.Where(p => p.Amount != 0).GroupBy(p => p.Method)
            .Select(g => $"{PaymentName(g.Key)} {g.Sum(p => p.Amount):N2}").ToList();
        if (installmentGross is { } gross && gross != 0) parts.Add($"{PaymentName(PaymentMethod.Installment)} {gross:N2}");
        return new SaleHistoryItem(invoice.Id, invoice.InvoiceNumber, invoice.InvoiceDateUtc, invoice.Customer?.Name ?? "",
            invoice.GrandTotal, invoice.PaidTotal, invoice.DueTotal, string.Join(" + ", parts),
            ReturnedTotal: returned.GetValueOrDefault(invoice.Id))
        {
            InternalMemo = invoice.InternalMemo,
            EmployeeId = invoice.SalesEmployeeId ?? invoice.CreatedById,
            EmployeeName = invoice.SalesEmployeeName,
        };
    }

    /// <summary>Fills a blank employee name from the users looked up for the page.</summary>
    private static SaleHistoryItem WithEmployeeName(SaleHistoryItem item, IReadOnlyDictionary<Guid, string> names)
        => string.IsNullOrWhiteSpace(item.EmployeeName) && item.EmployeeId is { } id && names.TryGetValue(id, out var name)
            ? item with { EmployeeName = name } : item;

    private sealed record EarlierEntry(DateOnly Date, string Reason);
}
