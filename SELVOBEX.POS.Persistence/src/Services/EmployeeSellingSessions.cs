/*
 * Keeps one exclusive selling lease per employee, stored as JSON in an AppSettings row keyed by
 * Prefix plus the user id, holding the terminal, a random token and an expiry three minutes ahead.
 * Sign-in takes or replaces the lease, sales check it and extend it, and sign-out deletes it only
 * while the stored value still matches. The identity used for checks comes from an AsyncLocal set
 * by BeginRemote, or else from a process-wide map filled at local sign-in. Employees without a
 * device policy skip all of this.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

public static class EmployeeSellingSessions
{
    internal const string Prefix = "Runtime.EmployeeSellingSession.";
    public const string ContextKey = "employeeDevices";
    /// <summary>
    /// Expires is UTC; the serialized JSON text is matched exactly in the conditional UPDATE and
    /// DELETE statements below.
    /// </summary>
    internal sealed record Lease(Guid Terminal, string Token, DateTime Expires);
    private sealed record Identity(Guid User, Guid Terminal, string Token);
    /// <summary>
    /// Keyed by LocalKey; holds the identity recorded by a local sign-in that acquired a lease.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Identity> Primary = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Flows with the async context, so a BeginRemote scope covers every awaited call made inside
    /// it.
    /// </summary>
    private static readonly AsyncLocal<Identity?> Remote = new();
    /// <summary>
    /// Uses the full database file path so that two databases opened in one process keep separate
    /// entries for the same user.
    /// </summary>
    private static string LocalKey(PosDbContext db, Guid user)
        => Path.GetFullPath(db.Database.GetDbConnection().DataSource) + "|" + user.ToString("N");
    private static string Key(Guid user) => Prefix + user.ToString("N");
    /// <summary>
    /// 32 random bytes give a 64-character hex token.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public static IDisposable BeginRemote(Guid user, Guid terminal, string token)
    {
        var prior = Remote.Value;
        Remote.Value = new(user, terminal, token);
        // Disposing restores the previous value, so nested scopes unwind in order.
        return new Restore(() => Remote.Value = prior);
    }
    internal static async Task<Lease?> ReadLeaseAsync(PosDbContext db, Guid user, CancellationToken ct)
    {
        var raw = await db.AppSettings.AsNoTracking().Where(x => x.Key == Key(user)).Select(x => x.Value).SingleOrDefaultAsync(ct);
        // A missing row gives null; a stored JSON null throws instead.
        return raw is null ? null : JsonSerializer.Deserialize<Lease>(raw) ?? throw new InvalidOperationException("جلسة الموظف غير صالحة / Invalid employee session");
    }
    /// <summary>
    /// False means the user has no device policy and is unrestricted; a restricted user on an
    /// unlisted or inactive terminal or branch, or with no account bindings, gets an exception
    /// rather than false.
    /// </summary>
    private static async Task<bool> AllowedAsync(PosDbContext db, Guid user, Guid terminal, CancellationToken ct)
    {
        var policy = await EmployeeDeviceAccessService.PolicyAsync(db, user, ct);
        if (policy is null) return false;
        if (!policy.TerminalIds.Contains(terminal) || !await db.CashierTerminals.AsNoTracking().AnyAsync(t => t.Id == terminal && t.IsActive && t.Branch.IsActive, ct))
            throw new UnauthorizedAccessException("هذا الجهاز غير مسموح لهذا الموظف / This device is not allowed for this employee");
        if (!await db.EmployeeAccountBindings.AsNoTracking().AnyAsync(b => b.UserId == user, ct))
            throw new InvalidOperationException("احفظ حسابات الموظف أولًا / Save the employee's accounts first");
        return true;
    }
    public static async Task<bool> AcquireAsync(PosDbContext db, Guid user, Guid terminal, string token, CancellationToken ct = default)
    {
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        // Returning false tells BeginLocalAsync to record no identity.
        if (!await AllowedAsync(db, user, terminal, ct)) { await tx.CommitAsync(ct); return false; }
        var now = DateTime.UtcNow;
        var old = await ReadLeaseAsync(db, user, ct);
        // Only a live lease on another terminal blocks. An expired one, or one on this same
        // terminal, is overwritten: a lease expiring at 10:00 on terminal A does not stop sign-in
        // on B at 10:01.
        if (old is not null && old.Terminal != terminal && old.Expires > now)
        {
            var name = await db.CashierTerminals.AsNoTracking().Where(t => t.Id == old.Terminal).Select(t => t.Name).SingleOrDefaultAsync(ct) ?? "—";
            throw new InvalidOperationException("الموظف مسجل على جهاز " + name + "؛ سجّل خروجه هناك أولًا، أو انتظر انتهاء الاتصال بعد إغلاق الجهاز / Employee is signed in on " + name + "; sign out there first, or wait for its connection to expire");
        }
        var key = Key(user);
        var raw = JsonSerializer.Serialize(new Lease(terminal, token, now.AddMinutes(3)));
        // One upsert statement = one atomic create/takeover.
        var id = Guid.NewGuid().ToString("D").ToUpperInvariant();
        var actor = user.ToString("D").ToUpperInvariant();
        // On conflict the row keeps its Id and creation columns; only Value and the update columns
        // change.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"INSERT INTO AppSettings (Id,Key,Value,CreatedAtUtc,CreatedById) VALUES ({id},{key},{raw},{now},{actor}) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value,UpdatedAtUtc=excluded.CreatedAtUtc,UpdatedById=excluded.CreatedById", ct);
        await tx.CommitAsync(ct);
        return true;
    }
    public static async Task AssertAsync(PosDbContext db, Guid user, Guid terminal, string token, CancellationToken ct = default)
    {
        if (!await AllowedAsync(db, user, terminal, ct)) return;
        var lease = await ReadLeaseAsync(db, user, ct);
        if (lease is null || lease.Terminal != terminal || lease.Token != token)
            throw new UnauthorizedAccessException("انتهت جلسة بيع الموظف؛ سجّل الدخول مجددًا / Employee selling session ended; sign in again");
        var now = DateTime.UtcNow;
        // Renewal writes only when under 150 seconds remain: a lease renewed at 12:00:00 expires
        // 12:03:00, checks before 12:00:30 write nothing, and a check at 12:01:00 moves expiry to
        // 12:04:00.
        if (lease.Expires > now.AddSeconds(150)) return; // bounded write amplification, still refreshed without sign-out
        var key = Key(user);
        var raw = JsonSerializer.Serialize(lease);
        // Matching the old Value means a sign-in elsewhere between the read and this write leaves
        // zero rows changed, which ends the session.
        if (await db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE AppSettings SET Value={JsonSerializer.Serialize(lease with { Expires = now.AddMinutes(3) })},UpdatedAtUtc={now} WHERE Key={key} AND Value={raw}", ct) != 1)
            throw new UnauthorizedAccessException("تغيرت جلسة الموظف؛ سجّل الدخول مجددًا / Employee session changed; sign in again");
    }
    internal static async Task AssertCurrentAsync(PosDbContext db, Guid user, CancellationToken ct)
    {
        if (await EmployeeDeviceAccessService.PolicyAsync(db, user, ct) is null) return;
        // A remote identity takes precedence over the one recorded by local sign-in.
        Identity? identity = Remote.Value; if (identity is null) Primary.TryGetValue(LocalKey(db, user), out identity);
        // Without an operation source the single active primary terminal is used; SingleAsync
        // throws when there is none or more than one.
        var terminal = db.OperationSource?.TerminalId ?? await db.CashierTerminals.Where(t => t.IsPrimary && t.IsActive).Select(t => t.Id).SingleAsync(ct);
        if (identity is null || identity.User != user || identity.Terminal != terminal)
            throw new UnauthorizedAccessException("سجّل خروج الموظف ودخوله بعد إعداد أجهزته / Sign the employee out and in after configuring allowed devices");
        await AssertAsync(db, user, terminal, identity.Token, ct);
    }
    public static async Task ReleaseAsync(PosDbContext db, Guid user, Guid terminal, string token, CancellationToken ct = default)
    {
        var lease = await ReadLeaseAsync(db, user, ct);
        // A mismatch returns quietly, so a stale sign-out cannot delete a newer lease.
        if (lease is null || lease.Terminal != terminal || lease.Token != token) return;
        var key = Key(user);
        var raw = JsonSerializer.Serialize(lease);
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM AppSettings WHERE Key={key} AND Value={raw}", ct);
    }
    /// <summary>
    /// A user is recorded in Primary only when AcquireAsync succeeds; when it throws, Primary is
    /// left unchanged.
    /// </summary>
    internal static async Task BeginLocalAsync(IServiceScopeFactory scopes, Guid user, CancellationToken ct)
    {
        if (OperationSourceScope.IsSuppressed) return;
        using var scope = scopes.CreateScope(); var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        if (await EmployeeDeviceAccessService.PolicyAsync(db, user, ct) is null) return;
        var terminal = db.OperationSource?.TerminalId ?? await db.CashierTerminals.Where(t => t.IsPrimary && t.IsActive).Select(t => t.Id).SingleAsync(ct);
        var token = NewToken();
        if (await AcquireAsync(db, user, terminal, token, ct)) Primary[LocalKey(db, user)] = new(user, terminal, token);
    }
    internal static void EndLocal(IServiceScopeFactory scopes, Guid user)
    {
        using var scope = scopes.CreateScope(); var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // The local identity is removed before touching the database, so this process stops using
        // it even if the delete fails.
        if (!Primary.TryRemove(LocalKey(db, user), out var identity)) return;
        // A one-second timeout keeps sign-out short; a lease left behind expires within three
        // minutes.
        db.Database.SetCommandTimeout(1);
        try
        {
            var key = Key(user);
            var raw = db.AppSettings.AsNoTracking().Where(x => x.Key == key).Select(x => x.Value).SingleOrDefault();
            var lease = raw is null ? null : JsonSerializer.Deserialize<Lease>(raw);
            if (lease?.Terminal == identity.Terminal && lease.Token == identity.Token) db.Database.ExecuteSqlInterpolated($"DELETE FROM AppSettings WHERE Key={key} AND Value={raw}");
        }
        catch (SqliteException e) when (e.SqliteErrorCode is 5 or 6) { }
    }
    /// <summary>
    /// Runs the wrapped action on every Dispose call.
    /// </summary>
    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
