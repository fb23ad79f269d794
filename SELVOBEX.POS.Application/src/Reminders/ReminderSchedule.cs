/*
 * Computes when a repeating reminder is next due, stepping forward from its current due time in
 * business-local time and converting the result back to UTC.
 */
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Application.Reminders;

public static class ReminderSchedule
{
    public const string DailyCapability = "reminders-daily-v1";

    public static DateTime Next(DateTime dueUtc, ReminderRepeat repeat, int anchorDay, DateTime nowUtc)
    {
        var local = BusinessPeriod.Local(dueUtc);
        // Day anchorDay of the month that lies count months after the due month, clamped to that
        // month's length (31 becomes 28 or 29 in February), at the due time of day.
        DateTime Candidate(int count)
        {
            var month = new DateTime(local.Year, local.Month, 1).AddMonths(count);
            return month.AddDays(Math.Min(anchorDay, DateTime.DaysInMonth(month.Year, month.Month)) - 1).Add(local.TimeOfDay);
        }
        // Taking the later of now and due keeps the result strictly after the current due time.
        var now = BusinessPeriod.Local(nowUtc > dueUtc ? nowUtc : dueUtc);
        if (repeat is ReminderRepeat.Weekly or ReminderRepeat.Daily)
        {
            var step = repeat == ReminderRepeat.Daily ? 1 : 7;
            // Adds the whole steps since due plus one: weekly with 10 days elapsed gives
            // floor(10/7)+1 = 2 steps, so 14 days after due.
            return BusinessPeriod.Utc(local.AddDays((Math.Floor((now - local).TotalDays / step) + 1) * step));
        }
        if (repeat != ReminderRepeat.Monthly || anchorDay is < 1 or > 31) throw new ArgumentException("Invalid recurrence.");
        var months = (now.Year - local.Year) * 12 + now.Month - local.Month;
        var date = Candidate(months);
        // A candidate not strictly after now moves to the following month.
        if (date <= now) date = Candidate(months + 1);
        return BusinessPeriod.Utc(date);
    }
}
