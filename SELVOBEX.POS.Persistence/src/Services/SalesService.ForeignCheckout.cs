/*
 * Foreign version of SalesService's checkout, receipt, fiscal-log and installment-provider reads,
 * kept out of the build: written against a model this product does not have (cash sessions, user
 * sessions, price lists, commission rules, Snd* fiscal columns, PaymentMethodInfo). The build uses
 * CompleteSaleAsync (SalesService.Checkout.cs), GetFiscalReceiptAsync (SalesService.FiscalReceipt.cs),
 * InstallmentProvidersAsync (SalesService.InstallmentProviders.cs) and the fiscal log in SalesService.cs instead.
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

public sealed partial class SalesService
{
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
        // Keyed by product id; a description-only line has no entry and groups under no
        // commission rule, while the later lookups by a stock or price-list product expect one.
        var products = await productsQuery.ToDictionaryAsync(x => x.Id, cancellationToken);
        // Precompute once inside the transaction — inside the grouping selectors
        // the EF translator embeds `input` as a constant and breaks.
        var inputLinesByCommissionRule = input.Lines
            .GroupBy(l => products.GetValueOrDefault(l.ProductId)?.CommissionRuleId ?? Guid.Empty)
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
            if (!BusinessClock.NegativeStockAllowed(negativeStockDenied.Count) && negativeStockDenied.Any())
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

            // For a dated sale, line price lists are cleared and the earlier-sale validation runs
            // before anything is saved, so a refused date or operator leaves nothing behind.
            if (earlier is not null)
            {
                foreach (var l in invoice.Lines)
                {
                    l.PriceListId = null;
                }

                await ValidateEarlierAsync(earlier, input, userId, cancellationToken);
            }
            // Stock, issues, movements and the invoice are committed before any journal posting.
            await db.SaveChangesAsync(cancellationToken);
            // Post journal using current credit policy and actual quantities sold.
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

}
