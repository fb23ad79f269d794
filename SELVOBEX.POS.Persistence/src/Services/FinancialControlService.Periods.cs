/*
 * Enforces financial controls over accounting periods and bank statements. Every public operation
 * first calls Require for the permission and the financial-controls setting, then cleans its
 * reason, then does its reads and writes inside Atomic, which runs them in one serializable
 * transaction and saves once at the end. A period closing stores a JSON snapshot of period-end
 * account balances and invoice counts together with its SHA-256 hex. A reopening is a separate
 * event that points back at the close; the close itself is not edited. For bank statements, an
 * Opening event records the outstanding entry ids, and finalising rebuilds those outstanding
 * amounts from matching rules and compares them with the saved list.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Settings;


namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class FinancialControlService(
    PosDbContext db, ICurrentUser current, ILicenseService? licenses = null, TimeProvider? time = null)
    : IFinancialControlService {
    /// <summary>
    /// Current instant in UTC, taken from the injected TimeProvider when one is given so tests can
    /// fix the clock, otherwise from the system clock.
    /// </summary>
    private DateTime Now => (time ?? TimeProvider.System).GetUtcNow().UtcDateTime;
    /// <summary>
    /// Returns the acting user's id after three checks in order: the in-memory user has an id and
    /// the permission, the database-side PermissionQueries check passes, and the financial-controls
    /// switch is on.
    /// </summary>
    private async Task<Guid> Require(string permission, CancellationToken ct) {
        if (current.UserId is not { } actor || !current.HasPermission(permission)) {
            throw new UnauthorizedAccessException("ليست لديك الصلاحية / Permission required");
        }

        await PermissionQueries.RequirePermissionAsync(db, actor, permission, ct);
        // The switch counts as on only when a settings row under EnabledKey holds exactly the text
        // "true"; a missing row or any other value blocks every operation, including the read-only
        // period listing.
        if (!await db.AppSettings.AsNoTracking().AnyAsync(x =>
                x.Key == EnabledKey && x.Value == "true", ct)) {
            throw new InvalidOperationException("فعّل أدوات الرقابة المالية من الإعدادات أولًا / Enable financial controls in settings first");
        }

        return actor;
    }

    /// <summary>
    /// Returns the trimmed reason, which must be 3 to 500 characters long after trimming and
    /// contain no control characters, so tabs and line breaks are refused; for example "  ok  "
    /// trims to "ok" (2 characters) and is rejected.
    /// </summary>
    private static string Reason(string reason) {
        reason = reason.Trim();
        if (reason.Length is < 3 or > 500 || reason.Any(char.IsControl)) {
            throw new ArgumentException("اكتب سببًا واضحًا من3إلى500حرف / A reason of 3–500 characters is required");
        }

        return reason;
    }

    /// <summary>
    /// Accepts at most two decimal places and a magnitude up to 999,999,999,999; with positive set,
    /// zero and negatives are refused too. For example, 10.005 rounds to 10.00, which differs from
    /// the input, so it throws.
    /// </summary>
    private static void Money(decimal value, bool positive = false) {
        if (decimal.Round(value, 2) != value || Math.Abs(value) > 999999999999m
            || positive && value <= 0m) {
            throw new ArgumentException("القيمة النقدية غير صحيحة / Invalid monetary amount");
        }
    }

    /// <summary>
    /// Runs action and the single SaveChangesAsync in one serializable transaction and returns
    /// action's result; the callers that have nothing to return hand back true only to fit the
    /// generic signature.
    /// </summary>
    private async Task<T> Atomic<T>(Func<Task<T>> action, CancellationToken ct) {
        // Refuses to start while anything is already staged, because SaveChangesAsync below would
        // otherwise commit those unrelated changes inside this audited transaction.
        if (db.ChangeTracker.HasChanges()) {
            throw new InvalidOperationException("احفظ أو ألغِ التغييرات الأخرى قبل الرقابة المالية / Save or discard other pending changes first");
        }

        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try {
            var result = await action();
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return result;
        } catch {
            // The rollback uses CancellationToken.None so a cancelled ct cannot stop it. Clearing
            // the tracker afterwards discards entities the failed action staged, so a later save
            // on the same context cannot write them.
            await tx.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Lists closings newest end first, pairing each Close event with the Reopen event that names
    /// it. All events are loaded into memory, because the pairing and hash check run in LINQ to
    /// Objects.
    /// </summary>
    public async Task<IReadOnlyList<PeriodView>> PeriodsAsync(CancellationToken ct = default) {
        await Require("finance.period.view", ct);
        var rows = await db.AccountingPeriodEvents.AsNoTracking().ToListAsync(ct);
        return rows.Where(x => x.Action == "Close")
            .OrderByDescending(x => x.EndUtc)
            .Select(x => {
                // Recomputes the uppercase hex SHA-256 of the stored UTF-8 JSON in the same way
                // CloseAsync produced it; a single mismatching snapshot makes the whole listing
                // throw instead of skipping that row.
                if (Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(x.SnapshotJson)))
                    != x.SnapshotSha256) {
                    throw new InvalidDataException("لقطة الإقفال لا تطابق بصمتها؛ راجع النسخة المعتمدة / Closing snapshot integrity check failed");
                }

                // SingleOrDefault throws if two Reopen events point at the same close. The fourth
                // PeriodView argument is true while no reopen exists.
                var reopen = rows.SingleOrDefault(r => r.ReopensId == x.Id);
                return new PeriodView(x.Id, x.StartUtc, x.EndUtc, reopen is null,
                    x.Reason, x.CreatedAtUtc, x.SnapshotSha256, x.SnapshotJson, reopen?.Reason,
                    reopen?.CreatedAtUtc);
            }).ToArray();
    }

    /// <summary>
    /// Closes the whole local days from fromLocalDate through throughLocalDate; times of day are
    /// dropped by .Date. The result is the id of the new Close event.
    /// </summary>
    public async Task<Guid> CloseAsync(
        DateTime fromLocalDate, DateTime throughLocalDate, string reason,
        CancellationToken ct = default) {
        var actor = await Require("finance.period.close", ct);
        LicenseAccess.Require(licenses, false);
        reason = Reason(reason);
        var start = BusinessPeriod.Utc(fromLocalDate.Date);
        // The end is exclusive: it is midnight after the last day, so closing 1 to 31 January
        // gives the window from 1 January 00:00 up to but not including 1 February 00:00, both
        // passed through BusinessPeriod.Utc.
        var end = BusinessPeriod.Utc(throughLocalDate.Date.AddDays(1));
        // The window must be non-empty, must end no later than the start of today's local date (so
        // closing through today is refused until tomorrow), and may be at most 371 days long.
        if (end <= start || end > BusinessPeriod.Utc(BusinessPeriod.Local(Now).Date)
            || end - start > TimeSpan.FromDays(371)) {
            throw new ArgumentException("اختر فترة انتهت ولا تتجاوز سنة مالية / Choose a completed fiscal year or shorter period");
        }

        return await Atomic(async () => {
            var events = await db.AccountingPeriodEvents.AsNoTracking().ToListAsync(ct);
            // Only closes without a Reopen event block. Two half-open windows overlap when each
            // starts before the other ends, so a period that starts exactly where an earlier one
            // ends is allowed.
            if (events.Any(x => x.Action == "Close" && !events.Any(r => r.ReopensId == x.Id)
                && x.StartUtc < end && x.EndUtc > start)) {
                throw new InvalidOperationException("توجد فترة مقفلة متداخلة / Overlapping closed period");
            }

            // Any shift still open and opened before the exclusive end blocks the close, even one
            // that started before this window.
            if (await db.CashShifts.AnyAsync(x => x.Status == ShiftStatus.Open
                && x.OpenedAtUtc < end, ct)) {
                throw new InvalidOperationException("أقفل المناوبات الممتدة داخل الفترة أولًا / Close shifts spanning this period first");
            }

            var accounts = await db.FinancialAccounts.AsNoTracking().ToListAsync(ct);
            // Only entries dated on or after the end are loaded; subtracting them from today's
            // balance rolls each account back to the boundary.
            var after = await db.AccountEntries.AsNoTracking().Where(x => x.EntryDateUtc >= end)
                .ToListAsync(ct);
            var generatedUtc = Now;
            // Each account's balance at period end is its current balance less the entries after
            // end. For example, a balance of 1,000 with later entries of +200 and -50 gives 1,000
            // - 150 = 850. This query is deferred and runs over the in-memory lists when the
            // snapshot is serialised.
            var boundaries = accounts.Select(x => new {
                x.Id,
                x.Number,
                x.Name,
                AtPeriodEnd = x.Balance - after.Where(e => e.AccountId == x.Id).Sum(e => e.Amount)
            });
            // IgnoreQueryFilters makes the counts include invoices that any global query filter
            // would hide. The same half-open window is used for sales and purchases.
            var salesInWindow = await db.SalesInvoices.IgnoreQueryFilters()
                .CountAsync(x => x.InvoiceDateUtc >= start && x.InvoiceDateUtc < end, ct);
            var purchasesInWindow = await db.PurchaseInvoices.IgnoreQueryFilters()
                .CountAsync(x => x.InvoiceDateUtc >= start && x.InvoiceDateUtc < end, ct);
            var json = JsonSerializer.Serialize(new {
                FromUtc = start,
                ThroughExclusiveUtc = end,
                ApprovedAtUtc = generatedUtc,
                Actor = actor,
                Accounts = boundaries,
                Sales = salesInWindow,
                Purchases = purchasesInWindow,
                InventoryBasis = "Period lock only; no retrospective stock valuation, retained-earnings journal or counter reset"
            });
            // The hash is taken over exactly the JSON text that is stored, which is what
            // PeriodsAsync later recomputes for verification.
            var evt = new AccountingPeriodEvent {
                Action = "Close", StartUtc = start, EndUtc = end, Reason = reason,
                CreatedById = actor, SnapshotJson = json,
                SnapshotSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))
            };
            db.AccountingPeriodEvents.Add(evt);
            return evt.Id;
        }, ct);
    }

    /// <summary>
    /// Reopens a closing by appending a Reopen event. SingleAsync throws when closeId does not name
    /// a Close event, and a second reopen of the same close is refused.
    /// </summary>
    public async Task ReopenAsync(Guid closeId, string reason, CancellationToken ct = default) {
        var actor = await Require("finance.period.reopen", ct);
        LicenseAccess.Require(licenses, false);
        reason = Reason(reason);
        await Atomic(async () => {
            var source = await db.AccountingPeriodEvents.AsNoTracking().SingleAsync(x =>
                x.Id == closeId && x.Action == "Close", ct);
            if (await db.AccountingPeriodEvents.AnyAsync(x => x.ReopensId == closeId, ct)) {
                throw new InvalidOperationException("الفترة مفتوحة بالفعل / Period is already reopened");
            }

            // The reopen copies the close's window and snapshot with its hash, so the log row
            // shows what was reopened without a join.
            db.AccountingPeriodEvents.Add(new AccountingPeriodEvent {
                Action = "Reopen", ReopensId = source.Id, StartUtc = source.StartUtc,
                EndUtc = source.EndUtc, Reason = reason, CreatedById = actor,
                SnapshotJson = source.SnapshotJson, SnapshotSha256 = source.SnapshotSha256
            });
            return true;
        }, ct);
    }

    /// <summary>
    /// Saves the statement's outstanding entry ids as JSON in an Opening event. Calling it again
    /// adds another event, and FinalizeStatementAsync uses only the newest one.
    /// </summary>
    public async Task SetOpeningAsync(
        Guid statementId, IReadOnlyList<Guid> outstandingEntries, string reason,
        CancellationToken ct = default) {
        var actor = await Require("finance.bank.reconcile", ct);
        LicenseAccess.Require(licenses, false);
        reason = Reason(reason);
        await Atomic(async () => {
            var statement = await DraftStatement(statementId, ct);
            await ValidateOpening(statement, outstandingEntries, ct);
            db.BankReconciliationEvents.Add(new BankReconciliationEvent {
                StatementId = statementId, Action = "Opening",
                EntryIdsJson = JsonSerializer.Serialize(outstandingEntries),
                Reason = reason, CreatedById = actor
            });
            return true;
        }, ct);
    }

#if BANK_RECONCILIATION_TOLERANCE_V1
    // Earlier variant of FinalizeStatementAsync (FinancialControlStatements.cs), written against a
    // statement model with tolerance modes, bonus ratios and external sales; kept for reference.
    public async Task FinalizeStatementAsync(
        Guid id, string reason, CancellationToken ct = default) {
        var actor = await Require("finance.bank.reconcile", ct);
        LicenseAccess.Require(licenses, false);
        reason = Reason(reason);
        await Atomic(async () => {
            var statement = await DraftStatement(id, ct);
            // FirstAsync throws when the statement has no Opening event, so SetOpeningAsync must
            // run before finalising.
            await ValidateOpening(statement, [], ct);
            var latest = await db.BankReconciliationEvents.AsNoTracking()
                .Where(x => x.StatementId == id && x.Action == "Opening")
                .OrderByDescending(x => x.CreatedAtUtc).FirstAsync(ct);
            var entryIds = JsonSerializer.Deserialize<List<Guid>>(latest.EntryIdsJson)!;
            // Candidate entries are those on the statement's account dated up to the statement
            // end, with a reconciliation effect other than None, that also appear in a
            // reconciliation item.
            var entries = await db.AccountEntries.AsNoTracking().Where(x =>
                x.AccountId == statement.AccountId && x.EntryDateUtc <= statement.EndUtc)
                .Where(e => EntryContributionQueries.ReconciliationEffectSql(
                    (int)EntryContributionPeriod.ApplicationAcceptance,
                    e.AccountId, e.Amount, e.SourceType, e.SourceId, e.Type, e.Id,
                    statement.StartUtc, statement.EndUtc, e.EntryDateUtc)
                    .Any(effect => effect != EntryReconciliationEffect.None)
                    && db.BankReconciliationItems.Any(x => x.EntryId == e.Id))
                .Select(e => new { e.Id, e.Amount }).ToListAsync(ct);
            decimal BankAmount(Guid? entryId, decimal amount) => entryId is null
                ? 0 : entries.Single(x => x.Id == entryId.Value).Amount;
            var entryById = entries.ToDictionary(x => x.Id, x => x.Amount);
            // Indexing the dictionary throws KeyNotFoundException when a saved outstanding id is
            // no longer among the candidate entries, so finalising fails if the entries changed in
            // that way.
            var outstandingValues = entryIds.Select(x => entryById[x]).ToArray();
            var eligibility = await db.BankMatchEligibilityPeriodEvents.AsNoTracking()
                .Where(x => x.AccountId == statement.AccountId
                    && x.EffectiveFromUtc <= statement.EndUtc)
                .Select(x => new BankMatchEligibilityDecision(
                    x.EffectiveFromUtc, x.Action == "Listed",
                    x.MatchKind, x.Platform))
                .ToArrayAsync(ct);
            // External sales count when their credit effect under the eligibility decisions is
            // positive, they are matched to a bank entry, and their net amount equals one of the
            // saved outstanding amounts.
            var externals = await db.ExternalSaleTransactions.AsNoTracking().Where(x =>
                EntryContributionQueries.ReconciliationCreditEffectSql(
                        (int)EntryContributionPeriod.StatementEnd,
                        statement.AccountId, x.NetAmount,
                        x.TransactionDate, x.BankMatchEntryId,
                        (int)x.MatchKind, (int)x.Platform,
                        eligibility, statement.StartUtc, statement.EndUtc)
                    .Any(effect => effect.Amount > 0)
                && x.BankMatchEntryId != null
                && outstandingValues.Contains(x.NetAmount))
                .Select(x => new { x.Id, x.TransactionDate, x.NetAmount, x.BankMatchEntryId })
                .ToListAsync(ct);
            // Bank-transfer entries on the account are filtered in the same way; positive amounts
            // get direction 1 and all others direction -1.
            var transfers = await db.AccountEntries.AsNoTracking().Where(e =>
                e.AccountId == statement.AccountId
                && e.SourceType == nameof(BankTransfer)
                && e.EntryDateUtc <= statement.EndUtc
                && EntryContributionQueries.ReconciliationEffectSql(
                    (int)EntryContributionPeriod.StatementEnd,
                    e.AccountId, e.Amount, nameof(BankTransfer),
                    e.SourceId, e.Type, e.Id, statement.StartUtc,
                    statement.EndUtc, e.EntryDateUtc)
                    .Any(r => r != EntryReconciliationEffect.None)
                && outstandingValues.Contains(e.Amount))
                .Select(e => new {
                    e.Id, e.EntryDateUtc, e.Amount,
                    Direction = e.Amount > 0 ? 1 : -1
                }).ToListAsync(ct);
            // All three sources are merged with absolute amounts. Ordering puts the statement's
            // ending entry first, then ascending amount, then entry id, so the matching below
            // always walks the drafts in the same order.
            var drafts = new[]
                {
                    entries.Where(e => e.Amount > 0).Select(e => new {
                        Direction = 1, External = (Guid?)null, e.Id, e.Amount
                    }),
                    externals.Select(e => new {
                        Direction = 1, External = (Guid?)e.Id, Id = e.BankMatchEntryId!.Value,
                        Amount = e.NetAmount
                    }),
                    transfers.Select(e => new {
                        Direction = e.Direction, External = (Guid?)null, e.Id, e.Amount
                    })
                }.SelectMany(x => x).Select(x => new {
                    x.Direction, x.External, EntryId = x.Id, Amount = Math.Abs(x.Amount)
                })
                .OrderByDescending(x => x.EntryId == statement.EndingEntryId).ThenBy(x => x.Amount)
                .ThenBy(x => x.EntryId).ToList();
            var pairs = new List<(int direction, Guid? external, decimal amount)>();
            void Add(int direction, Guid? external, decimal amount) {
                for (var i = 0; i < Math.Abs(direction); i++) {
                    pairs.Add((direction, external, amount));
                }
            }
            // The statement's opening entry, unless it is already listed as outstanding, is added
            // by the sign and absolute value of its amount.
            if (statement.OpeningEntryId is { } openingEntryId && !entryIds.Contains(openingEntryId)) {
                Add(Math.Sign(BankAmount(openingEntryId, 0)), null,
                    Math.Abs(BankAmount(openingEntryId, 0)));
            }
            // Outside LegacyDateAmount mode, each amount shared by several incoming drafts must
            // agree with the statement's BonusBasisPoints and percent tolerance before that group
            // is added.
            if (statement.ReconciliationMode != BankReconciliationMode.LegacyDateAmount) {
                foreach (var group in drafts.Where(x => x.Direction == 1).GroupBy(x => x.Amount)
                    .Where(group => group.Count() > 1)) {
                    var bonus = group.Key * group.Count() - 1;
                    if (bonus > 1 && statement.BonusBasisPoints
                            != checked((int)Math.Round(
                                bonus / Math.Min(group.Key, bonus) * 100))) {
                        throw new InvalidOperationException(
                            "أدخل النسبة المحسوبة وراجع الصفقات غير الفريدة كاملة قبل الاعتماد / Enter the calculated bonus ratio and review every non-unique match before finalizing");
                    }
                    if (statement.ReconciliationMode == BankReconciliationMode.CashierBonusRelative) {
                        if (statement.PercentToleranceBasisPoints != bonus * 100) {
                            throw new InvalidOperationException(
                                "النسبة المسموحة يجب أن تطابق الزيادة المحسوبة / Allowed ratio must match the calculated bonus");
                        }
                    } else if (statement.PercentToleranceBasisPoints is not { } exactPercent
                            || Math.Abs(exactPercent - bonus * 100m)
                            > statement.ToleranceAmount * 100m) {
                        throw new InvalidOperationException(
                            "النسبة المسموحة يجب أن تطابق الزيادة المحسوبة / Allowed ratio must match the calculated bonus");
                    }

                    Add(1, null, group.Key);
                    Add(-1, null, bonus);
                }
            }
            // Each incoming draft first cancels an identical pending pair; failing that, a draft
            // marked -1 within ToleranceAmount; failing that, if a percent tolerance is set, a
            // normal credit or a bonus credit. A draft that cancels nothing stays pending.
            foreach (var debit in drafts.Where(x => x.Direction == 1)) {
                if (pairs.Remove((1, debit.External, debit.Amount))) {
                    continue;
                }

                var exactCredit = drafts.FirstOrDefault(x => x.Direction == -1
                    && Math.Abs(x.Amount - debit.Amount) <= statement.ToleranceAmount);
                if (exactCredit is not null) {
                    pairs.Remove((-1, exactCredit.External, exactCredit.Amount));
                    continue;
                }

                if (statement.PercentToleranceBasisPoints is not { } tolerance) {
                    Add(1, debit.External, debit.Amount);
                    continue;
                }
                // The bonus ceiling combines the basis points with the fixed tolerance relative to
                // the debit. For example, 500 basis points, ToleranceAmount 10 and a debit of
                // 2,000 give 0.05 + 0.005 = 0.055, so a bonus credit may be at most 110.
                var rate = tolerance / 10000m + statement.ToleranceAmount / debit.Amount;
                var normalCredit = drafts
                    .Where(x => x.Direction == -1 && x.Amount is >= 500m and <= 1000m
                        && x.Amount / debit.Amount < 0.94m)
                    .OrderBy(x => Math.Abs(x.Amount - 1000m)).FirstOrDefault();
                var bonus = normalCredit is null ? drafts.Where(x =>
                        x.Direction == -1 && x.Amount >= 40m && x.Amount <= debit.Amount * rate)
                    .OrderByDescending(x => x.Amount).FirstOrDefault() : null;
                if (normalCredit is null && bonus is null) {
                    Add(1, debit.External, debit.Amount);
                    continue;
                }
                if (normalCredit is not null) pairs.Remove((-1, normalCredit.External, normalCredit.Amount));
                if (bonus is not null) pairs.Remove((-1, bonus.External, bonus.Amount));
            }
            // Pairs are sorted by direction, then amount, so the same inputs always give the same
            // list.
            pairs.Sort((a, b) => a.direction != b.direction ? a.direction.CompareTo(b.direction)
                : a.amount.CompareTo(b.amount));
            // The rebuilt pairs must number exactly as many as the outstanding ids saved in the
            // Opening event.
            if (pairs.Count != entryIds.Count) {
                throw new InvalidOperationException("تغيّرت القيود بعد حفظ الرصيد الافتتاحي / Entries changed after opening save");
            }

            // Both sides are sorted before serialising and hashing, so the order of the saved ids
            // does not matter: pairs giving [20, 50] match saved amounts of 50 and 20.
            var computedJson = JsonSerializer.Serialize(
                pairs.Select(x => x.direction * x.amount).Order());
            if (SnapshotHasher.Sha256(computedJson)
                != SnapshotHasher.Sha256(JsonSerializer.Serialize(
                    outstandingValues.Order()))) {
                throw new InvalidOperationException("الرصيد الافتتاحي غير متطابق / Opening remainder mismatch");
            }
            // Non-negative directions add their amount and negative ones subtract it, starting
            // from the statement balance. For example, 1,000 with +50 and a -1 pair of 20 gives
            // 1,030, which must lie within 0 to 999,999,999,999.
            var signed = pairs.Where(p => p.direction >= 0).Select(p => p.amount)
                .Concat(pairs.Where(p => p.direction < 0).Select(p => -p.amount));
            if (statement.StatementBalance < 0 || signed.Aggregate(
                    statement.StatementBalance, (sum, diff) => sum + diff) is < 0 or > 999999999999m) {
                throw new InvalidOperationException("الرصيد البنكي بعد المطابقة غير صالح / Bank balance after reconciliation is invalid");
            }
            // The signed snapshot and its hash are stamped on the statement along with the
            // clearing time and actor, and a Finalize event is logged with the reason.
            statement.OpeningReconciledSnapshotJson = computedJson;
            statement.OpeningReconciledSnapshotSha256 =
                SnapshotHasher.Sha256(computedJson);
            statement.ClearedAtUtc = Now;
            statement.ClearedById = actor;
            db.BankReconciliationEvents.Add(new BankReconciliationEvent {
                StatementId = id, Action = "Finalize", Reason = reason, CreatedById = actor
            });
            return true;
        }, ct);
    }

#endif

    /// <summary>
    /// Appends a Reopen event that reverses the one Finalize event not yet reversed. The statement
    /// is refused as not finalised when none exists, and SingleOrDefault throws when two exist.
    /// </summary>
    public async Task ReopenStatementAsync(Guid id, string reason, CancellationToken ct = default) {
        var actor = await Require("finance.bank.reopen", ct);
        LicenseAccess.Require(licenses, false);
        reason = Reason(reason);
        await Atomic(async () => {
            var events = await db.BankReconciliationEvents.AsNoTracking()
                .Where(x => x.StatementId == id).ToListAsync(ct);
            var finalize = events.SingleOrDefault(x => x.Action == "Finalize" && !events.Any(r =>
                r.ReversesId == x.Id)) ?? throw new InvalidOperationException("الكشف غير معتمد / Statement is not finalized");
            db.BankReconciliationEvents.Add(new BankReconciliationEvent {
                StatementId = id, Action = "Reopen", ReversesId = finalize.Id,
                Reason = reason, SnapshotJson = finalize.SnapshotJson, CreatedById = actor
            });
            return true;
        }, ct);
    }

#if BANK_RECONCILIATION_TOLERANCE_V1
    // Earlier variant of CancelStatementAsync (FinancialControlStatements.cs), written against a
    // statement status column; kept for reference.
    public async Task CancelStatementAsync(
        Guid id, string reason, CancellationToken ct = default) {
        var actor = await Require("finance.bank.reconcile", ct);
        LicenseAccess.Require(licenses, false);
        reason = Reason(reason);
        await Atomic(async () => {
            // The statement is loaded with tracking, so the status changes below are written by
            // the save in Atomic.
            var statement = await db.BankStatements.SingleAsync(x => x.Id == id, ct);
            if (statement.Status == BankStatementStatus.Cancelled) {
                throw new InvalidOperationException("الكشف مؤرشف بالفعل / Statement is already archived");
            }
            // Archiving is refused when the status is Cleared or when any Finalize event not
            // reversed by a Reopen event exists for this statement.
            if (statement.Status == BankStatementStatus.Cleared
                || await db.BankReconciliationEvents.AnyAsync(x =>
                    x.StatementId == id && x.Action == "Finalize"
                    && !db.BankReconciliationEvents.Any(r => r.ReversesId == x.Id), ct)) {
                throw new InvalidOperationException("ألغِ الاعتماد أولًا؛ لا يُؤرشف كشف معتمد / Reopen before archiving");
            }
            statement.Status = BankStatementStatus.Cancelled;
            // Archiving also clears LockedUntilUtc and logs a Cancel event with the reason.
            statement.LockedUntilUtc = null;
            db.BankReconciliationEvents.Add(new BankReconciliationEvent {
                StatementId = id, Action = "Cancel", Reason = reason, CreatedById = actor
            });
            return true;
        }, ct);
    }

#endif

    /// <summary>
    /// Row shape holding one invoice's partner, number, date and amount due.
    /// </summary>
    private sealed record InvoiceDebt(
        Guid Id, Guid PartnerId, string Partner, string Number, DateTime Date, decimal Due);
}
