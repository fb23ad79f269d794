/*
 * Computes, for each parent account, its own balance plus every descendant's balance, and keeps
 * descendants held by cashier terminals or employees in a separate pending sum. ParentsAsync loads
 * the parent links and all balances once, builds a map from parent to children, gets the held set
 * from CashierHeldAsync, and then calls Total for each qualifying parent. Total walks that map
 * recursively with a visited set, so each account is counted at most once per parent.
 */
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Totals balances across the account hierarchy.
///
/// Parentage is recorded in <c>FinancialAccountParent</c>. This reads that table and rolls the
/// children's live balances up into their parent.
///
/// The walk covers the whole hierarchy rather than only direct children. The recursion carries a
/// visited set, so even a corrupt parenting cycle terminates instead of hanging the request.
/// </summary>
public static class AccountHierarchyTotals
{
    /// <summary>
    /// Every parent that has at least one child, keyed by the parent's id, with the totals of the
    /// balances beneath it. Parents with no children are absent from the result.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, AccountGroupTotal>> ParentsAsync(
        PosDbContext db,
        CancellationToken ct = default)
    {
        var links = await db.FinancialAccountParents.AsNoTracking()
            .Select(p => new { p.ChildId, p.ParentId })
            .ToListAsync(ct);

        if (links.Count == 0)
            return new Dictionary<Guid, AccountGroupTotal>();

        var balances = await db.FinancialAccounts.AsNoTracking()
            .Select(a => new { a.Id, a.Balance })
            .ToDictionaryAsync(a => a.Id, a => a.Balance, ct);

        // Children with no matching account row are dropped here, so every id left in these lists
        // can be looked up in balances later.
        var children = links.GroupBy(l => l.ParentId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<Guid>)g.Select(x => x.ChildId)
                .Where(balances.ContainsKey)
                .ToList());

        var held = await CashierHeldAsync(db, ct);

        // A parent is reported only if it has its own account row and at least one surviving
        // child, since Total indexes balances[root] directly.
        return children.Where(x => balances.ContainsKey(x.Key) && x.Value.Count > 0)
            .ToDictionary(x => x.Key, x => Total(x.Key, balances, children, held));
    }

    private static AccountGroupTotal Total(
        Guid root,
        Dictionary<Guid, decimal> balances,
        Dictionary<Guid, IReadOnlyList<Guid>> children,
        HashSet<Guid> held)
    {
        // For example, root A holds 100 and has children B (50) and C (20, held), and B has a
        // child D (5); the walk gives total 155, settled 2, pending 20, holding 1.
        var total = balances[root];
        var pending = 0m;
        var settled = 0;
        var holding = 0;
        // Seeding the set with root stops a cycle that leads back to the root from adding the
        // root's balance twice.
        var seen = new HashSet<Guid> { root };

        void Walk(Guid id)
        {
            if (!children.TryGetValue(id, out var direct)) return;

            foreach (var child in direct)
            {
                if (!seen.Add(child)) continue; // a parenting cycle must not hang the sum

                // A held child is still walked into, so its own children are classified on their
                // own and do not inherit its held status.
                if (held.Contains(child)) { pending += balances[child]; holding++; }
                else { total += balances[child]; settled++; }

                Walk(child);
            }
        }

        Walk(root);
        // children[root] lists only the direct children, while the counts and sums cover all
        // descendants.
        return new AccountGroupTotal(root, balances[root], total, children[root],
            settled, pending, holding);
    }

    /// <summary>
    /// Accounts whose balances are held rather than settled: the cash accounts of non-primary
    /// cashier terminals and, when employee accounts are enabled, the accounts bound to employees.
    /// These are summed apart from the settled total.
    /// </summary>
    internal static async Task<HashSet<Guid>> CashierHeldAsync(PosDbContext db, CancellationToken ct)
    {
        // Only non-primary terminals are held, so the primary terminal's cash account stays in the
        // settled total.
        var held = (await db.CashierTerminals.AsNoTracking()
            .Where(t => !t.IsPrimary)
            .Select(t => t.CashAccountId)
            .ToListAsync(ct)).ToHashSet();

        // Employee cash accounts are always held; a card account only when it settles elsewhere.
        if (await EmployeeAccountAccess.EnabledAsync(db, ct))
        {
            var accounts = await db.EmployeeAccountBindings.AsNoTracking()
                .Select(b => new { b.CashAccountId, b.CardAccountId, b.CardSettlementAccountId })
                .ToListAsync(ct);

            foreach (var a in accounts)
            {
                held.Add(a.CashAccountId);
                if (a.CardSettlementAccountId is { } settlement && settlement != a.CardAccountId)
                    held.Add(a.CardAccountId);
            }
        }

        return held;
    }
}
