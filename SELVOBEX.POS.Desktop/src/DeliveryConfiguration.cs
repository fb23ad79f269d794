/*
 * Stores the e-mail and chat bot delivery settings as JSON in one file under the backup root,
 * encrypted with DPAPI for the current Windows user. Load returns defaults whenever anything
 * fails. Save replaces the file through a temporary copy and brackets the replacement with a
 * revision marker file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELVOBEX.POS.Infrastructure.Delivery;

namespace SELVOBEX.POS.Desktop;

internal sealed record DeliverySettings(
    string SmtpHost = "", int SmtpPort = 587, string SmtpUser = "", string SmtpPassword = "",
    string FromEmail = "", string RecipientEmail = "",
    string BotToken = "", string ChatId = "", string AllowedUserIds = "", bool BotEnabled = false,
    bool ShiftEmail = false, bool ShiftTelegram = false, bool FiscalAlertsTelegram = false,
    Guid? ReportUserId = null, bool ConsistencyTelegram = false, int FiscalSummaryMinutes = 0);

internal static class DeliveryConfiguration
{
    internal static DeliverySettings Load()
    {
        try
        {
            var bytes = File.ReadAllBytes(Path.Combine(BackupManager.Root, "delivery-settings.bin"));
            // Any failure, including a missing file or data encrypted under another Windows user,
            // yields default settings.
            return JsonSerializer.Deserialize<DeliverySettings>(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)) ?? new();
        }
        catch { return new(); }
    }

    internal static void Save(DeliverySettings settings)
    {
        Directory.CreateDirectory(BackupManager.Root);
        var destination = Path.Combine(BackupManager.Root, "delivery-settings.bin");
        // The random suffix plus CreateNew means two saves never write into the same temporary
        // file.
        var temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        var revision = ServiceBackgroundFiles.RevisionPath(BackupManager.Root);
        // The marker holds "changing" while the file is being replaced; after a successful move it
        // gets a fresh random value, so each completed save leaves a marker value different from
        // any earlier one.
        ServiceBackgroundFiles.Atomic(revision, Encoding.UTF8.GetBytes("changing"));
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(settings), null, DataProtectionScope.CurrentUser));
                // Flush(true) pushes the bytes through to disk before the temporary file replaces
                // the destination.
                stream.Flush(true);
            }
            File.Move(temp, destination, true);
            ServiceBackgroundFiles.Atomic(revision, Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N")));
        }
        finally
        {
            // A temporary file remains only if writing or the move threw.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

}
