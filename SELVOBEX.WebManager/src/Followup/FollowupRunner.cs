/*
 * Syncs a till's local SQLite database with a remote follow-up service through FollowupClient,
 * covering catalogue requests and stock counts. Catalogue decisions made at the till are reported
 * back and marked acknowledged only after the service accepts them. New addition proposals are
 * then pulled and stored for review when one of the given principals holds the needed rights.
 * Stock counts are checked against the author's rights and active warehouses, encrypted to a
 * per-id file, and reported as awaiting review, while reviewer verdicts from review files are sent
 * back and marked with an .ack file. Each database use opens a short-lived context, read-only
 * unless a row must change, and disposes it in a finally block.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.WebManager.Followup;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class FollowupRunner
{
    /// <summary>
    /// Install root: the database is always at data/smcopos.db under it, and follow-up files sit
    /// under FollowupFiles.Folder(root).
    /// </summary>
    private string root;
    private Func<LicenseValidationResult> license;
    private FollowupClient client;

    /// <summary>
    /// Read-write context, used only where a row must be changed or added. Pooling is off so
    /// disposing it releases the database file, and DefaultTimeout limits commands to 3 seconds.
    /// </summary>
    private PosDbContext CatalogDatabase()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(root, "data", "smcopos.db"),
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 3
        };
        return new PosDbContext(
            new DbContextOptionsBuilder<PosDbContext>().UseSqlite(builder.ToString()).Options, null);
    }

    private async Task ReceiveCatalogAsync(
        FollowupConfiguration config, IReadOnlyList<FollowupPrincipal> principals,
        CancellationToken ct)
    {
        // Only decisions whose acknowledgement was lost are replayed; the
        // proposal data itself is never resent.
        PosDbContext live = Database();
        // Decisions are read through a read-only context that is disposed before any network call,
        // so no connection stays open while waiting on the service.
        List<SELVOBEX.POS.Domain.Catalog.RemoteCatalogRequest> decisions;
        try
        {
            decisions = await live.RemoteCatalogRequests.AsNoTracking()
                .Where(r => r.SourceId == config.SourceId &&
                    r.CompanyId == config.CompanyId && r.AcknowledgedAtUtc == null &&
                    (r.State == "completed" || r.State == "rejected"))
                .OrderBy(r => r.ReviewedAtUtc).Take(20).ToListAsync(ct);
        }
        finally
        {
            if (live != null) await live.DisposeAsync();
        }
        // Decisions go out oldest review first, and the first one the service refuses stops the
        // loop; later ones stay unacknowledged and are retried on the next run in the same order.
        foreach (SELVOBEX.POS.Domain.Catalog.RemoteCatalogRequest decision in decisions)
        {
            if (!await client.CatalogStateAsync(config, decision.ExternalId,
                decision.State, decision.Result, ct)) break;
            // The acknowledgement is written with a fresh read-write context only after the
            // service confirms; if the process stops between the two steps, the decision is simply
            // sent again.
            live = CatalogDatabase();
            try
            {
                SELVOBEX.POS.Domain.Catalog.RemoteCatalogRequest row = await live.RemoteCatalogRequests
                    .SingleAsync(r => r.Id == decision.Id, ct);
                row.AcknowledgedAtUtc = DateTime.UtcNow;
                await live.SaveChangesAsync(ct);
            }
            finally
            {
                if (live != null) await live.DisposeAsync();
            }
        }

        // Proposals are accepted only when a principal holds both the web
        // add right and the catalogue management right.
        bool addCapable = principals.Any(p => p.Rights.Contains("web.productsAdd") &&
            p.Rights.Contains("products.manage"));
        // Without such a principal no proposals are fetched at all, though the pending decisions
        // above have still been reported.
        if (!addCapable) return;
        IReadOnlyList<FollowupCatalogProposal> offered =
            await client.CatalogAdditionsAsync(config, ct);
        // A batch of more than 10 proposals throws before any of them is stored, so none of that
        // batch is received.
        if (offered.Count > 10) throw new InvalidDataException(
            "Catalog proposal batch exceeds its limit");
        foreach (FollowupCatalogProposal catalogProposal in offered)
        {
            try
            {
                // A user id that is not a GUID becomes an authorization rejection through the
                // catch below.
                if (!Guid.TryParse(catalogProposal.UserId, out Guid author))
                    throw new UnauthorizedAccessException();
                live = CatalogDatabase();
                try
                {
                    var service = new RemoteCatalogService(live);
                    SELVOBEX.POS.Domain.Catalog.RemoteCatalogRequest row = await service.ReceiveAsync(
                        config.SourceId, config.CompanyId, catalogProposal.Id, author,
                        catalogProposal.Stamp, catalogProposal.Data.GetRawText(), ct);
                    // When the request is queued as "review", the service gets a fixed waiting
                    // message; otherwise the stored state and result from ReceiveAsync are echoed
                    // back.
                    await client.CatalogStateAsync(config, catalogProposal.Id, row.State,
                        row.State == "review"
                            ? "وصل طلب إضافة الأصناف وينتظر مراجعة الأسعار والكمية الافتتاحية في الكاشير."
                            : row.Result, ct);
                }
                finally
                {
                    if (live != null) await live.DisposeAsync();
                }
            }
            catch (Exception error) when (error is UnauthorizedAccessException or
                InvalidDataException or ArgumentException or JsonException or
                InvalidOperationException)
            {
                await client.CatalogStateAsync(config, catalogProposal.Id, "rejected",
                        error is UnauthorizedAccessException
                        ? "تغيرت صلاحية المرسل أو المستودع؛ أعد الربط بحساب مصرح."
                        : "تعذر استلام بيانات الإضافة؛ راجع القسم والوحدة والبيانات وأرسل طلبًا جديدًا.",
                    ct);
            }
        }
    }

    public FollowupRunner(string root, Func<LicenseValidationResult> license,
        FollowupClient client)
    {
        this.root = root;
        this.license = license;
        this.client = client;
    }

    /// <summary>
    /// All follow-up state files live side by side in FollowupFiles.Folder(root); the first three
    /// helpers are public so other code resolves the same locations.
    /// </summary>
    public static string StatusPath(string root) =>
        Path.Combine(FollowupFiles.Folder(root), "status.json");
    public static string PairUntilPath(string root) =>
        Path.Combine(FollowupFiles.Folder(root), "pair-until.txt");
    public static string RefreshPath(string root) =>
        Path.Combine(FollowupFiles.Folder(root), "refresh.request");
    private static string LastUploadPath(string root) =>
        Path.Combine(FollowupFiles.Folder(root), "last-upload.txt");
    private static string LastCheckPath(string root) =>
        Path.Combine(FollowupFiles.Folder(root), "last-check.txt");
    /// <summary>
    /// Returns null when the file is missing or its text is not a date. RoundtripKind keeps the
    /// kind written in the text, so a value saved with a trailing Z reads back as UTC.
    /// </summary>
    private static DateTime? Date(string path) =>
        File.Exists(path) && DateTime.TryParse(File.ReadAllText(path), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var value) ? value : null;

    /// <summary>
    /// Serializes with the shared FollowupAuthentication.Json options and hands the bytes to
    /// ServiceBackgroundFiles.Atomic.
    /// </summary>
    private static void Save(string path, object value) =>
        SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(
            path, JsonSerializer.SerializeToUtf8Bytes(value, FollowupAuthentication.Json));
    /// <summary>
    /// Builds a change fingerprint of the database and its SQLite write-ahead log: each file
    /// becomes "length:ticks" or "absent", joined by "|", for example "81920:123|absent". The -wal
    /// file is included because SQLite writes land there before they reach the main file.
    /// </summary>
    private string DatabaseVersion() => string.Join("|", new[]
    {
        Path.Combine(root, "data", "smcopos.db"),
        Path.Combine(root, "data", "smcopos.db") + "-wal"
    }.Select(path =>
    {
        var info = new FileInfo(path);
        return info.Exists ? info.Length + ":" + info.LastWriteTimeUtc.Ticks : "absent";
    }));

    /// <summary>Walks the company replacement chain back to the nearest
    /// predecessor whose link file still names a source.</summary>
    internal static FollowupConfiguration Predecessor(
        SELVOBEX.POS.Licensing.Companies.CompanyCatalog catalog, Guid company)
    {
        var history = catalog.History();
        // The 50-step limit ends the walk even if the history contains a cycle.
        for (int steps = 0; steps < 50; steps++)
        {
            // Takes the latest Replace event that names the current company as the replacement.
            // For a chain where A was replaced by B and B by C, starting at C finds B; if B's link
            // has no source, the next step starts at B and finds A.
            var replacement = history.LastOrDefault(x => x.Action == "Replace" && x.ReplacementId == company);
            if (replacement == null) return null;
            try
            {
                FollowupConfiguration old = FollowupFiles.Read(catalog.Root(catalog.Get(replacement.CompanyId)));
                // Only a non-empty SourceId counts; a null or empty one moves the walk on to the
                // older company.
                if (old?.SourceId is { Length: > 0 }) return old;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or
                System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or
                InvalidOperationException)
            {
                // An unreadable accepted predecessor must not shadow an older active one.
            }
            company = replacement.CompanyId;
        }
        return null;
    }

    /// <summary>
    /// Read-only counterpart of CatalogDatabase, with the same file, no pooling and the same
    /// timeout, used wherever the code only reads.
    /// </summary>
    private PosDbContext Database()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(root, "data", "smcopos.db"),
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 3
        };
        return new PosDbContext(
            new DbContextOptionsBuilder<PosDbContext>().UseSqlite(builder.ToString()).Options, null);
    }

    private async Task ReceiveCountsAsync(
        FollowupConfiguration config, IReadOnlyList<FollowupCount> counts,
        CancellationToken ct)
    {
        // Reviewer verdicts are sent back first: each review file without a .ack sibling is
        // handled, at most 20 per run.
        string reviews = FollowupCountReview.Folder(root);
        PosDbContext live;
        if (Directory.Exists(reviews))
        {
            foreach (string reviewFile in Directory.EnumerateFiles(reviews, "*.machine")
                .Where(x => !File.Exists(x + ".ack")).Take(20))
            {
                FollowupCountReview review = FollowupCountReview.Read(reviewFile);
                live = Database();
                try
                {
                    SELVOBEX.POS.Domain.Identity.User reviewer = await live.Users
                        .SingleOrDefaultAsync(x => x.Id == review.Reviewer, ct);
                    FollowupPrincipal reviewerPrincipal = reviewer == null
                        ? null : await FollowupAuthentication.PrincipalAsync(live, reviewer, ct);
                    // A review whose reviewer no longer exists or lacks either right is skipped
                    // without an .ack file, so it is examined again on every run. The continue
                    // still runs the finally block that disposes the context.
                    if (reviewerPrincipal == null ||
                        !reviewerPrincipal.Rights.Contains("products.manage") ||
                        !reviewerPrincipal.Rights.Contains("settings.manage"))
                        continue;
                    // The .ack marker is written only after the state is sent, so a failed send
                    // leaves the review to be retried.
                    await client.CountStateAsync(config, review.Id, review.State, review.Result, ct);
                    SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(
                        reviewFile + ".ack", Array.Empty<byte>());
                }
                finally
                {
                    if (live != null) await live.DisposeAsync();
                }
            }
        }
        foreach (FollowupCount count in counts)
        {
            string file = Path.Combine(FollowupFiles.Folder(root), "counts", count.Id + ".machine");
            // An id outside 1 to 96 letters, digits, underscores or hyphens throws before the path
            // is used, which also stops the remaining counts in this batch.
            if (!Regex.IsMatch(count.Id, "^[A-Za-z0-9_-]{1,96}$"))
                throw new InvalidDataException("Invalid count identity");
            live = Database();
            try
            {
                SELVOBEX.POS.Domain.Identity.User author = null;
                if (Guid.TryParse(count.UserId, out Guid userId))
                    author = await live.Users.SingleOrDefaultAsync(x => x.Id == userId, ct);
                FollowupPrincipal principal = author == null
                    ? null : await FollowupAuthentication.PrincipalAsync(live, author, ct);
                // The warehouses the author may count in are the active ones WarehouseService
                // lists for that user; with no principal the set is empty.
                HashSet<Guid> allowed = principal == null
                    ? new HashSet<Guid>()
                    : (await new WarehouseService(live).ListAsync(author.Id, ct))
                        .Where(x => x.IsActive).Select(x => x.Id).ToHashSet();
                // Any line whose warehouseId is not a GUID or is not in that set rejects the whole
                // count, while an empty lines array passes this check. GetProperty throws if
                // "lines" or "warehouseId" is absent.
                if (principal == null || !principal.Rights.Contains("web.stockAdjust") ||
                    !principal.Rights.Contains("products.view") ||
                    count.Data.GetProperty("lines").EnumerateArray().Any(x =>
                        !Guid.TryParse(x.GetProperty("warehouseId").GetString(), out Guid warehouse) ||
                        !allowed.Contains(warehouse)))
                {
                    await client.CountStateAsync(config, count.Id, "rejected",
                        "تغيرت صلاحية حساب العد أو المستودع قبل استلام الجرد؛ يلزم إعادة العد بحساب مصرح.",
                        ct);
                    continue;
                }
                // The count is encrypted with DPAPI in LocalMachine scope, so any account on this
                // machine can decrypt it but another machine cannot. An existing file is kept, so
                // a resent count does not overwrite the first copy, yet the service is still told
                // "review" again.
                byte[] payload = JsonSerializer.SerializeToUtf8Bytes(count, FollowupAuthentication.Json);
                if (!File.Exists(file))
                    SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(file,
                        ProtectedData.Protect(payload, null, DataProtectionScope.LocalMachine));
                // Clears the plaintext serialized bytes once the encrypted copy is handled.
                CryptographicOperations.ZeroMemory(payload);
                await client.CountStateAsync(config, count.Id, "review",
                    "وصل العد إلى الكاشير وينتظر مراجعة الفروقات واعتمادها.", ct);
            }
            finally
            {
                if (live != null) await live.DisposeAsync();
            }
        }
    }
}

/// <summary>
/// LastUpload and Error default to null, so a status can be built from a time and a state alone.
/// </summary>
public sealed record FollowupStatus(
    DateTime At, string State, DateTime? LastUpload = null, string? Error = null);
