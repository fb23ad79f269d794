/*
 * Turns database records into flat, dated report rows for a point-of-sale system. Each public
 * method reads one kind of record within the filter's date range, resolves user ids to display
 * names through a dictionary of all users loaded once per call, and builds `ReportRow` objects.
 * Sign conventions are chosen per method: returns and reversals carry negated totals so they
 * offset sales, purchases and vouchers when rows are summed. Almost every listing comes back
 * newest first. Size guards either cap the rows with `Take` or throw `InvalidOperationException`
 * when too many match. The static helpers at the end map enum or string codes to bilingual labels.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Builds one combined listing from up to four sources: sales invoices with debit notes,
    /// purchases, inventory movements, and vouchers with their reversals. `filter.Matches` switches
    /// each source on or off by scope. Each source is loaded in full into memory; the fiscal-state
    /// filter, the size check and the date sort all run afterwards.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> TransactionsAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range();
        var users = await db.Users.ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        // A null id, or an id with no matching user, shows as "—" instead of throwing.
        string UserName(Guid? id) => id is { } value ? users.GetValueOrDefault(value, "—") : "—";
        var rows = new List<ReportRow>();
        if (filter.Matches(ReportScope.Sales))
        {
            var sales = await db.SalesInvoices.Include(x => x.Customer).Include(x => x.Lines)
                .Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc <= to).ToListAsync(cancellationToken);
            rows.AddRange(sales.Select(x => new ReportRow(x.InvoiceDateUtc, x.InvoiceNumber, "بيع", x.Customer?.Name ?? "نقدي",
                x.SalesEmployeeName ?? UserName(x.CreatedById), x.InternalMemo ?? x.Notes ?? "فاتورة مبيعات",
                null, x.GrandTotal, x.Status == SalesInvoiceStatus.Completed ? "مكتملة" : "ملغاة", x.Subtotal - x.DiscountTotal, x.TaxTotal,
                Math.Round(x.Subtotal - x.DiscountTotal - x.Lines.Sum(l => l.UnitCost * l.Quantity), 2, MidpointRounding.AwayFromZero),
                x.SalesEmployeeId ?? x.CreatedById, true) with { DocumentId = x.Id, DocumentKind = "Invoice" }));

            // Debit notes are dated by their own creation time, not the invoice date. They take
            // customer and salesperson from the parent invoice, so the invoice and its customer
            // must be included.
            var debitNotes = await db.SalesDebitNotes.Include(x => x.SalesInvoice).ThenInclude(x => x.Customer)
                .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc <= to).ToListAsync(cancellationToken);
            // No cost is subtracted for a debit note, so its profit column equals its net total.
            rows.AddRange(debitNotes.Select(x => new ReportRow(x.CreatedAtUtc, x.Number, "تصحيح زيادة — إشعار مدين",
                x.SalesInvoice.Customer?.Name ?? "نقدي", x.SalesInvoice.SalesEmployeeName ?? UserName(x.SalesInvoice.CreatedById),
                x.SalesInvoice.InvoiceNumber + ": " + x.Reason,
                null, x.GrandTotal, "معتمد", x.NetTotal, x.TaxTotal, x.NetTotal,
                x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById, true) with { DocumentId = x.Id, DocumentKind = "DebitNote" }));
        }
        if (filter.Matches(ReportScope.Purchases))
        {
            var purchases = await db.PurchaseInvoices.Include(x => x.Supplier)
                .Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc <= to).ToListAsync(cancellationToken);
            // Purchase rows always show the status "معتمدة" and zero profit; only the totals and
            // tax come from the invoice.
            rows.AddRange(purchases.Select(x => new ReportRow(
                x.InvoiceDateUtc, x.InvoiceNumber, "شراء", x.Supplier.Name,
                UserName(x.CreatedById), x.InternalMemo ?? x.Notes ?? "فاتورة مشتريات",
                null, x.GrandTotal, "معتمدة", x.Subtotal - x.DiscountTotal, x.TaxTotal, 0,
                x.CreatedById, true) with { DocumentId = x.Id, DocumentKind = "Purchase" }));
        }

        if (filter.Matches(ReportScope.Inventory))
        {
            // Recalculation movements are excluded; every other movement type is listed.
            var movements = await db.InventoryMovements.Include(x => x.Product)
                .Where(x => x.MovementDateUtc >= from && x.MovementDateUtc <= to
                    && x.Type != InventoryMovementType.Recalculation).ToListAsync(cancellationToken);
            // The reference type fills the number column and the quantity change fills the
            // quantity slot. The row points at the product (`DocumentId` = `ProductId`), not the
            // movement, so opening it shows the product. When there are no notes, the description
            // shows the balance before and after.
            rows.AddRange(movements.Select(x => new ReportRow(
                x.MovementDateUtc, x.ReferenceType, MovementName(x.Type), x.Product.NameAr,
                UserName(x.CreatedById), x.Notes ?? $"الرصيد {x.BalanceBefore:N2} ← {x.BalanceAfter:N2}",
                x.QuantityChange, 0, "مرحل", 0, 0, 0, x.CreatedById, true) with { DocumentId = x.ProductId, DocumentKind = "Product" }));
        }

        if (filter.Matches(ReportScope.Finance))
        {
            var vouchers = await db.Vouchers.Include(x => x.Customer).Include(x => x.Supplier)
                .Where(x => x.VoucherDateUtc >= from && x.VoucherDateUtc <= to).ToListAsync(cancellationToken);
            // The party name falls back from customer to supplier to the free-text party name,
            // then to "—".
            rows.AddRange(vouchers.Select(x =>
            {
                var name = x.Customer?.Name ?? x.Supplier?.Name ?? x.PartyName ?? "—";
                // A voided voucher stays in the listing but with amount 0. Its reversal row below
                // still carries the negated original amount.
                return new ReportRow(
                    x.VoucherDateUtc, x.Number, VoucherName(x.Type), name,
                    UserName(x.CreatedById), x.Description,
                    null, x.IsVoided ? 0 : x.Amount, x.IsVoided ? "ملغى" : "معتمد", 0, 0, 0,
                    x.CreatedById, true) with { DocumentId = x.Id, DocumentKind = "VOUCHER" };
            }));

            // The voucher and its customer and supplier are included because the reversal row
            // takes its type, number, amount and party from the original voucher.
            var reversals = await db.VoucherReversals.Include(x => x.Voucher).ThenInclude(x => x!.Customer)
                .Include(x => x.Voucher).ThenInclude(x => x!.Supplier)
                .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc <= to).ToListAsync(cancellationToken);
            rows.AddRange(reversals.Select(x =>
            {
                var name = x.Voucher?.Customer?.Name ?? x.Voucher?.Supplier?.Name ?? x.Voucher?.PartyName ?? "—";
                // The amount is the negative of the original voucher amount. A reversal of a 250
                // receipt shows −250, so the two rows net to zero.
                return new ReportRow(
                    x.CreatedAtUtc, x.Number, "عكس " + VoucherName(x.Voucher!.Type), name,
                    UserName(x.CreatedById), x.Voucher.Number + ": " + x.Reason,
                    null, -x.Voucher.Amount, "عكس مرتبط بالأصل", 0, 0, 0,
                    x.CreatedById, true) with { DocumentId = x.Id, DocumentKind = "VOUCHER" };
            }));
        }

        // An empty or whitespace fiscal-state filter keeps every row. Otherwise a row's missing
        // fiscal state is compared as "NONE", so filtering on "NONE" selects exactly the rows
        // without one.
        var materialized = (string.IsNullOrWhiteSpace(filter.FiscalState)
            ? rows
            : rows.Where(x => (x.FiscalState ?? "NONE") == filter.FiscalState)).ToList();
        // The size guard runs after the fiscal filter, so a narrow fiscal filter can let a wide
        // date range pass. All sources have already been loaded by this point.
        if (materialized.Count > 40_000)
            throw new InvalidOperationException("Date range too large");
        return materialized.OrderByDescending(x => x.Date).ToList();
    }

    /// <summary>
    /// This is the detailed variant; it passes false for the summary flag.
    /// </summary>
    public Task<IReadOnlyList<ReportRow>> PurchaseReturnsAsync(ReportFilter filter, CancellationToken cancellationToken)
        => PurchaseReturnRowsAsync(filter, false, cancellationToken);

    /// <summary>
    /// The summary flag changes only the type label, to a bilingual one. Totals, net and tax are
    /// negated so that returns reduce purchase totals when added to them, and profit is always 0.
    /// </summary>
    async Task<IReadOnlyList<ReportRow>> PurchaseReturnRowsAsync(ReportFilter filter, bool summary, CancellationToken cancellationToken)
    {
        var (startUtc, endUtc) = filter.Range();
        var query = db.PurchaseReturns
            .Include(x => x.Supplier)
            .Include(x => x.Items)
            .Where(x => x.CreatedAtUtc >= startUtc && x.CreatedAtUtc <= endUtc);
        // الموظف = منشئ المرتجع
        if (filter.EmployeeId is { } actor) query = query.Where(x => x.CreatedById == actor);
        // The supplier name is projected next to the return entity so the mapping below does not
        // depend on the navigation being loaded.
        var returns = await query.Select(x => new { Return = x, x.Supplier.Name }).ToListAsync(cancellationToken);
        var names = await db.Users.ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        return returns.Select(x => new ReportRow(
            x.Return.CreatedAtUtc, x.Return.Number, summary ? "مرتجع مشتريات / Purchase return" : "مرتجع مشتريات", x.Name,
            x.Return.CreatedById is { } id ? names.GetValueOrDefault(id, "—") : "—",
            x.Return.Reason, null, -x.Return.GrandTotal, "مرتجع", -x.Return.NetTotal, -x.Return.TaxTotal, 0,
            x.Return.CreatedById, true)
        { DocumentId = x.Return.Id, DocumentKind = "PurchaseReturn" }).ToList();
    }

    /// <summary>
    /// Lists sales invoices and sales credit notes dated within the range, merged and sorted newest
    /// first. The employee shown is the salesperson when set, otherwise the invoice creator.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> SalesInquiryAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range();
        var invoices = await db.SalesInvoices.Include(x => x.Customer).Include(x => x.Lines)
            .Where(x => x.InvoiceDateUtc >= from && x.InvoiceDateUtc <= to)
            .ToListAsync(cancellationToken);
        var creditNotes = await db.SalesCreditNotes.Include(x => x.SalesInvoice).ThenInclude(x => x.Lines)
            .Include(x => x.SalesInvoice).ThenInclude(x => x.Customer).Include(x => x.Lines)
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc <= to)
            .ToListAsync(cancellationToken);
        var users = await db.Users.ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);

        var rows = invoices.Select(x =>
        {
            var creator = x.SalesEmployeeId ?? x.CreatedById;
            string? name = null;
            if (creator is { } id) users.TryGetValue(id, out name);
            return new ReportRow(x.InvoiceDateUtc, x.InvoiceNumber, "بيع", x.Customer?.Name ?? "نقدي",
                name ?? "—", x.InternalMemo ?? x.Notes ?? "فاتورة مبيعات", null, x.GrandTotal,
                x.Status == SalesInvoiceStatus.Completed ? "مكتملة" : "ملغاة",
                x.Subtotal - x.DiscountTotal, x.TaxTotal,
                Math.Round(x.Subtotal - x.DiscountTotal - x.Lines.Sum(l => l.UnitCost * l.Quantity), 2, MidpointRounding.AwayFromZero),
                creator, true)
            { DocumentId = x.Id, DocumentKind = "Invoice" };
        }).ToList();
        rows.AddRange(creditNotes.Select(x =>
        {
            // The original invoice lines are indexed by id so each credit-note line can find its
            // cost through `SourceLineId`. A credit-note line whose source line is not found adds
            // 0 to the cost.
            var originalLines = x.SalesInvoice.Lines.ToDictionary(l => l.Id);
            var cost = x.Lines.Sum(line => originalLines.TryGetValue(line.SourceLineId, out var original)
                ? original.UnitCost * line.Quantity : 0);
            // Credit notes are attributed to the salesperson or creator of the original invoice,
            // not to whoever issued the note. The totals are negated so they offset the invoice
            // rows.
            var creator = x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById;
            return new ReportRow(x.CreatedAtUtc, x.Number, "مرتجع مبيعات", x.SalesInvoice.Customer?.Name ?? "نقدي",
                creator is { } id ? users.GetValueOrDefault(id, "—") : "—", x.Reason, null, -x.GrandTotal, "مرتجع",
                -x.NetTotal, -x.TaxTotal, -x.NetTotal + cost, creator, true)
            { DocumentId = x.Id, DocumentKind = "CreditNote" };
        }));
        return rows.OrderByDescending(x => x.Date).ToList();
    }

    /// <summary>
    /// Unlike `TransactionsAsync`, this selects debit notes by the parent invoice's date, while
    /// each row is still dated and sorted by the note's own creation time. The employee is only the
    /// stored salesperson name, and no user id is attached.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> DebitNotesAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range();
        var debitNotes = await db.SalesDebitNotes.Include(x => x.SalesInvoice).ThenInclude(x => x.Customer)
            .Include(x => x.SalesInvoice).ThenInclude(x => x.Lines)
            .Where(x => x.SalesInvoice.InvoiceDateUtc >= from && x.SalesInvoice.InvoiceDateUtc <= to)
            .ToListAsync(cancellationToken);
        return debitNotes.Select(x => new ReportRow(
            x.CreatedAtUtc, x.Number, "إشعار مدين / Sales debit note",
            x.SalesInvoice.Customer?.Name ?? "نقدي", x.SalesInvoice.SalesEmployeeName ?? "—", x.Reason,
            null, x.GrandTotal, "صادر / Issued", x.NetTotal, x.TaxTotal, x.NetTotal,
            null, true)).OrderByDescending(x => x.Date).ToList();
    }

    /// <summary>
    /// The search text is trimmed and matched with a LIKE "contains" pattern against username,
    /// display name, phone, email and role name. Null phone, email and role are skipped, and a
    /// blank search returns all users.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> UsersAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var queryText = (filter.SearchText ?? "").Trim();
        var q = db.Users.Include(x => x.Role).AsQueryable();
        if (!string.IsNullOrWhiteSpace(queryText))
        {
            var pattern = $"%{queryText}%";
            q = q.Where(x => EF.Functions.Like(x.Username, pattern) || EF.Functions.Like(x.DisplayName, pattern)
                || (x.Phone != null && EF.Functions.Like(x.Phone, pattern)) || (x.Email != null && EF.Functions.Like(x.Email, pattern))
                || (x.Role != null && EF.Functions.Like(x.Role.NameAr, pattern)));
        }
        // Fetching 5001 rows detects more than 5000 matches without a separate count query. In
        // that case the method throws instead of returning a truncated list.
        var users = await q.OrderBy(x => x.DisplayName).Take(5001).ToListAsync(cancellationToken);
        if (users.Count > 5000) throw new InvalidOperationException("نتائج المستخدمين كثيرة - ضيّق البحث");
        // The date column is the last login, or the creation time if the user has never logged in.
        // The contact column prefers phone over email, and a set lock-until time marks the user as
        // locked whatever its value.
        return users.Select(x => new ReportRow(x.LastLoginAtUtc ?? x.CreatedAtUtc, x.Username, $"المستخدم: {x.DisplayName}", x.Role?.NameAr ?? "بدون دور",
            x.IsActive ? "مفعّل" : "موقوف", x.Phone ?? x.Email ?? "—", null, 0, x.LockedUntilUtc.HasValue ? "مقفل" : "طبيعي", 0, 0, 0, x.Id, true) { DocumentId = x.Id, DocumentKind = "User" }).ToList();
    }

    /// <summary>
    /// Returns at most the 500 most recently opened shifts in the range. Rows show the register
    /// name, who opened and closed each shift, and its opening and closing cash.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> ShiftsAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range();
        var shifts = await db.CashShifts.Include(x => x.Register).Where(x => x.OpenedAtUtc >= from && x.OpenedAtUtc <= to).OrderByDescending(x => x.OpenedAtUtc).Take(500).ToListAsync(cancellationToken);
        var users = await db.Users.ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        // Without a shift number, a label is built as "S-" plus the id in "N" format, cut to 8
        // characters: "S-" followed by the first 6 hex digits. A closed shift with no closer id is
        // looked up with `Guid.Empty`, so the fallback text is shown.
        return shifts.Select(x => new ReportRow(x.OpenedAtUtc, x.ShiftNumber ?? $"S-{x.Id:N}"[..8], "وردية صندوق", x.Register!.Name,
            x.ClosedAtUtc is null ? "مفتوحة" : users.GetValueOrDefault(x.ClosedByUserId ?? Guid.Empty, "الوردية"), $"{users.GetValueOrDefault(x.OpenedByUserId, "—")} → {(x.ClosedAtUtc is null ? "مفتوحة" : users.GetValueOrDefault(x.ClosedByUserId ?? Guid.Empty, "—"))}", null, x.ClosingCash,
            x.ClosedAtUtc is null ? "مفتوحة" : "مغلقة", x.OpeningCash, Math.Abs(x.OpeningCash - x.ClosingCash), x.CashDifference ?? 0, x.OpenedByUserId, true) { DocumentId = x.Id, DocumentKind = "CashShift" }).OrderByDescending(x => x.Date).ToList();
    }

    /// <summary>
    /// `ApprovalState` is reused here as a shift-status filter, accepting only the names Closed or
    /// Open. The query is counted first so that an oversized result throws before any shifts are
    /// loaded.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> CashierShiftsAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range();
        IQueryable<CashShift> baseQuery = db.CashShifts.AsNoTracking().Include(x => x.Register.Warehouse)
            .Where(x => x.OpenedAtUtc >= from && x.OpenedAtUtc <= to);
        if (filter.WarehouseId is { } warehouse) baseQuery = baseQuery.Where(x => x.Register!.WarehouseId == warehouse);
        if (filter.ApprovalState is nameof(CashShiftStatus.Closed)) baseQuery = baseQuery.Where(x => x.Status == CashShiftStatus.Closed);
        if (filter.ApprovalState is nameof(CashShiftStatus.Open)) baseQuery = baseQuery.Where(x => x.Status == CashShiftStatus.Open);
        var matchingCount = await baseQuery.CountAsync(cancellationToken);
        if (matchingCount > 5001) throw new InvalidOperationException("الجرد المالي للورديات كبير جداً. ضيّق الفترة أو فعّل بحث Full-Text قبل العرض.");
        var shifts = await baseQuery.OrderByDescending(x => x.OpenedAtUtc)
            .ToListAsync(cancellationToken);
        var hasDateFilter = filter.HasDateFilter;
        // When no status filter is given, a second query with the warehouse filter but no date
        // limit appends open shifts that fall outside the date range.
        if (filter.ApprovalState is not nameof(CashShiftStatus.Closed) and not nameof(CashShiftStatus.Open))
            shifts.AddRange(await db.CashShifts.AsNoTracking().Include(x => x.Register.Warehouse)
                .Where(x => (filter.WarehouseId == null || x.Register!.WarehouseId == filter.WarehouseId)
                    && x.Status == CashShiftStatus.Open && (x.OpenedAtUtc < from || x.OpenedAtUtc > to))
                .OrderByDescending(x => x.OpenedAtUtc).ToListAsync(cancellationToken));
        var users = await db.Users.AsNoTracking().Select(x => new { x.Id, x.DisplayName })
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        var rows = new List<ReportRow>(shifts.Count);
        var employeeId = filter.EmployeeId;
        // The summaries are awaited one shift at a time because a single `DbContext` must not run
        // overlapping queries. The employee filter and date bounds are passed to the projector,
        // not applied in the query.
        foreach (var shift in shifts)
        {
            var summary = await CashierShiftReportQueries.SummarizeAsync(db, shift, cancellationToken);
            CashierShiftRowProjector.Add(rows, shift, summary, users, employeeId, hasDateFilter, from, to);
        }
        return rows.OrderByDescending(x => x.Date).ToList();
    }

    /// <summary>
    /// Returns at most the 1000 newest sync operations in the range. The raw operation type is used
    /// both for the label, through `OperationName`, and as the description. The user is the finance
    /// user when set, otherwise the source user.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> SyncOperationsAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range();
        var operations = await db.SyncOperations.Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc <= to)
            .OrderByDescending(x => x.CreatedAtUtc).Take(1000).ToListAsync(cancellationToken);
        return operations.Select(x => new ReportRow(x.CreatedAtUtc, x.OperationId.ToString(), OperationName(x.OperationType), x.SourceStorageKey,
            x.TargetBranchKey ?? "—", x.OperationType, null, 0, StatusName(x.Status), 0, 0, 0, x.FinanceUserId ?? x.SourceUserId, true) { DocumentId = x.Id, DocumentKind = "SyncOperation" }).ToList();
    }

    /// <summary>
    /// Returns at most the 500 newest licence requests. The employee column shows instead whether a
    /// licence has been issued, based only on `IssuedLicenseId` being set.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> LicenseRequestsAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range();
        var requests = await db.LicenseRequests.Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc <= to)
            .OrderByDescending(x => x.CreatedAtUtc).Take(500).ToListAsync(cancellationToken);
        return requests.Select(x => new ReportRow(x.CreatedAtUtc, x.CompanyName, "طلب ترخيص", x.ContactName,
            x.IssuedLicenseId is null ? "لم يصدر بعد" : "صدر الترخيص", x.Email, null, 0, StatusName(x.Status), 0, 0, 0) { DocumentId = x.Id, DocumentKind = "LicenseRequest" }).ToList();
    }

    /// <summary>
    /// `watermark` splits licences into those issued at or before `LicenseCompany.RegisteredAtUtc`,
    /// labelled registered, and later ones, labelled added or renewed. Only the later ones get an
    /// expiry in the employee column and an extra explanatory note. The number shown is the first
    /// 13 characters of the licence id in "N" format, upper-cased.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> LicensesAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range(); var watermark = LicenseCompany.RegisteredAtUtc;
        var licenses = await db.ProductLicenses.Include(x => x.Edition).Where(x => x.IssuedAtUtc >= from && x.IssuedAtUtc <= to)
            .OrderByDescending(x => x.IssuedAtUtc).Take(500).ToListAsync(cancellationToken);
        return licenses.Select(x => new ReportRow(x.IssuedAtUtc, x.LicenseId.ToString("N")[..13].ToUpperInvariant(), "ترخيص منتج", x.Edition!.Name,
            x.IssuedAtUtc <= watermark ? "مسجل" : $"مضاف/مجدد: {x.ExpiresAtUtc:yyyy-MM-dd}", x.Plan.ToString(), null, 0, StatusName(x.Status),
            0, 0, 0, null, true, null, null,
            x.IssuedAtUtc > watermark
                ? $"أُضيف/جُدِّد في {x.IssuedAtUtc:yyyy-MM-dd} بواسطة {LicenseCompany.Name}. ينتهي في {x.ExpiresAtUtc:yyyy-MM-dd}. نسخ الجهاز = {x.MaxActivations}. السلوك = {SelfRegistrationText(x)}."
                : null)
        { DocumentId = x.Id, DocumentKind = "ProductLicense" }).ToList();
    }

    /// <summary>
    /// Returns at most the 500 newest audit entries, optionally narrowed by actor, warehouse and
    /// action. `ApprovalState` is reused here as an exact action name, and an empty string means no
    /// action filter.
    /// </summary>
    public async Task<IReadOnlyList<ReportRow>> AuditsAsync(ReportFilter filter, CancellationToken cancellationToken)
    {
        var (from, to) = filter.Range();
        IQueryable<AuditLog> query = db.AuditLogs.Where(x => x.OccurredAtUtc >= from && x.OccurredAtUtc <= to);
        if (filter.EmployeeId is { } actor) query = query.Where(x => x.ActorUserId == actor);
        // Entries with no request path or a non-inventory path are always kept. Inventory paths
        // are kept only for the chosen warehouse: with warehouse id W, "inventory:W" and
        // "inventory:W:…" stay, while "inventory:X…" is dropped.
        if (filter.WarehouseId is { } warehouse)
        {
            // احتفظ بالنشاطات العامة، واستبعد الخاصة بمستودعات أخرى.
            query = query.Where(x => x.RequestPath == null
                || !x.RequestPath.StartsWith("inventory:", StringComparison.Ordinal)
                || x.RequestPath == "inventory:" + warehouse
                || x.RequestPath.StartsWith("inventory:" + warehouse + ":", StringComparison.Ordinal));
        }
        if (filter.ApprovalState is { Length: > 0 } action) query = query.Where(x => x.Action == action);
        var logs = await query.OrderByDescending(x => x.OccurredAtUtc).Take(500).ToListAsync(cancellationToken);
        // The amount column is used as a flag: 1 when an old or new value was recorded, otherwise
        // 0. The status shows the HTTP code when one exists.
        return logs.Select(x => new ReportRow(x.OccurredAtUtc, x.Action, x.EntityType, x.EntityId, "—", x.CorrelationId, null, x.OldValue is null && x.NewValue is null ? 0 : 1,
                x.StatusCode is null ? "تدقيق" : $"HTTP {x.StatusCode}", 0, 0, 0, x.ActorUserId, true) { DocumentId = x.Id, DocumentKind = "AuditLog" }).ToList();
    }

    /// <summary>
    /// Any movement type not listed here, including ones added later, is labelled as an adjustment.
    /// </summary>
    static string MovementName(InventoryMovementType type) => type switch
    {
        InventoryMovementType.Opening => "رصيد افتتاحي / Opening",
        InventoryMovementType.SalesSale => "بيع / Sale",
        InventoryMovementType.SalesReturn => "مرتجع مبيعات / Sales return",
        InventoryMovementType.PurchaseReceipt => "استلام / Receipt",
        InventoryMovementType.PurchaseReturn => "مرتجع / Return",
        InventoryMovementType.Production => "تصنيع / Production",
        InventoryMovementType.Warehouse => "حركة مخزن / Warehouse movement",
        _ => "تسوية / Adjustment"
    };
    /// <summary>
    /// Only the exact string "Receipt" gives a receipt label; every other type, including unknown
    /// ones, is labelled as a payment.
    /// </summary>
    static string VoucherName(string type) => type == "Receipt" ? "سند قبض / Receipt" : "سند صرف / Payment";
    /// <summary>
    /// Unrecognised operation types are shown as their raw string.
    /// </summary>
    static string OperationName(string type) => type switch
    {
        "SubmitOperation" => "تقديم عملية / Submit",
        "DeliverCustomerFeedback" => "توصيل رد العميل / Delivery",
        _ => type
    };
    /// <summary>
    /// Statuses not listed fall back to the enum name, so new values still appear without a label
    /// here.
    /// </summary>
    static string StatusName(SyncOperationStatus status) => status switch
    {
        SyncOperationStatus.Received => "مستلمة / Received",
        SyncOperationStatus.AwaitingPayment => "بانتظار الدفع / Awaiting payment",
        SyncOperationStatus.PartiallyPaid => "مدفوعة جزئياً / Partially paid",
        SyncOperationStatus.Paid => "مدفوعة / Paid",
        SyncOperationStatus.ReadyForDelivery => "جاهزة للتسليم / Ready",
        SyncOperationStatus.Delivered => "مسلمة / Delivered",
        SyncOperationStatus.Late => "متأخرة / Late",
        _ => status.ToString()
    };
    /// <summary>
    /// Licence-request statuses map to bilingual labels, with the enum name as the fallback.
    /// </summary>
    static string StatusName(LicenseRequestStatus status) => status switch
    {
        LicenseRequestStatus.Received => "مستلم / Received",
        LicenseRequestStatus.AwaitingPayment => "بانتظار الدفع / Awaiting payment",
        LicenseRequestStatus.Paid => "مدفوع / Paid",
        LicenseRequestStatus.ReadyForDelivery => "جاهز للتسليم / Ready",
        LicenseRequestStatus.Delivered => "تم التسليم / Delivered",
        LicenseRequestStatus.Late => "متأخر / Late",
        LicenseRequestStatus.Rejected => "مرفوض / Rejected",
        _ => status.ToString()
    };
    /// <summary>
    /// Only the issued, revoked and expired statuses get bilingual labels; others show their enum
    /// name.
    /// </summary>
    static string StatusName(ProductLicenseStatus status) => status switch
    {
        ProductLicenseStatus.Issued => "اشتراك ساري / Active subscription",
        ProductLicenseStatus.Revoked => "ملغى / Revoked",
        ProductLicenseStatus.Expired => "منتهي الصلاحية / Expired",
        _ => status.ToString()
    };
}
