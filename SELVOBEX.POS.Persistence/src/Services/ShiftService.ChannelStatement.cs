/*
 * Builds the time-ordered closing statement for one payment line of a cash shift, with a running
 * balance. A provider line is chosen when the channel matches the line's provider key; it lists
 * the provider's sales and credit-note movements plus fees from settlements allocated to those
 * movements. Any other line lists the shift's ledger movements on that account plus the card fees
 * charged to it. Both branches fill a shared event list that is then sorted. The result opens with
 * an opening row and accumulates amounts, while closing and fee rows leave the balance unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

    public sealed partial class ShiftService : IShiftService
    {
        public async Task<IReadOnlyList<ClosingEvent>> GetProviderClosingEventsAsync(Guid lineId, Guid shiftId, Guid actor, string channel, CancellationToken ct)
        {
            // The permission check runs before any data is read, so an unauthorized actor gets no
            // partial work.
            await PermissionQueries.RequirePermissionAsync(db, actor, "shifts.closingBalances", ct);
            // ترتيب العرض الزمني فقط؛ لا تغيير في ترحيل الذمم
            var lines = await GetClosingLinesAsync(shiftId, actor, true, ct);
            // Single throws unless the requested line appears exactly once among the shift's
            // closing lines, which rejects lines that do not belong to this shift.
            var providerLine = lines.Single(x => x.Id == lineId);
            var shift = await db.CashShifts.AsNoTracking().SingleAsync(x => x.Id == shiftId, ct);

            var events = new List<ClosingEvent>();
            // Provider lines and non-cash accounts other than the shift's own account always start
            // from zero.
            decimal balance = 0;

            if (channel == ProviderKey(lineId))
            {
                var movements = ProviderMovements(shiftId).Where(x => x.ProviderId == lineId);
                events.AddRange(await movements.Select(x => new ClosingEvent(
                    x.CreatedAtUtc,
                    x.CreditNoteId == null ? x.Invoice.InvoiceNumber : db.SalesCreditNotes.Where(n => n.Id == x.CreditNoteId).Select(n => n.Number).First(),
                    x.ProviderReference,
                    x.Gross,
                    null,
                    x.CreditNoteId == null ? "Invoice" : "CreditNote",
                    x.CreditNoteId ?? x.InvoiceId)).ToListAsync(ct));
                // The query stays unexecuted and is composed into the next query, so fees come
                // only from settlements that have an allocation pointing at one of this provider's
                // movements.
                var settlements = db.InstallmentAllocations.Where(a => movements.Any(m => m.Id == a.ReceivableId)).Select(a => a.SettlementId);
                events.AddRange(await db.InstallmentSettlements.Where(x => settlements.Contains(x.Id)).Select(x => new ClosingEvent(x.CreatedAtUtc, x.StatementReference, "رسوم كشف التسوية المرتبط / Linked settlement fee", x.Fee, null, "Fee", x.Id)).ToListAsync(ct));
            }
            else
            {
                var policy = await db.ShiftAccountPolicies.AsNoTracking().SingleOrDefaultAsync(x => x.ShiftId == shiftId, ct);
                if (lineId == shift.AccountId)
                {
                    // Opening balance precedence for the shift's own account: the policy's cash
                    // opening book, then the opening count's book balance, then the shift's
                    // opening cash.
                    balance = policy is null ? (await db.ShiftOpeningCounts.Where(x => x.ShiftId == shiftId).Select(x => (decimal?)x.BookBalance).SingleOrDefaultAsync(ct)) ?? shift.OpeningCash : policy.CashOpeningBook;
                }
                var isCentralShift = policy is not null || await IsCentralShiftAsync(shiftId, ct);
                // The card account is passed only when it differs from the settlement account;
                // with no policy both are null, so null is passed.
                var nonCash = ShiftMovement.Query(db, shift, shift.ClosedAtUtc ?? DateTime.UtcNow, isCentralShift, policy?.CardAccountId == policy?.CardSettlementAccountId ? null : policy?.CardAccountId)
                    .Where(e => e.AccountId == lineId && e.ReferenceType != "CashShiftReconciliation");
                events.AddRange(await nonCash.Select(e => new ClosingEvent(
                    e.EntryDateUtc,
                    db.AccountTransfers.Where(t => t.Id == e.ReferenceId).Select(t => t.Number).FirstOrDefault()
                        ?? db.Vouchers.Where(v => v.Id == e.ReferenceId).Select(v => v.Number).FirstOrDefault()
                        ?? db.SalesInvoices.Where(i => i.Id == e.ReferenceId).Select(i => i.InvoiceNumber).FirstOrDefault()
                        ?? db.SalesCreditNotes.Where(n => n.Id == e.ReferenceId).Select(n => n.Number).FirstOrDefault()
                        ?? db.PurchaseInvoices.Where(i => i.Id == e.ReferenceId).Select(i => i.InvoiceNumber).FirstOrDefault()
                        ?? e.ReferenceType,
                    e.Description ?? e.ReferenceType,
                    e.Amount,
                    null,
                    db.Vouchers.Any(v => v.Id == e.ReferenceId) ? "VOUCHER" : (e.ReferenceType == "SalesInvoice" ? "Invoice" : (e.ReferenceType == "SalesCreditNote" ? "CreditNote" : (e.ReferenceType == "PurchaseInvoice" ? "Purchase" : e.ReferenceType))),
                    e.ReferenceId)).ToListAsync(ct));
                var feeQuery = db.CardFeeCharges.Where(f => f.ShiftId == shiftId && f.AccountId == lineId);
                events.AddRange(await feeQuery.Select(f => new ClosingEvent(f.CreatedAtUtc, f.DocumentType, "رسوم الشبكة / Card fee", f.Fee, null, "Fee", f.DocumentId)).ToListAsync(ct));
            }

            // رصيد المناوبة حسب ذاتها: الافتتاح ثم الحركة. لا يُدمَج رصيد أي مناوبة أخرى هنا،
            // وليس للمنفذ رصيد ضمني خارج حركات مناوبته.
            var result = new List<ClosingEvent>();
            // The opening row has no amount and carries the starting balance.
            result.Add(new ClosingEvent(shift.OpenedAtUtc, shift.Number, "افتتاح المناوبة / Shift opening", null, balance, "Opening", shift.Id));
            if (shift.ClosedAtUtc is { } closed)
            {
                // An open shift gets no closing row, so its statement ends at its last movement.
                events.Add(new ClosingEvent(closed, shift.Number, "إقفال المناوبة / Shift closing", null, null, "Closing", shift.Id));
            }
            // At equal timestamps the closing row sorts last because false orders before true, and
            // DocumentId keeps the remaining ties in a fixed order.
            foreach (var item in events.OrderBy(x => x.Utc).ThenBy(x => x.Kind == "Closing").ThenBy(x => x.DocumentId))
            {
                // Fee and closing rows are listed without a balance and do not change it.
                if (item.Kind is "Closing" or "Fee")
                {
                    result.Add(item);
                    continue;
                }
                // A missing amount counts as zero. For example, opening 100 followed by amounts 50
                // and -20 gives balances 150 and then 130.
                balance += item.Amount ?? 0;
                result.Add(item with { Balance = balance });
            }

            return result;
        }
    }
