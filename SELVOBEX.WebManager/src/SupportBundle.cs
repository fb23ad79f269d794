/*
 * Turns per-company operational health into an export that numbers companies by list position and
 * replaces unlisted service, job, follow-up or warning text with "unknown". Small helpers read a
 * date file, count matching files and read a backup reminder interval, each returning a fallback
 * instead of throwing on missing, oversized or unreadable input.
 */
using System.IO.Compression;
using System.Text.Json;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.WebManager;
public sealed record SupportCompanyState(int Number, bool Archived, bool Ready, string Service, string Jobs, int? Terminals, int? OpenShifts, int? PendingFiscal, int? UnknownFiscal, DateTime? LastBackupUtc, long? FreeBytes, int DeliveryFailures, string Warning) { public int? RejectedFiscal { get; init; } public int? LinkedTerminals { get; init; } public int? OnlineTerminals { get; init; } public string FollowupState { get; init; } = "unknown"; public DateTime? LastFollowupUploadUtc { get; init; } public bool DeliveryStateKnown { get; init; } }
/// <summary>
/// SchemaVersion is a constant 2, not a constructor argument.
/// </summary>
public sealed record SafeSupportDiagnostics(string Version, DateTime CreatedUtc, IReadOnlyList<SupportCompanyState> Companies) { public int SchemaVersion => 2; }
public static class OperationalHealth
{
    /// <summary>
    /// Numbers follow input order, so the third company becomes 3, and a reordered list renumbers
    /// companies; CreatedUtc is read once per call.
    /// </summary>
    public static SafeSupportDiagnostics SafeExport(string version,IReadOnlyList<CompanyOperationalHealth> states) => new(version,DateTime.UtcNow,states.Select((x,index)=>new SupportCompanyState(index+1,x.Archived,x.Ready,State(x.Service),State(x.Jobs),x.Terminals,x.OpenShifts,x.PendingFiscal,x.UnknownFiscal,x.LastBackupUtc,x.FreeBytes,x.DeliveryFailures,Notice(x.Warning)){ RejectedFiscal=x.RejectedFiscal,LinkedTerminals=x.LinkedTerminals,OnlineTerminals=x.OnlineTerminals,FollowupState=x.FollowupState is "ready" or "saved" or "stale" or "waiting" or "attention" or "subscription" or "not-configured" ? x.FollowupState : "unknown",LastFollowupUploadUtc=x.LastFollowupUploadUtc,DeliveryStateKnown=x.DeliveryStateKnown }).ToList());
    static string State(string value) => value is "application" or "running" or "standby" or "stopped" or "disabled" or "unlicensed" or "error" or "unresponsive" or "not-configured" or "attention" ? value : "unknown";
    /// <summary>
    /// A null warning passes through unchanged, while any unlisted text becomes "unknown".
    /// </summary>
    static string Notice(string value) => value is null or "setup-required" or "database-missing" or "upgrade-required" or "database-unavailable" or "identity-mismatch" ? value : "unknown";
    /// <summary>
    /// Returns null when the file is missing, 128 bytes or longer, not a parsable date, or
    /// unreadable.
    /// </summary>
    static DateTime? ReadDate(string path) { try { return File.Exists(path) && new FileInfo(path).Length < 128 && DateTime.TryParse(File.ReadAllText(path), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var value) ? value : null; } catch (IOException) { return default; } catch (UnauthorizedAccessException) { return default; } }
    /// <summary>
    /// Counting stops at 10000; a missing folder counts as 0, while other IO or access errors give
    /// null.
    /// </summary>
    static int? Count(string folder,string pattern) { try { return Directory.EnumerateFiles(folder,pattern).Take(10000).Count(); } catch(DirectoryNotFoundException) { return 0; } catch(IOException) { return default; } catch(UnauthorizedAccessException) { return default; } }
    static int ReadBackupReminder(string root)
    {
        try
        {
            string path = Path.Combine(root, "backup-settings.json");
            // An absent file or one over 64 KB gives the default of 3 days, as do read and JSON
            // errors.
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return 3;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // A missing, non-integer or out-of-range value, such as 0 or 400, also yields 3.
            return document.RootElement.TryGetProperty("ReminderDays", out JsonElement days) && days.TryGetInt32(out int value) && value is >= 1 and <= 365 ? value : 3;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return 3; }
    }
}
