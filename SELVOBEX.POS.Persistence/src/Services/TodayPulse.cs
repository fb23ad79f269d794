/*
 * Holds a day's sales summary measured against yesterday up to the same clock time, with daily
 * history and best sellers that stay empty unless set. Change is a fraction: 120 today against 100
 * yesterday gives 0.2.
 */
namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Where the day's sales stand.
/// </summary>
public sealed record TodayPulse(
    decimal NetToday,
    decimal NetYesterdaySameTime,
    int Invoices,
    decimal AverageInvoice,
    IReadOnlyList<decimal> Hourly,
    IReadOnlyList<decimal> HourlyYesterday,
    string? TopItem,
    decimal TopQuantity)
{
    /// <summary>Today against the same clock yesterday. Null when yesterday had no positive net.</summary>
    public decimal? Change =>
        NetYesterdaySameTime > 0 ? (NetToday - NetYesterdaySameTime) / NetYesterdaySameTime : null;

    /// <summary>Daily history. Empty unless set.</summary>
    public IReadOnlyList<PulseDay> Days { get; init; } = Array.Empty<PulseDay>();

    /// <summary>The day's best sellers.</summary>
    public IReadOnlyList<PulseTopItem> TopItems { get; init; } = Array.Empty<PulseTopItem>();
}

/// <summary>
/// One entry of the Days history, giving a date with its net sales and invoice count.
/// </summary>
public sealed record PulseDay(DateTime Date, decimal Net, int Invoices);

public sealed record PulseTopItem(Guid ProductId, string Name, decimal Quantity, decimal Total);
