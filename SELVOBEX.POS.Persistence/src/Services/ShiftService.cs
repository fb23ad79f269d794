/*
 * Manages who may see expected closing balances, and builds the closing lines, supporting evidence
 * and sales lists for a cashier shift. Each employee's extra visibility is a sorted JSON array of
 * channel and provider keys stored in AppSettings. GetClosingLinesAsync combines account balances
 * with provider lines. For an open shift these lines are computed live from installment
 * receivables; for a closed shift they are read back from a stored JSON setting. Expected amounts
 * the actor may not see are then blanked. ProviderKey is the shared format that links the choice
 * list, the stored visibility and each line's Channel.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Shifts;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ShiftService : IShiftService
{
    /// <summary>
    /// Shared by every method; all reads here use AsNoTracking, so SaveVisibilityAsync is the only
    /// method in this class that tracks and writes entities.
    /// </summary>
    private readonly PosDbContext db;

    public ShiftService(PosDbContext db)
    {
        this.db = db;
    }

    // The AppSettings key holding an employee's extra closing visibility: a JSON
    // array of channel keys ("Cash", "Card", "Bank") and provider keys.
    private static string VisibilityKey(Guid employee) => $"ClosingVisibility/{employee:N}";

    // The AppSettings key holding a closed shift's stored provider closing lines.
    private static string CountsKey(Guid shift) => $"ClosingProviderCounts/{shift:N}";

    /// <inheritdoc/>
    public async Task<Dictionary<string, string>> VisibilityChoicesAsync(Guid actor, CancellationToken ct = default)
    {
        // The caller must pass the roles.manage check before any provider is read.
        await PermissionQueries.RequirePermissionAsync(db, actor, "roles.manage", ct);
        // The three fixed channel keys come first, then one entry per provider ordered by name;
        // provider keys start with "provider/", so they cannot collide with these.
        var choices = new Dictionary<string, string>
        {
            ["Cash"] = "النقد / Cash",
            ["Card"] = "الشبكة / Card",
            ["Bank"] = "البنك / Bank",
        };
        foreach (var provider in await db.InstallmentProviders.AsNoTracking().OrderBy(p => p.Name)
            .ToListAsync(ct))
        {
            choices.Add(ProviderKey(provider.Id), provider.Name);
        }
        return choices;
    }

    /// <inheritdoc/>
    public async Task<bool> HasFullClosingVisibilityAsync(Guid actor, Guid employee, CancellationToken ct = default)
    {
        // The permission check is on the actor, but the answer is about the employee: holding
        // shifts.closingBalances means every expected amount is visible whatever keys are stored.
        await PermissionQueries.RequirePermissionAsync(db, actor, "roles.manage", ct);
        return await PermissionQueries.HasPermissionAsync(db, employee,
            "shifts.closingBalances", ct);
    }

    /// <inheritdoc/>
    public async Task<string[]> ReadVisibilityAsync(Guid actor, Guid employee,
        CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "roles.manage", ct);
        return await VisibleKeysAsync(employee, ct);
    }

    /// <summary>
    /// Runs without a permission check, so callers must do their own.
    /// </summary>
    private async Task<string[]> VisibleKeysAsync(Guid employee, CancellationToken ct)
    {
        string key = VisibilityKey(employee);
        string? raw = await db.AppSettings.AsNoTracking().Where(s => s.Key == key)
            .Select(s => s.Value).SingleOrDefaultAsync(ct);
        // A missing row and a stored JSON null both give an empty array; text that is not a JSON
        // string array makes Deserialize throw.
        return raw is null ? [] : System.Text.Json.JsonSerializer.Deserialize<string[]>(raw) ?? [];
    }

    /// <inheritdoc/>
    public async Task SaveVisibilityAsync(Guid actor, Guid employee, string[] selected,
        CancellationToken ct = default)
    {
        // Reusing the choice list both enforces roles.manage and rejects any key that is not a
        // current channel or provider, such as a deleted provider's key; an empty selection passes
        // and is stored as "[]".
        var choices = await VisibilityChoicesAsync(actor, ct);
        if (selected.Any(x => !choices.ContainsKey(x))
            || !await db.Users.AnyAsync(x => x.Id == employee, ct))
        {
            throw new ArgumentException("اختيار غير صالح / Invalid selection");
        }
        string key = VisibilityKey(employee);
        // The selection is stored de-duplicated and sorted.
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        // Reading the row inside the transaction keeps the audited old value and the new value
        // from the same state.
        var row = await db.AppSettings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
        {
            // CreatedById is set only when the row is first inserted; later saves change only the
            // Updated fields.
            row = new AppSetting { Key = key, CreatedById = actor };
            db.AppSettings.Add(row);
        }
        // Null for a newly created row, so the audit entry then has no old values.
        string? oldVisibility = row.Value;
        // For example, ["Card","Bank","Card"] is stored as ["Bank","Card"], so equal selections
        // always produce the same text.
        row.Value = System.Text.Json.JsonSerializer.Serialize(
            selected.Distinct().Order().ToArray());
        db.AuditLogs.Add(new AuditLog
        {
            UserId = actor,
            CreatedById = actor,
            Action = "ConfigureClosingVisibility",
            EntityName = nameof(User),
            EntityId = employee.ToString(),
            OldValuesJson = oldVisibility,
            NewValuesJson = row.Value,
        });
        row.UpdatedById = actor;
        row.UpdatedAtUtc = DateTime.UtcNow;
        // The setting and its audit row go out in one SaveChanges and are committed together, so
        // one is never kept without the other.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// The receivables that belong to the given shift: through their invoice's
    /// shift, or, for a credit-note receivable, through the credit note's shift.
    /// </summary>
    private IQueryable<InstallmentReceivable> ProviderMovements(Guid shiftId)
    {
        // Stays a query and is translated to SQL: receivables without a credit note match on their
        // invoice's shift, and the rest match through a correlated subquery on credit notes.
        return db.InstallmentReceivables.AsNoTracking()
            .Where(r => r.CreditNoteId == null
                ? r.Invoice!.CashShiftId == shiftId
                : db.SalesCreditNotes.Any(n => n.Id == r.CreditNoteId
                    && n.CashShiftId == shiftId));
    }

    /// <summary>
    /// Only called for open shifts; the lines of closed shifts come from the stored CountsKey
    /// setting.
    /// </summary>
    private async Task<List<ClosingLine>> ProviderLinesAsync(Guid shiftId,
        CancellationToken ct)
    {
        // Each receivable raised on the shift counts at its gross: an invoice's adds, and a credit
        // note's (a refund through the provider) takes away, so lines net per provider.
        var movements = await ProviderMovements(shiftId)
            .Select(r => new { r.ProviderId, Net = r.CreditNoteId == null ? r.Gross : -r.Gross })
            .ToListAsync(ct);
        var sums = movements.GroupBy(m => m.ProviderId)
            .Select(g => new { ProviderId = g.Key, Net = g.Sum(m => m.Net) })
            .ToList();
        // With no provider sums, the provider query is skipped.
        if (sums.Count == 0) return [];
        var ids = sums.Select(x => x.ProviderId).ToList();
        var providers = await db.InstallmentProviders.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Lines are sorted by provider name, and their Channel is ProviderKey, so it matches the
        // keys stored by SaveVisibilityAsync. Nothing is counted yet on an open shift.
        return sums.OrderBy(s => providers.GetValueOrDefault(s.ProviderId, "")).Select(s => new ClosingLine(
            s.ProviderId, providers.GetValueOrDefault(s.ProviderId, "—"), ProviderKey(s.ProviderId),
            s.Net, null)).ToList();
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, the same form used in VisibilityKey and
    /// CountsKey.
    /// </summary>
    private static string ProviderKey(Guid id) => $"provider/{id:N}";

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ClosingLine>> GetClosingLinesAsync(Guid shiftId,
        Guid actor, bool requestFull, CancellationToken ct = default)
    {
        // shifts.manage is the minimum needed to read any closing line.
        await PermissionQueries.RequirePermissionAsync(db, actor,
            "shifts.manage", ct);
        // Full visibility needs both the request and the permission; either one alone leaves it
        // off.
        bool full = requestFull
            && await PermissionQueries.HasPermissionAsync(db, actor,
                "shifts.closingBalances", ct);
        var shift = await db.CashShifts.AsNoTracking().SingleAsync(x => x.Id == shiftId, ct);

        // A cashier may read their own shift without full visibility, but another user's shift
        // needs it.
        if (shift.UserId != actor && !full) throw new UnauthorizedAccessException();
        bool closed = shift.ClosedAtUtc is not null;

        // Account balances first; actual amounts only once the shift is closed.
        var balances = await GetAccountBalancesAsync(shiftId, ct);
        // The account type name becomes the Channel, for example "Cash"; Actual stays null while
        // the shift is open.
        var rows = balances.Select(a => new ClosingLine(a.Id, a.Name,
            a.Type.ToString(), a.Expected, closed ? a.Actual : null)).ToList();
        if (closed)
        {
            // A closed shift's provider lines are read back from the stored setting.
            string key = CountsKey(shiftId);
            // A closed shift with no stored setting shows only its account lines.
            string? json = await db.AppSettings.AsNoTracking().Where(s => s.Key == key)
                .Select(s => s.Value).SingleOrDefaultAsync(ct);
            if (json is not null)
                rows.AddRange(System.Text.Json.JsonSerializer
                    .Deserialize<List<ClosingLine>>(json) ?? []);
        }
        else
        {
            // An open shift's provider lines are recomputed from live receivables on every call.
            rows.AddRange(await ProviderLinesAsync(shiftId, ct));
        }

        // Without full visibility, the expected amount is shown only for the
        // channels the actor was granted individually.
        string[] visible = await VisibleKeysAsync(actor, ct);
        // For example, an actor granted only ["Card"] keeps Expected on Card lines, while Cash and
        // provider lines get null; Actual is never hidden.
        return [.. rows.Select(r => full || visible.Contains(r.Channel)
            ? r : r with { Expected = null })];
    }

    /// <inheritdoc/>
    public async Task<Guid[]> GetProviderVarianceShiftsAsync(Guid actor, Guid[] shiftIds,
        CancellationToken ct = default)
    {
        // Checks roles.manage only; shift ownership is not considered.
        await PermissionQueries.RequirePermissionAsync(db, actor, "roles.manage", ct);
        if (shiftIds.Length == 0) return [];
        // Open shifts and unknown ids are dropped here, so only closed shifts can be returned.
        var closed = await db.CashShifts.AsNoTracking()
            .Where(s => shiftIds.Contains(s.Id) && s.ClosedAtUtc != null)
            .Select(s => new { s.Id, s.OpenedAtUtc, s.ClosedAtUtc })
            .ToListAsync(ct);
        var ids = closed.Select(s => s.Id).ToArray();
        if (ids.Length == 0) return [];
        // A closed shift stores its provider lines with the counted amounts under CountsKey; it is
        // kept when any provider's counted money differs from what its receivables expected.
        var keys = ids.Select(CountsKey).ToList();
        var stored = await db.AppSettings.AsNoTracking().Where(x => keys.Contains(x.Key))
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        return [.. closed.Where(x => stored.TryGetValue(CountsKey(x.Id), out var json)
                && (System.Text.Json.JsonSerializer.Deserialize<List<ClosingLine>>(json) ?? [])
                    .Any(l => (l.Actual ?? 0m) != (l.Expected ?? 0m)))
            .OrderBy(s => s.OpenedAtUtc).Select(s => s.Id)];
    }

#if SHIFT_SERVICE_DUPLICATES_V1
    // Another version of GetClosingEvidenceAsync (ShiftService.ClosingEvidence.cs) with its local CardNet, written
    // against closing providers, payment cards and shift balance tables this model lacks; kept for reference.
    /// <inheritdoc/>
    public async Task<IReadOnlyList<ClosingEvidence>> GetClosingEvidenceAsync(Guid shiftId,
        Guid actor, Guid lineId, string channel, CancellationToken ct = default)
    {
        // Requires shifts.closingBalances, and unlike GetClosingLinesAsync it does not compare the
        // actor with the shift's user.
        await PermissionQueries.RequirePermissionAsync(db, actor, "shifts.closingBalances", ct);
        var shift = await db.CashShifts.AsNoTracking().SingleAsync(x => x.Id == shiftId, ct);
        bool closed = shift.ClosedAtUtc is not null;
        // For these channels lineId is an account id; any other channel value, such as a provider
        // key, treats lineId as a closing provider id.
        if (channel is "Cash" or "Card" or "Bank" or "Account")
        {
            // A closed shift reads the stored balance rows with their movement's type, while an
            // open shift reads live movements with Revert entries left out.
            var rows = closed
                ? await db.CashShiftAccountBalances.AsNoTracking()
                    .Where(r => r.ShiftId == shiftId && r.AccountId == lineId)
                    .Select(r => new { r.CreatedAtUtc, What = r.AccountType.ToString(),
                        Movement = r.AccountMovement!.MovementType, r.Amount })
                    .ToListAsync(ct)
                : await db.CashShiftAccountMovements.AsNoTracking()
                    .Where(r => r.ShiftId == shiftId && r.AccountId == lineId && r.MovementType != CashShiftMovementType.Revert)
                    .Select(r => new { r.CreatedAtUtc, What = r.AccountType.ToString(), Movement = r.MovementType, r.Amount })
                    .ToListAsync(ct);
            return [.. rows.OrderBy(r => r.CreatedAtUtc).Select(r =>
                new ClosingEvidence(r.CreatedAtUtc, r.What, r.Movement.ToString(), r.Amount))];
        }
        // The net provider amount of a receivable paid with the given card.
        static decimal CardNet(InstallmentReceivable r, Guid cardId)
            => r.CardId == cardId
                ? r.Invoice!.TotalSalesPriceInRelatedCurrency
                    - (r.Percentage > 0 ? Math.Round(r.Invoice.TotalSalesPriceInRelatedCurrency * r.Percentage / 100m, 2) : r.Invoice.DownPayment)
                    + r.CreditGenerationAmount + r.CreditAvailableAmount
                : 0m;
        // A closed shift gives one Counted row per settlement. An open shift loads its receivables
        // with invoice and card into memory, keeps those whose card belongs to the provider, and
        // values each with CardNet.
        var raw = closed
            ? (await db.ClosingProviderSettlements.AsNoTracking().Where(s => s.ShiftId == shiftId && s.ClosingProviderId == lineId)
                .Select(s => new { Unit = s.CreatedAtUtc, What = "Provider", State = "Counted", s.CountedAmount })
                .ToListAsync(ct))
                .Select(r => (r.Unit, r.What, r.State, r.CountedAmount)).ToList()
            : (await ProviderMovements(shiftId)
                .Include(r => r.Invoice).Include(r => r.Card)
                .ToListAsync(ct))
                .Where(r => r.Card != null && r.Card.ClosingProviderId == lineId)
                .Select(r => (Unit: r.CreatedAtUtc, What: "Provider", State: "Uncounted", CountedAmount: CardNet(r, r.Card!.Id))).ToList();
        // Both branches end up as time-ordered evidence rows.
        return [.. raw.OrderBy(r => r.Unit)
            .Select(r => new ClosingEvidence(r.Unit, r.What, r.State, r.CountedAmount))];
    }

#endif

    /// <inheritdoc/>
    public Task<ShiftSummary> CloseCountedAsync(Guid shiftId,
        IReadOnlyDictionary<Guid, decimal> accounts,
        IReadOnlyDictionary<Guid, decimal> providers, string? notes,
        CancellationToken ct = default) =>
        CloseCoreAsync(shiftId, 0, 0, 0, notes, ct, accounts
                ?? throw new ArgumentNullException(nameof(accounts)), null, providers ?? throw new ArgumentNullException(nameof(providers)));

#if SHIFT_SERVICE_DUPLICATES_V1
    // Another version of GetEmployeeSalesAsync (ShiftService.EmployeeSales.cs), written against invoice
    // columns this model lacks (IsPosted, FinalTotal, SerialNumber); kept for reference.
    /// <inheritdoc/>
    public async Task<IReadOnlyList<ShiftEmployeeSales>> GetEmployeeSalesAsync(Guid shiftId, CancellationToken ct = default)
    {
        // SingleAsync throws for an unknown shift instead of returning an empty list.
        var shift = await db.CashShifts.AsNoTracking().SingleAsync(s => s.Id == shiftId, ct);
        // Only posted invoices count. The name falls back through FullName, UserName, Email and
        // the creator id, and a fixed placeholder is used when no creator is loaded.
        return await db.SalesInvoices.AsNoTracking().Where(i => i.CashShiftId == shift.Id && i.IsPosted)
            .OrderBy(i => i.CreatedAtUtc)
            .Select(i => new ShiftEmployeeSales(i.Id, i.SerialNumber, i.FinalTotal.Amount, i.CreatedById ?? i.CreatedBy!.Id,
                i.CreatedBy == null ? "غير معروف" : (i.CreatedBy.FullName ?? i.CreatedBy.UserName ?? i.CreatedBy.Email ?? i.CreatedById.ToString()!)))
            .ToListAsync(ct);
    }

#endif

    /// <inheritdoc/>
    public async Task<ShiftSummary?> GetCurrentAsync(Guid userId, CancellationToken ct = default)
    {
        // Matches a shift of this user with no close time; no ordering is applied to choose among
        // several.
        var s = await db.CashShifts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UserId == userId && x.ClosedAtUtc == null, ct);
        // The last argument is always true here, because only shifts without a close time are
        // matched.
        return s is null ? null : Map(s);
    }

    /// <summary>
    /// The single closing path shared by the cashier close, the manager close and the counted
    /// close: it hands the counts to CloseShiftAsync with the provider counts first.
    /// </summary>
    private Task<ShiftSummary> CloseCoreAsync(Guid shiftId, decimal actualCash, decimal actualCard,
        decimal actualTransfer, string? notes, CancellationToken ct,
        IReadOnlyDictionary<Guid, decimal>? actualAccounts, Guid? manager,
        IReadOnlyDictionary<Guid, decimal>? providers = null)
        => CloseShiftAsync(shiftId, actualCash, actualCard, actualTransfer, providers, ct, actualAccounts, manager, notes);

    /// <inheritdoc/>
    public Task<IReadOnlyList<ClosingEvent>> GetChannelStatementAsync(Guid shiftId, Guid actor, Guid lineId,
        string channel, CancellationToken ct = default)
        => GetProviderClosingEventsAsync(lineId, shiftId, actor, channel, ct);

    /// <summary>
    /// Balances of the accounts a shift's account policy names: the drawer opens at the policy's
    /// cash opening book, the card, settlement and bank accounts at zero, and each adds its
    /// movements in the shift window (all postings, since a policy shift is shared).
    /// </summary>
    private async Task<IReadOnlyList<ShiftAccountBalance>> PolicyBalancesAsync(CashShift shift,
        ShiftAccountPolicy policy, CancellationToken ct)
    {
        var to = shift.ClosedAtUtc ?? DateTime.UtcNow;
        var ids = new[] { shift.AccountId, policy.CardAccountId, policy.CardSettlementAccountId }
            .Concat(policy.BankAccountId is { } bank ? [bank] : Array.Empty<Guid>()).Distinct().ToList();
        var entries = await ShiftMovement.Query(db, shift, to, includeCompleted: true,
                policy.CardAccountId == policy.CardSettlementAccountId ? null : policy.CardAccountId)
            .AsNoTracking().Where(e => ids.Contains(e.AccountId))
            .Select(e => new { e.AccountId, e.Amount }).ToListAsync(ct);
        var accounts = await db.FinancialAccounts.IgnoreQueryFilters().AsNoTracking()
            .Where(a => ids.Contains(a.Id)).ToListAsync(ct);
        return ids.Select(id => accounts.Single(a => a.Id == id)).Select(a => new ShiftAccountBalance(a.Id, a.Name, a.Type,
            (a.Id == shift.AccountId ? policy.CashOpeningBook : 0m) + entries.Where(e => e.AccountId == a.Id).Sum(e => e.Amount))).ToList();
    }

    /// <summary>
    /// Moves a policy shift's net card takings from its card account to the card settlement
    /// account with a numbered transfer, and records the sweep. Nothing moves when both are the
    /// same account or the amount is not positive, but the sweep is still recorded with no
    /// transfer. Nothing is saved here.
    /// </summary>
    private async Task SweepCardAsync(CashShift shift, ShiftAccountPolicy policy, decimal amount, CancellationToken ct)
    {
        var sweep = new ShiftCardSweep { ShiftId = shift.Id, RecordedNet = amount, CreatedById = shift.UserId };
        db.ShiftCardSweeps.Add(sweep);
        if (amount <= 0 || policy.CardAccountId == policy.CardSettlementAccountId) return;
        var card = await db.FinancialAccounts.SingleAsync(a => a.Id == policy.CardAccountId, ct);
        var settlement = await db.FinancialAccounts.SingleAsync(a => a.Id == policy.CardSettlementAccountId, ct);
        var transfer = new AccountTransfer
        {
            Number = await SequentialDocumentNumbers.NextAsync(db, "AccountTransfer", "TRN-",
                db.AccountTransfers.IgnoreQueryFilters().Select(t => t.Number), ct),
            FromAccountId = card.Id, ToAccountId = settlement.Id, Amount = amount,
            Notes = $"تجميع الشبكة عند إقفال المناوبة {shift.Number} / Card sweep at closing of shift {shift.Number}",
            CreatedById = shift.UserId,
        };
        db.AccountTransfers.Add(transfer);
        sweep.TransferId = transfer.Id;
        CashOverShort.Entry(db, card, -amount, nameof(AccountTransfer), transfer.Id, transfer.Notes, shift.UserId);
        CashOverShort.Entry(db, settlement, amount, nameof(AccountTransfer), transfer.Id, transfer.Notes, shift.UserId);
        var legs = db.AccountEntries.Local.Where(e => e.ReferenceType == nameof(AccountTransfer) && e.ReferenceId == transfer.Id).ToArray();
        legs.Single(e => e.AccountId == card.Id).Type = FinancialEntryType.TransferOut;
        legs.Single(e => e.AccountId == settlement.Id).Type = FinancialEntryType.TransferIn;
    }

    /// <summary>
    /// History labels per shift, positional as the shift screens read them: employee, terminal,
    /// branch. Terminal and branch come from the shift's operation origin, or a dash.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, string[]>> ReadHistoryLabelsAsync(IQueryable<CashShift> source,
        CancellationToken ct)
    {
        var shifts = await source.Select(x => new { x.Id, x.UserId }).ToListAsync(ct);
        var ids = shifts.Select(x => x.Id).ToList();
        var userIds = shifts.Select(x => x.UserId).Distinct().ToList();
        var names = await db.Users.IgnoreQueryFilters().AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
        var origins = await db.OperationOrigins.AsNoTracking()
            .Where(o => o.EntityType == nameof(CashShift) && ids.Contains(o.EntityId)).ToListAsync(ct);
        return shifts.ToDictionary(x => x.Id, x =>
        {
            var origin = origins.FirstOrDefault(o => o.EntityId == x.Id);
            return new[] { names.GetValueOrDefault(x.UserId, "—"), origin?.TerminalName ?? "—", origin?.BranchName ?? "—" };
        });
    }
}
