/*
 * Builds one sales history from three separately filtered sources: posted invoices, credit notes
 * and debit notes. The same origin, employee, fiscal-state, date and search rules are applied to
 * each source, and each source is cut to the same count. The sources are then merged, sorted and
 * cut again. A single serial-number lookup runs before the text search, and its matched ids feed
 * the search on all three sources. One FiscalStatusReader filters every source and also annotates
 * the final list, after missing employee names have been filled in from users.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class SalesService : ISalesService, IEarlierSaleService, IInstallmentSales
{
    /// <summary>
    /// Every posted invoice, with the credit and debit notes raised against
    /// invoices, newest first.
    ///
    /// An employee is scoped to their own invoices — the one booked to them as
    /// <c>SalesInvoice.SalesEmployeeId</c>, or else the one they issued.
    /// </summary>
    public async Task<IReadOnlyList<SaleHistoryItem>> RecentAsync(
        Guid? employeeId,
        OperationSourceFilter? origin = null,
        string? fiscalState = null,
        DateTime? from = null,
        DateTime? to = null,
        string? query = null,
        int count = 5,
        CancellationToken cancellationToken = default)
    {
        // Only completed invoices from the chosen origin (every origin when none is given) are
        // kept, and Customer and Payments are loaded with each row.
        origin ??= OperationSourceFilter.All;
        var invoices = OperationSourceQueries.FromSource(
            db.SalesInvoices
                .AsNoTracking()
                .Include(x => x.Customer)
                .Include(x => x.Payments)
                .Where(x => x.Status == SalesInvoiceStatus.Completed),
            db,
            origin);
        if (employeeId.HasValue)
        {
            // The booked sales employee wins, and CreatedById counts only when SalesEmployeeId is
            // null. For example, SalesEmployeeId A with CreatedById B is excluded when the filter
            // is B.
            invoices = invoices.Where(x => (x.SalesEmployeeId ?? x.CreatedById) == employeeId);
        }

        // The same reader instance is reused for the credit note and debit note filters and for
        // the final annotation.
        var fiscal = new FiscalStatusReader(db);
        invoices = fiscal.Filter(invoices, fiscalState);
        if (from.HasValue)
        {
            // The time part of from is dropped, so the lower bound is the start of that day,
            // converted through BusinessPeriod.Utc and inclusive.
            var utc = BusinessPeriod.Utc(from.Value.Date);
            invoices = invoices.Where(x => x.InvoiceDateUtc >= utc);
        }
        if (to.HasValue)
        {
            // The upper bound is exclusive and falls on the start of the following day, so all of
            // the to day is kept. For example, to at day D 15:30 gives a bound at the start of
            // D+1.
            var utc = BusinessPeriod.Utc(to.Value.Date.AddDays(1));
            invoices = invoices.Where(x => x.InvoiceDateUtc < utc);
        }

        // These lists stay empty unless the serial search runs, and then the Contains checks below
        // match nothing.
        var serialSales = new List<Guid>();
        var serialReturns = new List<Guid>();
        // The serial lookup needs a non-blank query, a signed-in session user, and that user
        // holding the serial-view permission.
        if (!string.IsNullOrWhiteSpace(query)
            && currentUser?.UserId is Guid userId
            && await PermissionQueries.HasPermissionAsync(db, userId, "products.serial.view", cancellationToken))
        {
            // A query that Normalize rejects with ArgumentException is not usable as a serial, so
            // the search falls back to the text fields alone.
            string? normalized = null;
            try
            {
                normalized = SerialNumber.Normalize(query);
            }
            catch (ArgumentException)
            {
            }

            if (normalized != null)
            {
                // This is a substring match on the normalized number, so a partial serial matches,
                // and every event of each matched serial comes back.
                var hits = await (
                        from movement in db.ProductSerialEvents.AsNoTracking()
                        join serial in db.ProductSerials.AsNoTracking() on movement.SerialId equals serial.Id
                        where serial.NormalizedNumber.Contains(normalized)
                        select new { movement.Kind, movement.ReferenceId })
                    .ToListAsync(cancellationToken);
                // ReferenceId is read as an invoice id for Sale events and as a credit note id for
                // SalesReturn events. Distinct removes repeats that arise when several events
                // point at the same document.
                serialSales = hits.Where(x => x.Kind == "Sale").Select(x => x.ReferenceId).Distinct().ToList();
                serialReturns = hits.Where(x => x.Kind == "SalesReturn").Select(x => x.ReferenceId).Distinct().ToList();
            }
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            // Text matching uses the trimmed query, while Normalize above received it untrimmed.
            var term = query.Trim();
            invoices = invoices.Where(x =>
                serialSales.Contains(x.Id)
                || x.InvoiceNumber.Contains(term)
                || (x.Notes != null && x.Notes.Contains(term))
                || x.Lines.Any(l => l.LineNote != null && l.LineNote.Contains(term))
                || (x.InternalMemo != null && x.InternalMemo.Contains(term))
                || (x.Customer != null
                    && (x.Customer.Name.Contains(term)
                        || x.Customer.Number.Contains(term)
                        || (x.Customer.Mobile != null && x.Customer.Mobile.Contains(term)))));
        }

        // A count of zero or less becomes 1, and 1000 becomes 500. This same cap applies to each
        // of the three queries and to the merged list.
        var take = Math.Clamp(count, 1, 500);
        var sales = await invoices
            .OrderByDescending(x => x.InvoiceDateUtc)
            .Take(take)
            .ToListAsync(cancellationToken);
        // The ids cover only this page of invoices and limit the two follow-up queries.
        var ids = sales.Select(x => x.Id).ToList();

        // Credit notes raised from a debit note are left out, so the returned sum per invoice
        // covers only notes against the invoice itself.
        var totals = await db.SalesCreditNotes
            .AsNoTracking()
            .Where(x => ids.Contains(x.SalesInvoiceId) && x.SourceDebitNoteId == null)
            .Select(x => new { x.SalesInvoiceId, x.GrandTotal })
            .ToListAsync(cancellationToken);
        var returned = totals
            .GroupBy(x => x.SalesInvoiceId)
            .ToDictionary(x => x.Key, x => x.Sum(n => n.GrandTotal));

        // Only receivables not tied to a credit note are read. A second such row for the same
        // InvoiceId makes ToDictionaryAsync throw.
        var installments = await db.InstallmentReceivables
            .AsNoTracking()
            .Where(x => ids.Contains(x.InvoiceId) && x.CreditNoteId == null)
            .Select(x => new { x.InvoiceId, x.Gross })
            .ToDictionaryAsync(x => x.InvoiceId, cancellationToken);

        // An invoice with no receivable passes a null installment gross.
        var items = sales
            .Select(x => ToHistoryItem(x, returned, installments.GetValueOrDefault(x.Id)?.Gross))
            .ToList();

        // Credit notes have no Posted filter, and their employee comes from the parent invoice.
        var creditNotes = OperationSourceQueries.FromSource(
            db.SalesCreditNotes
                .AsNoTracking()
                .Include(x => x.SalesInvoice)
                .ThenInclude(x => x.Customer),
            db,
            origin);
        if (employeeId.HasValue)
        {
            creditNotes = creditNotes.Where(x =>
                (x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById) == employeeId);
        }
        creditNotes = fiscal.Filter(creditNotes, fiscalState);
        if (from.HasValue)
        {
            var utc = BusinessPeriod.Utc(from.Value.Date);
            creditNotes = creditNotes.Where(x => x.CreatedAtUtc >= utc);
        }
        if (to.HasValue)
        {
            var utc = BusinessPeriod.Utc(to.Value.Date.AddDays(1));
            creditNotes = creditNotes.Where(x => x.CreatedAtUtc < utc);
        }
        if (!string.IsNullOrWhiteSpace(query))
        {
            var term = query.Trim();
            // Besides the credit note's own fields, the search matches the number of its source
            // debit note through a subquery, and matches notes found by the serial search.
            creditNotes = creditNotes.Where(x =>
                serialReturns.Contains(x.Id)
                || x.Reason.Contains(term)
                || x.Number.Contains(term)
                || (x.SourceDebitNoteId != null
                    && db.SalesDebitNotes.Any(d => d.Id == x.SourceDebitNoteId && d.Number.Contains(term)))
                || x.SalesInvoice.InvoiceNumber.Contains(term)
                || (x.SalesInvoice.Customer != null
                    && (x.SalesInvoice.Customer.Name.Contains(term)
                        || x.SalesInvoice.Customer.Number.Contains(term)
                        || (x.SalesInvoice.Customer.Mobile != null && x.SalesInvoice.Customer.Mobile.Contains(term)))));
        }

        var returns = await creditNotes
            .OrderByDescending(x => x.CreatedAtUtc)
            .Take(take)
            .ToListAsync(cancellationToken);
        // All source debit note numbers are fetched in one query rather than one query per note.
        var debitIds = returns
            .Where(x => x.SourceDebitNoteId.HasValue)
            .Select(x => x.SourceDebitNoteId!.Value)
            .Distinct()
            .ToList();
        var debitNumbers = await db.SalesDebitNotes
            .AsNoTracking()
            .Where(x => debitIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, cancellationToken);

        foreach (var note in returns)
        {
            // A JSON null yields an empty refund list, which gives an empty payment summary.
            var refunds = JsonSerializer.Deserialize<List<SalePaymentInput>>(note.RefundPaymentsJson)
                ?? new List<SalePaymentInput>();
            // The grand total, refund total and due reduction are negated so the note counts
            // against sales. The reference shows the source debit note number when one exists and
            // was found, and the invoice number otherwise.
            items.Add(new SaleHistoryItem(
                note.Id,
                note.Number,
                note.CreatedAtUtc,
                note.SalesInvoice.Customer?.Name,
                -note.GrandTotal,
                -note.RefundTotal,
                -note.DueReduction,
                string.Join(" + ", refunds.Select(p => $"{PaymentName(p.Method)} {p.Amount:N2}")),
                true,
                note.SalesInvoiceId,
                note.SourceDebitNoteId is Guid debitId
                    ? debitNumbers.GetValueOrDefault(debitId, note.SalesInvoice.InvoiceNumber)
                    : note.SalesInvoice.InvoiceNumber,
                note.GrandTotal,
                0,
                false)
            {
                // The employee rule matches the invoice filter. A blank snapshot name is filled in
                // from users later.
                EmployeeId = note.SalesInvoice.SalesEmployeeId ?? note.SalesInvoice.CreatedById,
                EmployeeName = note.SalesInvoice.SalesEmployeeName,
            });
        }

        // Debit notes are filtered like credit notes, by their own CreatedAtUtc and their parent
        // invoice's employee.
        var debitNotes = OperationSourceQueries.FromSource(
            db.SalesDebitNotes
                .AsNoTracking()
                .Include(x => x.SalesInvoice)
                .ThenInclude(x => x.Customer),
            db,
            origin);
        if (employeeId.HasValue)
        {
            debitNotes = debitNotes.Where(x =>
                (x.SalesInvoice.SalesEmployeeId ?? x.SalesInvoice.CreatedById) == employeeId);
        }
        debitNotes = fiscal.Filter(debitNotes, fiscalState);
        if (from.HasValue)
        {
            var utc = BusinessPeriod.Utc(from.Value.Date);
            debitNotes = debitNotes.Where(x => x.CreatedAtUtc >= utc);
        }
        if (to.HasValue)
        {
            var utc = BusinessPeriod.Utc(to.Value.Date.AddDays(1));
            debitNotes = debitNotes.Where(x => x.CreatedAtUtc < utc);
        }
        if (!string.IsNullOrWhiteSpace(query))
        {
            var term = query.Trim();
            // Serial hits reach debit notes through the parent invoice id. Unlike the other
            // sources, this search does not check the customer's mobile.
            debitNotes = debitNotes.Where(x =>
                serialSales.Contains(x.SalesInvoiceId)
                || x.Number.Contains(term)
                || x.SalesInvoice.InvoiceNumber.Contains(term)
                || (x.SalesInvoice.Customer != null
                    && (x.SalesInvoice.Customer.Name.Contains(term)
                        || x.SalesInvoice.Customer.Number.Contains(term))));
        }

        var debits = await debitNotes
            .OrderByDescending(x => x.CreatedAtUtc)
            .Take(take)
            .ToListAsync(cancellationToken);
        foreach (var note in debits)
        {
            var payments = JsonSerializer.Deserialize<List<SalePaymentInput>>(note.PaymentsJson)
                ?? new List<SalePaymentInput>();
            // Debit note amounts stay positive because they add to the sale.
            items.Add(new SaleHistoryItem(
                note.Id,
                note.Number,
                note.CreatedAtUtc,
                note.SalesInvoice.Customer?.Name,
                note.GrandTotal,
                note.PaidTotal,
                note.DueTotal,
                string.Join(" + ", payments.Select(p => $"{PaymentName(p.Method)} {p.Amount:N2}")),
                false,
                note.SalesInvoiceId,
                note.SalesInvoice.InvoiceNumber,
                0m,
                0,
                true)
            {
                EmployeeId = note.SalesInvoice.SalesEmployeeId ?? note.SalesInvoice.CreatedById,
                EmployeeName = note.SalesInvoice.SalesEmployeeName,
            });
        }

        // Only items with a blank name and a known employee id need a lookup.
        var userIds = items
            .Where(x => string.IsNullOrWhiteSpace(x.EmployeeName) && x.EmployeeId.HasValue)
            .Select(x => x.EmployeeId!.Value)
            .Distinct()
            .ToList();
        // Users excluded by the context's global query filters are still resolved here.
        var names = await db.Users
            .IgnoreQueryFilters()
            .Where(x => userIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        items = items.Select(x => WithEmployeeName(x, names)).ToList();

        // The merged list can hold up to three times take, so it is sorted by date, with ties
        // broken by number, and cut again. For example, a take of 5 yields at most 15 rows, which
        // are cut to 5 before annotation.
        return await fiscal.AnnotateAsync(
            items
                .OrderByDescending(x => x.InvoiceDateUtc)
                .ThenBy(x => x.InvoiceNumber)
                .Take(take)
                .ToList(),
            cancellationToken);
    }
}
