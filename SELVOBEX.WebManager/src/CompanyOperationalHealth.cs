/*
 * Holds one company's health readings as an immutable record, so two snapshots compare by value
 * and a changed copy comes from a with-expression rather than mutation.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Domain;
using SELVOBEX.POS.Infrastructure;
using SELVOBEX.POS.Persistence;
using SELVOBEX.WebManager;

namespace SELVOBEX.WebManager;

/// <summary>
/// Every positional value must be supplied at construction except Warning, which defaults to null.
/// </summary>
public sealed record CompanyOperationalHealth(
    Guid Id,
    string Company,
    bool Archived,
    bool Ready,
    string Service,
    string Jobs,
    int? Terminals,
    int? OpenShifts,
    int? PendingFiscal,
    int? UnknownFiscal,
    DateTime? LastBackupUtc,
    long? FreeBytes,
    int DeliveryFailures,
    string? Warning = null)
{
    /// <summary>
    /// These init-only properties sit outside the constructor, so callers who omit them get null or
    /// the defaults set below.
    /// </summary>
    public bool? FiscalPhaseTwo { get; init; }
    public int? RejectedFiscal { get; init; }
    public DateTime? NextFiscalDeadlineUtc { get; init; }
    public int? LinkedTerminals { get; init; }
    public int? OnlineTerminals { get; init; }
    public string FollowupState { get; init; } = "not-configured";
    public DateTime? LastFollowupUploadUtc { get; init; }
    public int BackupReminderDays { get; init; } = 3;
    /// <summary>
    /// Defaults to true, so an initializer that leaves it out marks the delivery state as known.
    /// </summary>
    public bool DeliveryStateKnown { get; init; } = true;
}
