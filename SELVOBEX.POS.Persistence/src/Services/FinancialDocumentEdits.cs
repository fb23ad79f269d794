/*
 * Lets an authorized user change the amount of a receipt or payment voucher, or of an account
 * transfer, by cancelling the original and issuing a replacement inside one atomic write. Each
 * edit first checks permissions and input, then re-checks eligibility inside the transaction, and
 * compares the stored amount with the one the caller saw. Voucher edits spread the original's
 * active settlement allocations over the new amount. Transfer edits also require an intact
 * two-entry ledger with no live bank match. Every edit ends with one audit save, then the
 * transaction is committed or rolled back.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
namespace SELVOBEX.POS.Persistence.Services;
public sealed class FinancialDocumentEdits:SELVOBEX.POS.Application.Finance.IFinancialDocumentEdits{
PosDbContext db;SELVOBEX.POS.Application.Abstractions.ICurrentUser cur;
public FinancialDocumentEdits(PosDbContext db,SELVOBEX.POS.Application.Abstractions.ICurrentUser current){this.db=db;cur=current;}
/// <summary>
/// Checks both the in-memory current user, which must be the same person as actor and hold the
/// permission, and the stored permissions through PermissionQueries; either failure throws.
/// Transfers need "transfers.edit" and vouchers need "vouchers.edit".
/// </summary>
async Task Require(Guid actor,bool transfer,CancellationToken ct){string p=transfer?"transfers.edit":"vouchers.edit";if(cur.UserId!=actor||!cur.HasPermission(p))throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل المبلغ / Amount edit permission required");await PermissionQueries.RequirePermissionAsync(db,actor,p,ct);}
/// <summary>
/// True when the creator has a closed shift whose open-to-close window contains the document date,
/// which puts the document inside a saved closing.
/// </summary>
Task<bool> Closed(Guid? creator,DateTime date,CancellationToken ct)=>db.CashShifts.AnyAsync(s=>s.UserId==creator&&s.Status==SELVOBEX.POS.Domain.Shifts.ShiftStatus.Closed&&s.OpenedAtUtc<=date&&s.ClosedAtUtc>=date,ct);
public async Task<bool> CanEditVoucherAsync(Guid id,Guid actor,CancellationToken ct=default){
await Require(actor,false,ct);
var v=await db.Vouchers.AsNoTracking().SingleAsync(x=>x.Id==id,ct);
// Editable only if the voucher has no reversal, and no invoice
// payment refers to it by number, by id or by cancel reference. It also needs at least one
// unreversed allocation and no reversing allocation, its creator's shift for that date must not be
// closed, it must have a counter account, and it must be a Receipt or Payment.
return !await db.VoucherReversals.AnyAsync(x=>x.VoucherId==id,ct)&&await db.SalesPayments.AllAsync(x=>x.Reference!="Voucher:"+v.Number,ct)&&await db.SalesPayments.AllAsync(x=>x.Reference!=id.ToString(),ct)&&await db.SalesPayments.AllAsync(x=>x.Reference!="VoucherCancel:"+id,ct)&&await db.SettlementAllocations.AnyAsync(x=>x.VoucherId==id&&!x.ReversesId.HasValue,ct)&&!await db.SettlementAllocations.AnyAsync(x=>x.VoucherId==id&&x.ReversesId!=null,ct)&&!await Closed(v.CreatedById,v.VoucherDateUtc,ct)&&v.CounterAccountId!=null&&(v.Type==SELVOBEX.POS.Domain.Finance.VoucherType.Receipt||v.Type==SELVOBEX.POS.Domain.Finance.VoucherType.Payment);
}
public async Task<bool> CanEditTransferAsync(Guid id,Guid actor,CancellationToken ct=default)
{
await Require(actor,true,ct);
var t=await db.AccountTransfers.AsNoTracking().SingleAsync(x=>x.Id==id,ct);
// Editable only if the transfer is in no reversal pair, is not an automatic shift card sweep, and
// its creator's shift for that date is not closed.
return !await db.TransferReversals.AnyAsync(x=>x.TransferId==id||x.ReversingTransferId==id,ct)&&!await db.ShiftCardSweeps.AnyAsync(x=>x.TransferId==id,ct)&&!await Closed(t.CreatedById,t.TransferDateUtc,ct);
}
/// <summary>
/// The amount must be positive, differ from the current amount and have at most two decimals. For
/// example, 12.345 rounds to 12.34, which differs from the input, so it is rejected. The reason is
/// trimmed by the caller and must be 3–500 characters with no control characters.
/// </summary>
static void Validate(decimal expected,decimal amount,string reason){if(amount<=0||amount==expected||decimal.Round(amount,2)!=amount)throw new ArgumentException("أدخل مبلغًا جديدًا موجبًا بمنزلتين عشريتين كحد أقصى / Enter a different positive amount with at most two decimal places");if(reason.Length<3||reason.Length>500||reason.Any(char.IsControl))throw new ArgumentException("اكتب سببًا واضحًا من 3 إلى 500 حرف / Enter a clear reason of 3–500 characters");}
/// <summary>
/// The ledger must hold exactly two entries for this transfer: -amount on the source account and
/// +amount on the destination. All reconciliation events are loaded so that events undone by a
/// later event can be excluded.
/// </summary>
async Task UnmatchedTransfer(Guid id,decimal amount,Guid from,Guid to,CancellationToken ct){var ledger=await db.AccountEntries.AsNoTracking().Where(e=>e.ReferenceType=="AccountTransfer"&&e.ReferenceId==id).ToListAsync(ct);if(ledger.Count!=2||ledger.Count(e=>e.AccountId==from&&e.Amount==-amount)!=1||ledger.Count(e=>e.AccountId==to&&e.Amount==amount)!=1)throw new InvalidOperationException("قيود التحويل غير مكتملة / Incomplete transfer ledger");var ids=ledger.Select(e=>e.Id).ToHashSet();var events=await db.BankReconciliationEvents.AsNoTracking().ToListAsync(ct);var undone=events.Where(x=>x.ReversesId!=null).Select(x=>x.ReversesId!.Value).ToHashSet();
 // Any live Match or Opening event whose JSON entry-id list contains either ledger entry blocks
 // the edit. A null list counts as empty.
 if(events.Where(x=>!undone.Contains(x.Id)&&(x.Action=="Match"||x.Action=="Opening")).Any(x=>(System.Text.Json.JsonSerializer.Deserialize<Guid[]>(x.EntryIdsJson)??[]).Any(ids.Contains)))
throw new InvalidOperationException("التحويل مرتبط بمطابقة بنكية؛ ألغ المطابقة بالصلاحية أولًا / Undo the bank match before editing");
}
async Task Audit(Guid actor,string kind,Guid id,string number,decimal before,decimal after,string reason,string cancelled,string replacement,CancellationToken ct){db.AuditLogs.Add(new SELVOBEX.POS.Domain.Auditing.AuditLog{UserId=actor,CreatedById=actor,Action="FinancialDocumentEdit",EntityName=kind,EntityId=id.ToString(),
OldValuesJson=System.Text.Json.JsonSerializer.Serialize(new{Number=number,Amount=before}),NewValuesJson=System.Text.Json.JsonSerializer.Serialize(new{Amount=after,Reason=reason,Cancellation=cancelled,Replacement=replacement}),DeviceName=db.OperationSource?.TerminalName??Environment.MachineName});
 // This is the only SaveChangesAsync in the file, so the cancellation, replacement, allocations
 // and audit rows are saved together before the caller commits.
 EmployeeActivity.Add(db,actor,"FinancialEdit",number,$"{kind}: {before:N2} → {after:N2} | {reason} | إلغاء {cancelled} | البديل {replacement}");await db.SaveChangesAsync(ct);}
/// <summary>
/// Pending tracked changes are refused because the audit save would write them into this
/// transaction. Eligibility and expected amount are checked again inside the transaction to catch
/// concurrent edits. Active allocations are those that are neither reversals nor reversed by
/// another row, ordered oldest first with Id as tie-break.
/// </summary>
public async Task<string> EditVoucherAsync(Guid id,decimal expectedAmount,decimal amount,string reason,Guid actor,CancellationToken ct=default){await Require(actor,false,ct);reason=(reason??"").Trim();Validate(expectedAmount,amount,reason);if(db.ChangeTracker.HasChanges())throw new InvalidOperationException("احفظ التغييرات الأخرى أولًا / Save pending changes first");await using var tx=await AtomicWrite.BeginAtomicAsync(db,ct);try{if(!await CanEditVoucherAsync(id,actor,ct))throw new InvalidOperationException("السند ملغى أو تسوية أو ضمن إقفال محفوظ؛ استخدم التصحيح المرتبط بالإقفال / This voucher is cancelled, a settlement, or covered by a saved closing");var original=await db.Vouchers.AsNoTracking().SingleAsync(x=>x.Id==id,ct);if(original.Amount!=expectedAmount)throw new InvalidOperationException("تغير المستند؛ حدّثه قبل التعديل / Refresh the changed document");var allocations=await db.SettlementAllocations.AsNoTracking().Where(x=>x.VoucherId==id).ToListAsync(ct);var active=allocations.Where(x=>!x.ReversesId.HasValue&&!allocations.Any(r=>r.ReversesId==x.Id)).OrderBy(x=>x.CreatedAtUtc).ThenBy(x=>x.Id).ToArray();
 // The last argument tells the replacement whether allocations will be carried over.
 var cancelled=await new VoucherCorrectionService(db,cur).CancelForEditAsync(id,reason,actor,ct);var replacement=await new FinanceService(db,cur).CreateEditedVoucherAsync(new(original.Type,original.AccountId,original.CounterAccountId!.Value,amount,original.PartyName,original.Description,original.ExternalReference,original.CustomerId,original.SupplierId,active.Length!=0),actor,ct);
 // Fills the oldest active allocations first. With allocations of 300 and 200, a new amount of 400
 // gives 300 and then 100. A new amount of 600 gives 300 and 200, and the extra 100 stays
 // unallocated.
 if(active.Length!=0){var v=await db.Vouchers.SingleAsync(x=>x.Number==replacement,ct);decimal left=amount;foreach(var a in active){decimal part=Math.Min(left,a.Amount);if(part<=0)break;db.SettlementAllocations.Add(new SELVOBEX.POS.Domain.Finance.SettlementAllocation{Purchase=a.Purchase,InvoiceId=a.InvoiceId,VoucherId=v.Id,Amount=part,Reason="تعديل "+original.Number+": "+reason,CreatedById=actor});left-=part;}}
 // Rollback uses CancellationToken.None so it still runs after cancellation. Clearing the tracker
 // drops the rows added here.
 await Audit(actor,"Voucher",id,original.Number,original.Amount,amount,reason,cancelled,replacement,ct);await tx.CommitAsync(ct);return replacement;}catch{await tx.RollbackAsync(CancellationToken.None);db.ChangeTracker.Clear();throw;}}
/// <summary>
/// Bank-match and ledger checks use the stored amount, after the optimistic amount comparison.
/// </summary>
public async Task<string> EditTransferAsync(Guid id,decimal expectedAmount,decimal amount,string reason,Guid actor,CancellationToken ct=default){await Require(actor,true,ct);reason=(reason??"").Trim();Validate(expectedAmount,amount,reason);if(db.ChangeTracker.HasChanges())throw new InvalidOperationException("احفظ التغييرات الأخرى أولًا / Save pending changes first");await using var tx=await AtomicWrite.BeginAtomicAsync(db,ct);try{if(!await CanEditTransferAsync(id,actor,ct))throw new InvalidOperationException("التحويل ملغى أو تجميع آلي أو ضمن إقفال محفوظ / Transfer is cancelled, an automatic sweep, or covered by a saved closing");var original=await db.AccountTransfers.AsNoTracking().SingleAsync(x=>x.Id==id,ct);if(original.Amount!=expectedAmount)throw new InvalidOperationException("تغير المستند؛ حدّثه قبل التعديل / Refresh the changed document");await UnmatchedTransfer(id,original.Amount,original.FromAccountId,original.ToAccountId,ct);
 var cancelled=await new VoucherRegisterService(db).CancelTransferForEditAsync(id,reason,actor,ct);var replacement=await new FinanceService(db,cur).CreateEditedTransferAsync(new(original.FromAccountId,original.ToAccountId,amount,original.Notes),actor,ct);await Audit(actor,"Transfer",id,original.Number,original.Amount,amount,reason,cancelled,replacement,ct);await tx.CommitAsync(ct);return replacement;}catch{await tx.RollbackAsync(CancellationToken.None);db.ChangeTracker.Clear();throw;}}
}
