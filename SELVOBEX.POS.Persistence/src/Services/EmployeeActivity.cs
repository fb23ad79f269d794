/*
 * Builds one activity timeline for the manager and writes the timeline's own audit entries. Add
 * puts an AuditLog on the context, where it is stored only when the caller saves, while
 * RecordAsync inserts one at once. RecordReportAsync passes report views to RecordAsync but skips
 * repeats within ten minutes. Both writers clip the text fields and stamp the device. ReadAsync
 * turns a local date range into UTC bounds and runs one query per source, including audit rows
 * that carry the prefix. Each record passes through a local helper that filters by employee and
 * converts to local time, and the rows come back newest first.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Reads the operational record that the system ALREADY keeps — invoices (which carry the cashier),
/// credit/debit notes, shifts, price changes, approvals — and the audit trail of sign-ins and report access.
/// One view of who did what, for the manager. Nothing here adds data-entry.
///
/// The audit-log kinds (sign-in, reprint, ...) are written by <see cref="Add"/> and <see cref="RecordAsync"/>.
/// </summary>
public static class EmployeeActivity
{
    /// <summary>
    /// ReadAsync selects audit rows by this prefix and strips it off again to get the kind, so
    /// changing it would hide entries already stored under the old prefix.
    /// </summary>
    public const string Prefix = "Activity.";
    public const string SignIn = "SignIn";
    public const string SignInFailed = "SignInFailed";
    public const string Reprint = "Reprint";
    public const string ReportOpened = "ReportOpened";
    public const string RolePermissions = "RolePermissions";
    public const string EmployeeChanged = "EmployeeChanged";

    public static void Add(PosDbContext db, Guid? userId, string kind, string document, string details)
    {
        // This only adds the entry to the change tracker. It reaches the database only when the
        // caller saves this same context, and it is lost if that save never happens or fails.
        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId, CreatedById = userId,
            Action = Prefix + kind, EntityName = "EmployeeActivity", EntityId = Clip(document, 120),
            NewValuesJson = Clip(details, 1500), DeviceName = Device(db)
        });
    }

    /// <summary>
    /// Writes the activity entry straight into AuditLogs with raw SQL, outside the context's change tracking.
    /// Failure is swallowed because an activity record is never important enough to break the operation it
    /// would have described.
    /// </summary>
    public static async Task RecordAsync(PosDbContext db, Guid? userId, string kind, string document,
        string details, CancellationToken ct = default)
    {
        // The filter lets OperationCanceledException through, so a cancelled operation still
        // stops. Any other failure, including a failed insert, leaves no record and no error.
        try
        {
            var id = Guid.NewGuid();
            var now = DateTime.UtcNow;
            var action = Prefix + kind;
            var entityId = Clip(document, 120);
            var newValues = Clip(details, 1500);
            var device = Device(db);
            // The interpolated values are sent as parameters, not pasted into the SQL text. Change
            // tracking is bypassed, so the id, the creation time and the creator are all set here
            // by hand, and the update columns stay null.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"INSERT INTO AuditLogs (Id,UserId,Action,EntityName,EntityId,OldValuesJson,NewValuesJson,DeviceName,CreatedAtUtc,UpdatedAtUtc,CreatedById,UpdatedById) VALUES ({id},{userId},{action},{"EmployeeActivity"},{entityId},{null},{newValues},{device},{now},{null},{userId},{null})", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>
    /// One "ReportOpened" per user/report per 10 minutes.
    /// </summary>
    public static async Task RecordReportAsync(PosDbContext db, Guid? userId, string report, string period, CancellationToken ct = default)
    {
        // Views with no user are never recorded.
        if (userId is null) return;
        try
        {
            // For example, opening the same report at 09:00 and 09:08 gives one entry, but opening
            // it again at 09:11 writes a second one, because the 09:00 entry is more than ten
            // minutes old.
            var since = DateTime.UtcNow.AddMinutes(-10);
            var action = Prefix + ReportOpened;
            var recent = await db.AuditLogs.AsNoTracking()
                .AnyAsync(x => x.UserId == userId && x.Action == action && x.EntityId == report && x.CreatedAtUtc >= since, ct);
            // The report name is stored as EntityId, which is the field the repeat check above
            // compares. The period goes into the details.
            if (!recent) await RecordAsync(db, userId, ReportOpened, report, period, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    private static string Device(PosDbContext db)
    {
        var source = db.OperationSource;
        // A remote operation with a non-blank terminal name is stamped with that terminal. A local
        // operation, or a remote one with a blank name, gets this machine's name.
        return source is { Remote: true } && !string.IsNullOrWhiteSpace(source.TerminalName) ? source.TerminalName! : Environment.MachineName;
    }

    /// <summary>
    /// Null passes through unchanged, and longer text keeps only its first characters. For example,
    /// a 2000-character details string keeps 1500.
    /// </summary>
    private static string? Clip(string? text, int length) => text is null || text.Length <= length ? text : text[..length];

    /// <summary>
    /// Unknown kinds are returned as they are, so an audit kind with no label here still appears,
    /// under its raw code.
    /// </summary>
    public static string KindName(string kind) => kind switch
    {
        "Sale" => "بيع / Sale",
        "Return" => "مرتجع مبيعات / Sales return",
        "Debit" => "إشعار مدين / Debit note",
        "ShiftOpen" => "فتح مناوبة / Shift opened",
        "ShiftClose" => "إقفال مناوبة / Shift closed",
        "PriceChange" => "تغيير سعر / Price change",
        "Approval" => "موافقة مشرف / Supervisor approval",
        "FinancialEdit" => "تعديل مبلغ مستند مالي / Financial document amount edited",
        SignIn => "تسجيل دخول / Sign-in",
        SignInFailed => "محاولة دخول فاشلة / Failed sign-in",
        Reprint => "إعادة طباعة / Reprint",
        ReportOpened => "فتح تقرير / Report opened",
        RolePermissions => "تعديل صلاحيات دور / Role permissions changed",
        EmployeeChanged => "تعديل موظف / Employee changed",
        _ => kind
    };

    public static async Task<IReadOnlyList<EmployeeActivityRow>> ReadAsync(PosDbContext db,
        DateTime fromDate, DateTime toDate, Guid? employee, CancellationToken ct = default)
    {
        // Query filters are ignored so that users hidden by a global filter still show their
        // names. A null or unknown id shows as an empty name.
        var names = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
        // The range is half-open, from the start of fromDate to the start of the day after toDate.
        // So when fromDate and toDate are the same day, that whole day is covered.
        var from = Application.Reports.BusinessPeriod.Utc(fromDate.Date);
        var to = Application.Reports.BusinessPeriod.Utc(toDate.Date.AddDays(1));
        var rows = new List<EmployeeActivityRow>();
        string? Name(Guid? id) => id is null || !names.TryGetValue(id.Value, out var name) ? "" : name;
        // Each query below already filters by employee. Keep applies the filter again to the user
        // each row is credited to.
        bool Keep(Guid? id) => employee is null || id == employee;
        void Add(DateTime utc, Guid? user, string kind, string document, decimal? amount, string? details, string device = "", Guid? documentId = null, string? documentKind = null)
        {
            if (!Keep(user)) return;
            rows.Add(new EmployeeActivityRow(
                Application.Reports.BusinessPeriod.Local(utc), user, Name(user), kind, KindName(kind),
                document, amount, details, device, documentId, documentKind));
        }

        // Only posted invoices are counted. The cashier is the creator, and the customer name, if
        // any, becomes the details.
        var invoices = await db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status == SalesInvoiceStatus.Completed && x.InvoiceDateUtc >= from && x.InvoiceDateUtc < to
                        && (employee == null || x.CreatedById == employee))
            .Select(x => new { x.Id, x.InvoiceNumber, x.InvoiceDateUtc, x.GrandTotal, x.CreatedById, Customer = x.Customer != null ? x.Customer.Name : null })
            .ToListAsync(ct);
        foreach (var x in invoices) Add(x.InvoiceDateUtc, x.CreatedById, "Sale", x.InvoiceNumber, x.GrandTotal, x.Customer, documentId: x.Id, documentKind: "Invoice");

        var returns = await db.SalesCreditNotes.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to && (employee == null || x.CreatedById == employee))
            .Select(x => new { x.Id, x.Number, x.CreatedAtUtc, x.GrandTotal, x.CreatedById, Inv = x.SalesInvoice.InvoiceNumber, x.Reason })
            .ToListAsync(ct);
        // The return amount is negated so it counts against sales. The details read as the invoice
        // number, followed by " — " and the reason when one is given.
        foreach (var x in returns) Add(x.CreatedAtUtc, x.CreatedById, "Return", x.Number, -x.GrandTotal, x.Inv + (string.IsNullOrWhiteSpace(x.Reason) ? "" : " — " + x.Reason), documentId: x.Id, documentKind: "CreditNote");

        var debits = await db.SalesDebitNotes.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to && (employee == null || x.CreatedById == employee))
            .Select(x => new { x.Id, x.Number, x.CreatedAtUtc, x.GrandTotal, x.CreatedById, Inv = x.SalesInvoice.InvoiceNumber })
            .ToListAsync(ct);
        foreach (var x in debits) Add(x.CreatedAtUtc, x.CreatedById, "Debit", x.Number, x.GrandTotal, x.Inv, documentId: x.Id, documentKind: "DebitNote");

        // A shift is fetched if it was opened or closed inside the range, and the loop emits each
        // event separately. So a shift opened before the range but closed inside it gives only a
        // ShiftClose row.
        var shifts = await db.CashShifts.AsNoTracking()
            .Where(x => (x.OpenedAtUtc >= from && x.OpenedAtUtc < to || (x.ClosedAtUtc != null && x.ClosedAtUtc >= from && x.ClosedAtUtc < to))
                        && (employee == null || x.UserId == employee))
            .Select(x => new { x.Number, x.UserId, x.OpenedAtUtc, x.ClosedAtUtc, x.OpeningCash })
            .ToListAsync(ct);
        foreach (var x in shifts)
        {
            if (x.OpenedAtUtc >= from && x.OpenedAtUtc < to) Add(x.OpenedAtUtc, x.UserId, "ShiftOpen", x.Number, x.OpeningCash, null);
            if (x.ClosedAtUtc is { } closed && closed >= from && closed < to) Add(closed, x.UserId, "ShiftClose", x.Number, null, null);
        }

        // Products are joined with filters ignored, so price changes for filtered-out products
        // still list their number and name. The amount shown is the new price.
        var changes = await db.ProductPriceChanges.AsNoTracking()
            .Where(c => c.CreatedAtUtc >= from && c.CreatedAtUtc < to && (employee == null || c.CreatedById == employee))
            .Join(db.Products.IgnoreQueryFilters().AsNoTracking(), c => c.ProductId, p => p.Id,
                (c, p) => new { c.CreatedAtUtc, c.CreatedById, c.OldPrice, c.NewPrice, p.ProductNumber, p.NameAr })
            .ToListAsync(ct);
        foreach (var x in changes) Add(x.CreatedAtUtc, x.CreatedById, "PriceChange", x.ProductNumber, x.NewPrice, $"{x.NameAr}: {x.OldPrice:0.##} → {x.NewPrice:0.##}");

        var approvals = await db.SupervisorApprovals.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to
                        && (employee == null || x.ApprovedById == employee || x.RequestedById == employee))
            .Select(x => new { x.CreatedAtUtc, x.ApprovedById, x.RequestedById, x.Limit, x.Reason, x.UsedAtUtc })
            .ToListAsync(ct);
        // When filtering by employee, the row is credited to that employee whether they approved
        // or requested it. Otherwise it goes to the approver. The details read approver →
        // requester, then the reason if any, then a tick once the approval has a UsedAtUtc.
        foreach (var x in approvals)
            Add(x.CreatedAtUtc, employee ?? x.ApprovedById, "Approval", null, x.Limit,
                Name(x.ApprovedById) + " → " + Name(x.RequestedById) + (string.IsNullOrWhiteSpace(x.Reason) ? "" : " — " + x.Reason) + (x.UsedAtUtc == null ? "" : " ✓"));

        var audit = await db.AuditLogs.AsNoTracking()
            .Where(x => x.Action.StartsWith(Prefix) && x.CreatedAtUtc >= from && x.CreatedAtUtc < to
                        && (employee == null || x.UserId == employee))
            .Select(x => new { x.CreatedAtUtc, x.UserId, x.Action, x.EntityId, x.NewValuesJson, x.DeviceName })
            .ToListAsync(ct);
        // Stripping the prefix recovers the kind, so "Activity.Reprint" becomes "Reprint" before
        // KindName labels it. These rows have no amount and keep the device that was logged.
        foreach (var x in audit)
            Add(x.CreatedAtUtc, x.UserId, x.Action[Prefix.Length..], x.EntityId, null, x.NewValuesJson, x.DeviceName);

        // Rows from every source are merged and sorted by local time, newest first.
        return rows.OrderByDescending(x => x.Local).ToList();
    }
}
