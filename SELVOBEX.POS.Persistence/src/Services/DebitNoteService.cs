/*
 * Issues a debit note that raises the net value of chosen lines on a posted tax invoice, and
 * reverses one through a matching credit note. CreateAsync validates the input, prices each
 * increase with the source line's tax rate, and books payments, card fees, customer credit, sales
 * and VAT entries. It then writes either a Phase 1 archived receipt with a local QR code or a
 * Phase 2 sealed receipt, all in one serializable transaction. ReverseAsync reads that note back
 * through GetReceiptAsync, which checks the stored SHA-256 fingerprint first, and undoes every
 * posting with opposite amounts. Both operations are idempotent: repeating the same request
 * returns the stored result.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Debit notes without changing source sales or stock history.</summary>
public sealed class DebitNoteService : IDebitNoteService
{
    /// <summary>
    /// licenses and units are optional in the constructor and are stored with null-forgiving, so
    /// the license checks and the Phase 2 unit opening receive whatever was passed.
    /// </summary>
    private PosDbContext db; private ILicenseService licenses; private IFiscalUnitSource units;
    public DebitNoteService(PosDbContext db, ILicenseService? licenses = null, IFiscalUnitSource? units = null) { this.db = db; this.licenses = licenses!; this.units = units!; }

    /// <summary>
    /// Read-only projection of an invoice's lines to id, product name and tax rate, so a caller can
    /// choose which lines to raise.
    /// </summary>
    public async Task<IReadOnlyList<DebitSourceLine>> GetLinesAsync(Guid invoiceId, CancellationToken ct = default) =>
        await db.SalesInvoiceLines.AsNoTracking().Where(x => x.SalesInvoiceId == invoiceId)
            .Select(x => new DebitSourceLine(x.Id, x.ProductName, x.TaxRate)).ToListAsync(ct);
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes. It fingerprints requests for replay detection and
    /// checks stored receipts in GetReceiptAsync, so it must match the Convert.ToHexString format
    /// used when the fingerprints are saved.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Input checks and the replay check run before any posting; everything after the transaction
    /// opens either commits together or is rolled back.
    /// </summary>
    public async Task<DebitNoteResult> CreateAsync(DebitNoteInput input, Guid actorId, CancellationToken ct = default)
    {
        LicenseAccess.Require(licenses, true); await PermissionQueries.RequirePermissionAsync(db, actorId, "sales.debit", ct);
        // Each increase must be positive with at most two decimals: 10.005 fails because
        // decimal.Round gives 10.00. Each source line may appear once, and the reason must be
        // non-blank and at most 500 characters after trimming.
        if (input.RequestId == Guid.Empty || input.Lines.Count == 0 || input.Lines.Any(x => x.NetIncrease <= 0 || decimal.Round(x.NetIncrease, 2) != x.NetIncrease) || input.Lines.Select(x=>x.SourceLineId).Distinct().Count() != input.Lines.Count || string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Trim().Length > 500) throw new ArgumentException("حدد الأصناف ومبلغ الزيادة الصافي والسبب. / Select lines, positive net increases and a reason.");
        // A zero payment amount passes here but is skipped when posting; only defined payment
        // methods are accepted.
        if (input.Payments.Count == 0 || input.Payments.Any(x=>!Enum.IsDefined(x.Method) || x.Amount<0 || decimal.Round(x.Amount,2)!=x.Amount)) throw new ArgumentException("طرق دفع غير صحيحة. / Invalid payments.");
        // The hash covers the whole serialized input, so any change to lines, payments or reason
        // under the same RequestId is a conflict.
        string hash=Hash(JsonSerializer.Serialize(input));
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        IFiscalUnitSigner? fiscalUnit = null;
        // The catch rolls back and clears the change tracker, so modified balances on tracked
        // entities do not leak into a later SaveChanges on this context.
        try
        {
            // RequestId becomes the note's primary key. A stored note with the same hash and actor
            // returns its stored totals without posting again; anything else is rejected.
            var replay = await db.SalesDebitNotes.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==input.RequestId,ct); if(replay!=null){ if(replay.RequestHash!=hash||replay.CreatedById!=actorId) throw new ArgumentException("طلب مكرر ببيانات مختلفة. / Conflicting request."); return new DebitNoteResult(replay.Id,replay.Number,replay.GrandTotal,replay.PaidTotal,replay.DueTotal); }
            // The shift may be null here; RequireShiftAsync and CashForSaleAsync receive that null
            // and decide whether posting can continue without one.
            var shift = await db.CashShifts.SingleOrDefaultAsync(x=>x.UserId==actorId && x.Status==ShiftStatus.Open,ct);
            await CentralPostingGuard.RequireShiftAsync(db, actorId, shift, ct);
            var accountId = await EmployeeAccountAccess.CashForSaleAsync(db, actorId, shift, ct);
            // Only a posted invoice qualifies; SingleAsync throws when the id does not match one.
            var inv = await db.SalesInvoices.Include(x=>x.Lines).Include(x=>x.Customer).SingleAsync(x=>x.Id==input.InvoiceId && x.Status==SalesInvoiceStatus.Completed,ct);
            // Invoices with installment receivables are refused and must be corrected through the
            // installment return instead.
            if (await db.InstallmentReceivables.AnyAsync(x=>x.InvoiceId==inv.Id,ct)) throw new InvalidOperationException("استخدم مسار مرتجع التقسيط لتصحيح الفاتورة ومطابقة كشف المزود");
            // The source invoice must already carry fiscal data; that fiscal block is the template
            // for the note's own fiscal header.
            var original = await new SalesService(db).GetReceiptAsync(inv.Id,ct); var fiscal=original.Fiscal ?? throw new InvalidOperationException("هذا التصحيح للفواتير الضريبية المؤرشفة فقط. / This correction requires an archived tax invoice.");
            var settings = await db.AppSettings.AsNoTracking().ToDictionaryAsync(x=>x.Key,x=>x.Value,ct); var fiscalMode=settings.GetValueOrDefault("Fiscal.Mode");
            // Phase2 opens a signing unit for the invoice's fiscal type. Phase1 is allowed until
            // the configured integration date; a missing or unparsable date never blocks it. Any
            // other mode is refused.
            if(fiscalMode=="Phase2")fiscalUnit=FiscalPhaseTwo.OpenUnit(settings,units,fiscal.Type,true);
            else if(fiscalMode!="Phase1")throw new InvalidOperationException("فعّل الإصدار الضريبي أولًا. / Fiscal issuance is not enabled.");
            else{if(DateTime.TryParseExact(settings.GetValueOrDefault("Fiscal.IntegrationDueDate"),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var integration)&&BusinessPeriod.Local(DateTime.UtcNow).Date>=integration.Date)throw new InvalidOperationException("حل موعد الربط؛ أكمل المرحلة الثانية. / The integration deadline requires Phase 2.");}
            // The Phase 1 readiness check runs only when no signing unit was opened.
            if (fiscalUnit==null && !(await new FiscalService(db, licenses).GetReadinessAsync(ct)).PhaseOneReady) throw new InvalidOperationException("بيانات الإصدار الضريبي غير مكتملة. / Fiscal issuance data incomplete.");
            // Each adjustment becomes one receipt line with quantity 1 and unit price equal to the
            // increase. Tax is rounded away from zero: 10.00 at 15% gives 1.50 and a line total of
            // 11.50, while 0.05 at 15% (0.0075) gives 0.01.
            var lines=new List<ReceiptLine>(); foreach(var adjustment in input.Lines){ var sourceLine=inv.Lines.SingleOrDefault(x=>x.Id==adjustment.SourceLineId)??throw new ArgumentException("الصنف لا يخص الفاتورة. / Line belongs to a different invoice."); TaxPolicy.Validate(TaxPolicy.Resolve(sourceLine.TaxCategory,sourceLine.TaxRate,sourceLine.TaxReasonCode,sourceLine.TaxReasonText,false)); var lineTax=Math.Round(adjustment.NetIncrease*sourceLine.TaxRate/100,2,MidpointRounding.AwayFromZero); lines.Add(new ReceiptLine("تصحيح زيادة قيمة — "+sourceLine.ProductName,1,adjustment.NetIncrease,0,lineTax,adjustment.NetIncrease+lineTax,"Value increase — "+(sourceLine.ProductNameEn??sourceLine.ProductName),sourceLine.CategoryId,null,sourceLine.TaxRate,input.Reason.Trim(),sourceLine.TaxCategory,sourceLine.TaxReasonCode,sourceLine.TaxReasonText,sourceLine.UnitCode)); }
            // Payments must equal the grand total exactly. For example, increases of 10.00 and
            // 20.00 at 15% give net 30.00, tax 4.50 and grand 34.50.
            decimal net=lines.Sum(x=>x.UnitPrice),tax=lines.Sum(x=>x.Tax),grand=net+tax; if(input.Payments.Sum(x=>x.Amount)!=grand)throw new ArgumentException("طرق الدفع لا تساوي إجمالي الإشعار. / Payments do not match the note.");
            // Only CreditAccount payments become amount due. Credit needs an active, undeleted
            // customer on the invoice that is not the system cash customer.
            decimal due=input.Payments.Where(x=>x.Method==PaymentMethod.Credit).Sum(x=>x.Amount); if(due>0&&inv.Customer!=null&&await CashPartyGuard.IsCashAsync(db,true,inv.Customer,ct))throw new InvalidOperationException("العميل النقدي الافتراضي لا يقبل آجلًا جديدًا / The system cash customer cannot incur new credit"); if(due>0 && (inv.Customer==null||inv.Customer.IsDeleted||!inv.Customer.IsActive))throw new ArgumentException("اختر فاتورة لعميل فعال للزيادة الآجلة. / An active customer is required for credit.");
            // A credit limit of zero means no limit. Otherwise a balance of 900 plus 150 due
            // against a limit of 1000 gives 1050, which is refused.
            if(due>0&&inv.Customer!.CreditLimit>0&&inv.Customer.CurrentBalance+due>inv.Customer.CreditLimit)throw new InvalidOperationException("تجاوز الحد الائتماني للعميل. / Customer credit limit exceeded.");
            // PaidTotal is grand minus due. The DN- number comes from the shared sequence helper,
            // which sees deleted notes too because query filters are ignored.
            var note = new SalesDebitNote{Id=input.RequestId,SalesInvoiceId=inv.Id,CashShiftId=shift?.Id,Number=await SequentialDocumentNumbers.NextAsync(db,"SalesDebitNote","DN-",db.SalesDebitNotes.IgnoreQueryFilters().Select(n=>n.Number),ct),Reason=input.Reason.Trim(),RequestHash=hash,AdjustmentsJson=JsonSerializer.Serialize(input.Lines),NetTotal=net,TaxTotal=tax,GrandTotal=grand,PaidTotal=grand-due,DueTotal=due,PaymentsJson=JsonSerializer.Serialize(input.Payments),CreatedById=actorId};
            // Adds the amount, which may be negative, to a live account balance and records an
            // entry with the before and after balances. Entries reference the note id, which
            // already exists before the note is added to the context.
            async Task Credit(FinancialAccount account, decimal amount){ if(!account.IsActive||account.IsDeleted)throw new InvalidOperationException("الحساب غير فعال. / Account inactive."); decimal before=account.Balance; account.Balance+=amount; account.UpdatedById=actorId; db.AccountEntries.Add(new AccountEntry{AccountId=account.Id,Amount=amount,BalanceBefore=before,BalanceAfter=account.Balance,Type=FinancialEntryType.SalePayment,ReferenceType="SalesDebitNote",ReferenceId=note.Id,Description=note.Number+" — "+note.Reason,CreatedById=actorId}); await Task.CompletedTask; }
            // Each positive non-credit payment goes to the account resolved for its method, using
            // the cashier's account from CashForSaleAsync.
            foreach(var p in input.Payments.Where(x=>x.Amount>0 && x.Method!=PaymentMethod.Credit)){ var a=await SalesPaymentAccount.ResolveAsync(db,p.Method,accountId,ct,actorId); await Credit(a,p.Amount);}
            // Card fees are computed once on the combined BankTransfer total, not per payment.
            decimal cardTotal=input.Payments.Where(p=>p.Method==PaymentMethod.Transfer).Sum(p=>p.Amount); if(cardTotal>0){ var cardAccount=await SalesPaymentAccount.ResolveAsync(db,PaymentMethod.Transfer,accountId,ct,actorId); await CardFeePosting.ApplyAsync(db,"SalesDebitNote",note.Id,cardAccount.Id,note.CashShiftId,cardTotal,actorId,ct);}
            // Credit increases both the customer's running balance and receivable account 1201 by
            // the same amount.
            if(due>0){ inv.Customer!.CurrentBalance+=due; inv.Customer.UpdatedById=actorId; var ar=await db.FinancialAccounts.SingleAsync(x=>x.Number=="1201",ct); await Credit(ar,due);}
            // Sales 4101 and VAT-OUT receive the net and tax as negative amounts; ReverseAsync
            // later adds the same amounts back.
            var sales=await db.FinancialAccounts.SingleAsync(x=>x.Number=="4101",ct); await Credit(sales,-net); if(tax>0){ var vat=await db.FinancialAccounts.SingleAsync(x=>x.Number=="VAT-OUT",ct); await Credit(vat,-tax);}
            // The note gets a fresh UUID and an empty QR and supply date. In Phase 1 the QR is
            // encoded from the seller's Arabic name, VAT number, issue time, grand total and tax,
            // and the environment is cleared.
            var now = DateTime.UtcNow; fiscal=fiscal with{Uuid=Guid.NewGuid(),Seller=fiscalUnit==null?fiscal.Seller:FiscalPhaseTwo.Seller(fiscalUnit.Seller,settings),QrPayload="",SupplyDate=null}; if(fiscalUnit==null)fiscal=fiscal with{QrPayload=PhaseOneQr.Encode(fiscal.Seller.NameAr,fiscal.Seller.VatNumber,now,grand,tax),Environment=null};
            var cashier=await db.Users.Where(x=>x.Id==actorId).Select(x=>x.DisplayName).SingleAsync(ct);
            // In Phase 2 the stored receipt JSON is the sealed snapshot returned by SealAsync
            // rather than the plain serialization.
            var receipt=new SaleReceipt(note.Number,now,original.CustomerName,cashier,lines,net,0m,tax,grand,input.Payments,note.Reason,null,fiscal,"DebitNote",inv.InvoiceNumber,null,null); note.ReceiptJson=fiscalUnit==null?JsonSerializer.Serialize(receipt):(await FiscalPhaseTwo.SealAsync(db,fiscalUnit,receipt,inv.Id,null,actorId,ct,null,note.Id)).ReceiptSnapshotJson;
            // In Phase 1 the receipt is archived as a phase-one fiscal document with the next
            // FiscalCounter value. SingleAsync requires that counter row to exist already.
            if(fiscalUnit==null){var counter=await db.DocumentSequences.SingleAsync(x=>x.Name=="FiscalCounter",ct); db.FiscalDocuments.Add(new FiscalDocument{SalesInvoiceId=inv.Id,SalesDebitNoteId=note.Id,Uuid=fiscal.Uuid,DocumentNumber=note.Number,DocumentKind="DebitNote",InvoiceType=fiscal.Type,EgsId="Local-Phase1",InvoiceCounter=++counter.CurrentValue,State=FiscalSubmissionState.PhaseOneArchived,QrPayload=fiscal.QrPayload,SellerSnapshotJson=JsonSerializer.Serialize(fiscal.Seller),ReceiptSnapshotJson=note.ReceiptJson,SnapshotSha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(note.ReceiptJson))),CreatedById=actorId});}
            // The fingerprint is taken from the final receipt JSON, so GetReceiptAsync can recheck
            // it. SaveChanges must run before the commit.
            note.ReceiptSha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(note.ReceiptJson))); db.SalesDebitNotes.Add(note); await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
            return new DebitNoteResult(note.Id, note.Number, grand, note.PaidTotal, note.DueTotal);
        }
        catch { await tx.RollbackAsync(CancellationToken.None); db.ChangeTracker.Clear(); throw; }
        finally { fiscalUnit?.Dispose(); }
    }

    /// <summary>Reverses a debit note by adding a credit note for the original increase amount.</summary>
    public async Task<CreditNoteResult> ReverseAsync(Guid debitNoteId, string reason, Guid actorId, Guid? refundAccountId=null, CancellationToken ct = default)
    {
        // The settlement activation stays held until the method returns.
        using var activation = LicenseAccess.RequireSettlement(db, licenses, true);
        await PermissionQueries.RequirePermissionAsync(db,actorId,"sales.return",ct);
        if(string.IsNullOrWhiteSpace(reason)||reason.Trim().Length>500)throw new ArgumentException("اكتب سبب إرجاع التصحيح. / Enter the reversal reason.");
        await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);IFiscalUnitSigner? fiscalUnit=null;
        try{
            // A debit note can have only one credit note; a repeat call returns the existing one
            // without posting again.
            var existing=await db.SalesCreditNotes.AsNoTracking().SingleOrDefaultAsync(x=>x.SourceDebitNoteId==debitNoteId,ct); if(existing!=null)return new CreditNoteResult(existing.Id,existing.Number,existing.GrandTotal,existing.RefundTotal,existing.DueReduction);
            var debit=await db.SalesDebitNotes.Include(x=>x.SalesInvoice).ThenInclude(x=>x.Customer).SingleAsync(x=>x.Id==debitNoteId,ct);
            // Loading the receipt through GetReceiptAsync fails the reversal if the stored
            // snapshot no longer matches its fingerprint.
            var original=await GetReceiptAsync(debitNoteId,ct);
            // Unlike CreateAsync, a reversal always requires the actor's open shift, whose cash
            // account receives cash refunds.
            var shift=await db.CashShifts.SingleOrDefaultAsync(x=>x.UserId==actorId && x.Status==ShiftStatus.Open,ct)??throw new InvalidOperationException("افتح مناوبة أولًا. / Open a shift first.");
            await CentralPostingGuard.RequireShiftAsync(db,actorId,shift,ct);
            var s=await db.AppSettings.AsNoTracking().ToDictionaryAsync(x=>x.Key,x=>x.Value,ct);var fiscalMode=s.GetValueOrDefault("Fiscal.Mode");
            // When the debit receipt has no fiscal block, the unit is opened for the Standard
            // type.
            if(fiscalMode=="Phase2")fiscalUnit=FiscalPhaseTwo.OpenUnit(s,units,original.Fiscal?.Type??TaxInvoiceType.Standard,false);
            else if(fiscalMode!="Phase1")throw new InvalidOperationException("إعداد الفوترة غير مكتمل. / Fiscal issuance not configured.");
            else if(!(await new FiscalService(db, licenses).GetReadinessAsync(ct)).PhaseOneReady)throw new InvalidOperationException("أكمل بيانات المرحلة الأولى أو الربط عند حلول موعده. / Complete Phase 1 data or the required integration.");
            // The SalesCreditNote sequence row is created on first use, so numbers run,
            // and so on.
            var sequence=await db.DocumentSequences.SingleOrDefaultAsync(x=>x.Name=="SalesCreditNote",ct); if(sequence==null){sequence=new DocumentSequence{Name="SalesCreditNote"};db.DocumentSequences.Add(sequence);} long seq=++sequence.CurrentValue;
            // Totals are copied from the debit note: refund starts as its paid part and due
            // reduction as its credit part, and the refund step below may adjust both.
            var note=new SalesCreditNote{SalesInvoiceId=debit.SalesInvoiceId,SourceDebitNoteId=debit.Id,CashShiftId=shift.Id,Number="R-"+seq.ToString(CultureInfo.InvariantCulture),Reason=reason.Trim(),NetTotal=debit.NetTotal,TaxTotal=debit.TaxTotal,GrandTotal=debit.GrandTotal,RefundTotal=debit.PaidTotal,DueReduction=debit.DueTotal,CreatedById=actorId};
            // Zero amounts post nothing. A negative amount first passes
            // CashGuard.RequireAvailableAsync on that account, so refunds cannot run past what the
            // guard allows.
            async Task Credit(FinancialAccount account, decimal amount){ if(amount==0)return; if(!account.IsActive||account.IsDeleted)throw new InvalidOperationException("الحساب غير فعال. / Account inactive."); if(amount<0)await CashGuard.RequireAvailableAsync(db,account,-amount,ct); decimal before=account.Balance; account.Balance+=amount; account.UpdatedById=actorId; db.AccountEntries.Add(new AccountEntry{AccountId=account.Id,Type=FinancialEntryType.SalePayment,Amount=amount,BalanceBefore=before,BalanceAfter=account.Balance,ReferenceType="SalesCreditNote",ReferenceId=note.Id,Description=note.Number+" — "+note.Reason,CreatedById=actorId}); await Task.CompletedTask; }
            // Tax rates are read again from the invoice lines; indexing throws if a source line is
            // no longer found.
            var adjustments=JsonSerializer.Deserialize<List<DebitAdjustment>>(debit.AdjustmentsJson)!;var ids=adjustments.Select(x=>x.SourceLineId).ToList();var taxes=await db.SalesInvoiceLines.Where(x=>ids.Contains(x.Id)).ToDictionaryAsync(x=>x.Id,ct);
            // Uses the same rounding as CreateAsync, so each line's tax matches the original while
            // the rate is unchanged.
            foreach(var a in adjustments)note.Lines.Add(new SalesCreditNoteLine{SourceLineId=a.SourceLineId,Quantity=0,NetAmount=a.NetIncrease,TaxAmount=Math.Round(a.NetIncrease*taxes[a.SourceLineId].TaxRate/100,2,MidpointRounding.AwayFromZero),CreatedById=actorId});
            var payments=JsonSerializer.Deserialize<List<SalePaymentInput>>(debit.PaymentsJson)!.Where(x=>x.Method!=PaymentMethod.Credit&&x.Amount>0).ToList();
            // Cash is refunded from the current shift's account. BankTransfer and any other
            // method, treated as Safe, go back to the first account of that type that received a
            // positive entry from this debit note.
            foreach(var p in payments){var type=p.Method==PaymentMethod.Cash?AccountType.Cash:p.Method==PaymentMethod.Transfer?AccountType.Bank:AccountType.Cash;var account=type==AccountType.Cash?shift.AccountId:await db.AccountEntries.Where(x=>x.ReferenceType=="SalesDebitNote"&&x.ReferenceId==debit.Id&&x.Amount>0&&x.Account.Type==type).Select(x=>x.AccountId).FirstAsync(ct);var a=await db.FinancialAccounts.SingleAsync(x=>x.Id==account,ct);await Credit(a,-p.Amount);} 
            // If the customer has already paid part of the credit, only the remaining balance is
            // reduced and the rest is refunded. For example, due 200 with a balance of 50 gives a
            // reduction of 50 and a refund of 150, which needs an active cash, bank or safe
            // account; a negative balance counts as 0.
            if(debit.DueTotal>0){var customer=debit.SalesInvoice.Customer??throw new InvalidOperationException("Customer missing");decimal dueReduction=Math.Min(debit.DueTotal,Math.Max(0,customer.CurrentBalance));var refund=debit.DueTotal-dueReduction;if(refund>0){Guid chosen=refundAccountId??throw new InvalidOperationException($"سدد العميل {refund:N2} من هذا التصحيح؛ اختر حساب رد لإعادة المبلغ. / The customer already paid {refund:N2} of this increase; choose a refund account.");var refundAccount=await db.FinancialAccounts.SingleOrDefaultAsync(x=>x.Id==chosen && x.IsActive && !x.IsDeleted && (x.Type==AccountType.Cash||x.Type==AccountType.Bank||x.Type==AccountType.Cash),ct)??throw new InvalidOperationException("حساب الرد غير متاح. / Refund account is unavailable.");await Credit(refundAccount,-refund);payments.Add(new SalePaymentInput(refundAccount.Type==AccountType.Cash?PaymentMethod.Cash:refundAccount.Type==AccountType.Bank?PaymentMethod.Transfer:PaymentMethod.Cash,refund));note.RefundTotal+=refund;note.DueReduction=dueReduction;}customer.CurrentBalance-=dueReduction;customer.UpdatedById=actorId;var ar=await db.FinancialAccounts.SingleAsync(x=>x.Number=="1201",ct);await Credit(ar,-dueReduction);} 
            // Adds back the net to sales and the tax to VAT-OUT, undoing the negative postings
            // from CreateAsync.
            var sales=await db.FinancialAccounts.SingleAsync(x=>x.Number=="4101",ct);await Credit(sales,debit.NetTotal);if(debit.TaxTotal>0){var vat=await db.FinancialAccounts.SingleAsync(x=>x.Number=="VAT-OUT",ct);await Credit(vat,debit.TaxTotal);}
            // The stored refund payments include any extra refund added for credit the customer
            // has already paid.
            note.RefundPaymentsJson=JsonSerializer.Serialize(payments);
            // Starts from the debit note's receipt, so its lines and totals carry over. It gets a
            // new UUID, and in Phase 1 a QR built from the debit note's grand total and tax.
            var now=DateTime.UtcNow;var receipt=original with{Fiscal=original.Fiscal! with{Uuid=Guid.NewGuid(),Seller=fiscalUnit==null?original.Fiscal.Seller:FiscalPhaseTwo.Seller(fiscalUnit.Seller,s),QrPayload="",SupplyDate=null}};if(fiscalUnit==null)receipt=receipt with{Fiscal=receipt.Fiscal! with{Environment=null,QrPayload=PhaseOneQr.Encode(receipt.Fiscal.Seller.NameAr,receipt.Fiscal.Seller.VatNumber,now,debit.GrandTotal,debit.TaxTotal)}};var cashier=await db.Users.Where(x=>x.Id==actorId).Select(x=>x.DisplayName).SingleAsync(ct);
            // OriginalInvoiceNumber takes the debit receipt's number, so the credit note refers to
            // the DN- note rather than the sales invoice.
            receipt=receipt with{CashierName=cashier,DocumentKind="CreditNote",InvoiceNumber=note.Number,InvoiceDateUtc=now,OriginalInvoiceNumber=original.InvoiceNumber,Notes=reason.Trim(),Fiscal=receipt.Fiscal,Payments=payments};note.ReceiptJson=fiscalUnit==null?JsonSerializer.Serialize(receipt):(await FiscalPhaseTwo.SealAsync(db,fiscalUnit,receipt,debit.SalesInvoiceId,note.Id,actorId,ct)).ReceiptSnapshotJson;
            // In Phase 1 the fiscal counter row is created if missing, and the archive entry is
            // marked with environment Phase1.
            if(fiscalUnit==null){var counter=await db.DocumentSequences.SingleOrDefaultAsync(x=>x.Name=="FiscalCounter",ct); if(counter==null){counter=new DocumentSequence{Name="FiscalCounter"};db.DocumentSequences.Add(counter);} db.FiscalDocuments.Add(new FiscalDocument{SalesInvoiceId=debit.SalesInvoiceId,SalesCreditNoteId=note.Id,Uuid=receipt.Fiscal!.Uuid,DocumentNumber=note.Number,DocumentKind="CreditNote",InvoiceType=receipt.Fiscal.Type,EgsId="Local-Phase1",Environment="Phase1",InvoiceCounter=++counter.CurrentValue,State=FiscalSubmissionState.PhaseOneArchived,QrPayload=receipt.Fiscal.QrPayload,SellerSnapshotJson=JsonSerializer.Serialize(receipt.Fiscal.Seller),ReceiptSnapshotJson=note.ReceiptJson,SnapshotSha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(note.ReceiptJson))),CreatedById=actorId});}
            db.SalesCreditNotes.Add(note);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return new CreditNoteResult(note.Id,note.Number,note.GrandTotal,note.RefundTotal,note.DueReduction);
        }catch{await tx.RollbackAsync(CancellationToken.None);db.ChangeTracker.Clear();throw;}
        finally{fiscalUnit?.Dispose();}
    }
    /// <summary>
    /// Prefers the archived fiscal document with the highest counter, otherwise the note's own
    /// receipt JSON. The fingerprint is checked against whichever source was chosen before the
    /// receipt is deserialized.
    /// </summary>
    public async Task<SaleReceipt> GetReceiptAsync(Guid id, CancellationToken ct=default){
        var archive=await db.FiscalDocuments.AsNoTracking().Where(x=>x.SalesDebitNoteId==id).OrderByDescending(x=>x.InvoiceCounter).FirstOrDefaultAsync(ct);
        var note=await db.SalesDebitNotes.AsNoTracking().SingleAsync(x=>x.Id==id,ct);
        var snapshot=archive?.ReceiptSnapshotJson??note.ReceiptJson;
        if(Hash(snapshot)!=(archive?.SnapshotSha256??note.ReceiptSha256))throw new InvalidOperationException("بصمة الإشعار غير صحيحة. / Note integrity failed.");
        // Archived snapshots are merged with their archive record through WithClearance; a note
        // without an archive returns its receipt unchanged.
        var receipt=JsonSerializer.Deserialize<SaleReceipt>(snapshot)??throw new InvalidOperationException("Invalid note archive"); return archive==null?receipt:SalesService.WithClearance(receipt,archive);}
}
