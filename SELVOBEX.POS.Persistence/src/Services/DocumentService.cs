using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Licensing.Services;
using static SELVOBEX.POS.Domain.Sales.InvoiceCalculator;
namespace SELVOBEX.POS.Persistence.Services;
public sealed partial class DocumentService(PosDbContext db, ICurrentUser user, ILicenseService? licenses = null) : IDocumentService
{
    void Require(string permission) { if (user.UserId is null || !user.HasPermission(permission)) throw new UnauthorizedAccessException("ليست لديك الصلاحية المطلوبة."); }
    private async System.Threading.Tasks.Task RequireReadAsync(string permission) { Require(permission); await PermissionQueries.RequirePermissionAsync(db, user.UserId!.Value, permission); }

    public async Task<IReadOnlyList<DocumentSummary>> SearchAsync(bool purchase, string search)
    {
        await RequireReadAsync(purchase ? "purchases.manage" : "sales.manage");
        static string key(string value) => value.Trim().ToLowerInvariant();
        string term = key(search);
        const decimal zero = 0m;
        if (purchase)
        {
            var query = from x in db.PurchaseInvoices.AsNoTracking() where term == ""
                        || x.InvoiceNumber.ToLower().StartsWith(term)
                        || (x.SupplierInvoiceNumber!=null && x.SupplierInvoiceNumber.ToLower().StartsWith(term))
                        || db.Suppliers.Any(s=>s.Id==x.SupplierId && s.Name.ToLower().StartsWith(term))
                        || db.PurchaseInvoiceLines.Any(l=>l.PurchaseInvoiceId==x.Id && (db.Products.Any(p=>p.Id==l.ProductId && (p.NameAr.ToLower().StartsWith(term)||p.ProductNumber.ToLower().StartsWith(term)||(p.Barcode!=null && p.Barcode.ToLower().StartsWith(term)||p.Id.ToString().ToLower().StartsWith(term)))) || db.ProductSerials.Any(s=>s.PurchaseLineId==l.Id && s.Number.ToLower().StartsWith(term))))
                        select new {x,s=db.Suppliers.Where(a=>a.Id==x.SupplierId).Select(a=>a.Name).SingleOrDefault()??"-"};
            return await query.OrderByDescending(x=>x.x.InvoiceDateUtc).Take(700).Select(x=>new DocumentSummary(x.x.Id,true,x.x.InvoiceNumber,x.x.InvoiceDateUtc,x.s,x.x.GrandTotal,x.x.PaidTotal,x.x.DueTotal)).ToArrayAsync();
        }
        var sales = from x in db.SalesInvoices.AsNoTracking() where term == ""
                    || x.InvoiceNumber.ToLower().StartsWith(term)
                    || db.Customers.Any(c=>c.Id==x.CustomerId && c.Name.ToLower().StartsWith(term))
                    || db.CashShifts.Any(s=>s.Id==x.CashShiftId && s.Number.ToLower().StartsWith(term))
                    || db.SalesInvoiceLines.Any(l=>l.SalesInvoiceId==x.Id && (db.Products.Any(p=>p.Id==l.ProductId && (p.NameAr.ToLower().StartsWith(term)||p.ProductNumber.ToLower().StartsWith(term)||(p.Barcode!=null && p.Barcode.ToLower().StartsWith(term)||p.Id.ToString().ToLower().StartsWith(term)))) || db.ProductSerials.Any(s=>s.SaleLineId==l.Id && s.Number.ToLower().StartsWith(term))))
                    select new {x,n=db.Customers.Where(a=>a.Id==x.CustomerId).Select(a=>a.Name).SingleOrDefault()??"-"};
        return await sales.OrderByDescending(x=>x.x.InvoiceDateUtc).Take(700).Select(x=>new DocumentSummary(x.x.Id,false,x.x.InvoiceNumber,x.x.InvoiceDateUtc,x.n,x.x.GrandTotal,x.x.PaidTotal,x.x.DueTotal)).ToArrayAsync();
    }
    public async Task<DocumentDetails> GetAsync(bool purchase, Guid id)
    {
        await RequireReadAsync(purchase ? "purchases.manage" : "sales.manage");
        if (purchase)
        {
            var i = await db.PurchaseInvoices.SingleAsync(x=>x.Id==id);
            var party = await db.Suppliers.Where(x=>x.Id==i.SupplierId).Select(x=>x.Name).SingleOrDefaultAsync() ?? "-";
            var lines = from l in db.PurchaseInvoiceLines where l.PurchaseInvoiceId==id join p in db.Products on l.ProductId equals p.Id select new {Line=new DocumentLine(l.Id,p.NameAr,l.Quantity,l.UnitPrice,l.DiscountAmount,l.TaxRate,l.TaxAmount,l.LineTotal){TracksSerialNumbers=p.TracksSerialNumbers,SerialNumbers=db.ProductSerials.Where(s=>s.PurchaseLineId==l.Id).OrderBy(s=>s.Number).Select(s=>s.Number).ToArray()},l.UnitSnapshotJson,l.ProductId};
            return new(new DocumentSummary(i.Id,true,i.InvoiceNumber,i.InvoiceDateUtc,party,i.GrandTotal,i.PaidTotal,i.DueTotal),(await lines.ToArrayAsync()).Select(x=>x.Line with{UnitSnapshot=ProductUnitService.ReadSnapshot(x.UnitSnapshotJson,x.ProductId)}).ToArray(),i.Notes??"",i.Subtotal,i.DiscountTotal,i.TaxTotal, i.SupplierInvoiceNumber);
        }
        var s = await db.SalesInvoices.SingleAsync(x=>x.Id==id);
        var name = await db.Customers.Where(x=>x.Id==s.CustomerId).Select(x=>x.Name).SingleOrDefaultAsync() ?? "-";
        var sales = from l in db.SalesInvoiceLines where l.SalesInvoiceId==id join p in db.Products on l.ProductId equals p.Id select new {Line=new DocumentLine(l.Id,l.ProductName,l.Quantity,l.UnitPrice,l.DiscountAmount,l.TaxRate,l.TaxAmount,l.LineTotal){TracksSerialNumbers=p.TracksSerialNumbers,SerialNumbers=db.ProductSerials.Where(x=>x.SaleLineId==l.Id).OrderBy(x=>x.Number).Select(x=>x.Number).ToArray()},l.UnitSnapshotJson,l.ProductId};
        return new(new DocumentSummary(s.Id,false,s.InvoiceNumber,s.InvoiceDateUtc,name,s.GrandTotal,s.PaidTotal,s.DueTotal),(await sales.ToArrayAsync()).Select(x=>x.Line with{UnitSnapshot=ProductUnitService.ReadSnapshot(x.UnitSnapshotJson,x.ProductId)}).ToArray(),s.Notes??"",s.Subtotal,s.DiscountTotal,s.TaxTotal);
    }

    public async Task DeleteAsync(bool purchase, Guid id, string reason)
    {
        await CleanupPolicy.Require(db,licenses,user,purchase?"purchases.delete":"sales.delete");
        var before = await GetAsync(purchase,id);
        if (before.TaxTotal != 0 || before.Lines.Any(x=>x.TaxRate!=0)) throw new InvalidOperationException("استخدم المرتجع للمستند ذي الضريبة / Use returns for tax-bearing documents");
        var creator = purchase ? await db.PurchaseInvoices.Where(x=>x.Id==id).Select(x=>x.CreatedById).SingleAsync() : await db.SalesInvoices.Where(x=>x.Id==id).Select(x=>x.CreatedById).SingleAsync();
        if (await db.CashShifts.AnyAsync(x=>x.UserId==creator && x.Status==CashShiftStatus.Closed && x.OpenedAtUtc <= before.Header.Date && x.ClosedAtUtc >= before.Header.Date)) throw new InvalidOperationException("الفاتورة ضمن مناوبة مقفلة؛ استخدم المرتجع / Document belongs to a closed shift; use a return");
        var changes = before.Lines.Select(x=>new DocumentChange(x.Id,0,x.Price,0)).ToList();
        await EditAsync(id,false,reason,true,purchase,changes,null);
    }

    public Task UpdateAsync(bool purchase,Guid id,IReadOnlyList<DocumentChange> changes,string reason,bool isReturn,Guid? refundAccountId=null)=>EditAsync(id,isReturn,reason,false,purchase,changes,refundAccountId);
#if DOCUMENT_UPDATE_CORE_V1
    // Earlier variant of EditAsync (DocumentService.InvoiceEdit.cs), written against another data model
    // (organization/business-profile scopes, return-line tables, outbox sync); kept for reference.
    private async Task UpdateCoreAsync(bool purchase,Guid id,IReadOnlyList<DocumentChange> changes,string reason,bool isReturn,Guid? refundAccountId,bool deleting)
    {
        await CleanupPolicy.Require(db,licenses,user,deleting?(purchase?"purchases.delete":"sales.delete"):isReturn?(purchase?"purchases.return":"sales.return"):(purchase?"purchases.edit":"sales.edit"));
        await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        if(purchase&&!deleting&&await db.PurchaseInvoices.AnyAsync(x=>x.Id==id&&x.CreatedById==user.UserId!.Value)&&!user.HasPermission(ActionPolicy.UpdateOwnPurchasesPermission)) await ActionPolicy.RequireOwnOrCollaboration(db,user,PolicyAction.EditPurchaseInvoice,id);
        if(!purchase&&!deleting&&await db.SalesInvoices.AnyAsync(x=>x.Id==id&&x.CreatedById==user.UserId!.Value)&&!user.HasPermission(ActionPolicy.UpdateOwnSalesPermission)) await ActionPolicy.RequireOwnOrCollaboration(db,user,PolicyAction.EditSaleInvoice,id);
        var before = await GetAsync(purchase,id);
        await InventoryService.EnsureSerialsAvailableAsync(db,user.OrganizationId,user.BusinessProfileId,cancellationToken:default);
        if (isReturn && (changes is null || changes.Count==0)) throw new InvalidOperationException("المرتجع بلا بنود / Empty return");
        if (isReturn && refundAccountId is null) throw new InvalidOperationException("يجب اختيار حساب الاسترداد / Refund account is required");
        var beforeLines = before.Lines.ToDictionary(x=>x.Id);
        IReadOnlyList<DocumentChange> edits = changes ?? before.Lines.Select(x=>new DocumentChange(x.Id,x.Quantity,x.Price,x.Discount)).ToArray();
        List<PurchaseReturnLineSnapshot> purchaseSerialSnapshots = purchase && deleting ? [] : purchase ? before.Lines.Where(x=>x.TracksSerialNumbers).Join(db.PurchaseInvoiceLines.Where(x=>x.InvoiceId==id),x=>x.Id,x=>x.Id,(view,line)=>new PurchaseReturnLineSnapshot(line.Id,line.ProductId,view.Quantity)).ToList() : [];
        if (!deleting && !isReturn) foreach(var edit in edits) if(!beforeLines.TryGetValue(edit.LineId,out var old)||(purchase&&edit.Quantity>old.Quantity)||(!purchase&&edit.Quantity<old.Quantity)) throw new InvalidOperationException("العدد غير صالح / Invalid quantity");
        if (purchase) DocumentIntegrity.ValidatePurchaseReturnCapacity(await db.PurchaseInvoiceLines.Where(x=>x.InvoiceId==id).ToListAsync(), await db.PurchaseReturnRecords.Where(x=>x.PurchaseInvoiceId==id).Select(x=>x.SnapshotJson).ToArrayAsync(),edits.Select(x=>new DocumentChange(x.LineId,x.Quantity,x.Price,x.Discount)).ToArray());
        else DocumentIntegrity.ValidateSalesReturnCapacity(await db.SalesInvoiceLines.Where(x=>x.InvoiceId==id).ToListAsync(), await db.SalesReturnLines.Join(db.SalesReturnRecords,l=>l.ReturnRecordId,r=>r.Id,(l,r)=>new {r.SalesInvoiceId,l.SourceLineId,l.Quantity}).Where(x=>x.SalesInvoiceId==id).Select(x=>new SalesInvoiceLine{Id=x.SourceLineId,ProductId=Guid.Empty,InvoiceId=id,Quantity=x.Quantity,UnitPrice=0,Discount=0,TaxRate=0}).ToArrayAsync(), edits);
        var productIds = before.Lines.Select(x=>new {x.Id,Product= purchase ? db.PurchaseInvoiceLines.Where(l=>l.Id==x.Id).Select(l=>l.ProductId).Single() : db.SalesInvoiceLines.Where(l=>l.Id==x.Id).Select(l=>l.ProductId).Single() }).ToDictionary(x=>x.Id,x=>x.Product);
        DateTime changeTime = DateTime.UtcNow;
        var recalled = purchase ? 0m : await SalesReturnService.RecallAsync(db,user,id,changeTime,default);
        var outputs = changes.Where(x=>x.Quantity>0).GroupBy(x=>productIds[x.LineId]).ToDictionary(x=>x.Key,x=>x.Sum(v=>v.Quantity));
        foreach(var serial in await db.ProductSerials.Where(x=>purchase ? x.InvoicePurchaseId==id && x.Status!=SerialStatus.Disposed : (x.Status==SerialStatus.Sold&&x.SalesInvoiceId==id) || (x.ReturnedFromSalesInvoiceId==id && x.Status==SerialStatus.InStock)).ToArrayAsync())
        {
            if(!outputs.TryGetValue(serial.ProductId,out var quantity) || quantity<=0) throw new InvalidOperationException(SerialCorrectionException.Message);
            outputs[serial.ProductId]=quantity-1;
            if(purchase) serial.Status=SerialStatus.Disposed;
            serial.SalesInvoiceId=null;serial.SalesInvoiceLineId=null;serial.ReturnedFromSalesInvoiceId=null;serial.ReturnedFromSalesInvoiceLineId=null;
        }
        if(outputs.Any(x=>x.Value>0)) throw new InvalidOperationException(SerialCorrectionException.Message);
        if(purchase){
            var received=await InventoryQueries.CostedReceiptBalancesAsync(db,user.OrganizationId,user.BusinessProfileId,before.Lines.Select(x=>productIds[x.Id]).ToArray(),default);
            foreach(var group in changes.Where(x=>x.Quantity>0).GroupBy(x=>productIds[x.LineId])){
                var snapshots=purchaseSerialSnapshots.Where(x=>x.ProductId==group.Key && x.UnassignedOriginQuantity>0).ToList();
                if(snapshots.Sum(x=>x.UnassignedOriginQuantity)<group.Sum(x=>x.Quantity)) throw new SerialCorrectionException();
                var balance=received[group.Key];
                int consumed=0; for(int i=0;i<snapshots.Count && consumed<group.Sum(x=>x.Quantity);i++){int consume=(int)Math.Min(snapshots[i].UnassignedOriginQuantity,group.Sum(x=>x.Quantity)-consumed);snapshots[i].UnassignedOriginQuantity-=consume;consumed+=consume;}
                if(balance.Quantity<group.Sum(x=>x.Quantity)||balance.Amount<Math.Round(group.Sum(x=>x.Total),2))throw new InvalidOperationException("چ¥ع¯ع¾‘ع¯سپ‘ع°ع’ع¤سµ Reducing below returned, sold or transferred quantity");
            }
        }
        else
        {
            await SalesOutputQueries.AllocateAsync(db,user.OrganizationId,user.BusinessProfileId,productIds.Values.ToArray(),default);
            foreach(var group in changes.Where(x=>x.Quantity>0).GroupBy(x=>productIds[x.LineId])){
                var already=await db.ProductSerials.CountAsync(x=>x.ProductId==group.Key&&x.Status==SerialStatus.Sold&&x.SalesInvoiceId==id,default);
                if(group.Sum(x=>x.Quantity)!=already)throw new SerialCorrectionException();
            }
        }
        if(!purchase && refundAccountId is not null)
        {
            var refundSaleTime = DateTimeUtc.ClampToCurrentOrPrevious(before.Header.Date, changeTime);
            await SalePaymentReallocationService.ReallocateAfterLineChangeAsync(db,user,id,refundSaleTime.ToUniversalTime(),SalePaymentChangeReason.Return,refundAccountId.Value,changeTime);
        }

        List<ReturnArchiveLine> archived=[];
        for(int i=0;i<edits.Count;i++)
        {
                var x=edits[i]; if(!beforeLines.TryGetValue(x.LineId,out var old))throw new InvalidOperationException();
                if(x.Quantity<=0)
                {
                    if(purchase) db.PurchaseInvoiceLines.Remove(await db.PurchaseInvoiceLines.SingleAsync(y=>y.Id==x.LineId));
                    else db.SalesInvoiceLines.Remove(await db.SalesInvoiceLines.SingleAsync(y=>y.Id==x.LineId));
                }
                else
                {
                    var c = CalculateLine(x.Quantity,x.Price,x.Discount,old.TaxRate);
                    if(purchase){var l=await db.PurchaseInvoiceLines.SingleAsync(y=>y.Id==x.LineId);l.Quantity=x.Quantity;l.UnitCost=x.Price;l.Discount=c.Discount;l.Tax=c.Tax;l.Total=c.Total;}
                    else{var l=await db.SalesInvoiceLines.SingleAsync(y=>y.Id==x.LineId);l.Quantity=x.Quantity;l.UnitPrice=x.Price;l.Discount=c.Discount;l.Tax=c.Tax;l.Total=c.Total;}
                }
                var reportedDiscount = old.Discount - x.Discount;
                var retained=CalculateLine(x.Quantity,x.Price,x.Discount,old.TaxRate);
                var remainder=CalculateLine(old.Quantity-x.Quantity,x.Price,old.Quantity==0?0:decimal.Round(x.Discount*(old.Quantity-x.Quantity)/old.Quantity,2),old.TaxRate);
                archived.Add(new(x.LineId,productIds[x.LineId],old.Quantity-x.Quantity,retained.Total-remainder.Total,retained.Tax-remainder.Tax,reportedDiscount));
                if (isReturn)
                {
                    var reportedSaleTime = DateTimeUtc.ClampToCurrentOrPrevious(before.Header.Date, changeTime);
                    if (purchase) db.PurchaseReturnLines.Add(new(user.OrganizationId,user.BusinessProfileId,id,x.LineId,productIds[x.LineId],x.Quantity,reportedDiscount,reportedSaleTime.ToUniversalTime(),changeTime)); else db.SalesReturnLines.Add(new(user.OrganizationId,user.BusinessProfileId,id,x.LineId,productIds[x.LineId],x.Quantity,reportedDiscount,reportedSaleTime.ToUniversalTime(),changeTime));
                }
        }
        ReturnArchiveLine[] currentLines=(await db.ProductSerials.Where(x=>purchase?x.InvoicePurchaseId==id&&x.Status!=SerialStatus.Disposed:x.Status==SerialStatus.Sold&&x.SalesInvoiceId==id)
            .Select(s=>new{s.Number,s.ProductId,Line=purchase?db.PurchaseInvoiceLines.Where(l=>l.Id==s.InvoicePurchaseLineId).Select(l=>l.Id).Single():db.SalesInvoiceLines.Where(l=>l.Id==s.SalesInvoiceLineId).Select(l=>l.Id).Single()}).ToArrayAsync(default))
            .Where(x=>outputs[x.ProductId]<0).Select(x=>{outputs[x.ProductId]++;return new ReturnArchiveLine(x.Line,x.ProductId,1,0,0,0,[x.Number]);}).ToArray();
        if(await db.ProductSerials.CountAsync(x=>purchase?x.InvoicePurchaseId==id&&x.Status!=SerialStatus.Disposed:x.Status==SerialStatus.Sold&&x.SalesInvoiceId==id,default)!=currentLines.Length)throw new InvalidOperationException(SerialCorrectionException.Message);
        var total=await db.SalesInvoiceLines.Where(x=>x.InvoiceId==id && x.Quantity>0).SumAsync(x=>x.Total) - (purchase?await db.PurchaseInvoiceLines.Where(x=>x.InvoiceId==id && x.Quantity>0).SumAsync(x=>x.Total):0);
        var previousDue = purchase
            ? before.Header.Number.StartsWith("OB-P-")
                ? (await db.PurchaseInvoices.SingleAsync(x=>x.Id==id)).TotalAmount - await db.PurchasePayments.Where(x=>x.InvoiceId==id).SumAsync(x=>x.Amount)
                : (await db.Suppliers.SingleAsync(s=>db.PurchaseInvoices.Any(p=>p.Id==id&&p.SupplierId==s.Id))).CreditBalance
            : before.Header.Number.StartsWith("OB-S-")
                ? (await db.SalesInvoices.SingleAsync(x=>x.Id==id)).TotalAmount - await db.SalesPayments.Where(x=>x.InvoiceId==id).SumAsync(x=>x.Amount)
                : (await db.Customers.SingleAsync(c=>db.SalesInvoices.Any(s=>s.Id==id&&s.CustomerId==c.Id))).DebitBalance;
        var newDue=Clamp(before.Header.Due+total+recalled);
        var paid=before.Header.Total-total-previousDue;
        if(purchase)
        {
            var supplierId=await db.PurchaseInvoices.Where(x=>x.Id==id).Select(x=>x.SupplierId).SingleAsync();
            var account=await db.Suppliers.Where(x=>x.Id==supplierId).Select(x=>x.AccountId).SingleAsync();
            var open=await db.AccountEntries.Where(x=>x.AccountId==account).SumAsync(x=>(decimal?)x.Amount)??0;
            if(!before.Header.Number.StartsWith("OB-P-") && -open<paid)throw new InvalidOperationException("المدفوع يتجاوز الرصيد / Paid exceeds balance");
        }
        else if(!before.Header.Number.StartsWith("OB-S-"))
        {
            var customerId=await db.SalesInvoices.Where(x=>x.Id==id).Select(x=>x.CustomerId).SingleAsync();
            var account=await db.Customers.Where(x=>x.Id==customerId).Select(x=>x.AccountId).SingleAsync();
            decimal open=await db.AccountEntries.Where(x=>x.AccountId==account).SumAsync(x=>(decimal?)x.Amount)??0;
            if(open<0 || open<paid)throw new InvalidOperationException("المدفوع يتجاوز الرصيد / Paid exceeds balance");
        }
        if(purchase)
        {
            var invoice=await db.PurchaseInvoices.SingleAsync(x=>x.Id==id);
            if(before.Header.Total<=0)throw new InvalidOperationException("غير صالح / Invalid");
            var oldGross = before.Lines.Sum(x=>x.Price*x.Quantity);
            var oldDiscount = before.Lines.Sum(x=>x.Discount);
            invoice.Subtotal = oldGross == 0 ? 0 : before.Header.Total * oldGross / before.Header.Total;
            invoice.DiscountAmount = oldGross == 0 ? 0 : invoice.Subtotal * oldDiscount / oldGross;
            invoice.TaxAmount = 0;
            var payments=await db.PurchasePayments.Where(x=>x.InvoiceId==id).OrderBy(x=>x.CreatedAtUtc).ToListAsync();
            var targetPaid=paid;
                if(targetPaid<0)throw new InvalidOperationException("المدفوع يتجاوز الرصيد / Paid exceeds balance");
                foreach(var payment in payments.Where(x=>x.Amount<0)){payment.IsReversed=true;payment.ReversalReason=reason;}
                var amounts = BalanceReallocator.Fit(payments.Select(x=>x.Amount),targetPaid);
                for(int i=0;i<payments.Count;i++) payments[i].Amount=amounts[i];
                if(payments.Sum(x=>x.Amount)!=targetPaid)throw new InvalidOperationException("توزيع المدفوعات / Payment distribution");
        }
        else
        {
            var invoice=await db.SalesInvoices.SingleAsync(x=>x.Id==id);
            if(before.Header.Total<=0)throw new InvalidOperationException("غير صالح / Invalid");
            var oldGross = before.Lines.Sum(x=>x.Price*x.Quantity);
            var oldDiscount = before.Lines.Sum(x=>x.Discount);
            invoice.Subtotal = oldGross == 0 ? 0 : before.Header.Total * oldGross / before.Header.Total;
            invoice.DiscountAmount = oldGross == 0 ? 0 : invoice.Subtotal * oldDiscount / oldGross;
            invoice.TaxAmount = 0;
            var payments=await db.SalesPayments.Where(x=>x.InvoiceId==id).OrderBy(x=>x.CreatedAtUtc).ToListAsync();
            var targetPaid=paid;
            if(targetPaid<0)throw new InvalidOperationException("المدفوع يتجاوز الرصيد / Paid exceeds balance");
            foreach(var payment in payments.Where(x=>x.Amount<0 && (!isReturn || x.Method!=Domain.Sales.PaymentMethod.Due))){payment.IsReversed=true;payment.ReversalReason=reason;}
            var cashPayments = payments.Where(x=>x.Method!=Domain.Sales.PaymentMethod.Due).ToArray();
            var amounts = BalanceReallocator.Fit(cashPayments.Select(x=>x.Amount),targetPaid);
            for(int i=0;i<cashPayments.Length;i++) cashPayments[i].Amount=amounts[i];
            if(cashPayments.Sum(x=>x.Amount)!=targetPaid)throw new InvalidOperationException("توزيع المدفوعات / Payment distribution");
        }
        var invoiceState = purchase ? await db.PurchaseInvoices.Where(x=>x.Id==id).Select(x=>new{x.Number,x.TotalAmount,x.Subtotal,x.DiscountAmount,x.TaxAmount}).SingleAsync() : await db.SalesInvoices.Where(x=>x.Id==id).Select(x=>new{x.Number,x.TotalAmount,x.Subtotal,x.DiscountAmount,x.TaxAmount}).SingleAsync();
        var beforeState=new{return_=isReturn,deleted=deleting,summary=before.Header,lines=before.Lines.Cast<object>().ToArray(),invoice=new{invoiceState.Number,invoiceState.TotalAmount,invoiceState.Subtotal,invoiceState.DiscountAmount,invoiceState.TaxAmount}};
        var receiptOrdinal = isReturn || deleting ? await db.DocumentRevisions.CountAsync(x=>x.DocumentId==id) + 1 : 0;
        var number = isReturn || deleting ? before.Header.Number + "-R" + receiptOrdinal : null;
        var receipt = isReturn || deleting ? new{Number=number,Reason=reason,Date=before.Header.Date,Lines=archived.Concat(currentLines).Where(x=>isReturn && x.Quantity-PreviousReturned(x.LineId)>0).ToArray(),INVOICE=DocumentIntegrity.Print(new(before.Header with{Number=number!,Due=newDue},before.Lines.Select(x=>new DocumentLine(x.Id,x.Name,edits.FirstOrDefault(y=>y.LineId==x.Id)?.Quantity??x.Quantity,edits.FirstOrDefault(y=>y.LineId==x.Id)?.Price??x.Price,edits.FirstOrDefault(y=>y.LineId==x.Id)?.Discount??x.Discount,x.TaxRate,x.Tax,x.Total){UnitSnapshot=x.UnitSnapshot}).ToArray(),reason,0,0,0),true,true,user.UserId!.Value)} as object:null;
        var zatcaTransition=AuthorizeEditableZatcaInvoice(purchase,id,number,receipt,out var era);
        var previousPayments = purchase ? string.Join(",", (await db.PurchasePayments.Where(x=>x.InvoiceId==id).ToListAsync()).Where(x=>!isReturn || x.Amount>=0).Select(x=>x.Amount)) : string.Join(",", (await db.SalesPayments.Where(x=>x.InvoiceId==id).ToListAsync()).Where(x=>!isReturn || x.Amount>=0).Select(x=>x.Amount));
        var save=async()=>{
        await db.SaveChangesAsync();
        DocumentState after = purchase
            ? int.TryParse(
                await db.PurchaseInvoices.Where(x=>x.Id==id).Select(x=>x.Number).SingleAsync(),out int parsedNumber)
                && parsedNumber>0
                ? DocumentState.From(await PurchaseOutboxDocument.FromAsync(
                    db,user,id,zatcaTransition ? "Corrective" : "Edit",
                    number,false,deleting))
                : await DocumentState.FromAsync(
                    db,true,id,user.OrganizationId,user.BusinessProfileId)
            : await DocumentState.FromAsync(
                db,false,id,user.OrganizationId,user.BusinessProfileId);
        await db.DocumentRevisions.AddAsync(new DocumentRevision(user.OrganizationId,user.BusinessProfileId,id,purchase,reason,isReturn,JsonSerializer.Serialize(beforeState),JsonSerializer.Serialize(changes),JsonSerializer.Serialize(after),previousPayments));
        if (isReturn || deleting) await AddReturnRevisionAsync(id,number,archived.Concat(currentLines).Where(x=>isReturn && x.Quantity-PreviousReturned(x.LineId)>0).ToArray(),reason);
        await db.SaveChangesAsync();
        await InventoryService.EnsureSerialsAvailableAsync(db,user.OrganizationId,user.BusinessProfileId);
        if (!SerialCorrectionException.AnyActiveQuantityMismatch(await db.ProductSerials.ToListAsync()))
            await tx.CommitAsync();
        else await tx.RollbackAsync();
        if (licenses is not null)
        {
            var localOperation = await db.InventoryOperations
                .Where(x=>x.OrganizationId==user.OrganizationId&&x.BusinessProfileId==user.BusinessProfileId
                    &&x.Reference.EndsWith("-V"+Math.Max(1,receiptOrdinal)))
                .OrderByDescending(x=>x.TimestampUtc)
                .Select(x=>new LocalInventoryOperation(
                    x.ProductId,x.Type,x.Quantity,x.SourceUnitCost,x.Notes,
                    x.TimestampUtc)).FirstOrDefaultAsync();
            await DocumentSyncService.EnqueueMutationAsync(
                db,licenses,user.OrganizationId,user.BusinessProfileId,
                null,purchase,id,number,localOperation,false,deleting);
        }
        };
        await ZatcaSourceService.ExecuteSerializableAsync(db,save);
    }

#endif

    public async Task<IReadOnlyList<PurchaseReturnPrint>> GetPurchaseReturnsAsync(Guid id)
    {
        await RequireReadAsync("purchases.view");
        var revisions=await db.DocumentRevisions.AsNoTracking().Where(x=>x.DocumentId==id && x.Purchase && x.IsReturn).OrderByDescending(x=>x.CreatedAtUtc).ToListAsync();
        var result=new List<PurchaseReturnPrint>();
        foreach(var revision in revisions)
        {
            var before=JsonSerializer.Deserialize<DocumentDetails>(revision.BeforeJson)??throw new InvalidOperationException("أرشيف المرتجع غير صالح / Invalid return archive");
            var changes=JsonSerializer.Deserialize<List<DocumentChange>>(revision.AfterJson)??[];
            var lines=new List<DocumentLine>();
            foreach(var change in changes.Where(x=>x.Quantity>0)){
                var old=before.Lines.Single(x=>x.Id==change.LineId);
                var returned=old.Quantity-change.Quantity;
                if(returned<0)throw new InvalidOperationException("أرشيف المرتجع غير متطابق / Inconsistent return archive");
                var fullCalculation=CalculateLine(old.Quantity,old.Price,old.Discount,old.TaxRate);
                decimal discount=old.Quantity==0?0:decimal.Round(old.Discount*returned/old.Quantity,2);
                var partialCalculation=returned==0?new(0m,0m,0m,0m,0m):CalculateLine(returned,old.Price,discount,old.TaxRate);
                lines.Add(new(old.Id,old.Name,change.Quantity,old.Price,fullCalculation.Discount-partialCalculation.Discount,old.TaxRate,fullCalculation.Tax-partialCalculation.Tax,fullCalculation.Total-partialCalculation.Total){UnitSnapshot=old.UnitSnapshot});
            }
            var number = revision.ReturnNumber ?? before.Header.Number + "-R-" + revision.Id.ToString("N")[..8];
            var total=lines.Sum(x=>x.Total);
            var pending=Math.Max(0m,-revision.TotalChange+revision.DueChange);
            var cash=Math.Max(0m,-revision.DueChange);
            var header=new DocumentSummary(revision.Id,true,number,revision.CreatedAtUtc,before.Header.Party,total,pending,cash);
            result.Add(new(revision.Id,revision.CreatedAtUtc,number,revision.Reason,new(header,lines,"مرجع الفاتورة / Original invoice: "+before.Header.Number+"\n"+revision.Reason,lines.Sum(x=>x.Total-x.Tax+x.Discount),lines.Sum(x=>x.Discount),lines.Sum(x=>x.Tax),before.SupplierInvoiceNumber)));
        }
        var protectedReturns=await db.PurchaseReturnRecords.AsNoTracking()
            .Where(x=>x.PurchaseInvoiceId==id)
            .OrderByDescending(x=>x.CreatedAtUtc)
            .ToListAsync();
        var viewSerialNumbers=await PermissionQueries.HasPermissionAsync(db,user.UserId!.Value,"products.serial.view");
        foreach(var record in protectedReturns)
        {
            var receipt=JsonSerializer.Deserialize<DocumentDetails>(record.ReceiptJson)
                ?? throw new InvalidOperationException("Invalid purchase return archive");
            if(!viewSerialNumbers)
                receipt=receipt with{Lines=receipt.Lines.Select(x=>x with{SerialNumbers=null}).ToArray()};
            result.Add(new(record.Id,record.CreatedAtUtc,record.Number,record.Reason,receipt));
        }
        return result.OrderByDescending(x=>x.Date).ToArray();
    }
    public async Task<IReadOnlyList<LedgerRow>> AccountStatementAsync(Guid id){await RequireReadAsync("accounts.manage");var rows=await db.AccountEntries.AsNoTracking().Where(x=>x.AccountId==id).OrderBy(x=>x.EntryDateUtc).ThenBy(x=>x.CreatedAtUtc).ThenBy(x=>x.Id).ToListAsync(); decimal run=0; return rows.Select(x=>{run+=x.Amount;return new LedgerRow(BusinessPeriod.Local(x.EntryDateUtc),x.ReferenceId.ToString()[..8],"حركة حساب",x.Description??"",Math.Max(x.Amount,0),Math.Max(-x.Amount,0),run,null,null);}).ToList();}
    public async Task<IReadOnlyList<LedgerRow>> PartnerStatementAsync(bool supplier,Guid id)
    {
        await RequireReadAsync(supplier?"purchases.manage":"sales.manage");
        // Each row is signed towards what the partner owes us (customer) or what we owe the
        // partner (supplier): invoices and openings raise it, payments, returns and notes lower it.
        var rows=new List<(DateTime Date,string Number,string Type,string Description,decimal Raise,decimal Lower,Guid? DocumentId,string? Kind)>();
        var reversed=db.VoucherReversals.Select(r=>r.VoucherId);
        if(supplier)
        {
            if(!await db.Suppliers.AsNoTracking().AnyAsync(x=>x.Id==id))return [];
            foreach(var e in await db.OpeningBalancePostings.AsNoTracking().Where(x=>x.Kind=="Supplier"&&x.TargetId==id).ToListAsync())rows.Add(BuildSupplierOpeningStatementRow(e));
            foreach(var i in await db.PurchaseInvoices.AsNoTracking().Where(x=>x.SupplierId==id&&!x.IsDeleted).ToListAsync())
                rows.Add((i.InvoiceDateUtc,i.InvoiceNumber,"فاتورة شراء / Purchase invoice",i.SupplierInvoiceNumber??"",i.GrandTotal,i.GrandTotal-i.DueTotal,i.Id,"PurchaseInvoice"));
            foreach(var r in await db.PurchaseReturnRecords.AsNoTracking().Where(x=>db.PurchaseInvoices.Any(i=>i.Id==x.PurchaseInvoiceId&&i.SupplierId==id)).ToListAsync())
                rows.Add((r.CreatedAtUtc,r.Number,"مرتجع شراء / Purchase return",r.Reason,0m,r.DueReduction,r.Id,"PurchaseReturn"));
            foreach(var v in await db.Vouchers.AsNoTracking().Where(x=>x.SupplierId==id&&!x.IsVoided&&!reversed.Contains(x.Id)).ToListAsync())
                rows.Add((v.VoucherDateUtc,v.Number,v.Type==VoucherType.Payment?"سند دفع / Payment":"سند قبض / Receipt",v.Description,v.Type==VoucherType.Receipt?v.Amount:0m,v.Type==VoucherType.Payment?v.Amount:0m,v.Id,"Voucher"));
        }
        else
        {
            var customerExists=await db.Customers.AsNoTracking().AnyAsync(x=>x.Id==id);if(!customerExists)return [];
            foreach(var entry in await db.OpeningBalancePostings.AsNoTracking().Where(x=>x.Kind=="Customer"&&x.TargetId==id).ToListAsync())rows.Add(BuildCustomerOpeningStatementRow(entry));
            foreach(var i in await db.SalesInvoices.AsNoTracking().Where(x=>x.CustomerId==id&&x.Status!=SalesInvoiceStatus.Voided&&x.Status!=SalesInvoiceStatus.Held).ToListAsync())
                rows.Add((i.InvoiceDateUtc,i.InvoiceNumber,"فاتورة بيع / Sales invoice",i.Notes??"",i.GrandTotal,i.GrandTotal-i.DueTotal,i.Id,"SalesInvoice"));
            foreach(var c in await db.SalesCreditNotes.AsNoTracking().Where(x=>x.SalesInvoice.CustomerId==id).ToListAsync())
                rows.Add((c.CreatedAtUtc,c.Number,"إشعار دائن / Credit note",c.Reason,0m,c.DueReduction,c.Id,"SalesCreditNote"));
            foreach(var d in await db.SalesDebitNotes.AsNoTracking().Where(x=>db.SalesInvoices.Any(i=>i.Id==x.SalesInvoiceId&&i.CustomerId==id)).ToListAsync())
                rows.Add((d.CreatedAtUtc,d.Number,"إشعار مدين / Debit note",d.Reason,d.DueTotal,0m,d.Id,"SalesDebitNote"));
            foreach(var v in await db.Vouchers.AsNoTracking().Where(x=>x.CustomerId==id&&!x.IsVoided&&!reversed.Contains(x.Id)).ToListAsync())
                rows.Add((v.VoucherDateUtc,v.Number,v.Type==VoucherType.Receipt?"سند قبض / Receipt":"سند دفع / Payment",v.Description,v.Type==VoucherType.Payment?v.Amount:0m,v.Type==VoucherType.Receipt?v.Amount:0m,v.Id,"Voucher"));
        }
        decimal run=0;
        return rows.OrderBy(x=>x.Date).ThenBy(x=>x.Number).Select(x=>{run+=x.Raise-x.Lower;return new LedgerRow(BusinessPeriod.Local(x.Date),x.Number,x.Type,x.Description,supplier?x.Lower:x.Raise,supplier?x.Raise:x.Lower,run,x.DocumentId,x.Kind);}).ToList();
    }
    /// <summary>A customer opening raises what the customer owes; a negative one is an advance.</summary>
    private static (DateTime Date,string Number,string Type,string Description,decimal Raise,decimal Lower,Guid? DocumentId,string? Kind) BuildCustomerOpeningStatementRow(OpeningBalancePosting entry)
        =>(entry.EffectiveAtUtc,"OB-"+entry.Id.ToString("N")[..8],"رصيد افتتاحي / Opening balance",entry.Reason,Math.Max(entry.Amount,0),Math.Max(-entry.Amount,0),entry.Id,"OpeningBalancePosting");
    /// <summary>A supplier opening raises what we owe the supplier; a negative one is an advance paid.</summary>
    private static (DateTime Date,string Number,string Type,string Description,decimal Raise,decimal Lower,Guid? DocumentId,string? Kind) BuildSupplierOpeningStatementRow(OpeningBalancePosting e)
        =>(e.EffectiveAtUtc,"OB-"+e.Id.ToString("N")[..8],"رصيد افتتاحي / Opening balance",e.Reason,Math.Max(e.Amount,0),Math.Max(-e.Amount,0),e.Id,"OpeningBalancePosting");
    public async Task<IReadOnlyList<VoucherSearchItem>> SearchVoucherReferencesAsync(string term, CancellationToken ct = default)
    {
        term=term.Trim(); if(term.Length<3) return [];
        // Only vouchers the user may read are searched, by number, party, description or external
        // reference; a reversal matches by its own number or reason and shows the negated amount.
        var readable = await ReadableVouchersAsync();
        var vouchers = await readable.AsNoTracking()
            .Where(x=>x.Number.Contains(term)||(x.PartyName!=null&&x.PartyName.Contains(term))||x.Description.Contains(term)||(x.ExternalReference!=null&&x.ExternalReference.Contains(term))
                ||(x.Customer!=null&&x.Customer.Name.Contains(term))||(x.Supplier!=null&&x.Supplier.Name.Contains(term)))
            .OrderByDescending(x=>x.VoucherDateUtc).Take(50)
            .Select(x=>new VoucherSearchItem(x.Id,x.Number,x.VoucherDateUtc,x.Amount,x.ExternalReference)).ToListAsync(ct);
        var reversals = await db.VoucherReversals.AsNoTracking()
            .Where(r=>readable.Any(v=>v.Id==r.VoucherId)&&(r.Number.Contains(term)||r.Reason.Contains(term)))
            .OrderByDescending(r=>r.CreatedAtUtc).Take(50)
            .Select(r=>new VoucherSearchItem(r.Id,r.Number,r.CreatedAtUtc,-r.Voucher!.Amount,r.Voucher.Number)).ToListAsync(ct);
        return [.. vouchers.Concat(reversals).OrderByDescending(x=>x.DateUtc).Take(50)];
    }
#if DOCUMENT_SERVICE_V1
    // Earlier bodies of the members above (the voucher readers now live in DocumentService.VoucherDetails.cs and
    // .VoucherLookup.cs), written against invoice and ledger columns the model does not have; kept for reference.
    public async Task<IReadOnlyList<DocumentSummary>> SearchAsync(bool purchase, string search)
    {
        await RequireReadAsync(purchase ? "purchases.manage" : "sales.manage");
        static string key(string value) => value.Trim().ToLowerInvariant();
        string term = key(search);
        const decimal zero = 0m;
        if (purchase)
        {
            var query = from x in db.PurchaseInvoices.AsNoTracking() where term == ""
                        || x.Number.ToLower().StartsWith(term)
                        || (x.SupplierInvoiceNumber!=null && x.SupplierInvoiceNumber.ToLower().StartsWith(term))
                        || db.Suppliers.Any(s=>s.Id==x.SupplierId && s.Name.ToLower().StartsWith(term))
                        || db.Shifts.Any(s=>s.Id==x.ShiftId && s.Number.ToLower().StartsWith(term))
                        || db.CashBoxes.Any(c=>c.Id==x.CashBoxId && c.Name.ToLower().StartsWith(term))
                        || db.PurchaseInvoiceLines.Any(l=>l.InvoiceId==x.Id && (db.Products.Any(p=>p.Id==l.ProductId && (p.SearchName.StartsWith(term)||p.Code.ToLower().StartsWith(term)||(p.Barcode!=null && p.Barcode.ToLower().StartsWith(term)||p.Id.ToString().ToLower().StartsWith(term)))) || db.ProductSerials.Any(s=>s.InvoicePurchaseLineId==l.Id && s.Number.ToLower().StartsWith(term))))
                        select new {x,s=db.Suppliers.Where(a=>a.Id==x.SupplierId).Select(a=>a.Name).SingleOrDefault()??"-"};
            return await query.OrderByDescending(x=>x.x.InvoiceDate).Take(700).Select(x=>new DocumentSummary(x.x.Id,true,x.x.Number,x.x.InvoiceDate,x.s,x.x.TotalAmount,x.x.TotalAmount-x.x.PaidAmount,zero,x.x.SupplierInvoiceNumber)).ToArrayAsync();
        }
        var sales = from x in db.SalesInvoices.AsNoTracking() where term == ""
                    || x.Number.ToLower().StartsWith(term)
                    || db.Customers.Any(c=>c.Id==x.CustomerId && c.Name.ToLower().StartsWith(term))
                    || db.Shifts.Any(s=>s.Id==x.ShiftId && s.Number.ToLower().StartsWith(term))
                    || db.CashBoxes.Any(c=>c.Id==x.CashBoxId && c.Name.ToLower().StartsWith(term))
                    || db.SalesInvoiceLines.Any(l=>l.InvoiceId==x.Id && (db.Products.Any(p=>p.Id==l.ProductId && (p.SearchName.StartsWith(term)||p.Code.ToLower().StartsWith(term)||(p.Barcode!=null && p.Barcode.ToLower().StartsWith(term)||p.Id.ToString().ToLower().StartsWith(term)))) || db.ProductSerials.Any(s=>s.SalesInvoiceId==x.Id && s.SalesInvoiceLineId==l.Id && s.Number.ToLower().StartsWith(term))))
                    select new {x,n=db.Customers.Where(a=>a.Id==x.CustomerId).Select(a=>a.Name).SingleOrDefault()??"-"};
        return await sales.OrderByDescending(x=>x.x.InvoiceDate).Take(700).Select(x=>new DocumentSummary(x.x.Id,false,x.x.Number,x.x.InvoiceDate,x.n,x.x.TotalAmount,x.x.TotalAmount-x.x.PaidAmount,zero)).ToArrayAsync();
    }

    public async Task<DocumentDetails> GetAsync(bool purchase, Guid id)
    {
        await RequireReadAsync(purchase ? "purchases.manage" : "sales.manage");
        if (purchase)
        {
            var i = await db.PurchaseInvoices.SingleAsync(x=>x.Id==id);
            var party = await db.Suppliers.Where(x=>x.Id==i.SupplierId).Select(x=>x.Name).SingleOrDefaultAsync() ?? "-";
            var lines = from l in db.PurchaseInvoiceLines where l.InvoiceId==id join p in db.Products on l.ProductId equals p.Id select new DocumentLine(l.Id,p.Name,l.Quantity,l.UnitCost,l.Discount,l.TaxRate,l.Tax,l.Total){UnitSnapshot=p.DefaultUnitName,TracksSerialNumbers=p.TracksSerialNumbers,SerialNumbers=db.ProductSerials.Where(s=>s.InvoicePurchaseLineId==l.Id).OrderBy(s=>s.Number).Select(s=>s.Number).ToArray()};
            return new(new DocumentSummary(i.Id,true,i.Number,i.InvoiceDate,party,i.TotalAmount,i.TotalAmount-i.PaidAmount,0m, i.SupplierInvoiceNumber),await lines.ToArrayAsync(),i.Notes,i.Subtotal,i.DiscountAmount,i.TaxAmount, i.SupplierInvoiceNumber);
        }
        var s = await db.SalesInvoices.SingleAsync(x=>x.Id==id);
        var name = await db.Customers.Where(x=>x.Id==s.CustomerId).Select(x=>x.Name).SingleOrDefaultAsync() ?? "-";
        var sales = from l in db.SalesInvoiceLines where l.InvoiceId==id join p in db.Products on l.ProductId equals p.Id select new DocumentLine(l.Id,p.Name,l.Quantity,l.UnitPrice,l.Discount,l.TaxRate,l.Tax,l.Total){UnitSnapshot=p.DefaultUnitName,TracksSerialNumbers=p.TracksSerialNumbers,SerialNumbers=db.ProductSerials.Where(x=>x.SalesInvoiceId==id && x.SalesInvoiceLineId==l.Id).OrderBy(x=>x.Number).Select(x=>x.Number).ToArray()};
        return new(new DocumentSummary(s.Id,false,s.Number,s.InvoiceDate,name,s.TotalAmount,s.TotalAmount-s.PaidAmount,0m),await sales.ToArrayAsync(),s.Notes,s.Subtotal,s.DiscountAmount,s.TaxAmount);
    }

    public async Task<IReadOnlyList<LedgerRow>> PartnerStatementAsync(bool supplier,Guid id){await RequireReadAsync(supplier?"purchases.manage":"sales.manage");var account=supplier?await db.Suppliers.Where(x=>x.Id==id).Select(x=>x.AccountId).SingleAsync():await db.Customers.Where(x=>x.Id==id).Select(x=>x.AccountId).SingleAsync();var rows=await AccountStatementAsync(account);if(supplier){var entries=await db.OpeningBalancePostings.Where(x=>x.SupplierId==id).ToListAsync();foreach(var e in entries)if(rows.All(x=>!x.Number.Contains(e.Id.ToString()[..8]))&&await db.PurchaseInvoices.AnyAsync(x=>x.Number==$"OB-P-{e.Id:N}"&&x.Id==e.ReferenceId)){var row=BuildSupplierOpeningStatementRow(e) with{Balance=rows.Count==0?0:rows[^1].Balance+(e.SignedAmount>0?e.Amount:0)};rows=[.. rows,..new[]{row}];}}else{var customerExists=await db.Customers.AsNoTracking().AnyAsync(x=>x.Id==id);if(!customerExists)return [];var entries=await db.OpeningBalancePostings.Where(x=>x.CustomerId==id).ToListAsync();foreach(var entry in entries)if(rows.All(x=>!x.Number.Contains(entry.Id.ToString()[..8]))&&await db.SalesInvoices.AnyAsync(x=>x.Number==$"OB-S-{entry.Id:N}"&&x.Id==entry.ReferenceId)){var row=BuildCustomerOpeningStatementRow(entry) with{Balance=rows.Count==0?0:rows[^1].Balance+(entry.SignedAmount>0?entry.Amount:0)};rows=[.. rows,..new[]{row}];}}return rows;}

    public async Task<VoucherDetails?> GetVoucherAsync(Guid id)=>(await VouchersAsync()).Where(x=>x.Id==id).Select(x=>new VoucherDetails(x.Id,x.Number,x.Date,x.Kind,x.Type,x.Amount,x.PartyName,db.Accounts.Single(a=>a.Id==x.FromAccountId).Name,db.Accounts.Single(a=>a.Id==x.ToAccountId).Name,x.Reference,x.Notes)).SingleOrDefault();

    public async Task<VoucherDetails?> GetVoucherByNumberAsync(string number)=>(await VouchersAsync()).Where(x=>x.Number==number).Select(x=>new VoucherDetails(x.Id,x.Number,x.Date,x.Kind,x.Type,x.Amount,x.PartyName,db.Accounts.Single(a=>a.Id==x.FromAccountId).Name,db.Accounts.Single(a=>a.Id==x.ToAccountId).Name,x.Reference,x.Notes)).SingleOrDefault();

    public async Task<IReadOnlyList<VoucherSearchItem>> SearchVoucherReferencesAsync(string term, CancellationToken ct = default)
    {
        term=term.Trim(); if(term.Length<3) return [];
        var who = await db.Set<AppUser>().AsNoTracking().Where(x=>x.FullName.Contains(term)||x.Username.Contains(term)).Select(x=>(Guid?)x.Id).ToArrayAsync(ct);
        var trial = await db.JournalLines.Where(x=>x.SourceService=="TrialBalance"&&x.Description!.Contains(term)).Select(x => new
        {
            x.CreatedAtUtc,
            x.DebitAmount,
            x.CreditAmount,
            x.Description,
            BalanceSide = x.SourceDocumentType == "TrialBalanceOpening" ? (int?)x.SourceDocumentId : null
        }).OrderByDescending(x => x.CreatedAtUtc).Take(10).ToArrayAsync(ct);
        var legalEntity = await db.LegalEntities.AsNoTracking().Where(x=>x.PartyName.Contains(term)||x.ForeignPartyName!.Contains(term)).OrderByDescending(x=>x.CreatedAtUtc).Take(10).ToArrayAsync(ct);
        var cash = await db.AccountEntries.Where(x=>x.ReferenceType=="CashFlowStatementOpening"||((x.ReferenceType=="cashflow_forecast"||x.ReferenceType=="UnexpectedOutflow")&&(x.Description!.Contains(term)||(who.Length>0&&who.Contains(x.PostedById)))))
            .Select(x=>new{x.ReferenceType,x.ReferenceId,x.EntryDateUtc,x.Amount,x.Description,x.CreatedByName,x.PostedById}).OrderByDescending(x=>x.EntryDateUtc).Take(10).ToArrayAsync(ct);
        var stock = await db.InventoryOperations.AsNoTracking().Include(x=>x.Product).Where(x=>x.Reference!=null&&x.Reference.Contains(term)&&x.ReferenceId!=null&&(x.ReferenceType=="InventoryStocktake"||x.ReferenceType=="InventoryTransfer"))
            .Select(x=>new{x.ReferenceType,ReferenceId=x.ReferenceId!.Value,x.TimestampUtc,x.Product.Code,x.Product.Name,UserName=x.CreatedByName,x.PostedById}).Take(10).ToArrayAsync(ct);
        return [.. trial.Select(x=>{var create=x.BalanceSide!=null;return new VoucherSearchItem("TrialBalanceCorrection",create?"TrialBalanceCreate":"TrialBalanceOpening",create?int.MinValue:(int)x.CreditAmount,x.CreatedAtUtc,x.Description,"TB"+(int)x.DebitAmount,create?1:11);}),
        ..legalEntity.Select(x=>new VoucherSearchItem("LegalEntityStatement","LegalEntityClosing",((Guid)x.SourceDocumentId!).GetHashCode(),x.CreatedAtUtc,x.PartyName+" / "+x.ForeignPartyName,Enum.GetName(x.StatementKind)!,11)),
        ..cash.Select(x=>new VoucherSearchItem(x.ReferenceType=="CashFlowStatementOpening"?"CashFlowStatementOpening":x.ReferenceType=="UnexpectedOutflow"?"UnexpectedCashflowCorrection":"CashflowForecastCorrection",x.ReferenceType=="CashFlowStatementOpening"?"Opening":x.ReferenceType=="UnexpectedOutflow"?"Matched":"Adjustment",-(int)x.ReferenceId.GetHashCode(),x.EntryDateUtc,x.Description,$"{x.Amount} / {x.CreatedByName}",x.ReferenceType=="CashFlowStatementOpening"?1:11)),
        ..stock.Select(x=>new VoucherSearchItem("LockedInventoryTrace",x.ReferenceType=="InventoryStocktake"?"Stocktake":"Transfer",-x.ReferenceId.GetHashCode(),x.TimestampUtc,x.Code+" "+x.Name,x.UserName,x.PostedById==null?1:11))];
    }

    private async Task<IQueryable<Voucher>> ReadableVouchersAsync()
    {
        var query = db.Vouchers.AsNoTracking().Where(VoucherPolicy.IsListed);
        if (await PermissionQueries.HasPermissionAsync(db,user.UserId!.Value,"vouchers.manage")) return query;
        if (!user.HasPermission("vouchers.view")) throw new UnauthorizedAccessException("ليست لديك الصلاحية المطلوبة.");
        return query
            .Where(x=>x.CreatedById==user.UserId)
            .Where(x=>x.AuthorizationRequestId==null||db.ManagerApprovalAttempts.Any(a=>a.RequestId==x.AuthorizationRequestId&&a.AttemptedById==user.UserId&&((a.Action==ManagerApprovalAction.Approved&&(a.FailureCount==0||a.SecurityEpoch==user.SecurityEpoch))||a.Action==ManagerApprovalAction.Cancelled)));
    }
#endif
}
