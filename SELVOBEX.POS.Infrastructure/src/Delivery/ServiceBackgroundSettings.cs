/*
 * Holds per-company options for backups and Telegram notices and checks them before use. ToString
 * leaves out the token and chat details.
 */
namespace SELVOBEX.POS.Infrastructure.Delivery;

public sealed record ServiceBackgroundSettings(
    Guid CompanyId,
    bool Enabled = false,
    bool Backups = false,
    string BackupFolder = "",
    int IntervalHours = 0,
    int Keep = 10,
    bool Telegram = false,
    string BotToken = "",
    string ChatId = "",
    Guid? ReportUserId = null,
    bool ShiftTelegram = false,
    bool ConsistencyTelegram = false,
    bool FiscalAlertsTelegram = false,
    bool English = false,
    string SourceRevision = "",
    string BackupSourceRevision = "")
{
    public override string ToString() => $"ServiceBackgroundSettings(CompanyId={CompanyId},Enabled={Enabled},secrets=redacted)";
    public void Validate()
    {
        // These bounds apply even when features are off: IntervalHours up to 8760, Keep up to
        // 10000, and length caps on the folder, token and chat id.
        if (CompanyId == Guid.Empty || IntervalHours is < 0 or > 8760 || Keep is < 0 or > 10000 ||
            BackupFolder.Length > 2048 || BotToken.Length > 512 || ChatId.Length > 40)
            throw new InvalidDataException("Invalid service background settings");
        if (Enabled && Backups && (IntervalHours < 1 || string.IsNullOrWhiteSpace(BackupFolder) ||
            BackupSourceRevision.Length != 32))
            throw new InvalidDataException("Configure a backup folder and interval first");
        // Each feature is checked only together with Enabled. Revisions must be exactly 32
        // characters, and ChatId must parse as a long, so "-100" passes and "@chan" fails.
        if (Enabled && Telegram && (ReportUserId is null || string.IsNullOrWhiteSpace(BotToken) ||
            !long.TryParse(ChatId, out _) || SourceRevision.Length != 32))
            throw new InvalidDataException("Configure an authorized report user and Telegram first");
    }
}
