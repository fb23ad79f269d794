/*
 * Decides which license state the app runs under. It reads a saved activation code and an optional
 * scheduled one beside it, and validates both against a clock that never moves backward. Trusted()
 * keeps an in-memory high-water mark of observed time, loads it from the checkpoint files and
 * persists it at most once a minute. GetStatus and Notice measure expiry against that mark instead
 * of the raw wall clock. Activate validates a pasted code and refuses anything issued before the
 * newest stored term. It then writes the code atomically to the main or pending file and raises
 * the checkpoint.
 */
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Security;

namespace SELVOBEX.POS.Licensing.Services;

public interface ILicenseService
{
    string DeviceId { get; }
    LicenseValidationResult GetStatus();
    LicenseValidationResult Activate(string activationCode);
    /// <summary>Explicit client warning state; default keeps older implementations compatible.</summary>
    LicenseNotice Notice() => new(LicenseStage.None, 0, null, "");
    /// <summary>
    /// Defaults to false, so an implementation without its own checkpoint never reports the clock
    /// as set back.
    /// </summary>
    bool ClockBehind => false;
}

public sealed class LicenseService(
    string licenseFilePath,
    string publicKeyPem,
    Func<DateTime>? clock = null,
    IReadOnlyList<string>? retiredKeys = null) : ILicenseService
{
    /// <summary>
    /// Grace extends an expired term by three days: a term expiring at noon UTC on day D reads as
    /// Grace until noon on day D+3.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(3);
    /// <summary>
    /// Kept in descending order because Notice treats element 0 as the widest reminder window and
    /// picks the smallest threshold not below the days left.
    /// </summary>
    public static readonly int[] ReminderDays = [30, 15, 7, 3, 1];
    /// <summary>
    /// ClockBehind fires only when the wall clock trails trusted time by more than this, so small
    /// drift or NTP corrections are tolerated.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    private readonly object _lock = new();
    /// <summary>
    /// Null until the first Trusted call loads it from disk; afterwards it holds the latest time
    /// observed, while _persisted holds the last value written and is used to throttle writes.
    /// </summary>
    private DateTime? _highWater;
    private DateTime _persisted;
    /// <summary>
    /// Lazy, so the legacy identifier is computed only when a code naming a D1 device fails the
    /// device check.
    /// </summary>
    private readonly Lazy<string> _legacyDeviceId = new(DeviceFingerprint.GetLegacyDeviceId);
    /// <summary>
    /// Computed once per instance at construction, which runs the hardware queries.
    /// </summary>
    public string DeviceId { get; } = DeviceFingerprint.GetCurrentDeviceId();
    private DateTime WallClock => clock?.Invoke() ?? DateTime.UtcNow;
    private string ClockFile => Path.Combine(Path.GetDirectoryName(licenseFilePath)!, "license-clock.txt");

    /// <summary>
    /// Takes the later of the protected checkpoint and the plaintext file, so rewinding or deleting
    /// either one alone cannot move trusted time back; a missing or malformed plaintext file falls
    /// back to the protected value, which is DateTime.MinValue when absent.
    /// </summary>
    private DateTime ReadHighWater()
    {
        var durable = LicenseClockCheckpoint.Read(ClockFile);
        try
        {
            var legacy = DateTime.ParseExact(
                File.ReadAllText(ClockFile).Trim(), "O", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
            return legacy > durable ? legacy : durable;
        }
        catch (Exception exception) when (exception is IOException or FormatException or UnauthorizedAccessException)
        {
            return durable;
        }
    }

    private void WriteHighWater(DateTime value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClockFile)!);
        try
        {
            LicenseClockCheckpoint.Write(ClockFile, value);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            // Keep the plain anti-rollback file writable when Windows DPAPI is unavailable.
        }
        // Keep the legacy plaintext checkpoint as another monotonic source.
        var temp = ClockFile + ".tmp";
        // Writing to a temp file and moving it over the target means a crash never leaves a
        // half-written timestamp.
        File.WriteAllText(temp, value.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        File.Move(temp, ClockFile, true);
        // Set only after both writes succeed; if the plaintext write throws, the caller in Trusted
        // updates the throttle instead.
        _persisted = value;
    }

    /// <summary>
    /// Returns the maximum of every wall-clock reading seen in this process and the loaded
    /// checkpoint, so setting the clock back leaves the result at the old high point; locked
    /// because Activate also changes the shared fields.
    /// </summary>
    internal DateTime Trusted()
    {
        lock (_lock)
        {
            if (_highWater is null)
            {
                _highWater = ReadHighWater();
                _persisted = _highWater.Value;
            }
            var observed = WallClock;
            // Track manual/NTP clock advancement immediately, but persist meaningful progress at most once
            // per minute so ordinary one-second polling does not rewrite the file continuously.
            if (observed > _highWater)
            {
                _highWater = observed;
                // Example: persisted at 10:00:00, a reading of 10:00:40 only updates memory, while
                // 10:01:00 writes; a failed write still advances _persisted, so a broken disk is
                // retried once a minute, not on every poll.
                if (observed - _persisted >= TimeSpan.FromMinutes(1))
                    try { WriteHighWater(observed); }
                    catch (Exception exception) when (exception is IOException
                        or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                    { _persisted = observed; }
            }
            return _highWater.Value;
        }
    }

    /// <summary>
    /// Example: trusted 12:00 and wall clock 11:55 is within tolerance and gives false; 11:49 gives
    /// true. Calling Trusted here can itself raise the mark first.
    /// </summary>
    public bool ClockBehind => WallClock < Trusted() - ClockTolerance;

    /// <summary>
    /// A scheduled term wins once it validates at trusted time; otherwise a missing main file means
    /// trial, and an expired main term becomes Grace inside the grace window.
    /// </summary>
    public LicenseValidationResult GetStatus()
    {
        var now = Trusted();
        var pending = Validate(File.Exists(licenseFilePath + ".pending")
            ? File.ReadAllText(licenseFilePath + ".pending")
            : null, now);
        if (pending.IsValid) return pending;
        // Trial is returned only when no main file exists, so a corrupt or foreign-device file is
        // reported with its own status instead of silently falling back to trial.
        if (!File.Exists(licenseFilePath))
        {
            // Keep trial/Core POS usable without activation.
            return new(LicenseStatus.Trial, $"نسخة تجريبية — حتى {100} فاتورة بيع", new("TRIAL", "تجربة SELVOBEX", DeviceId, now, null, true, ["core"]));
        }

        var result = Validate(File.ReadAllText(licenseFilePath), now);
        if (result.Status == LicenseStatus.Expired && result.License?.ExpiresAtUtc is { } expiry &&
            now < expiry + Grace)
        {
            // Ceiling counts a partial day as whole: 30 hours left reports 2 days.
            var remaining = (int)Math.Ceiling((expiry + Grace - now).TotalDays);
            return result with
            {
                Status = LicenseStatus.Grace,
                MessageAr = $"انتهى الاشتراك — مهلة سماح متبقية {remaining} يوم. تواصل مع الدعم للتجديد."
            };
        }
        // Past the grace window the Expired status stays but the message is replaced; every other
        // status, including signature or device failures, passes through unchanged.
        return result.Status == LicenseStatus.Expired
            ? result with { MessageAr = "انتهى الاشتراك ومهلة السماح؛ إصدار المبيعات الجديدة متوقف حتى تجديد الترخيص من الدعم. التقارير وتحصيل الآجل والمرتجعات وإرسال الفواتير السابقة مستمرة." }
            : result;
    }

    /// <summary>
    /// Trial, lifetime and no-expiry licenses give no stage; otherwise the days until expiry choose
    /// Active, Expiring with a reminder threshold, Grace or Expired.
    /// </summary>
    public LicenseNotice Notice()
    {
        var status = GetStatus();
        if (status.License is not { ExpiresAtUtc: { } expiry } || status.License.IsLifetime || status.Status == LicenseStatus.Trial)
            return new(LicenseStage.None, 0, null, "");
        var now = Trusted();
        int DaysUntil(DateTime value) => (int)Math.Ceiling((value - now).TotalDays);
        if (now < expiry)
        {
            var days = DaysUntil(expiry);
            // Example: 12 days left gives Expiring with reminder 15, the smallest threshold not
            // below 12; 31 days gives Active; 0.2 days rounds up to 1 and gets reminder 1.
            return days <= ReminderDays[0]
                ? new(LicenseStage.Expiring, days, ReminderDays.Where(x => x >= days).Min(), status.License.LicenseId)
                : new(LicenseStage.Active, days, null, status.License.LicenseId);
        }
        // During grace the day count runs to the end of the grace window, not to the expiry
        // itself.
        return now >= expiry + Grace
            ? new(LicenseStage.Expired, 0, null, status.License.LicenseId)
            : new(LicenseStage.Grace, DaysUntil(expiry + Grace), null, status.License.LicenseId);
    }

    /// <summary>
    /// Validates against the raw wall clock, not Trusted; NotStarted codes continue and are saved
    /// as scheduled, and every other invalid result is returned untouched.
    /// </summary>
    public LicenseValidationResult Activate(string activationCode)
    {
        var activationTime = WallClock;
        var result = Validate(activationCode, activationTime);
        if (!result.IsValid && result.Status != LicenseStatus.NotStarted) return result;
        // Offline signing order is not chronological: a future code may be signed before an
        // already-deployed earlier-term code.  Normalize the scheduled/current pair on every save,
        // accept either file order, and do not signal success when the file contains only an older term.
        var selected = new[] { licenseFilePath, licenseFilePath + ".pending" }
            .Where(File.Exists).Select(path => Validate(File.ReadAllText(path), activationTime))
            .Where(x => x.License is { } license && x.Status is LicenseStatus.Valid or LicenseStatus.Expired or LicenseStatus.NotStarted)
            .OrderByDescending(x => x.License!.IssuedAtUtc).FirstOrDefault();
        // The stored reference is the latest-issued term among the main and pending files that
        // still validate as valid, expired or not started; files in other states, such as a wrong
        // device, are ignored and can be overwritten.
        var selectedDocument = selected?.License;
        // Refusing a code issued before the stored term stops an old code from being replayed over
        // a renewal.
        if (selectedDocument is not null && result.License!.IssuedAtUtc < selectedDocument.IssuedAtUtc)
            return new(LicenseStatus.Malformed,
                "هذا إصدار أقدم من الترخيص المحفوظ؛ اطلب أحدث كود من المالك. / An older license cannot replace the saved version.", null);
        // Same issue time with different content, compared by serialized JSON when record equality
        // fails, is ambiguous and rejected; re-pasting an identical code passes and is simply
        // rewritten.
        if (selectedDocument is not null && result.License!.IssuedAtUtc == selectedDocument.IssuedAtUtc && result.License != selectedDocument &&
            !System.Text.Json.JsonSerializer.Serialize(result.License).Equals(System.Text.Json.JsonSerializer.Serialize(selectedDocument), StringComparison.Ordinal))
            return new(LicenseStatus.Malformed,
                "توجد تفعيلات مختلفة بوقت الإصدار نفسه؛ يلزم إصدار أحدث من المالك. / Conflicting licenses have the same issue time.", null);
        // Only a strictly newer term raises the checkpoint below; re-activating the same code
        // leaves it alone.
        var currentIsSelected = selectedDocument is null || result.License!.IssuedAtUtc > selectedDocument.IssuedAtUtc;
        Directory.CreateDirectory(Path.GetDirectoryName(licenseFilePath)!);
        // Not-started terms go to the pending file so the current term keeps running until
        // GetStatus finds the pending one valid.
        var destination = result.Status == LicenseStatus.NotStarted ? licenseFilePath + ".pending" : licenseFilePath;
        var temp = destination + ".tmp";
        File.WriteAllText(temp, activationCode.Trim());
        File.Move(temp, destination, true);
        // A code valid now removes any scheduled term, so the main file alone decides afterwards.
        if (result.IsValid && File.Exists(licenseFilePath + ".pending")) File.Delete(licenseFilePath + ".pending");
        if (result.IsValid && currentIsSelected)
            lock (_lock)
            {
                // Raised to the later of now and the issue time, so a clock set earlier than the
                // issue time cannot make Trusted report an earlier time afterwards.
                var marker = new[] { activationTime, result.License!.IssuedAtUtc }.Max();
                _highWater = marker;
                WriteHighWater(marker);
            }
        return result.Status == LicenseStatus.NotStarted
            ? result with { MessageAr = "تم حفظ الاشتراك القادم؛ يبدأ تلقائيًا في موعده. يبقى الاشتراك الحالي حتى ذلك الموعد." }
            : result;
    }

    /// <summary>
    /// Tries the current key, then each retired key. A code that names a D1 device and fails only
    /// the device check is retried against the legacy identifier.
    /// </summary>
    private LicenseValidationResult Validate(string? activationCode, DateTime now)
    {
        // New keys are trusted only through explicit releases; retain every installed non-revoked key.
        var keys = new[] { publicKeyPem }.Concat(retiredKeys ?? []);
        var result = ActivationCodeCodec.Validate(activationCode!, keys, DeviceId, now);
        // Preserve activations created before hardware evidence was used for license identity.
        if (result.Status == LicenseStatus.WrongDevice &&
            result.License?.DeviceId.StartsWith("D1-", StringComparison.OrdinalIgnoreCase) == true)
            result = ActivationCodeCodec.Validate(activationCode!, keys, _legacyDeviceId.Value, now);
        return result;
    }
}
