using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Application.Identity;

/// <summary>
/// Identidade fiscal informativa vinda do central.
/// </summary>
public sealed record CentralFiscalInfo(
    string? Mode,
    string? Environment,
    string UnitId = "",
    FiscalUnitSeller? Seller = null,
    bool SupportsSimplified = false,
    bool SupportsStandard = false,
    string? CertificateFingerprint = null,
    DateTime? CertificateNotAfterUtc = null,
    bool ProductionAllowed = false);

/// <summary>
/// Entitlement vindo do central: estado, funcionalidades, validade, plano,
/// limites e lembretes de renovação. <c>ClockBehind</c> sinaliza que o
/// relógio local está atrasado.
/// </summary>
public sealed record CentralEntitlement(
    string Status,
    IReadOnlyList<string> Features,
    DateTime? ExpiresAtUtc,
    bool IsLifetime,
    DateTime? StartsAtUtc,
    string? Plan,
    bool ClockBehind,
    int? CompanyLimit = null,
    int? TerminalLimit = null,
    string? LicenseId = null,
    string? ReminderStage = null,
    int ReminderDaysLeft = 0,
    int? ReminderMilestone = null);

/// <summary>
/// Contexto central de exibição: o par central já conhecido,
/// exibido na área de licença (Settings).
/// </summary>
public sealed record CentralDisplayContext(
    CentralFiscalInfo Fiscal,
    CentralEntitlement Entitlement,
    IReadOnlyList<string>? Capabilities = null);
