/*
 * Declares a closing notification with its number and UTC close time, and a batch that groups such
 * notifications under one id.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Persistence.Services;

public sealed record ClosingNotification(Guid Id, string Number, DateTime ClosedUtc);
public sealed record ClosingNotificationBatch(string Id, IReadOnlyList<ClosingNotification> Closings);
