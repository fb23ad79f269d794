/*
 * Lists closed shifts whose cash, card or transfer difference is still nonzero after adding
 * recorded count corrections and that have no settlement row for that shift and channel, then adds
 * employee, terminal and branch names to each row. Settlement history is read with raw SQL from
 * ShiftVarianceSettlements, where ids, amounts and timestamps are stored as text. SettleAsync
 * checks the permission, reason and treatment, then works inside one atomic write: it rejects
 * duplicates, recomputes the corrected difference, resolves source accounts through SourcesAsync,
 * and posts entries and an optional voucher. It then saves, inserts the settlement row and
 * commits. GetReviewAsync reads the pending list and the history inside a single transaction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Shifts;
using System.Globalization;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>Shift difference review and settlement / مراجعة وتسوية فروق الورديات</summary>
public sealed class ShiftVarianceService(PosDbContext db) : IShiftVarianceService
{
    /// <summary>
    /// Reference tag on the postings made by ADJUST_BALANCE and COUNT_ERROR, so those entries can
    /// be traced back to this shift.
    /// </summary>
    internal const string SettlementReference = "ShiftVarianceSettlement";
    /// <summary>
    /// Reference tag used only by RECOVERED postings, which keeps recovered shortages apart from
    /// settlement entries.
    /// </summary>
    internal const string RecoveryReference = "ShiftVarianceRecovery";

    /// <summary>
    /// Builds the review screen data. When no transaction is active, it opens one so both reads
    /// share it.
    /// </summary>
    public async Task<ShiftVarianceReview> GetReviewAsync(Guid? employeeId, CancellationToken cancellationToken = default)
    {
        // A caller's transaction is already active, so the reads run inside it and it is left for
        // the caller to commit or roll back.
        if (db.Database.CurrentTransaction is not null)
            return await ReadReviewAsync(employeeId, cancellationToken);

        // The connection is opened explicitly so it stays open across both reads and the
        // transaction bound to it. The finally block closes it again.
        await db.Database.OpenConnectionAsync(cancellationToken);
        try
        {
            var connection = (SqliteConnection)db.Database.GetDbConnection();
            // A deferred SQLite transaction takes no lock until the first read. Nothing is written
            // in it.
            await using var transaction = connection.BeginTransaction(deferred: true);
            // Enlisting makes the transaction visible through CurrentTransaction, which is how the
            // EF queries and the raw commands in ReadReviewAsync pick it up.
            await using var enlisted = await db.Database.UseTransactionAsync(transaction, cancellationToken);
            var review = await ReadReviewAsync(employeeId, cancellationToken);
            // Commit only ends the read transaction. If a read throws, the using declarations
            // dispose the transaction without committing.
            await transaction.CommitAsync(cancellationToken);
            return review;
        }
        finally { await db.Database.CloseConnectionAsync(); }
    }

    /// <summary>
    /// Loads the pending queue first, then up to 200 settlements, filtered to one employee when an
    /// id is given.
    /// </summary>
    private async Task<ShiftVarianceReview> ReadReviewAsync(Guid? employeeId, CancellationToken cancellationToken)
    {
        var pending = await GetPendingVariancesAsync(cancellationToken);
        var history = await GetHistoryForEmployeeAsync(employeeId, 200, cancellationToken);
        return new ShiftVarianceReview(pending, history);
    }

    /// <summary>Active closed shifts with unsettled cash, card, or transfer variance</summary>
    public async Task<IReadOnlyList<ShiftVarianceRow>> GetPendingVariancesAsync(CancellationToken cancellationToken = default)
    {
        // Holds keys of the form shiftId:channel. Ids are stored as text, so their case can differ
        // from Guid.ToString output, which is why the comparison ignores case.
        var settled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var conn = db.Database.GetDbConnection();
        // Raw commands need an open connection. If it is opened here, it is left open for the EF
        // queries that follow.
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(cancellationToken);
        await using (var cmd = conn.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires a command to carry the connection's pending
            // transaction, if there is one. It is null when the call runs outside a transaction.
            cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            // SQLite concatenation gives NULL when either column is NULL, and those rows are
            // skipped by the IsDBNull check.
            cmd.CommandText = "SELECT ShiftId || ':' || Channel FROM ShiftVarianceSettlements";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                if (!reader.IsDBNull(0))
                    settled.Add(reader.GetString(0));
        }

        // Every closed shift, newest closed first, which sets the order of the queue.
        var shifts = await db.CashShifts
            .AsNoTracking()
            .Where(s => s.Status == CashShiftStatus.Closed && s.ClosedAtUtc != null)
            .OrderByDescending(s => s.ClosedAtUtc)
            .ToListAsync(cancellationToken);
        // Lowest-numbered active Bank account. It is only the last-resort card account passed to
        // SourcesAsync.
        var cardTarget = await db.FinancialAccounts
            .Where(a => a.Type == AccountType.Bank && a.IsActive && !a.IsDeleted)
            .OrderBy(a => a.Number)
            .FirstOrDefaultAsync(cancellationToken);
        // Lowest-numbered active Cash account, passed as the last-resort account for the BANK
        // (transfer) channel.
        var cashTarget = await db.FinancialAccounts
            .Where(a => a.Type == AccountType.Cash && a.IsActive && !a.IsDeleted)
            .OrderBy(a => a.Number)
            .FirstOrDefaultAsync(cancellationToken);
        var rows = new List<ShiftVarianceRow>();
        // Count-error corrections mean "Accepted and balanced". The operational
        // shift rows are left intact for audit, but they must stop driving the
        // deficit badge and reappearing in the review queue forever.
        var corrections = await db.VoucherClosingCorrections
            .AsNoTracking()
            .Where(c => c.Treatment == "COUNT_CORRECTION")
            .Select(c => new { c.ShiftId, c.Channel, c.ExpectedCorrection })
            .ToListAsync(cancellationToken);
        // Sums the corrections per shift and channel, so several corrections on one channel add
        // together.
        var correctionByShiftChannel = corrections
            .GroupBy(c => (c.ShiftId, c.Channel))
            .ToDictionary(g => g.Key, g => g.Sum(c => c.ExpectedCorrection));
        foreach (var s in shifts)
        {
            // A missing key yields 0, so a shift with no corrections keeps its raw difference.
            var cashCorrection = correctionByShiftChannel.GetValueOrDefault((s.Id, "CASH"));
            var cardCorrection = correctionByShiftChannel.GetValueOrDefault((s.Id, "CARD"));
            var transferCorrection = correctionByShiftChannel.GetValueOrDefault((s.Id, "BANK"));
            // With Difference -50 and a correction of +50, the result is 0 and no CASH row is
            // produced.
            var cashDifference = s.Difference + cashCorrection;
            var cardDifference = s.CardDifference + cardCorrection;
            var transferDifference = s.TransferDifference + transferCorrection;
            // The expected amount shown is reduced by the correction so the row stays consistent.
            // With ExpectedCash 1000, ActualCash 950, Difference -50 and a correction of 20, the
            // row shows expected 980 and difference -30.
            if (cashDifference != 0 && !settled.Contains($"{s.Id}:CASH"))
                rows.Add(new ShiftVarianceRow(s.Id, s.Number, "CASH", s.ExpectedCash - cashCorrection, s.ActualCash, cashDifference, s.AccountId, s.ClosedAtUtc!.Value));
            // Old CARD rows that hit AccountId may exist; new rows use sibling/clearing account.
            if (cardDifference != 0 && !settled.Contains($"{s.Id}:CARD"))
            {
                // SourcesAsync always returns at least one pair, so sources[0] exists. Its account
                // is what the row displays.
                var sources = await SourcesAsync(s, "CARD", cardDifference, cardTarget?.Id ?? Guid.Empty, cancellationToken);
                rows.Add(new ShiftVarianceRow(s.Id, s.Number, "CARD", s.ExpectedCard - cardCorrection, s.ActualCard, cardDifference,
                    sources[0].AccountId, s.ClosedAtUtc!.Value));
            }
            // The transfer channel is keyed as BANK, both in the settlements table and in the
            // corrections.
            if (transferDifference != 0 && !settled.Contains($"{s.Id}:BANK"))
            {
                var sources = await SourcesAsync(s, "BANK", transferDifference, cashTarget?.Id ?? Guid.Empty, cancellationToken);
                rows.Add(new ShiftVarianceRow(s.Id, s.Number, "BANK", s.ExpectedTransfer - transferCorrection, s.ActualTransfer, transferDifference,
                    sources[0].AccountId, s.ClosedAtUtc!.Value));
            }
        }
        // Shifts missing from the lookup keep the row's default employee and location fields.
        var identities = await IdentitiesAsync(rows.Select(x => x.ShiftId), cancellationToken);
        return [.. rows.Select(x => identities.TryGetValue(x.ShiftId, out var id) ? x with { EmployeeId = id.EmployeeId, EmployeeName = id.EmployeeName, TerminalName = id.TerminalName, BranchName = id.BranchName } : x)];
    }

    /// <summary>Latest settlements / أحدث التسويات</summary>
    public Task<IReadOnlyList<ShiftVarianceSettlementDto>> GetHistoryAsync(int count = 50, CancellationToken cancellationToken = default)
        => GetHistoryForEmployeeAsync(null, count, cancellationToken);

    /// <summary>
    /// Users who have at least one closed shift, including users hidden by global query filters,
    /// ordered by display name.
    /// </summary>
    public async Task<IReadOnlyList<ShiftVarianceEmployee>> GetEmployeesAsync(CancellationToken cancellationToken = default)
        => await db.Users.IgnoreQueryFilters()
            .Where(x => db.CashShifts.Any(s => s.UserId == x.Id && s.Status == CashShiftStatus.Closed))
            .OrderBy(x => x.DisplayName)
            .Select(x => new ShiftVarianceEmployee(x.Id, x.DisplayName))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Employee and location details attached to queue and history rows.
    /// </summary>
    private sealed record ShiftIdentity(Guid EmployeeId, string EmployeeName, string TerminalName, string BranchName);
    /// <summary>
    /// Runs three queries: shift to user, user to display name, and shift to operation origin for
    /// terminal and branch. Any missing value becomes "—".
    /// </summary>
    private async Task<Dictionary<Guid, ShiftIdentity>> IdentitiesAsync(IEnumerable<Guid> shifts, CancellationToken ct)
    {
        // Duplicates are removed because several rows, for example a shift's CASH and CARD rows,
        // share one shift id.
        var ids = shifts.Distinct().ToArray();
        var pairs = await db.CashShifts.IgnoreQueryFilters().AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .Select(s => new { s.Id, s.UserId })
            .ToListAsync(ct);
        var userIds = pairs.Select(x => x.UserId).Distinct().ToArray();
        var names = await db.Users.IgnoreQueryFilters().AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
        var origins = await db.OperationOrigins.IgnoreQueryFilters().AsNoTracking()
            .Where(o => o.EntityType == nameof(CashShift) && ids.Contains(o.EntityId))
            .ToDictionaryAsync(o => o.EntityId, ct);
        return pairs.ToDictionary(x => x.Id, x => new ShiftIdentity(x.UserId, names.GetValueOrDefault(x.UserId, "—"), origins.GetValueOrDefault(x.Id)?.TerminalName ?? "—", origins.GetValueOrDefault(x.Id)?.BranchName ?? "—"));
    }

    /// <summary>
    /// Reads settlements newest first, at most 200, optionally limited to shifts owned by one
    /// employee.
    /// </summary>
    public async Task<IReadOnlyList<ShiftVarianceSettlementDto>> GetHistoryForEmployeeAsync(
        Guid? employeeId,
        int count = 200,
        CancellationToken cancellationToken = default)
    {
        var list = new List<ShiftVarianceSettlementDto>();
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(cancellationToken);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            // Ids are stored as text, so the joins and the employee filter use COLLATE NOCASE to
            // match regardless of case. A missing account or user name becomes "—".
            cmd.CommandText = "SELECT s.Id, s.ShiftId, s.ShiftNumber, s.Channel, s.Difference, s.Treatment, s.AccountId, \n                                       COALESCE(a.Name, '—'), s.VoucherId, s.VoucherNumber, s.ApprovedBy, COALESCE(u.DisplayName, '—'), s.ApprovedAtUtc, s.Reason \n                                FROM ShiftVarianceSettlements s \n                                LEFT JOIN FinancialAccounts a ON a.Id = s.AccountId COLLATE NOCASE\n                                LEFT JOIN Users u ON u.Id = s.ApprovedBy COLLATE NOCASE\n                                WHERE (@employee IS NULL OR EXISTS (SELECT 1 FROM CashShifts c WHERE c.Id = s.ShiftId COLLATE NOCASE AND c.UserId = @employee COLLATE NOCASE))\n                                ORDER BY s.ApprovedAtUtc DESC LIMIT @limit";
            var employeeParameter = cmd.CreateParameter();
            employeeParameter.ParameterName = "@employee";
            // Passing DBNull makes "@employee IS NULL" true and turns the filter off. Otherwise
            // the id is sent in upper-case "D" format and compared without case.
            employeeParameter.Value = employeeId.HasValue ? employeeId.Value.ToString("D").ToUpperInvariant() : DBNull.Value;
            cmd.Parameters.Add(employeeParameter);
            var limitParameter = cmd.CreateParameter();
            limitParameter.ParameterName = "@limit";
            // The limit stays between 1 and 200: a count of 0 reads one row and a count of 500
            // reads 200.
            limitParameter.Value = Math.Clamp(count, 1, 200);
            cmd.Parameters.Add(limitParameter);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Guid.Parse throws on a malformed id, which ends the whole read.
                var id = Guid.Parse(reader.GetString(0));
                var shiftId = Guid.Parse(reader.GetString(1));
                var number = reader.GetString(2);
                var channel = reader.GetString(3);
                // The amount is stored as invariant-culture text. Text that does not parse leaves
                // the difference at 0.
                decimal.TryParse(reader.GetString(4), NumberStyles.Any, CultureInfo.InvariantCulture, out var difference);
                var treatment = reader.GetString(5);
                var accountId = Guid.Parse(reader.GetString(6));
                var accountName = reader.GetString(7);
                // The voucher columns are NULL for COUNT_ERROR and RECOVERED, which create no
                // voucher.
                Guid? voucherId = reader.IsDBNull(8) ? null : Guid.Parse(reader.GetString(8));
                string? voucherNumber = reader.IsDBNull(9) ? null : reader.GetString(9);
                var approvedBy = Guid.Parse(reader.GetString(10));
                var approvedByName = reader.GetString(11);
                // RoundtripKind keeps the UTC kind written by the "o" format in SettleAsync. Text
                // that does not parse yields DateTime.MinValue.
                DateTime.TryParse(reader.GetString(12), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var approvedAt);
                var reason = reader.GetString(13);
                list.Add(new ShiftVarianceSettlementDto(
                    id,
                    shiftId,
                    number,
                    channel,
                    difference,
                    treatment,
                    accountId,
                    accountName,
                    voucherId,
                    voucherNumber,
                    approvedBy,
                    approvedByName,
                    approvedAt,
                    reason));
            }
        }
        var identities = await IdentitiesAsync(list.Select(x => x.ShiftId), cancellationToken);
        return [.. list.Select(x => identities.TryGetValue(x.ShiftId, out var id) ? x with { EmployeeId = id.EmployeeId, EmployeeName = id.EmployeeName, TerminalName = id.TerminalName, BranchName = id.BranchName } : x)];
    }

    /// <summary>Approve settlement for one channel; optional journal for cash adjustments / اعتماد تسوية قناة</summary>
    public async Task<ShiftVarianceSettlementDto> SettleAsync(
        Guid shiftId,
        string channel,
        string treatment,
        Guid accountId,
        string reason,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // The permission is checked before any input validation or data access.
        await PermissionQueries.RequirePermissionAsync(db, userId, "shifts.manage", cancellationToken);
        // The reason must have at least 3 characters after trimming. The trimmed text is what gets
        // stored.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new ArgumentException("اكتب سبب التسوية ونتيجة المراجعة (3 أحرف على الأقل).");
        if (treatment is not ("ADJUST_BALANCE" or "COUNT_ERROR" or "RECOVERED"))
            throw new ArgumentException("طريقة معالجة غير صحيحة.");
        // Everything after this point runs in one atomic write. The code below relies on
        // CurrentTransaction being set by it.
        await using var atomic = await AtomicWrite.BeginAtomicAsync(db, cancellationToken);
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(cancellationToken);
        // The duplicate check runs inside the write transaction. It compares against
        // shiftId.ToString(), the same form the insert below writes.
        await using (var dup = conn.CreateCommand())
        {
            dup.Transaction = db.Database.CurrentTransaction!.GetDbTransaction();
            dup.CommandText = "SELECT 1 FROM ShiftVarianceSettlements WHERE ShiftId=@s AND Channel=@c LIMIT 1";
            var shiftParameter = dup.CreateParameter();
            shiftParameter.ParameterName = "@s";
            shiftParameter.Value = shiftId.ToString();
            dup.Parameters.Add(shiftParameter);
            var channelParameter = dup.CreateParameter();
            channelParameter.ParameterName = "@c";
            channelParameter.Value = channel;
            dup.Parameters.Add(channelParameter);
            var exists = await dup.ExecuteScalarAsync(cancellationToken);
            // ExecuteScalar returns null when no row matches, so a settlement for this shift and
            // channel exists only if a value came back.
            if (exists is not null and not DBNull)
                throw new InvalidOperationException("تمت تسوية هذا الفرق مسبقًا.");
        }
        // The shift is loaded tracked, and SingleAsync throws if it does not exist.
        var shift = await db.CashShifts.SingleAsync(s => s.Id == shiftId, cancellationToken);
        // An unknown channel is rejected here, after the duplicate check has already run.
        var shiftAmount = channel switch
        {
            "CASH" => shift.Difference,
            "CARD" => shift.CardDifference,
            "BANK" => shift.TransferDifference,
            _ => throw new ArgumentException("قناة دفع غير صحيحة."),
        };
        // Adds the same COUNT_CORRECTION total that the pending queue uses, so the settled amount
        // matches the amount shown in the queue.
        var difference = shiftAmount + await CorrectionAsync(db, shiftId, channel, cancellationToken);
        // A difference already cancelled by corrections cannot be settled.
        if (difference == 0) throw new InvalidOperationException("لا يوجد فرق للتسوية.");
        var target = await db.FinancialAccounts.SingleOrDefaultAsync(a => a.Id == accountId, cancellationToken)
            ?? throw new InvalidOperationException("اختر حساباً مالياً صحيحاً.");
        // Only active, non-deleted Cash, Bank or Wallet accounts can receive a settlement.
        if (target.Type is not (AccountType.Cash or AccountType.Bank or AccountType.Wallet) || !target.IsActive || target.IsDeleted)
            throw new InvalidOperationException("اختر حسابًا نقديًا أو شبكة أو بنكًا فعالًا / Select an active monetary account");
        // Any failure from here on rolls back the transaction and clears tracked changes before
        // rethrowing.
        try
        {
            // The returned amounts add up to difference. Each pair says where part of the variance
            // is currently posted.
            var sources = await SourcesAsync(shift, channel, difference, target.Id, cancellationToken);
            // A shift account policy exists only for card shifts whose variance went to a clearing
            // account. Other channels skip the lookup.
            var deferredCard = channel == "CARD"
                ? await db.ShiftAccountPolicies.AsNoTracking().SingleOrDefaultAsync(p => p.ShiftId == shift.Id, cancellationToken)
                : null;

            Voucher? voucher = null;
            if (treatment == "ADJUST_BALANCE")
            {
                // With a clearing-account policy, the adjustment must land on that clearing
                // account, and the difference is posted there directly.
                if (deferredCard is not null)
                {
                    if (target.Id != deferredCard.CardSettlementAccountId)
                        throw new InvalidOperationException("عالج فرق الشبكة على حساب التجميع المحفوظ للوردية / Apply the card difference to this shift's clearing account");
                    await CashOverShort.PostAsync(
                        db,
                        target.Id,
                        difference,
                        SettlementReference,
                        shift.Id,
                        $"اعتماد فرق الشبكة {shift.Number}: {reason}",
                        userId,
                        cancellationToken);
                }
                // Without a policy, each source amount moves from its account to the target.
                // Sources already on the target need no transfer. With a source of -30 on account
                // A, A gets +30 and the target gets -30.
                foreach (var source in sources.Where(x => deferredCard is null && x.AccountId != target.Id))
                {
                    var sourceAccount = await db.FinancialAccounts.SingleAsync(a => a.Id == source.AccountId, cancellationToken);
                    var amount = source.Amount;
                    var description = $"تحويل تسوية {(amount < 0 ? "عجز" : "فائض")} مناوبة {shift.Number} ({channel}) إلى {target.Name}";
                    CashOverShort.Entry(db, sourceAccount, -amount, SettlementReference, shift.Id, description, userId);
                    CashOverShort.Entry(db, target, amount, SettlementReference, shift.Id, description, userId);
                }
                // The voucher's counter account is the cash over/short account returned by
                // CashOverShort.
                var counter = await CashOverShort.AccountAsync(db, cancellationToken);
                var number = await NextVoucherNumberAsync(cancellationToken);
                // A shortage gives a Receipt and a surplus gives a Payment, always for the
                // absolute amount. A difference of -30 becomes a Receipt of 30.
                voucher = new Voucher
                {
                    Number = number,
                    Type = difference < 0 ? VoucherType.Receipt : VoucherType.Payment,
                    AccountId = target.Id,
                    CounterAccountId = counter.Id,
                    Amount = Math.Abs(difference),
                    Description = $"تسوية {(difference < 0 ? "عجز" : "فائض")} إقفال مناوبة {shift.Number} ({channel}) • {reason.Trim()}",
                    VoucherDateUtc = DateTime.UtcNow,
                    CreatedById = userId,
                };
                // Added only to the context. It is written by the SaveChangesAsync below, together
                // with the entries.
                db.Vouchers.Add(voucher);
            }
            else if (treatment == "COUNT_ERROR")
            {
                // Reverse every source posting of the variance.
                foreach (var source in sources.Where(_ => deferredCard is null))
                    await CashOverShort.PostAsync(
                        db,
                        source.AccountId,
                        -source.Amount,
                        SettlementReference,
                        shift.Id,
                        $"تصحيح خطأ عد ومطابقة لمناوبة {shift.Number} ({channel}) — إلغاء قيد فرق الإقفال",
                        userId,
                        cancellationToken);
            }
            else
            {
                // RECOVERED applies only to a cash shortage (difference < 0): the amount
                // was physically recovered and is posted back to the shift's cash account.
                if (channel != "CASH" || difference > 0)
                    throw new InvalidOperationException("التعويض يخص عجز النقد فقط؛ الزيادة وفروق الشبكة والتحويل تُعالج بالتسوية أو بخطأ العد. / Recovery applies to cash shortages only.");
                // The recovered amount is posted as a positive entry to the shift's own cash
                // account, tagged RecoveryReference.
                await CashOverShort.PostAsync(
                    db,
                    shift.AccountId,
                    Math.Abs(difference),
                    RecoveryReference,
                    shift.Id,
                    $"تأكيد استلام تعويض العجز نقدًا لمناوبة {shift.Number} ({channel})",
                    userId,
                    cancellationToken);
            }
            // The id and approval time are fixed once, so the inserted row and the returned DTO
            // match.
            var settlementId = Guid.NewGuid();
            var approvedAt = DateTime.UtcNow;
            // Tracked entries and the voucher are saved first, so the raw insert can refer to the
            // voucher's id and number in the same transaction.
            await db.SaveChangesAsync(cancellationToken);

            // Ids are written as text, the amount in invariant culture and the time in "o" format,
            // which are the forms GetHistoryForEmployeeAsync and the duplicate check expect.
            await db.Database.ExecuteSqlRawAsync(
                "INSERT INTO ShiftVarianceSettlements (Id, ShiftId, ShiftNumber, Channel, Difference, Treatment, AccountId, VoucherId, VoucherNumber, ApprovedBy, ApprovedAtUtc, Reason) VALUES (@id, @shift, @number, @channel, @difference, @treatment, @account, @voucher, @voucherNumber, @approvedBy, @approvedAt, @reason)",
                [
                    Parameter("@id", settlementId.ToString()),
                    Parameter("@shift", shiftId.ToString()),
                    Parameter("@number", shift.Number),
                    Parameter("@channel", channel),
                    Parameter("@difference", difference.ToString(CultureInfo.InvariantCulture)),
                    Parameter("@treatment", treatment),
                    Parameter("@account", target.Id.ToString()),
                    Parameter("@voucher", voucher?.Id.ToString()),
                    Parameter("@voucherNumber", voucher?.Number),
                    Parameter("@approvedBy", userId.ToString()),
                    Parameter("@approvedAt", approvedAt.ToString("o")),
                    Parameter("@reason", reason.Trim()),
                ], cancellationToken);
            // The postings, the voucher and the settlement row become visible together.
            await atomic.CommitAsync(cancellationToken);

            // The approver's name is read after the commit only for the response. A missing user
            // gives "—".
            var approvedAccount = () => db.Users.IgnoreQueryFilters().Where(u => u.Id == userId).Select(u => u.DisplayName).FirstOrDefaultAsync(cancellationToken);
            var approvedName = await approvedAccount();
            return new ShiftVarianceSettlementDto(
                settlementId,
                shiftId,
                shift.Number,
                channel,
                difference,
                treatment,
                target.Id,
                target.Name,
                voucher?.Id,
                voucher?.Number,
                userId,
                approvedName ?? "—",
                approvedAt,
                reason.Trim());
        }
        catch
        {
            // Rolls back every posting, the voucher and the settlement row written in this call.
            await atomic.RollbackAsync(CancellationToken.None);
            // Clearing the tracker keeps unsaved entries from being saved by a later SaveChanges
            // on the same context.
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>مجموع تصحيحات العد (COUNT_CORRECTION) المسجلة لقناة الوردية؛ يُضاف إلى فرق الإقفال الأصلي.</summary>
    internal static async Task<decimal> CorrectionAsync(PosDbContext db, Guid shiftId, string channel, CancellationToken ct)
        => (await db.VoucherClosingCorrections.AsNoTracking()
            .Where(c => c.ShiftId == shiftId && c.Channel == channel && c.Treatment == "COUNT_CORRECTION")
            .Select(c => c.ExpectedCorrection).ToListAsync(ct)).Sum();

    /// <summary>معرفات السندات المرتبطة بتسويات فروق الورديات؛ مجموعة فارغة إن لم يوجد الجدول.</summary>
    internal static async Task<HashSet<Guid>> VoucherIdsAsync(PosDbContext db, CancellationToken ct)
        => await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM sqlite_master WHERE type='table' AND name='ShiftVarianceSettlements'")
            .SingleAsync(ct) == 0
            ? []
            : [.. (await db.Database.SqlQueryRaw<string>("SELECT VoucherId AS Value FROM ShiftVarianceSettlements WHERE VoucherId IS NOT NULL")
                .ToListAsync(ct)).Select(x => Guid.TryParse(x, out var id) ? id : Guid.Empty).Where(x => x != Guid.Empty)];

    /// <summary>
    /// Returns account and amount pairs that always add up to delta and are never empty. It tries,
    /// in order: the shift account for CASH, the policy's clearing account for CARD, the
    /// per-account snapshot when it matches exactly, the first active account of the channel's
    /// type, and finally fallback.
    /// </summary>
    private async Task<IReadOnlyList<(Guid AccountId, decimal Amount)>> SourcesAsync(CashShift shift, string channel, decimal delta, Guid fallback, CancellationToken ct)
    {
        if (channel == "CASH") return [(shift.AccountId, delta)];
        // Modern branch-mode card/RRN overs and shortages post to the frozen clearing account.
        var deferredCard = channel == "CARD"
            ? await db.ShiftAccountPolicies.AsNoTracking().SingleOrDefaultAsync(p => p.ShiftId == shift.Id, ct)
            : null;
        // With a policy, the whole card variance sits on the clearing account, so no split is
        // attempted.
        if (deferredCard is not null) return [(deferredCard.CardSettlementAccountId, delta)];
        // CARD looks at Bank accounts, and BANK (transfer) looks at Cash-type accounts.
        var type = channel == "CARD" ? AccountType.Bank : AccountType.Cash;
        if (!string.IsNullOrWhiteSpace(shift.AccountReconciliationJson))
        {
            // The snapshot holds each account's expected and actual amounts at close. A null
            // deserialization result is treated as empty.
            var counted = System.Text.Json.JsonSerializer.Deserialize<List<ShiftAccountBalance>>(shift.AccountReconciliationJson) ?? [];
            var corrections = await db.VoucherClosingCorrections.AsNoTracking()
                .Where(c => c.ShiftId == shift.Id && c.Channel == channel && c.Treatment == "COUNT_CORRECTION")
                .ToListAsync(ct);
            // Per-account amount is Actual minus Expected plus the corrections posted against that
            // account. With actual 500, expected 520 and a +5 correction, the amount is -15.
            // Accounts that net to zero are dropped.
            var scoped = counted.Where(x => x.Type == type)
                .Select(x => (
                    x.Id,
                    Amount: x.Actual - x.Expected + corrections
                        .Where(c => c.PostedVarianceAccountId == x.Id)
                        .Sum(c => c.ExpectedCorrection)))
                .Where(x => x.Amount != 0)
                .ToList();
            // The split is used only when it matches delta exactly. Amounts of -15 and -10 with a
            // delta of -25 give two sources; with a delta of -30 the code falls through to the
            // single-account path.
            if (scoped.Count > 0 && scoped.Sum(x => x.Amount) == delta) return scoped;
        }
        // Legacy rows have no per-account snapshot. Apply the summed delta to the first active
        // account of the channel's type; never create a new account and never split.
        var legacyAccount = await db.FinancialAccounts
            .Where(a => a.Type == type && a.IsActive && !a.IsDeleted)
            .OrderBy(a => a.Number)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        // If no active account of the type exists, the caller's fallback is used, which may be
        // Guid.Empty.
        return [(legacyAccount ?? fallback, delta)];
    }

    /// <summary>
    /// Produces the next "V-" voucher number, drawn from all voucher numbers including those hidden
    /// by query filters.
    /// </summary>
    private Task<string> NextVoucherNumberAsync(CancellationToken ct)
        => SequentialDocumentNumbers.NextAsync(db, "Voucher", "V-",
            db.Vouchers.IgnoreQueryFilters().Select(v => v.Number), ct);

    /// <summary>
    /// Maps null to DBNull, so the voucher id and number columns are stored as NULL when no voucher
    /// was created.
    /// </summary>
    internal static SqliteParameter Parameter(string name, object? value)
        => new(name, value ?? DBNull.Value);
}
