/*
 * Immutable records stamp each local operation with terminal, branch and cash account ids plus
 * their display names, with no user and a non-remote origin by default. Registration lists
 * BranchOption entries and then TerminalOption entries, which carry the same branch and cash
 * account ids that an OperationSource holds.
 */
namespace SELVOBEX.POS.Application.Identity;

/// <summary>
/// Describes where a local POS operation was created so synchronized financial
/// history remains attributable after records leave the device.
/// The database path is local metadata.
/// </summary>
public sealed record OperationSource(
    string DatabasePath,
    Guid TerminalId,
    Guid BranchId,
    Guid CashAccountId,
    string TerminalName,
    string BranchName,
    Guid? UserId = null,
    bool Remote = false);

/// <summary>
/// Attribution query filter. The filter is active when a branch or terminal is
/// supplied or when only unattributed rows are requested.
/// </summary>
public sealed record OperationSourceFilter(
    Guid? BranchId = null,
    Guid? TerminalId = null,
    bool UnattributedOnly = false)
{
    /// <summary>
    /// A filter with nothing set is inactive, and UnattributedOnly alone makes it active; nothing
    /// here rejects combining it with a branch or terminal.
    /// </summary>
    public bool Active => BranchId.HasValue || TerminalId.HasValue || UnattributedOnly;

    /// <summary>The inactive filter: operations from every branch and terminal.</summary>
    public static OperationSourceFilter All { get; } = new();
}

/// <summary>
/// Branch option offered during terminal registration.
/// </summary>
public sealed record BranchOption(
    Guid Id,
    string Code,
    string Name,
    bool IsActive);

/// <summary>
/// Terminal option for the selected registration branch.
/// </summary>
public sealed record TerminalOption(
    Guid Id,
    Guid BranchId,
    string Name,
    string BranchName,
    Guid CashAccountId,
    bool IsPrimary,
    bool IsActive)
{
    /// <summary>
    /// Optional tender accounts in addition to the cash account.
    /// </summary>
    public Guid? CardAccountId { get; init; }
    /// <summary>
    /// This is init-only, so it can be set only at construction, and null means there is no bank
    /// tender besides cash.
    /// </summary>
    public Guid? BankAccountId { get; init; }

    /// <summary>
    /// Last heartbeat and client version reported by the terminal, when known.
    /// </summary>
    public DateTime? LastSeenUtc { get; init; }
    /// <summary>
    /// Record equality includes this property, so two options for the same terminal that report
    /// different versions compare unequal.
    /// </summary>
    public string? ClientVersion { get; init; }
}
