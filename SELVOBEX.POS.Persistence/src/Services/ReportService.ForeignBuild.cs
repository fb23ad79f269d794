/*
 * Collects every document created within a KSA business-date window into one flat list of
 * ReportRow values, then filters, searches and sorts that list in memory. BuildAsync queries each
 * source in turn over the same half-open UTC range and appends to a shared list. Some sources
 * apply the filter's customer, employee, actor, source or certificate criteria in SQL; others rely
 * on the final in-memory pass. A users dictionary loaded once supplies names for rows that carry
 * only ids.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ReportService : IReportService
{
 /// <summary>
 /// Query filters are bypassed and soft-deleted users are then excluded explicitly, so the result
 /// depends on no other filter the context applies.
 /// </summary>
 public async Task<IReadOnlyList<ReportEmployee>> EmployeesAsync(CancellationToken ct=default) => await db.Users.IgnoreQueryFilters().Where(x=>!x.IsDeleted).OrderBy(x=>x.DisplayName).Select(x=>new ReportEmployee(x.Id,x.DisplayName)).ToListAsync(ct);
 public async Task<ReportResult> BuildAsync(ReportFilter filter,CancellationToken ct=default)
 {
  // The end bound is the start of the day after To, so a range from the 1st to the 1st covers one
  // full KSA day. A reversed range, or an end more than three months after the start, throws
  // before any query runs.
  var from=BusinessPeriod.UtcFromKsaDate(filter.From.Date);var to=BusinessPeriod.UtcFromKsaDate(filter.To.Date.AddDays(1));if(filter.To<filter.From||to>from.AddMonths(3))throw new InvalidOperationException("نطاق التقرير غير مسموح");
  var rows=new List<ReportRow>();
  // Deleted users are included so that documents by removed authors still show a name; Ename
  // returns a dash for a null or unknown id.
  var employeeNames=await db.Users.IgnoreQueryFilters().ToDictionaryAsync(x=>x.Id,x=>x.DisplayName,ct);string Ename(Guid? id)=>id.HasValue&&employeeNames.TryGetValue(id.Value,out var name)?name:"—";
  var sales=await db.SalesInvoices.Include(x=>x.Customer).Where(x=>!x.IsDeleted && x.CreatedAtUtc>=from && x.CreatedAtUtc<to).ToListAsync(ct);
  // Cost per invoice is the sum of quantity times unit cost; for example, lines of 2 × 5 and 1 × 3
  // give 13. Invoices with no lines get 0 from GetValueOrDefault.
  var cogsByInvoice=await db.SalesInvoiceLines.Include(x=>x.Product).Where(x=>!x.IsDeleted&&x.CreatedAtUtc>=from&&x.CreatedAtUtc<to).GroupBy(x=>x.SalesInvoiceId).ToDictionaryAsync(x=>x.Key,x=>x.Sum(l=>l.Quantity*l.UnitCost),ct);
  var returnsByInvoice=await db.SalesCreditNotes.Where(x=>!x.IsDeleted&&x.CreatedAtUtc>=from&&x.CreatedAtUtc<to).GroupBy(x=>x.SalesInvoiceId).Select(g=>new{Id=g.Key,Net=g.Sum(x=>x.NetTotal),Tax=g.Sum(x=>x.TaxTotal)}).ToDictionaryAsync(x=>x.Id,ct);
  // Net and tax are reduced by returns and rounded to two places. For example, net 100 with 40
  // returned gives 60, and with a cost of 45 the profit is 15. Profit is 0 when the net after
  // returns is zero or negative.
  rows.AddRange(sales.Select(x=>{var returned=returnsByInvoice.GetValueOrDefault(x.Id);var net=Math.Round(x.NetTotal-(returned?.Net??0),2);var tax=Math.Round(x.TaxTotal-(returned?.Tax??0),2);decimal profit=net>0?net-cogsByInvoice.GetValueOrDefault(x.Id):0;return new ReportRow(x.CreatedAtUtc,x.InvoiceNumber,x.IsNonTaxSale?"بيع":x.IsSimplifiedTaxInvoice?"ضريبة مبسطة":"بيع ضريبي",x.Customer?.Name??"نقدي",x.SalesEmployee?.DisplayName??x.CreatedBy?.DisplayName??"—",x.Customer?.Vatin??x.Customer?.TaxNumber??"—",x.TotalPaid,x.GrandTotal,x.Status.ToString(),net,tax,profit,x.SalesEmployeeId??x.CreatedById,true){DocumentId=x.Id,DocumentKind="SalesInvoice"};}));
  rows.AddRange(await db.PurchaseInvoices.Include(x=>x.Supplier).Where(x=>!x.IsDeleted && x.CreatedAtUtc>=from && x.CreatedAtUtc<to).Select(x=>new ReportRow(x.CreatedAtUtc,x.Number,"شراء",x.Supplier==null?"نقدي":x.Supplier.Name,x.PurchaserName??x.CreatedBy!.DisplayName,x.Supplier.Vatin??x.Supplier.TaxNumber??"—",-x.TotalPaid,x.TotalCost,x.Status.ToString(),x.NetTotal,x.TaxTotal,0,x.PurchaserId??x.CreatedById,true){DocumentId=x.Id,DocumentKind="PurchaseInvoice"}).ToListAsync(ct));

  // FirstAsync throws if no branch exists; the branch id and VAT date feed the product profile
  // resolver.
  var state=await db.Branches.AsNoTracking().Select(x=>new{x.Id,x.VatRegistrationEffectiveFromUtc}).FirstAsync(ct);var productCache=new Dictionary<Guid,ProductBusinessProfile>();
  // Fees are joined to their invoice, so the customer, employee, certificate and product filters
  // test the invoice, while the source and actor filters test the fee. The product filter matches
  // when any non-deleted line has that product.
  var fees=from f in db.PaymentMethodFees where !f.IsDeleted&&f.CreatedAtUtc>=@from&&f.CreatedAtUtc<to&&(filter.Source==null||f.AccountId==filter.Source.Id)&&(filter.Actor==null||f.CreatedById==filter.Actor.Id)
   join i in db.SalesInvoices.Include(x=>x.Customer) on f.SalesInvoiceId equals i.Id
   where (filter.Customer==null||i.CustomerId==filter.Customer.Id)&&(filter.Employee==null||i.SalesEmployeeId==filter.Employee.Id)&&(filter.Certificate==null||i.BuyerCertificateTypeCode=="CRN"&&i.BuyerCertificateId==filter.Certificate.Id)&&(filter.Product==null|| db.SalesInvoiceLines.Any(l=>!l.IsDeleted&&l.SalesInvoiceId==i.Id&&l.ProductId==filter.Product.Id))
   select new{f,i};
  var feeRows=await fees.ToListAsync(ct);var feeActors=feeRows.Select(x=>x.f.CreatedById).Concat(feeRows.Select(x=>x.i.SalesEmployeeId??x.i.CreatedById)).Distinct().ToList();var feeEmployeeNames=await db.Users.IgnoreQueryFilters().Where(x=>feeActors.Contains(x.Id)).ToDictionaryAsync(x=>x.Id,x=>x.DisplayName,ct);
  // The invoice's lowest-numbered line alone decides the category filter: its product profile is
  // resolved and cached by product id, and the fee is skipped when that profile is outside the
  // category.
  foreach(var x in feeRows){var line=await db.SalesInvoiceLines.Where(l=>!l.IsDeleted&&l.SalesInvoiceId==x.i.Id).Include(l=>l.Product).OrderBy(l=>l.LineNumber).FirstOrDefaultAsync(ct);productCache[line!.ProductId]=await ProductBusinessProfileResolver.ResolveAsync(line.Product,state.Id,state.VatRegistrationEffectiveFromUtc,db,ct);if(filter.Category!=null&&!productCache[line.ProductId].InCategory(filter.Category.Id))continue;
   var feeActor=x.f.CreatedById??Guid.Empty;var invoiceActor=x.i.SalesEmployeeId??x.i.CreatedById??Guid.Empty;
   // The fee row's paid amount and profit both equal the fee, and its total, net and tax are zero.
   // The description is appended only when it is not blank, and an unknown creator is shown as its
   // raw id.
   rows.Add(new(x.f.CreatedAtUtc,x.i.InvoiceNumber,x.f.Description.Trim().Length==0?$"عمولة طريقة دفع - {x.f.AccountNameSnapshot}":$"عمولة طريقة دفع - {x.f.AccountNameSnapshot} - {x.f.Description}",x.i.Customer?.Name??"نقدي",feeEmployeeNames.GetValueOrDefault(feeActor)??feeActor.ToString("N"),x.i.Customer?.Vatin??x.i.Customer?.TaxNumber??"—",x.f.Amount,decimal.Zero,"محسوبة",decimal.Zero,decimal.Zero,x.f.Amount,feeActor,false));
   // When the fee's creator differs from the invoice's actor and no actor filter is set, a second
   // row with zero paid amount but the same profit is added.
   if(feeActor!=invoiceActor&&filter.Actor==null)rows.Add(new(x.f.CreatedAtUtc,x.i.InvoiceNumber,$"رسوم طريقة الدفع - {x.f.AccountNameSnapshot}",x.i.Customer?.Name??"نقدي",feeEmployeeNames.GetValueOrDefault(feeActor)??feeActor.ToString("N"),x.i.Customer?.Vatin??x.i.Customer?.TaxNumber??"—",decimal.Zero,decimal.Zero,"محسوبة",decimal.Zero,decimal.Zero,x.f.Amount,feeActor,false));
  }
  var paymentRows = await db.PaymentReceipts.Include(x=>x.Customer).Include(x=>x.Allocations).Where(x=>!x.IsDeleted&&x.CreatedAtUtc>=from&&x.CreatedAtUtc<to&&(filter.Customer==null||x.CustomerId==filter.Customer.Id)&&(filter.Employee==null||x.CollectorId==filter.Employee.Id)&&(filter.Source==null||x.CashAccountId==filter.Source.Id||x.CreditCardAccountId==filter.Source.Id||x.TransferAccountId==filter.Source.Id)&&(filter.Actor==null||x.CreatedById==filter.Actor.Id))
   .Select(x=>new{x.CreatedAtUtc,x.Number,x.Customer!.Name,Employee=x.Collector==null?null:x.Collector.DisplayName,x.Customer.Vatin,x.Customer.TaxNumber,x.Description,x.TotalAmount,x.OutstandingAmount,x.Status,x.CollectorId,x.CreatedById,x.CustomerId,CreatedBy=x.CreatedBy!.DisplayName,Invoices=x.Allocations.Select(a=>a.InvoiceNumberSnapshot)}).ToListAsync(ct);
  // A receipt row is numbered by its allocations' invoice-number snapshots when it has any,
  // otherwise by its own number. Its status depends on whether an outstanding amount remains.
  rows.AddRange(paymentRows.Select(x=>new ReportRow(x.CreatedAtUtc,x.Invoices.Any()?string.Join("، ",x.Invoices):x.Number,"سند قبض",x.Name,x.Employee??x.CreatedBy,x.Vatin??x.TaxNumber??(x.CustomerId==null?"—":"مسجل"),x.TotalAmount,x.TotalAmount,x.OutstandingAmount==0?"مسدد":"مسدد جزئياً",0,0,0,x.CollectorId??x.CreatedById,true)));
  var returns=await db.PurchaseReturns.Where(x=>!x.IsDeleted&&x.CreatedAtUtc>=from&&x.CreatedAtUtc<to&&(filter.Actor==null||x.CreatedById==filter.Actor.Id)).Include(x=>x.PurchaseInvoice).ThenInclude(x=>x!.Supplier).Select(x=>new ReportRow(x.CreatedAtUtc,x.Number,"مرتجع شراء",x.PurchaseInvoice!.Supplier==null?"نقدي":x.PurchaseInvoice.Supplier.Name,x.PurchaseInvoice.PurchaserName!,x.PurchaseInvoice.Supplier!.Vatin??x.PurchaseInvoice.Supplier.TaxNumber??"—",x.TotalAmount,x.TotalAmount,x.Status.ToString(),0,0,0,x.PurchaseInvoice.PurchaserId??x.PurchaseInvoice.CreatedById,true)).ToListAsync(ct);
  rows.AddRange(returns);
  // Shifts are selected by creation time, but their rows are dated by opening time, and that date
  // is what the final window check uses.
  var shifts=await db.CashShifts.Where(x=>!x.IsDeleted&&x.CreatedAtUtc>=from&&x.CreatedAtUtc<to&&(filter.Actor==null||x.UserId==filter.Actor.Id)).ToListAsync(ct);
  if(shifts.Count>0)
  {
   // Open shifts are mapped from a separate no-tracking read; any other shift is mapped from the
   // loaded entity.
   var live=await db.CashShifts.AsNoTracking().Where(x=>x.Status==CashShiftStatus.Open&&!x.IsDeleted).ToDictionaryAsync(x=>x.Id,ShiftService.Map,ct);
   // The status text lists only the non-zero cash, card and transfer differences and notes when
   // the closing is reconciled. The total is expected cash plus card plus transfer.
   rows.AddRange(shifts.Select(x=>{var s=live.GetValueOrDefault(x.Id)??ShiftService.Map(x);bool m=x.Difference!=0||x.CardDifference!=0||x.TransferDifference!=0;string f=x.Status==CashShiftStatus.Open?"مفتوحة":!m?"مطابقة تامة ✓":"غير مطابقة (فروقات: "+string.Join("، ",new[]{x.Difference!=0?$"نقد: {x.Difference:N2}":null,x.CardDifference!=0?$"شبكة: {x.CardDifference:N2}":null,x.TransferDifference!=0?$"تحويل: {x.TransferDifference:N2}":null}.Where(_=>_!=null))+")"+(x.IsReconciled?" — الإقفال معتمد":"");return new ReportRow(x.OpenedAtUtc,ShiftNumberDisplay.Short(x.Number),x.Status==CashShiftStatus.Open?"مناوبة مفتوحة":"إقفال مناوبة","—",Ename(x.UserId),$"افتتاح: {s.OpeningCash:N2} | مبيعات نقدي: {s.CashSales:N2} | شبكة: {s.CardSales:N2} | تحويل: {s.TransferSales:N2} | قبض: {s.Receipts:N2} | صرف: {s.Payments:N2} | مصروفات: {s.Expenses:N2} | مشتريات: {s.CashPurchases:N2} | فعلي (نقد: {s.ActualCash:N2}، شبكة: {s.ActualCard:N2}، تحويل: {s.ActualTransfer:N2})",null,s.ExpectedCash+s.ExpectedCard+s.ExpectedTransfer,f,0,0,0,x.UserId,true);}));
  }
  // Settlements put the negated amount in both paid and total columns, and the employee column
  // holds the short shift number.
  var accountTransactions=await db.PartnerAccountTransactions.Include(x=>x.CashShift).Include(x=>x.SellerTaxCertificate).Where(x=>!x.IsDeleted&&x.CreatedAtUtc>=from&&x.CreatedAtUtc<to&&(filter.Customer==null||x.BusinessPartnerId==filter.Customer.Id)&&(filter.Employee==null||x.UserId==filter.Employee.Id)&&(filter.Actor==null||x.CreatedById==filter.Actor.Id)&&(filter.Certificate==null||x.SellerTaxCertificateId==filter.Certificate.Id))
   .Select(x=>new ReportRow(x.CreatedAtUtc,$"صيانة {x.Number}","مقاصة حسابات شريك",x.BusinessPartner!.Name,ShiftNumberDisplay.Short(x.CashShift!.Number),x.SellerTaxCertificate!=null?x.SellerTaxCertificate.Vatin:x.BusinessPartner.Vatin??x.BusinessPartner.TaxNumber??"—",-x.TotalAmount,-x.TotalAmount,"مؤكد",0,0,0,x.UserId,true)).ToListAsync(ct);
  rows.AddRange(accountTransactions);
  var creditNotes=await db.SalesCreditNotes.Include(x=>x.SalesInvoice).ThenInclude(x=>x!.Customer).Where(x=>!x.IsDeleted&&x.CreatedAtUtc>=from&&x.CreatedAtUtc<to&&(filter.Customer==null||x.SalesInvoice!.CustomerId==filter.Customer.Id)&&(filter.Employee==null||x.SalesInvoice!.SalesEmployeeId==filter.Employee.Id)&&(filter.Actor==null||x.CreatedById==filter.Actor.Id)).ToListAsync(ct);
  var returnedLines=creditNotes.Select(x=>x.SalesInvoiceId).Distinct().ToList();
  var returnCosts=await db.SalesInvoiceLines.Where(x=>!x.IsDeleted&&returnedLines.Contains(x.SalesInvoiceId)).GroupBy(x=>x.Id).Select(x=>new{x.Key,Cost=x.Sum(l=>l.UnitCost)}).ToDictionaryAsync(x=>x.Key,x=>x.Cost,ct);
  // Return profit is the negated net plus quantity times source-line cost, rounded away from zero.
  // For example, net 50 with 2 units at a cost of 15 gives −20. Lines missing from the cost lookup
  // add nothing.
  rows.AddRange(creditNotes.Select(x=>new ReportRow(x.CreatedAtUtc,x.Number,"مرتجع مبيعات",x.SalesInvoice.Customer?.Name??"نقدي",x.SalesInvoice.SalesEmployeeName??Ename(x.SalesInvoice.CreatedById),x.SalesInvoice.InvoiceNumber+": "+x.Reason,null,-x.GrandTotal,"مرتجع",-x.NetTotal,-x.TaxTotal,Math.Round(-x.NetTotal+x.Lines.Sum(l=>l.Quantity*returnCosts.GetValueOrDefault(l.SourceLineId)),2,MidpointRounding.AwayFromZero),x.SalesInvoice.SalesEmployeeId??x.SalesInvoice.CreatedById,true){DocumentId=x.Id,DocumentKind="CreditNote"}));
  var revisionFor=new Dictionary<Guid,DocumentRevision>();
  // Only revisions whose purchase invoice, sales invoice or cash register sale still exists are
  // kept, soft-deleted documents included; the date window is applied later.
  var revisions=await db.DocumentRevisions.Where(x=>!x.IsDeleted&&((x.DocumentKind==DocumentKind.PurchaseInvoice&&db.PurchaseInvoices.IgnoreQueryFilters().Any(i=>i.Id==x.DocumentId))||(x.DocumentKind==DocumentKind.SalesInvoice&&(db.SalesInvoices.IgnoreQueryFilters().Any(i=>i.Id==x.DocumentId)||db.CashRegisterSales.IgnoreQueryFilters().Any(i=>i.Id==x.DocumentId))))).ToListAsync(ct);
  var taxChanges=new Dictionary<Guid,decimal>();
  // The tax share is the change scaled by the document's tax-to-gross ratio; for example, a change
  // of 115 with tax 15 and gross 115 gives 15. A zero or missing gross yields 0 rather than a
  // division.
  foreach(var revision in revisions){decimal tax;if(revision.DocumentKind==DocumentKind.PurchaseInvoice){var y=await db.PurchaseInvoices.IgnoreQueryFilters().FirstAsync(x=>x.Id==revision.DocumentId,ct);tax=y.TaxTotal;}else if(await db.SalesInvoices.IgnoreQueryFilters().AnyAsync(x=>x.Id==revision.DocumentId,ct)){var y=await db.SalesInvoices.IgnoreQueryFilters().FirstAsync(x=>x.Id==revision.DocumentId,ct);tax=y.TaxTotal;}else{var y=await db.CashRegisterSales.IgnoreQueryFilters().FirstAsync(x=>x.Id==revision.DocumentId,ct);tax=y.TaxTotal;}var gross=revision.TotalGross??0;taxChanges[revision.Id]=gross==0?0:Math.Round(revision.TotalChange*tax/gross,2,MidpointRounding.AwayFromZero);}
  var visibleRevisions=creditNotes.Select(x=>x.Id).ToList();
  // Every revision has a tax entry because the loop above covered the whole list.
  rows.AddRange(revisions.Where(x=>x.CreatedAtUtc>=from&&x.CreatedAtUtc<to&&(filter.Source?.Active!=true||visibleRevisions.Contains(x.Id))).Select(x=>new ReportRow(x.CreatedAtUtc,x.ReturnNumber??x.Number,x.IsReturn?"مرتجع مشتريات":"تعديل فاتورة","—",Ename(x.CreatedById),x.Reason,null,x.TotalChange,"مرحل",x.TotalChange-taxChanges[x.Id],taxChanges[x.Id],0,x.CreatedById,true)));
  var query=rows.Where(x=>x.Date>=from&&x.Date<to).AsEnumerable();
  if(filter.Event!=null)query=query.Where(x=>revisionFor.TryGetValue(x.DocumentId ?? Guid.Empty,out var revision)&&revision.EventType==filter.Event);
  if(filter.Employee!=null)query=query.Where(x=>x.EmployeeId==filter.Employee.Id);
  // The trimmed search text is matched case-insensitively against the main text columns joined by
  // spaces.
  if(!string.IsNullOrWhiteSpace(filter.Search))query=query.Where(x=>$"{x.Number} {x.Type} {x.Party} {x.Employee} {x.Description} {x.Status}".Contains(filter.Search.Trim(), StringComparison.OrdinalIgnoreCase));
  // An unrecognised sort name falls back to date order, and a null SortBy throws.
  var ordered=filter.SortBy.Equals("Employee", StringComparison.OrdinalIgnoreCase)?query.OrderBy(x=>x.Employee,StringComparer.OrdinalIgnoreCase):filter.SortBy.Equals("Net", StringComparison.OrdinalIgnoreCase)?query.OrderBy(x=>x.Net):query.OrderBy(x=>x.Date);return new ReportResult(ordered.ToList());
 }
}
