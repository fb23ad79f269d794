/*
 * Settles open financed sales and returns with one provider statement. The statement reference is
 * unique per provider, and sending the same statement again with the same details returns the
 * stored settlement. Each line applies part of one receivable's gross; together the lines must
 * equal the bank net plus the provider fee. Posting: the bank account receives the net, the
 * provider receivable account gives up the gross, and the fee lands on the provider fee account,
 * less any recoverable VAT from a fee invoice given with the statement, which goes to VAT-IN.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class InstallmentAdministration
{
    /// <summary>Settles open financed sales and returns with one provider statement.</summary>
    public async Task<Guid> SettleAsync(InstallmentSettlementInput input, Guid actor, CancellationToken ct = default)
    {
        RequireLocal();
        await PermissionQueries.RequirePermissionAsync(_db, actor, "installments.settle", ct);
        var (statementReference, statementKey) = Identifier(input.StatementReference, 100);
        if (input.Items is null || input.Items.Count == 0)
            throw new ArgumentException("اختر مستندات التسوية / Select the documents to settle");
        Guid[] ids = input.Items.Select(static x => x.ReceivableId).Distinct().ToArray();
        if (ids.Length != input.Items.Count || input.Items.Any(static x => x.Gross == 0))
            throw new ArgumentException("كل مستند يسوى مرة واحدة بمبلغ غير صفري / Each document is settled once with a nonzero amount");
        Money(input.Fee, nameof(input.Fee), true);
        Money(input.BankNet, nameof(input.BankNet), true);
        decimal gross = input.Items.Sum(static x => x.Gross);
        // The gateway net is the only invariant the values must satisfy: 1000 gross settles as
        // 950 to the bank and 50 of fee.
        if (input.BankNet + input.Fee != gross)
            throw new ArgumentException("صافي التسوية والرسوم يجب أن يساوي الإجمالي / Settlement net and fee must equal gross");
        (string InvoiceReference, string Key, string SupplierVat)? evidence = null;
        if (input.FeeVat is { } vat)
        {
            evidence = ValidateFeeEvidence(vat);
            if (vat.Amount > input.Fee)
                throw new ArgumentException("ضريبة الرسم لا تتجاوز الرسم / Fee VAT cannot exceed the fee");
        }

        await using AtomicWrite.Lease? tx = await AtomicWrite.BeginAtomicAsync(_db, ct);
        try
        {
            InstallmentProvider provider = await _db.InstallmentProviders
                .SingleOrDefaultAsync(x => x.Id == input.ProviderId, ct) ??
                throw new KeyNotFoundException("مزود التقسيط غير موجود / Installment provider was not found");
            if (!provider.Enabled)
                throw new InvalidOperationException("مزود التقسيط معطل / Installment provider is disabled");
            // Replaying an acknowledged statement returns its original result.
            if (await _db.InstallmentSettlements.Include(x => x.Allocations)
                    .SingleOrDefaultAsync(x => x.ProviderId == input.ProviderId && x.StatementReferenceKey == statementKey, ct) is { } prior)
            {
                if (prior.Allocations.Count != input.Items.Count ||
                    input.Items.Any(i => !prior.Allocations.Any(a => a.ReceivableId == i.ReceivableId && a.Amount == i.Gross)) ||
                    prior.Fee != input.Fee || prior.Net != input.BankNet || prior.BankAccountId != input.BankAccountId ||
                    prior.FeeVat != (input.FeeVat?.Amount ?? 0m) || prior.RecoverableFeeVat != (input.FeeVat?.Recoverable ?? 0m))
                    throw new InvalidOperationException(
                        "إقرار التقسيط المطابق لايختلف في تفاصيله / The matching settlement statement cannot differ in counted details");
                await tx.CommitAsync(ct);
                return prior.Id;
            }
            if (evidence is { } e && await _db.InstallmentFeeInvoices.AnyAsync(x => x.ProviderId == input.ProviderId && x.InvoiceKey == e.Key, ct))
                throw new InvalidOperationException("فاتورة الرسوم مسجلة مسبقًا / The fee invoice is already recorded");

            var receivables = (await _db.InstallmentReceivables.Where(x => ids.Contains(x.Id)).ToListAsync(ct)).ToDictionary(x => x.Id);
            var covered = (await _db.InstallmentAllocations.Where(a => ids.Contains(a.ReceivableId))
                .GroupBy(a => a.ReceivableId).Select(g => new { Id = g.Key, Amount = g.Sum(a => a.Amount) })
                .ToListAsync(ct)).ToDictionary(a => a.Id, a => a.Amount);
            foreach (InstallmentSettlementLine line in input.Items)
            {
                if (!receivables.TryGetValue(line.ReceivableId, out InstallmentReceivable? receivable) || receivable.ProviderId != input.ProviderId)
                    throw new KeyNotFoundException("لايمكن سداد المستند للمزود مختلف / A receivable cannot be settled for another provider");
                // A return carries a negative gross and is settled with a negative amount. With
                // gross 1000 and 700 covered, 300 passes and 400 is refused.
                decimal after = covered.GetValueOrDefault(line.ReceivableId) + line.Gross;
                if (Math.Sign(line.Gross) != Math.Sign(receivable.Gross) || Math.Abs(after) > Math.Abs(receivable.Gross))
                    throw new InvalidOperationException("مجموع التسويات يتجاوز المستند المستفيد / Settlements exceed the financed document");
            }

            var bank = await _db.FinancialAccounts.SingleOrDefaultAsync(a => a.Id == input.BankAccountId && a.IsActive && !a.IsDeleted
                && (a.Type == AccountType.Bank || a.Type == AccountType.Wallet), ct)
                ?? throw new InvalidOperationException("اختر حساب بنك فعالًا / Select an active bank account");
            var receivableAccount = await _db.FinancialAccounts.SingleAsync(a => a.Id == provider.ReceivableAccountId, ct);
            var feeAccount = await _db.FinancialAccounts.SingleAsync(a => a.Id == provider.FeeAccountId, ct);
            decimal recoverable = input.FeeVat?.Recoverable ?? 0m;
            var inputVat = recoverable > 0 ? await InputVatAccountAsync(ct) : null;

            var settlement = new InstallmentSettlement
            {
                ProviderId = input.ProviderId, BankAccountId = bank.Id, Gross = gross, Fee = input.Fee, Net = input.BankNet,
                FeeVat = input.FeeVat?.Amount ?? 0m, RecoverableFeeVat = recoverable,
                FeeInvoiceReference = evidence?.InvoiceReference, FeeInvoiceKey = evidence?.Key, FeeSupplierVatNumber = evidence?.SupplierVat,
                StatementReference = statementReference, StatementReferenceKey = statementKey, CreatedById = actor
            };
            _db.InstallmentSettlements.Add(settlement);
            foreach (InstallmentSettlementLine line in input.Items)
                _db.InstallmentAllocations.Add(new InstallmentAllocation { SettlementId = settlement.Id, ReceivableId = line.ReceivableId, Amount = line.Gross });
            if (evidence is { } fee)
            {
                var invoice = new InstallmentFeeInvoice
                {
                    ProviderId = input.ProviderId, InvoiceReference = fee.InvoiceReference, InvoiceKey = fee.Key,
                    SupplierVatNumber = fee.SupplierVat, FeeVat = settlement.FeeVat, RecoverableVat = recoverable, CreatedById = actor
                };
                _db.InstallmentFeeInvoices.Add(invoice);
                _db.InstallmentFeeInvoiceLinks.Add(new InstallmentFeeInvoiceLink { SettlementId = settlement.Id, FeeInvoiceId = invoice.Id });
            }

            // The entries net to zero: 950 + (50 − 7.5) + 7.5 − 1000.
            string memo = "تسوية تقسيط / Installment settlement " + statementReference;
            if (input.BankNet != 0) CashOverShort.Entry(_db, bank, input.BankNet, SettlementReference, settlement.Id, memo, actor);
            if (input.Fee - recoverable != 0) CashOverShort.Entry(_db, feeAccount, input.Fee - recoverable, SettlementReference, settlement.Id, memo, actor);
            if (inputVat is not null) CashOverShort.Entry(_db, inputVat, recoverable, SettlementReference, settlement.Id, memo, actor);
            CashOverShort.Entry(_db, receivableAccount, -gross, SettlementReference, settlement.Id, memo, actor);
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return settlement.Id;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }
}

/// <summary>
/// One settlement's share of a fee invoice: its VAT and the recoverable part of it.
/// </summary>
internal sealed record InstallmentEvidenceLine(Guid SettlementId, decimal FeeVat, decimal Recoverable)
{
    /// <summary>
    /// Splits the invoice VAT and its recoverable part over the settlements in proportion to their
    /// fees, to the cent; the last settlement takes the rounding remainder, so the parts add up
    /// exactly. For example, 15 over fees of 50 and 50 gives 7.5 and 7.5.
    /// </summary>
    internal static IReadOnlyList<InstallmentEvidenceLine> Split(IReadOnlyList<InstallmentSettlement> settlements,
        decimal vat, decimal recoverable)
    {
        decimal fees = settlements.Sum(static x => x.Fee), vatLeft = vat, recoverableLeft = recoverable;
        var lines = new List<InstallmentEvidenceLine>();
        for (int i = 0; i < settlements.Count; i++)
        {
            var s = settlements[i];
            bool last = i == settlements.Count - 1;
            decimal share = last ? vatLeft : Math.Round(vat * s.Fee / fees, 2, MidpointRounding.AwayFromZero);
            decimal part = last ? recoverableLeft : Math.Min(share, Math.Round(recoverable * s.Fee / fees, 2, MidpointRounding.AwayFromZero));
            vatLeft -= share; recoverableLeft -= part;
            lines.Add(new InstallmentEvidenceLine(s.Id, share, part));
        }
        return lines;
    }
}
