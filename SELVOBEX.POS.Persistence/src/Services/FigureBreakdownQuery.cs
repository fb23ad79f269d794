/*
 * Turns today's takings and an account's period balance into the exact rows that make them up, so
 * each total can be checked row by row. Today's figures come from three queries of the day's sales
 * invoices, debit notes and credit notes. Invoice payments are read from their own table, while
 * note payments and refunds are parsed from stored JSON. The per-method total and the per-method
 * rows sum the same events with the same signs. The account view resolves each entry's reference
 * against several document tables and carries a running balance from an opening sum.
 */
namespace SELVOBEX.POS.Persistence.Services;

using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

/// <summary>
/// ♦ THE ONE SOURCE BEHIND EVERY FIGURE — تفصيل / Breakdown.
///
/// A total you cannot trace is a number you cannot trust. Every headline figure
/// on a report is built from named rows; this query opens up ONE number into
/// those same rows, so a click shows the arithmetic instead of asking for trust.
///
/// THE EQUATION IS AT PAYMENT-EVENT LEVEL. Each portion sums the payment
/// EVENTS of its own kind:
///
///     Σ(invoice payments) + Σ(debit-note payments) − Σ(refund payments)
/// </summary>
public static class FigureBreakdownQuery
{
    /// <summary>
    /// Builds the bilingual caption for a voucher row; any type other than Receipt or Payment gets
    /// the expense caption, and reversal adds the reversal prefix to both languages.
    /// </summary>
    static string VoucherCaption(VoucherType type, bool reversal = false)
    {
        var (ar, en) = type switch
        {
            VoucherType.Receipt => ("سند قبض", "Receipt voucher"),
            VoucherType.Payment => ("سند صرف", "Payment voucher"),
            _ => ("سند مصروف", "Expense voucher"),
        };
        return reversal ? $"عكس {ar} / Reversal — {en}" : $"{ar} / {en}";
    }


    /// <summary>
    /// Today's payment totals grouped by payment method: payments on today's
    /// sales invoices, plus debit-note payments, minus credit-note refunds.
    /// </summary>
    public static async Task<Dictionary<PaymentMethod, decimal>> TodayPaymentTotalsAsync(PosDbContext db, CancellationToken ct = default)
    {
        // PAYMENT EVENTS — invoice payments first; debit notes add, refunds subtract.
        var (sales, debitNotes, refundNotes) = TodayPulseQuery.DailyDocuments(db);

        // The sales query is used as an Id subquery, so only payments on today's invoices count; a
        // method with no invoice payment is absent from the dictionary until a note adds it.
        var totals = await db.SalesPayments.AsNoTracking()
            .Where(p => sales.Select(x => x.Id).Contains(p.SalesInvoiceId))
            .GroupBy(p => p.Method)
            .Select(g => new { Method = g.Key, Amount = g.Sum(p => p.Amount) })
            .ToDictionaryAsync(x => x.Method, x => x.Amount, ct);

        // Note payments and refunds are stored as JSON text, so they are loaded as strings and
        // parsed in memory by Payments.
        var paymentsJson = await debitNotes.Select(x => x.PaymentsJson).ToListAsync(ct);
        var refundsJson = await refundNotes.Select(x => x.RefundPaymentsJson).ToListAsync(ct);

        // GetValueOrDefault starts a missing method at zero, e.g. cash invoices 100, a cash debit
        // note 20 and a cash refund 30 give 90.
        foreach (var p in paymentsJson.SelectMany(Payments))
            totals[p.Method] = totals.GetValueOrDefault(p.Method) + p.Amount;

        // A method that only has refunds ends up with a negative total.
        foreach (var p in refundsJson.SelectMany(Payments))
            totals[p.Method] = totals.GetValueOrDefault(p.Method) - p.Amount;

        return totals;
    }

    /// <summary>
    /// One money cell → exactly the payment-event rows inside it. A row's amount
    /// is the sum of THIS method's events on it: an invoice's payments, a debit
    /// note's payments, or a credit note's refunds (which subtract). Debit and
    /// credit notes with nothing in this method are not shown. The difference
    /// between a footer and Σ rows is, by construction, zero: same numbers,
    /// same sign.
    /// </summary>
    public static async Task<FigureBreakdown> TodayByMethodAsync(PosDbContext db, PaymentMethod method, CancellationToken ct = default)
    {
        // Uses the same three document queries as TodayPaymentTotalsAsync, so this cell's rows
        // cover the same events as that method's total.
        var (sales, debitNotes, creditNotes) = TodayPulseQuery.DailyDocuments(db);

        // All user names are loaded once so each row's person can be looked up in memory.
        var users = await UserNamesAsync(db, ct);
        var lines = new List<FigureLine>();

        // ── payments recorded against today's sales in this method ──
        var events = await db.SalesPayments.AsNoTracking()
            .Where(p => p.Method == method && sales.Select(s => s.Id).Contains(p.SalesInvoiceId))
            .Select(p => new
            {
                p.Amount, p.SalesInvoiceId, p.SalesInvoice.InvoiceNumber, p.SalesInvoice.InvoiceDateUtc,
                Customer = p.SalesInvoice.Customer != null ? p.SalesInvoice.Customer.Name : null,
                p.SalesInvoice.CreatedById, Cashier = p.SalesInvoice.SalesEmployeeName,
            })
            .ToListAsync(ct);

        // Grouping by invoice makes one row per invoice, e.g. two cash payments of 40 and 60 on
        // one invoice show as a single 100 row.
        foreach (var g in events.GroupBy(x => x.SalesInvoiceId))
        {
            // Every event in a group comes from the same invoice, so the first one supplies the
            // header fields.
            var e = g.First();
            lines.Add(new FigureLine(Local(e.InvoiceDateUtc), e.InvoiceNumber, "SALE", e.Customer ?? "",
                e.Cashier ?? Name(users, e.CreatedById), g.Sum(x => x.Amount), e.SalesInvoiceId, null));
        }

        // ── TODAY's debit-note payments by method ──
        var debits = await debitNotes.Select(x => new { x.PaymentsJson, x.Id, x.Number, x.CreatedAtUtc, x.SalesInvoiceId, Customer = x.SalesInvoice.Customer != null ? x.SalesInvoice.Customer.Name : null,
                                       x.CreatedById, InvoiceNum = x.SalesInvoice.InvoiceNumber, }).ToListAsync(ct);
        foreach (var row in debits)
        {
            // Only this method's entries in the note's JSON count; a note paid partly in another
            // method shows only its share here.
            var amount = Payments(row.PaymentsJson).Where(p => p.Method == method).Sum(p => p.Amount);
            // A zero skip leaves the sum unchanged, so the footer still equals the method total.
            if (amount != 0) 
                lines.Add(new FigureLine(Local(row.CreatedAtUtc), row.Number, "DEBIT", row.Customer ?? "",
                    Name(users, row.CreatedById), amount, row.Id, row.InvoiceNum, row.SalesInvoiceId));
        }

        // ── TODAY's credit-note refunds by method (subtract) ──
        var credits = await creditNotes.Select(x => new { x.RefundPaymentsJson, x.Id, x.Number, x.CreatedAtUtc, x.SalesInvoiceId, Customer = x.SalesInvoice.Customer != null ? x.SalesInvoice.Customer.Name : null,
                                       x.CreatedById, InvoiceNum = x.SalesInvoice.InvoiceNumber, }).ToListAsync(ct);
        foreach (var row in credits)
        {
            // Refunds are read from the credit note's refund JSON, not from its payments.
            var amount = Payments(row.RefundPaymentsJson).Where(p => p.Method == method).Sum(p => p.Amount);
            // The amount is negated so the row carries the same minus sign the totals apply to
            // refunds.
            if (amount != 0) 
                lines.Add(new FigureLine(Local(row.CreatedAtUtc), row.Number, "CREDIT", row.Customer ?? "",
                    Name(users, row.CreatedById), -amount, row.Id, row.InvoiceNum, row.SalesInvoiceId));
        }

        // Rows from all three sources are mixed and shown newest first; the footer is the plain
        // sum of the rows.
        var ordered = lines.OrderByDescending(x => x.Local).ToList();
        return new FigureBreakdown(ordered.Sum(x => x.Amount), ordered);
    }


    /// <summary>
    /// One account's money cell over a period, broken open — every row is a real
    /// account entry with its running balance; the opening balance before the
    /// period is returned alongside.
    /// </summary>
    public static async Task<FigureBreakdown> AccountMovementsAsync(
        PosDbContext db, Guid accountId, DateTime fromLocal, DateTime toLocal, CancellationToken ct = default)
    {
        // The period starts at the start of the from-date's day.
        var start = BusinessPeriod.Utc(fromLocal.Date);
        // The end is the start of the day after the to-date and is exclusive, so the whole last
        // day is included, e.g. from = to = one day covers exactly that day.
        var end = BusinessPeriod.Utc(toLocal.Date.AddDays(1));

        // Everything before the period sums into the opening balance, which is 0 when there are no
        // earlier entries; the sum is taken in memory after loading.
        var opening = (await db.AccountEntries.AsNoTracking()
            .Where(x => x.AccountId == accountId && x.EntryDateUtc < start)
            .Select(x => x.Amount)
            .ToListAsync(ct)).Sum();

        // Ordering by entry date, then creation time, then Id fixes the order of same-date
        // entries, so the running balance comes out the same on every call.
        var ids = await db.AccountEntries.AsNoTracking()
            .Where(x => x.AccountId == accountId && x.EntryDateUtc >= start && x.EntryDateUtc < end)
            .OrderBy(x => x.EntryDateUtc).ThenBy(x => x.CreatedAtUtc).ThenBy(x => x.Id)
            .Select(x => new
            {
                x.Id, x.Amount, x.EntryDateUtc, x.ReferenceType, x.ReferenceId, x.Description,
                x.CreatedById, x.Type,
            })
            .ToListAsync(ct);

        // Resolve each reference into its real document so a row names its EXACT
        // origin — not a generic "MOVEMENT" — and still opens the one you need.
        var refIds = ids.Select(x => x.ReferenceId).Distinct().ToList();
        // Maps a referenced document's Id to its number, kind, party and parent invoice; each
        // table below fills the entries whose Ids it holds, and a later table overwrites an
        // earlier one on the same Id.
        var where = new Dictionary<Guid, (string Number, string Kind, string Party, Guid? ParentId)>();
        // Action labels are set only for vouchers and voucher reversals; other rows get none.
        var labels = new Dictionary<Guid, string>();

        foreach (var r in await db.SalesInvoices.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.InvoiceNumber, Party = x.Customer != null ? x.Customer.Name : null })
            .ToListAsync(ct))
            where[r.Id] = (r.InvoiceNumber, "SALE", r.Party ?? "", null);

        foreach (var r in await db.SalesCreditNotes.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Number, x.SalesInvoiceId, Party = x.SalesInvoice.Customer != null ? x.SalesInvoice.Customer.Name : null })
            .ToListAsync(ct))
            where[r.Id] = (r.Number, "CREDIT", r.Party ?? "", r.SalesInvoiceId);

        foreach (var r in await db.SalesDebitNotes.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Number, x.SalesInvoiceId, Party = x.SalesInvoice.Customer != null ? x.SalesInvoice.Customer.Name : null })
            .ToListAsync(ct))
            where[r.Id] = (r.Number, "DEBIT", r.Party ?? "", r.SalesInvoiceId);

        foreach (var r in await db.PurchaseInvoices.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.InvoiceNumber, Party = x.Supplier != null ? x.Supplier.Name : null })
            .ToListAsync(ct))
            where[r.Id] = (r.InvoiceNumber, "PURCHASE", r.Party ?? "", null);

        foreach (var r in await db.PurchaseReturnRecords.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Number})
            .ToListAsync(ct))
            where[r.Id] = (r.Number, "PURCHASE_RETURN", "", null);

        foreach (var r in await db.Vouchers.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Number, x.Type, Party = x.Customer != null ? x.Customer.Name : (x.Supplier != null ? x.Supplier.Name : x.PartyName) })
            .ToListAsync(ct))
        {
            where[r.Id] = (r.Number, "VOUCHER", r.Party ?? "", null);
            // A voucher row's label tells receipt, payment or expense apart, since its kind is
            // just VOUCHER.
            labels[r.Id] = VoucherCaption(r.Type);
        }

        foreach (var r in await db.VoucherReversals.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Number, x.Voucher.Type })
            .ToListAsync(ct))
        {
            where[r.Id] = (r.Number, "VOUCHER_REVERSAL", "", null);
            // A reversal takes the type of the voucher it reverses, with the reversal prefix.
            labels[r.Id] = VoucherCaption(r.Type, true);
        }

        // The party text joins the source account name and the target account name with an arrow.
        foreach (var r in await db.AccountTransfers.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Number, From = x.FromAccount.Name, To = x.ToAccount.Name })
            .ToListAsync(ct))
            where[r.Id] = (r.Number, "TRANSFER", r.From + " ← " + r.To, null);

        foreach (var r in await db.CashShifts.AsNoTracking()
            .Where(x => refIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Number })
            .ToListAsync(ct))
            where[r.Id] = (r.Number, "SHIFT", "", null);

        var users = await UserNamesAsync(db, ct);

        // The running balance starts from the opening, so it shows the account's whole balance,
        // not just the period's movement.
        var running = opening;
        var lines = new List<FigureLine>();
        foreach (var x in ids)
        {
            // An unresolved reference returns the default tuple with a null Kind, so the row shows
            // "ENTRY:" plus the entry type, with no number, party or document link.
            var ref_ = where.GetValueOrDefault(x.ReferenceId);
            // It is added before the row is built, so Running is the balance after this entry,
            // e.g. opening 500 with entries +100 and −30 gives 600 then 570.
            running += x.Amount;
            lines.Add(new FigureLine(Local(x.EntryDateUtc),
                ref_.Kind is not null ? ref_.Number : "",
                ref_.Kind ?? "ENTRY:" + x.Type,
                ref_.Kind is not null ? ref_.Party : "",
                Name(users, x.CreatedById), x.Amount,
                ref_.Kind is not null ? x.ReferenceId : null, x.Description,
                ref_.Kind is not null ? ref_.ParentId : null, BalanceAfter: running,
                KindText: labels.GetValueOrDefault(x.ReferenceId)));
        }

        // Running is computed in entry order (= time order); the list shows newest
        // first, the way a till statement is read.
        lines.Reverse();
        // The total is the period's net movement only; opening plus total equals the newest row's
        // running balance.
        return new FigureBreakdown(lines.Sum(x => x.Amount), lines, opening);
    }


    // ── plumbing ─────────────────────────────────────────────────────────────

    static DateTime Local(DateTime utc) => BusinessPeriod.Local(utc);

    /// <summary>
    /// Blank JSON and a JSON null both give an empty list, so a note without payments adds nothing.
    /// </summary>
    static IReadOnlyList<SELVOBEX.POS.Application.Sales.SalePaymentInput> Payments(string? json) =>
        string.IsNullOrWhiteSpace(json)
            ? []
            : System.Text.Json.JsonSerializer.Deserialize<List<SELVOBEX.POS.Application.Sales.SalePaymentInput>>(json) ?? [];

    /// <summary>
    /// Loads every user's display name keyed by Id.
    /// </summary>
    static async Task<Dictionary<Guid, string>> UserNamesAsync(PosDbContext db, CancellationToken ct) =>
        await db.Users.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);

    /// <summary>
    /// A null Id or an unknown user gives an empty name rather than failing.
    /// </summary>
    static string Name(IReadOnlyDictionary<Guid, string> users, Guid? id) =>
        id is { } g && users.TryGetValue(g, out var name) ? name : "";
}
