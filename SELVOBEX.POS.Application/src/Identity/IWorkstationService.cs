/*
 * Records listing branch and till choices, central cashier settings with a validity check, and the
 * data sent and returned when pairing a till or signing in centrally.
 */
namespace SELVOBEX.POS.Application.Identity;

public sealed record WorkstationDirectory(
    IReadOnlyList<BranchOption> Branches,
    IReadOnlyList<TerminalOption> Terminals);

public sealed record CentralCashierOptions(
    bool Enabled = false,
    int Port = 5795,
    Guid PrimaryTerminalId = default,
    Guid CompanyId = default)
{
    public const string SettingKey = "Central.Configuration";

    public void Validate()
    {
        // The port must lie in 1024–65535 even when the feature is off, so port 80 always throws,
        // while both ids must be non-empty only when Enabled, so the defaults pass.
        if (Port is < 1024 or > 65535
            || (Enabled && (PrimaryTerminalId == Guid.Empty || CompanyId == Guid.Empty)))
            throw new ArgumentException("إعدادات النظام المركزي غير صحيحة / Invalid central configuration");
    }
}

public sealed record CentralPairInput(
    Guid TerminalId,
    string DeviceId,
    string TerminalSecret,
    string PairCode);

public sealed record CentralPairResult(
    Guid CompanyId,
    Guid TerminalId,
    string TerminalName,
    string BranchName,
    string ServerDeviceId);

public sealed record CentralLoginInput(string UserName, string Password);
