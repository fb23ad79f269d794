/*
 * Pins every report period and stamp to one fixed zone, so the host machine's zone never shifts a
 * period. Local and Utc convert instants in each direction, Stamp formats an instant as a local
 * day string, and Dates and Preset turn a date or a shortcut key into an inclusive [from, to]
 * range of day dates. UseGregorianCulture sets the process-wide format culture apart from the UI
 * language.
 */
using System.Globalization;

namespace SELVOBEX.POS.Application.Reports;

/// <summary>The store's operating day: Asia/Riyadh (Windows "Arab Standard Time",
/// IANA "Asia/Riyadh"). Report periods and stamps are computed in this zone, pinned
/// here in one place rather than read from the host. It has no daylight saving time,
/// so the conversions are unambiguous.</summary>
public static class BusinessPeriod
{
    /// <summary>Resolved once. OperatingSystem.IsWindows picks the ID the host knows.</summary>
    public static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById(
        OperatingSystem.IsWindows() ? "Arab Standard Time" : "Asia/Riyadh");

    /// <summary>
    /// Relabelling the value as UTC, with no shift in its clock reading, lets a value of any Kind
    /// convert; for example 21:30 UTC becomes 00:30 on the next local day.
    /// </summary>
    public static DateTime Local(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone);

    /// <summary>
    /// Relabelling the value as Unspecified makes the converter read the clock value as store time
    /// whatever Kind the caller's value carried.
    /// </summary>
    public static DateTime Utc(DateTime local) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), Zone);

    /// <summary>Pin formatting to Gregorian English (en-US) for the whole process,
    /// while UI strings follow <paramref name="uiCulture"/>.</summary>
    public static void UseGregorianCulture(string uiCulture = "ar-SA")
    {
        var gregorian = CultureInfo.GetCultureInfo("en-US");
        var ui = CultureInfo.GetCultureInfo(uiCulture);
        // The Default* properties apply to threads created later.
        CultureInfo.DefaultThreadCurrentCulture = gregorian;
        CultureInfo.DefaultThreadCurrentUICulture = ui;
        // The calling thread already exists, so it needs its own culture set here as well.
        CultureInfo.CurrentCulture = gregorian;
        CultureInfo.CurrentUICulture = ui;
    }

    /// <summary>Stamp an instant (UTC) in the store's operating zone.</summary>
    public static string Stamp(DateTime utc, string format = "yyyyMMdd") =>
        Local(utc).ToString(format, CultureInfo.InvariantCulture);

    /// <summary>A reference date mapped to the [from, to] dates of its period.</summary>
    public static (DateTime from, DateTime to) Dates(DateTime date, string period) => period switch
    {
        "month" => (new DateTime(date.Year, date.Month, 1), new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1)),
        "quarter" => (new DateTime(date.Year, ((date.Month - 1) / 3) * 3 + 1, 1),
                      new DateTime(date.Year, ((date.Month - 1) / 3) * 3 + 1, 1).AddMonths(3).AddDays(-1)),
        "year" => (new DateTime(date.Year, 1, 1), new DateTime(date.Year, 12, 31)),
        _ => (date.Date, date.Date)
    };

    /// <summary>A shortcut key resolved against the current local <paramref name="today"/>.</summary>
    public static (DateTime from, DateTime to) Preset(string key, DateTime today)
    {
        // Time of day is dropped, so every range returned is made of whole dates.
        var d = today.Date;
        // For example, "last7" is six days back through today, which is seven days inclusive.
        // "prevQuarter" on a February date steps back to November and gives October 1 to December
        // 31 of the prior year. An unknown key gives today only.
        return key switch
        {
            "yesterday" => (d.AddDays(-1), d.AddDays(-1)),
            "last7" => (d.AddDays(-6), d),
            "month" => Dates(d, "month"),
            "prevMonth" => Dates(d.AddMonths(-1), "month"),
            "quarter" => Dates(d, "quarter"),
            "prevQuarter" => Dates(d.AddMonths(-3), "quarter"),
            "year" => Dates(d, "year"),
            _ => (d, d)
        };
    }
}
