/*
 * Lists the documents behind one channel's expected balance on a shift, after checking the actor's
 * permission and that the channel is one of the shift's closing lines. When the channel matches
 * the provider key for the line, it returns receivables followed by the fees of linked
 * settlements. Otherwise it returns ledger movements over the same range the closing counts,
 * followed by card fees.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    public async Task<IReadOnlyList<ClosingEvidence>> GetClosingEvidenceAsync(
        Guid shiftId, Guid actor, Guid lineId, string channel, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "shifts.closingBalances", ct);
        // Rejects a line that isn't among the shift's closing lines, so evidence is never built
        // for an account outside this shift.
        if (!(await GetClosingLinesAsync(shiftId, actor, true, ct)).Any(l => l.Id == lineId))
            throw new ArgumentException("الوسيلة خارج المناوبة / Unknown shift channel");
        // Only an exact match with the provider key takes the receivables branch; every other
        // channel value falls through to ledger entries.
        if (channel == ProviderKey(lineId))
        {
            // Receivables raised against the provider on this shift, quoted against the invoice or credit note they came from.
            var movements = ProviderMovements(shiftId).Where(x => x.ProviderId == lineId);
            // Receivables come in creation order; a credit-note receivable shows the note's number
            // and id, any other shows its invoice.
            var providerEvidence = await movements.OrderBy(x => x.CreatedAtUtc)
                .Select(x => new ClosingEvidence(
                    x.CreditNoteId == null ? x.Invoice.InvoiceNumber
                      : db.SalesCreditNotes.Where(n => n.Id == x.CreditNoteId).Select(n => n.Number).First(),
                    x.ProviderReference!, x.Gross,
                    x.CreditNoteId == null ? "Invoice" : "CreditNote",
                    x.CreditNoteId ?? x.InvoiceId)).ToListAsync(ct);
            // Each settlement linked to these receivables contributes its whole fee once, however many receivables it covers.
            var settlementIds = db.InstallmentAllocations.Where(a => movements.Any(m => m.Id == a.ReceivableId)).Select(a => a.SettlementId);
            // The settlement ids are a subquery, so duplicates are filtered in the database;
            // settlement rows follow all receivables in no set order.
            providerEvidence.AddRange(await db.InstallmentSettlements.Where(s => settlementIds.Contains(s.Id)).Select(s => new ClosingEvidence(
                s.StatementReference, "إجمالي رسوم كشف التسوية المرتبط / Linked statement fee (whole settlement)", s.Fee, "Settlement", s.Id)).ToListAsync(ct));
            return providerEvidence;
        }
        // SingleAsync throws when the shift doesn't exist.
        var evidenceShift = await db.CashShifts.AsNoTracking().SingleAsync(x => x.Id == shiftId, ct);
        // A shift without a policy row gives null; more than one row makes SingleOrDefaultAsync
        // throw.
        var evidenceZone = await db.ShiftAccountPolicies.AsNoTracking().SingleOrDefaultAsync(x => x.ShiftId == shiftId, ct);
        // Evidence replays the same movement range the closing counts, including collections against completed invoices.
        var evidenceIncludeCompleted = evidenceZone is not null || await IsCentralShiftAsync(shiftId, ct);
        // An open shift is read up to the current UTC time. The card filter is the card account
        // only when it differs from the settlement account; equal accounts, or no policy (null
        // equals null), pass null.
        var evidence = await ShiftMovement.Query(db, evidenceShift, evidenceShift.ClosedAtUtc ?? DateTime.UtcNow,
            includeCompleted: evidenceIncludeCompleted,
            cardTransferFilter: evidenceZone?.CardAccountId != evidenceZone?.CardSettlementAccountId ? evidenceZone?.CardAccountId : null)
            .Where(e => e.AccountId == lineId && e.ReferenceType != nameof(CashShiftReconciliation))
            .OrderBy(e => e.EntryDateUtc)
            .Select(e => new ClosingEvidence(
                db.Vouchers.Where(v => v.Id == e.ReferenceId).Select(v => v.Number).FirstOrDefault()
                    ?? db.SalesCreditNotes.Where(n => n.Id == e.ReferenceId).Select(n => n.Number).FirstOrDefault()
                    ?? db.SalesInvoices.Where(i => i.Id == e.ReferenceId).Select(i => i.InvoiceNumber).FirstOrDefault()
                    ?? e.ReferenceType,
                e.Description ?? e.ReferenceType, e.Amount,
                // A voucher / credit / invoice has a document that opens; anything else keeps its reference type.
                db.Vouchers.Any(v => v.Id == e.ReferenceId) ? "VOUCHER"
                    : e.ReferenceType == nameof(SalesCreditNote) ? "CreditNote"
                    : e.ReferenceType == nameof(SalesInvoice) ? "Invoice" : e.ReferenceType,
                e.ReferenceId)).ToListAsync(ct);
        // Card-network fees charged on this shift are quoted against the card line they were taken from.
        evidence.AddRange(await db.CardFeeCharges.Where(f => f.ShiftId == shiftId && f.AccountId == lineId)
            .Select(f => new ClosingEvidence(
                f.DocumentType,
                "رسوم الشبكة / Card fee",
                f.Fee,
                f.DocumentType == nameof(SalesInvoice) ? "Invoice" : f.DocumentType == nameof(SalesCreditNote) ? "CreditNote" : f.DocumentType,
                f.DocumentId)).ToListAsync(ct));
        // Ledger entries come in date order, followed by card fees in no set order.
        return evidence;
    }
}
