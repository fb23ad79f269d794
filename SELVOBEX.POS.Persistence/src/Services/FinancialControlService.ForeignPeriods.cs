/*
 * Passes period closing, reopening and closed-date checks straight to methods on the given
 * AppDbContext, and reverses a settlement allocation by staging a negated copy on that context
 * without saving, so the caller's SaveChanges must follow.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Implements IFinancialControlService using the shared AppDbContext instance.
/// The SettlementAllocation records created here are added to the same context,
/// so the caller's SaveChanges commit covers both the payment record and the
/// allocations in a single atomic transaction.
/// </summary>
public sealed partial class FinancialControlService : IFinancialControlService
{
    public Task ClosePeriodAsync(AppDbContext db, DateOnly from, DateOnly to, Guid actorUserId, CancellationToken ct)
        => db.CloseFinancialPeriodAsync(from, to, actorUserId, ct);

    public Task OpenPeriodAsync(AppDbContext db, DateOnly from, DateOnly to, Guid actorUserId, CancellationToken ct)
        => db.OpenFinancialPeriodAsync(from, to, actorUserId, ct);

    public Task<bool> IsDateClosedAsync(AppDbContext db, DateOnly date, CancellationToken ct)
        => db.IsFinancialDateClosedAsync(date, ct);

    public async Task<bool> ReverseAllocationAsync(AppDbContext db, Guid id, string reason, Guid actor, CancellationToken ct)
    {
        // SingleAsync throws when the id is missing or names a row that is itself a reversal, so a
        // reversal cannot be reversed.
        var original = await db.SettlementAllocations.AsNoTracking()
            .SingleAsync(x => x.Id == id && x.ReversesId == null, ct);
        // Any row whose ReversesId points at this id means a reversal already exists.
        if (await db.SettlementAllocations.AnyAsync(x => x.ReversesId == id, ct))
            throw new InvalidOperationException("التخصيص معكوس بالفعل / Allocation already reversed");

        // Copies the original's links and negates Amount, for example 250 becomes -250, so the
        // pair nets to zero.
        db.SettlementAllocations.Add(new SettlementAllocation
        {
            Purchase = original.Purchase,
            InvoiceId = original.InvoiceId,
            VoucherId = original.VoucherId,
            Amount = -original.Amount,
            ReversesId = original.Id,
            Reason = reason,
            CreatedById = actor,
        });

        // Always true; failures surface as exceptions.
        return true;
    }
}
