/*
 * Reverses an account transfer by posting a mirror transfer with the accounts swapped, then
 * records a link between the original and the reversal. The public reversal and the internal
 * cancel-for-edit path share one core that differs only in the permissions it checks and the
 * finance method that posts the mirror. All checks and writes run inside one atomic transaction
 * that is rolled back, with tracked entities cleared, on any failure.
 */
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Reports over receipt/payment/expense vouchers.</summary>
public sealed partial class VoucherRegisterService(PosDbContext db) : IVoucherRegister
{
    public Task<string> ReverseTransferAsync(Guid id, string reason, Guid actor, CancellationToken ct = default)
        => ReverseTransferCoreAsync(id, reason, actor, ct);

    /// <summary>Cancel-only edit: requires <c>transfers.edit</c> instead of <c>transfers.create</c>/<c>vouchers.reverse</c>.</summary>
    internal Task<string> CancelTransferForEditAsync(Guid id, string reason, Guid actor, CancellationToken ct)
        => ReverseTransferCoreAsync(id, reason, actor, ct, editing: true);

    private async Task<string> ReverseTransferCoreAsync(Guid id, string reason, Guid actor, CancellationToken ct, bool editing = false)
    {
        // Editing needs only transfers.edit; a plain reversal needs both transfers.create and
        // vouchers.reverse.
        if (editing) await PermissionQueries.RequirePermissionAsync(db, actor, "transfers.edit", ct);
        else { await PermissionQueries.RequirePermissionAsync(db, actor, "transfers.create", ct); await PermissionQueries.RequirePermissionAsync(db, actor, "vouchers.reverse", ct); }
        reason = reason.Trim();
        // The trimmed reason must be 3 to 500 characters with no control characters, so it stays
        // on one line; for example, "  ok  " trims to "ok" (length 2) and is rejected.
        if (reason.Length is < 3 or > 500 || reason.Any(char.IsControl)) throw new ArgumentException("اكتب سببًا واضحًا في سطر واحد / Enter a clear single-line reason");
        // Refuses to start while other tracked edits exist, because the save below would commit
        // them and a rollback would clear them.
        if (db.ChangeTracker.HasChanges()) throw new InvalidOperationException("Save pending changes first");
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
    {
        // Checking both columns blocks a second reversal and also the reversal of a reversal.
        if (await db.TransferReversals.AnyAsync(r => r.TransferId == id || r.ReversingTransferId == id, ct)) throw new InvalidOperationException("التحويل معكوس أو هو مستند عكس؛ لا يُعكس مرتين / Transfer already reversed or is a reversal document");
        if (await db.ShiftCardSweeps.AnyAsync(s => s.TransferId == id, ct)) throw new InvalidOperationException("تجميع الشبكة الآلي لا يعكس كسند تحويل؛ استخدم تسوية المدير الموثقة / Automatic card sweeps require a documented manager settlement");
        var orig = await db.AccountTransfers.AsNoTracking().SingleAsync(t => t.Id == id, ct);
        // From and To are swapped so the same amount flows back.
        var req = new TransferInput(orig.ToAccountId, orig.FromAccountId, orig.Amount, $"عكس / Reversal {orig.Number}: {reason}");
        var finance = new FinanceService(db, null);
        string number = editing ? await finance.CreateEditedTransferAsync(req, actor, ct)
            : await finance.TransferAsync(req, actor, ct);
        // Finds the new transfer by the number that was returned; SingleAsync throws unless
        // exactly one transfer has that number.
        var reversing = await db.AccountTransfers.SingleAsync(t => t.Number == number, ct);
        db.TransferReversals.Add(new TransferReversal { TransferId = id, ReversingTransferId = reversing.Id, Reason = reason, CreatedById = actor });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return number;
    }
    catch { await tx.RollbackAsync(CancellationToken.None); db.ChangeTracker.Clear(); throw; }
    }
}
