/*
 * Applies receipt or payment vouchers to invoices and records numbered due-date terms. Allocate
 * checks that the voucher is live and matches the invoice's party and debt direction. It also
 * checks that the amount fits both the invoice's and the voucher's unallocated remainder.
 * AddDueTerm reduces a due date to a local calendar day in UTC and numbers the new term after the
 * invoice's highest existing one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService : IFinancialControlService
{
 public async Task<bool> Allocate(bool purchase,Guid invoiceId,Guid voucherId,decimal amount,string? reason,Guid actor,CancellationToken ct)
 {
  var debt=(await Debts(purchase,ct)).Single(x=>x.Id==invoiceId);
  // Voided vouchers and vouchers with any reversal record are excluded, so SingleAsync throws for
  // them.
  var voucher=await db.Vouchers.AsNoTracking().SingleAsync(x=>x.Id==voucherId && !x.IsVoided && !db.VoucherReversals.Any(r=>r.VoucherId==x.Id),ct);
  if(purchase?voucher.Type!=VoucherType.Payment || voucher.SupplierId!=debt.PartnerId:voucher.Type!=VoucherType.Receipt || voucher.CustomerId!=debt.PartnerId) throw new InvalidOperationException("السند لا يخص نفس الطرف ونوع الذمة / Voucher does not belong to this party and debt type");
  var allocations=await EffectiveAllocations(purchase,ct);
  // Remainders are recomputed from effective allocations on each call: an invoice due 100 with 70
  // already allocated leaves 30, so an amount of 40 is refused.
  if(amount>debt.Due-allocations.Where(x=>x.InvoiceId==invoiceId).Sum(x=>x.Amount) || amount>voucher.Amount-allocations.Where(x=>x.VoucherId==voucherId).Sum(x=>x.Amount)) throw new InvalidOperationException("التخصيص يتجاوز المتبقي من السند أو الفاتورة / Allocation exceeds the remaining voucher or invoice");
  db.SettlementAllocations.Add(new SettlementAllocation{Purchase=purchase,InvoiceId=invoiceId,VoucherId=voucherId,Amount=amount,Reason=reason,CreatedById=actor});return true;
 }
 public async Task<bool> AddDueTerm(bool purchase,Guid invoiceId,DateTime? dueLocalDate,string? reason,Guid actor,CancellationToken ct)
 {
  var invoice=(await Debts(purchase,ct)).Single(x=>x.Id==invoiceId);
  // A null date gives a term with no due time; otherwise only the date part counts.
  var due=dueLocalDate.HasValue?BusinessPeriod.Utc(dueLocalDate.Value.Date):(DateTime?)null;
  if(due.HasValue && due.Value<BusinessPeriod.Utc(BusinessPeriod.Local(invoice.Date).Date)) throw new ArgumentException("الاستحقاق يسبق الفاتورة / Due date precedes invoice");
  // Casting to long? makes an invoice with no terms give null instead of throwing, so its first
  // term gets sequence 1.
  var active=(await db.InvoiceDueTerms.Where(x=>x.Purchase==purchase && x.InvoiceId==invoiceId)
   .Select(x=>(long?)x.Sequence).MaxAsync(ct)??0L)+1L;
  db.InvoiceDueTerms.Add(new InvoiceDueTerm{Purchase=purchase,InvoiceId=invoiceId,DueAtUtc=due,Sequence=active,Reason=reason,CreatedById=actor});return true;
 }
}
