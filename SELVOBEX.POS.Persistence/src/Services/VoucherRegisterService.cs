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
using SELVOBEX.POS.Application.Reports;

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

    // The voucher register search: receipt, payment and expense vouchers plus account transfers in a
    // local-date window, one page of 100 rows, newest first. Kind "" or "All" lists every kind, a
    // VoucherType name lists that voucher kind and "Transfer" lists transfers only. A voucher that has
    // a reversal, or a transfer that was reversed, reads as Reversed and cannot be reversed again; the
    // mirror transfer of a reversal is marked as a correction carrying the original's number.
    private const int RegisterPageSize = 100;

    public async Task<VoucherRegisterPage> SearchAsync(VoucherRegisterFilter filter, Guid actor,
        CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "vouchers.view", ct);
        if (filter.ThroughLocalDate.Date < filter.FromLocalDate.Date)
            throw new ArgumentException("تاريخ النهاية قبل البداية / The end date is before the start date");
        var from = BusinessPeriod.Utc(filter.FromLocalDate.Date);
        var to = BusinessPeriod.Utc(filter.ThroughLocalDate.Date.AddDays(1));
        var kind = string.IsNullOrWhiteSpace(filter.Kind) || filter.Kind == "All" ? null : filter.Kind.Trim();
        var search = filter.Search?.Trim() ?? "";
        var accounts = await db.FinancialAccounts.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var users = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        string Account(Guid? id) => id is { } value ? accounts.GetValueOrDefault(value, "—") : "—";
        string User(Guid? id) => id is { } value ? users.GetValueOrDefault(value, "—") : "—";
        var rows = new List<VoucherRegisterRow>();

        if (kind is null || Enum.TryParse<Domain.Finance.VoucherType>(kind, out _))
        {
            var vouchers = await db.Vouchers.AsNoTracking().Include(x => x.Customer).Include(x => x.Supplier)
                .Where(x => x.VoucherDateUtc >= from && x.VoucherDateUtc < to).ToListAsync(ct);
            if (kind is not null) vouchers = vouchers.Where(x => x.Type.ToString() == kind).ToList();
            var ids = vouchers.Select(x => x.Id).ToList();
            var reversed = (await db.VoucherReversals.AsNoTracking().Where(x => ids.Contains(x.VoucherId))
                .Select(x => x.VoucherId).ToListAsync(ct)).ToHashSet();
            rows.AddRange(vouchers.Select(x => new VoucherRegisterRow(x.Id, x.Type.ToString(), x.Number,
                BusinessPeriod.Local(x.VoucherDateUtc), Account(x.AccountId), Account(x.CounterAccountId),
                x.PartyName ?? x.Customer?.Name ?? x.Supplier?.Name ?? "", User(x.CreatedById), x.Amount,
                x.IsVoided || reversed.Contains(x.Id), x.Description,
                CanReverse: !x.IsVoided && !reversed.Contains(x.Id))));
        }
        if (kind is null || kind == "Transfer")
        {
            var transfers = await db.AccountTransfers.AsNoTracking()
                .Where(x => x.TransferDateUtc >= from && x.TransferDateUtc < to).ToListAsync(ct);
            var ids = transfers.Select(x => x.Id).ToList();
            var links = await db.TransferReversals.AsNoTracking()
                .Where(x => ids.Contains(x.TransferId) || ids.Contains(x.ReversingTransferId)).ToListAsync(ct);
            var originalIds = links.Select(x => x.TransferId).ToList();
            var originals = await db.AccountTransfers.AsNoTracking().Where(x => originalIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.Number, ct);
            foreach (var x in transfers)
            {
                var reversedBy = links.FirstOrDefault(l => l.TransferId == x.Id);
                var reverses = links.FirstOrDefault(l => l.ReversingTransferId == x.Id);
                rows.Add(new VoucherRegisterRow(x.Id, "Transfer", x.Number, BusinessPeriod.Local(x.TransferDateUtc),
                    Account(x.FromAccountId), Account(x.ToAccountId), "", User(x.CreatedById), x.Amount,
                    reversedBy is not null, x.Notes ?? "", IsCorrection: reverses is not null,
                    LinkedNumber: reverses is not null ? originals.GetValueOrDefault(reverses.TransferId, "") : "",
                    CanReverse: reversedBy is null && reverses is null));
            }
        }
        // The search matches number, accounts, party, description and user, ignoring case.
        if (search.Length > 0)
            rows = rows.Where(x => new[] { x.Number, x.Account, x.CounterAccount, x.Party, x.Description, x.User }
                .Any(v => v.Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
        var page = Math.Max(1, filter.Page);
        var ordered = rows.OrderByDescending(x => x.Date).ThenByDescending(x => x.Number, StringComparer.Ordinal).ToList();
        return new VoucherRegisterPage(ordered.Skip((page - 1) * RegisterPageSize).Take(RegisterPageSize).ToList(), ordered.Count, page);
    }
}
