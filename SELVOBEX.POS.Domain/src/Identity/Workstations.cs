/*
 * Central-cashier workstations. A branch groups cashier terminals; each terminal is one registered
 * device with its own cash account (and optional card and bank accounts) and a secret hash. An
 * OperationOrigin records which terminal and branch created a document; a CashierOperation stores
 * the result of a remote command so a repeated request returns the same answer; TerminalPresence is
 * a terminal's last heartbeat.
 */
using SELVOBEX.POS.Domain.Finance;

namespace SELVOBEX.POS.Domain.Identity;

public sealed class BusinessBranch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}

public sealed class CashierTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BranchId { get; set; }
    public BusinessBranch? Branch { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    /// The primary is the machine that holds the database; the others connect to it.
    public bool IsPrimary { get; set; }
    public Guid CashAccountId { get; set; }
    public FinancialAccount? CashAccount { get; set; }
    public Guid? CardAccountId { get; set; }
    public Guid? BankAccountId { get; set; }
    /// SHA-256 hex of the terminal's shared secret; null until paired.
    public string? SecretHash { get; set; }
    public bool IsActive { get; set; } = true;
    /// Bumped whenever the terminal's settings change, so connected clients can refresh.
    public long Revision { get; set; }
    public DateTime RegisteredUtc { get; set; } = DateTime.UtcNow;
}

/// Keyed by (EntityType, EntityId); rows are immutable once stored.
public sealed class OperationOrigin
{
    /// EntityType of a cash shift's origin row.
    public const string ShiftEntity = "CashShift";
    public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid BranchId { get; set; }
    public string TerminalName { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public Guid? UserId { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class CashierOperation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TerminalId { get; set; }
    public Guid UserId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public string ResultJson { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

/// Keyed by TerminalId: one row per terminal.
public sealed class TerminalPresence
{
    public Guid TerminalId { get; set; }
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    public string? ClientVersion { get; set; }
    public string? Address { get; set; }
}
