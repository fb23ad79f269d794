/*
 * Compares a stock count taken earlier with current warehouse stock and posts the differences.
 * ProposeAsync queries each counted line separately: it takes the current balance, removes
 * movements recorded after the count to get the balance at count time, and checks for an earlier
 * adjustment tagged with this reference's marker. ApproveAsync reruns that check line by line and
 * posts each non-zero, not-yet-posted line through the product service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

public static class StockCountReconciliation
{
    /// <summary>
    /// The marker ties adjustments to one count reference; ProposeAsync searches notes for it and
    /// ApproveAsync writes it into them.
    /// </summary>
    public static string Marker(string reference) => $"[SELVOBEX-COUNT:{reference}]";

    public static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<StockCountProposal>> ProposeAsync(
        PosDbContext db, string reference, System.Collections.Generic.IEnumerable<StockCountLine> lines,
        System.Threading.CancellationToken ct = default)
    {
        string marker = Marker(reference);
        var proposals = new System.Collections.Generic.List<StockCountProposal>();
        foreach (var line in lines)
        {
            // A missing balance row yields 0m.
            decimal balanceNow = await db.WarehouseBalances.AsNoTracking()
                .Where(x => x.ProductId == line.ProductId && x.WarehouseId == line.WarehouseId)
                .Select(x => x.Quantity)
                .SingleOrDefaultAsync(ct);
            // Stays zero when the line has no observation time, so the balance at count time
            // equals the current balance.
            decimal after = 0m;
            if (line.ObservedAtUtc is { } observedAt)
            {
                // Marks the value as UTC without shifting it, so it compares with the stored UTC
                // timestamps.
                var since = DateTime.SpecifyKind(observedAt, DateTimeKind.Utc);
                after = (await db.WarehouseMovements.AsNoTracking()
                    .Where(x => x.ProductId == line.ProductId && x.WarehouseId == line.WarehouseId
                                && x.CreatedAtUtc > since)
                    .Select(x => x.QuantityChange).ToListAsync(ct)).Sum();
            }
            // Example: current balance 10 with later movements +3 and -1 gives after = 2, so the
            // balance at count time is 8.
            decimal balanceAtCount = balanceNow - after;
            // Counts as already posted only when a stock adjustment whose notes hold this marker
            // is linked to a warehouse movement in the same warehouse.
            bool alreadyApplied = await db.InventoryMovements.AsNoTracking().AnyAsync(x =>
                x.ProductId == line.ProductId && x.ReferenceType == "StockAdjustment"
                && x.Notes != null && x.Notes.Contains(marker)
                && db.WarehouseMovements.Any(w => w.InventoryMovementId == (Guid?)x.Id && w.WarehouseId == line.WarehouseId), ct);
            proposals.Add(new StockCountProposal(line, balanceAtCount, balanceNow, alreadyApplied));
        }
        return proposals;
    }

    // العودة: عدد السطور المُقرّة فعلاً (غير المطابقة تماماً).
    public static async System.Threading.Tasks.Task<int> ApproveAsync(
        PosDbContext db, SELVOBEX.POS.Application.Catalog.IProductService products, string reference,
        System.Collections.Generic.IEnumerable<StockCountLine> lines, Guid userId,
        System.Threading.CancellationToken ct = default)
    {
        int posted = 0;
        foreach (var line in lines)
        {
            // Recomputes the proposal just before posting, against the balances and postings as
            // they stand at that moment.
            var proposal = (await ProposeAsync(db, reference, new[] { line }, ct)).Single();
            if (proposal.AlreadyApplied || proposal.Adjustment == 0m) continue;
            // The note embeds the marker so a later proposal can detect this posting.
            await products.AdjustStockAsync(new SELVOBEX.POS.Application.Catalog.StockAdjustmentInput(
                    line.ProductId, proposal.NewBalance,
                    $"جرد من SELVOBEX متابعة {Marker(reference)} — العدد {line.Counted:0.###}، الرصيد وقت العد {proposal.BalanceAtCount:0.###}")
                { WarehouseId = line.WarehouseId },
                userId, ct);
            posted++;
        }
        return posted;
    }
}
