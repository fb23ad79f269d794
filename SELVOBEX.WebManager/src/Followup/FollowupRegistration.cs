/*
 * Enrols the current company with the follow-up server while holding a cross-process lock file, so
 * only one process enrols at a time. The process that gets the lock finds the company's licensed
 * seat and reuses the saved or pending identity, or else creates one and saves it as pending. It
 * sends that identity to the client, then saves the returned source id and token and removes the
 * pending copy. A process without the lock gets null from TryEnrollAsync, or an exception carrying
 * BusyMessage from EnrollAsync.
 */
using System.IO;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.WebManager.Followup;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class FollowupRegistration
{
    /// <summary>Arabic-first with an English gloss: the refusal given when
    /// another enrollment process holds the lock.</summary>
    public const string BusyMessage =
        "ربط آخر للمتابعة قيد التنفيذ؛ أعد المحاولة بعد قليل. / Another follow-up registration is in progress; retry shortly.";

    private static string LockPath(string root) => Path.Combine(FollowupFiles.Folder(root), "enroll.lock");

    /// <summary>One cooperating process enrolls at a time; a loser gets <c>null</c>
    /// (busy).</summary>
    public static async Task<FollowupConfiguration?> TryEnrollAsync(string root,
        FollowupClient client, string licenseCode, string deviceId, string name, bool enable, CancellationToken ct)
    {
        // The folder must exist before the lock file inside it can be created.
        Directory.CreateDirectory(FollowupFiles.Folder(root));
        var guard = CrossProcessLock.TryAcquire(LockPath(root));
        try
        {
            return guard is null ? null : await EnrollCore(root, client, licenseCode, deviceId, name, enable, ct);
        }
        finally
        {
            // The lock is released in finally even when enrolment throws or is cancelled, so the
            // next process is not blocked.
            guard?.Dispose();
        }
    }

    public static async Task<FollowupConfiguration> EnrollAsync(string root,
        FollowupClient client, string licenseCode, string deviceId, string name, bool enable, CancellationToken ct)
        => await TryEnrollAsync(root, client, licenseCode, deviceId, name, enable, ct)
            ?? throw new InvalidOperationException(BusyMessage);

    private static async Task<FollowupConfiguration> EnrollCore(string root, FollowupClient client,
        string licenseCode, string deviceId, string name, bool enable, CancellationToken ct)
    {
        var (path, slot) = POS.Licensing.Companies.CompanyLocation.Resolve(root);
        var companies = new POS.Licensing.Companies.CompanyCatalog(path);
        // Single throws when the catalog has no entry, or several entries, for the resolved slot.
        // An entry without a licensed seat is refused.
        var seat = companies.Read().Single(x => x.Slot == slot).LicensedSeat
            ?? throw new InvalidOperationException(
                "هذه المنشأة مؤرشفة ولا تشغل مقعدًا للمتابعة. / This company is archived and holds no follow-up seat.");
        // A saved configuration is preferred over a pending one, so enrolling again keeps the same
        // identity. A pending one left by an interrupted attempt is reused rather than replaced
        // with a new one.
        var config = FollowupFiles.Read(root) ?? FollowupFiles.ReadPending(root);
        if (config is null)
        {
            config = FollowupFiles.Create(root);
            // Persist the new identity as pending BEFORE any server exchange.
            FollowupFiles.SavePending(root, config);
        }
        // If this call throws, the steps below never run and the pending identity stays on disk
        // for the next attempt.
        var result = await client.EnrollAsync(config, licenseCode, deviceId, seat, name, ct, FollowupRunner.Predecessor(companies, config.CompanyId));
        config = config with
        {
            Enabled = enable || config.Enabled,
            SourceId = result.SourceId,
            SourceToken = result.Token,
        };
        FollowupFiles.Save(root, config);
        // The pending copy is removed only after Save, so a failure between the two steps leaves
        // the identity recoverable.
        FollowupFiles.DeletePending(root);
        return config;
    }
}
