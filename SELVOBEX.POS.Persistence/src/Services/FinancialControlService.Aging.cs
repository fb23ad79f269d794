/*
 * Produces an aging report for either suppliers or customers, chosen by the purchase flag. After
 * the permission check, it loads invoice debts, settlement allocations, due terms, unvoided and
 * unreversed advance vouchers, and every partner with its current balance. Each partner's invoices
 * are cut to their unsettled amounts, and a partner is dropped when both its outstanding total and
 * its balance are zero. Each remaining invoice then becomes one line in an age bucket.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Licensing;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService : IFinancialControlService
{
	// The caller, AgingAsync, has already passed the permission and controls checks.
	private async Task<AgingReport> BuildAging(bool purchase, CancellationToken ct = default)
	{
		IReadOnlyList<InvoiceDebt> debts = await Debts(purchase, ct);
		IReadOnlyList<SettlementAllocation> allocations = await EffectiveAllocations(purchase, ct);
		List<InvoiceDueTerm> terms = await db.InvoiceDueTerms.AsNoTracking().Where(x => x.Purchase == purchase).ToListAsync(ct);
		List<Domain.Finance.Voucher> advances = await db.Vouchers.AsNoTracking()
			.Where(x => !x.IsVoided && !db.VoucherReversals.Any(r => r.VoucherId == x.Id) && ((purchase && x.Type == VoucherType.Payment && x.SupplierId != null) || (!purchase && x.Type == VoucherType.Receipt && x.CustomerId != null))).ToListAsync(ct);
		List<PartnerBalance> partners = purchase
			? await db.Suppliers.AsNoTracking().Select(x => new PartnerBalance(x.Id, x.Name, x.CurrentBalance)).ToListAsync(ct)
			: await db.Customers.AsNoTracking().Select(x => new PartnerBalance(x.Id, x.Name, x.CurrentBalance)).ToListAsync(ct);
		List<AgingLine> lines = new();
		List<AgingPartner> sums = new();
		DateTime today = BusinessPeriod.Local(Now).Date;
		foreach (PartnerBalance partner in partners)
		{
			(InvoiceDebt, decimal)[] rows = debts.Where(x => x.PartnerId == partner.Id).Select(x => (x, Outstanding(x.Id, x.Due, allocations))).Where(x => x.Item2 > 0).ToArray();
			decimal outstanding = rows.Sum(x => x.Item2), advance = partner.Balance - outstanding;
			// A negative advance marks every line of the partner NeedsAllocation instead of an age
			// bucket; for example, a balance of 500 against 700 outstanding gives -200. Any
			// matching advance voucher for the partner does the same.
			bool advanceOverflow = advance < 0 || advances.Any(x => x.CustomerId == partner.Id || x.SupplierId == partner.Id);
			if (outstanding == 0 && partner.Balance == 0) continue;
			sums.Add(new(partner.Id, partner.Name, partner.Balance, outstanding, advance, advanceOverflow));
			foreach ((InvoiceDebt inv, decimal amount) in rows)
			{
				// When an invoice has several due terms, the one with the highest Sequence
				// decides; with none, the line goes to UnknownDue and its age of -1 is never used.
				DateTime? due = terms.Where(x => x.InvoiceId == inv.Id).OrderByDescending(x => x.Sequence).FirstOrDefault()?.DueAtUtc;
				int age = due.HasValue ? (today - BusinessPeriod.Local(due.Value).Date).Days : -1;
				// Age counts whole local calendar days past due, so a due date 45 days ago falls
				// in 31–60, and a due date of today or later is Current.
				string bucket = advanceOverflow ? "NeedsAllocation" : !due.HasValue ? "UnknownDue" : age <= 0 ? "Current" : age <= 30 ? "1–30" : age <= 60 ? "31–60" : age <= 90 ? "61–90" : ">90";
				lines.Add(new(inv.Id, partner.Id, partner.Name, inv.Number, inv.Date, due, amount, bucket, advanceOverflow));
			}
		}
		return new AgingReport(purchase, lines.OrderBy(x => x.Partner).ThenBy(x => x.IssuedUtc).ToArray(), sums);
	}

	/// <summary>One partner's id, name and book balance, as the aging reads them.</summary>
	private sealed record PartnerBalance(Guid Id, string Name, decimal Balance);

	/// <summary>
	/// What an invoice still owes after its effective allocations: due 1000 with allocations of
	/// 300 and 200 leaves 500.
	/// </summary>
	private static decimal Outstanding(Guid invoiceId, decimal due, IReadOnlyList<SettlementAllocation> allocations) =>
		due - allocations.Where(x => x.InvoiceId == invoiceId).Sum(x => x.Amount);
}
