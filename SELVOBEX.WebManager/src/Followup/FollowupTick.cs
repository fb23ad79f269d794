/*
 * One follow-up pass (FollowupRunner.TickAsync), run every few seconds by the desktop and by the
 * web service. With an enabled, enrolled configuration and a licence that allows follow-up sync, it
 * asks the server for work, resolves the paired users to local principals (their stamp must still
 * match), answers catalogue proposals and stock counts, runs up to ten queued jobs (report ranges
 * and documents), and uploads a fresh report snapshot when the database changed, a refresh was
 * requested or fifteen minutes passed. Reports are read from a consistent copy of the database.
 * Every pass ends by writing status.json; a failed pass records its error and rethrows.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Infrastructure.Delivery;

namespace SELVOBEX.WebManager.Followup;

public sealed partial class FollowupRunner
{
    static readonly TimeSpan UploadEvery = TimeSpan.FromMinutes(15);
    /// <summary>The database fingerprint of the last upload from this runner.</summary>
    string? uploadedVersion;

    public async Task TickAsync(DateTime now, CancellationToken ct)
    {
        var config = FollowupFiles.Read(root);
        if (config is null || !config.Enabled || config.SourceId.Length == 0)
        {
            Save(StatusPath(root), new FollowupStatus(now, "disabled", Date(LastUploadPath(root))));
            return;
        }
        if (!SELVOBEX.POS.Licensing.FollowupFeaturePolicy.CanSynchronize(license()))
        {
            Save(StatusPath(root), new FollowupStatus(now, "unlicensed", Date(LastUploadPath(root)),
                "الاشتراك لا يشمل مزامنة SELVOBEX متابعة / The subscription does not include follow-up synchronization"));
            return;
        }
        try
        {
            var work = await client.WorkAsync(config, ct);
            ServiceBackgroundFiles.Atomic(LastCheckPath(root), Encoding.UTF8.GetBytes(now.ToString("O")));
            // The server keeps a pairing open only until a device has used the invitation.
            if (!work.ContinuePairing && File.Exists(PairUntilPath(root))) File.Delete(PairUntilPath(root));
            var principals = await PrincipalsAsync(work.Users ?? [], ct);
            await ReceiveCatalogAsync(config, principals, ct);
            await ReceiveCountsAsync(config, work.Counts ?? [], ct);
            await RunJobsAsync(config, (work.Jobs ?? []).Take(10).ToList(), principals, now, ct);
            var version = DatabaseVersion();
            var last = Date(LastUploadPath(root));
            if (principals.Count > 0 && (File.Exists(RefreshPath(root)) || last is null || now - last.Value >= UploadEvery || version != uploadedVersion))
            {
                await UploadAsync(config, principals, ct);
                ServiceBackgroundFiles.Atomic(LastUploadPath(root), Encoding.UTF8.GetBytes(now.ToString("O")));
                if (File.Exists(RefreshPath(root))) File.Delete(RefreshPath(root));
                uploadedVersion = version;
            }
            Save(StatusPath(root), new FollowupStatus(now, "running", Date(LastUploadPath(root))));
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Save(StatusPath(root), new FollowupStatus(now, "error", Date(LastUploadPath(root)),
                error.Message.Length > 500 ? error.Message[..500] : error.Message));
            throw;
        }
    }

    /// <summary>Paired users that still exist here with the same stamp; the others act for nothing.</summary>
    async Task<List<FollowupPrincipal>> PrincipalsAsync(IEnumerable<FollowupRemoteUser> users, CancellationToken ct)
    {
        var result = new List<FollowupPrincipal>();
        await using var db = Database();
        foreach (var remote in users.Take(50))
        {
            if (!Guid.TryParse(remote.UserId, out var id)) continue;
            var user = await db.Users.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct);
            var principal = user is null ? null : await FollowupAuthentication.PrincipalAsync(db, user, ct);
            if (principal is not null && principal.Stamp == remote.Stamp) result.Add(principal);
        }
        return result;
    }

    async Task RunJobsAsync(FollowupConfiguration config, IReadOnlyList<FollowupJob> jobs, IReadOnlyList<FollowupPrincipal> principals, DateTime now, CancellationToken ct)
    {
        foreach (var job in jobs)
        {
            object? result = null;
            string? refusal = null;
            await using (var db = Database())
            {
                try
                {
                    var actor = principals.FirstOrDefault(x => x.UserId == job.UserId) ?? throw new UnauthorizedAccessException();
                    result = job.Kind switch
                    {
                        "range" => await RangeAsync(db, job, actor, now, ct),
                        "document" => await FollowupDocuments.ReadAsync(db, config.CompanyId, job, actor, ct),
                        _ => throw new InvalidDataException("Unsupported job")
                    };
                }
                catch (Exception error) when (error is UnauthorizedAccessException or InvalidDataException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
                {
                    refusal = error is UnauthorizedAccessException
                        ? "تغيرت صلاحية الحساب؛ أعد الربط بحساب مصرح. / The account's rights changed."
                        : "تعذر تجهيز الطلب؛ راجع البيانات وأعد الطلب. / The request could not be prepared.";
                }
            }
            await client.JobResultAsync(config, job.Id, result, refusal, ct);
        }
    }

    static async Task<object> RangeAsync(POS.Persistence.PosDbContext db, FollowupJob job, FollowupPrincipal actor, DateTime now, CancellationToken ct)
    {
        var period = await FollowupJobs.RangeAsync(db, job, actor, now, ct);
        var reports = new Dictionary<string, FollowupReport>();
        foreach (var (id, definition) in ReportCatalog.Reports)
            reports[id] = await definition.ReportAsync(db, actor, period, ct);
        return new { schemaVersion = 1, period = new { period.Id, period.Label, from = period.From.ToString("yyyy-MM-dd"), to = period.To.ToString("yyyy-MM-dd") }, reports };
    }

    /// <summary>Today's reports and document index for every principal who may read reports.</summary>
    async Task UploadAsync(FollowupConfiguration config, IReadOnlyList<FollowupPrincipal> principals, CancellationToken ct)
    {
        await using var snapshot = await FollowupSnapshot.OpenAsync(Path.Combine(root, "data", "smcopos.db"), ct);
        var users = new List<object>();
        foreach (var principal in principals.Where(x => x.Rights.Contains("reports.view")))
        {
            var reports = new Dictionary<string, FollowupReport>();
            foreach (var (id, definition) in ReportCatalog.Reports)
                reports[id] = await definition.ReportAsync(snapshot.Database, principal, null, ct);
            var documents = await FollowupDocuments.IndexAsync(snapshot.Database, principal, ReportCatalog.Reports, ct);
            users.Add(new { principal.UserId, principal.Stamp, reports, documents });
        }
        await client.UploadAsync(config, new { schemaVersion = 1, companyId = config.CompanyId.ToString("N"), generatedAt = DateTime.UtcNow, users }, ct);
    }
}
