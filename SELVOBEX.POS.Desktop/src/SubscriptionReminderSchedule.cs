/*
 * Decides whether the subscription reminder should appear and builds a key that identifies the
 * notice last shown. A locked license is shown once. A grace period is reminded only in its final
 * 30 days, every three Riyadh calendar days, and on every check in the last three days. The key
 * combines the license id, the expiry ticks and the stage.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Models;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Decides when the subscription reminder is due. It also builds the key that identifies the notice that was
/// shown last time.
/// </summary>
internal static class SubscriptionReminderSchedule
{
    /// <summary>The day-count cutoff for grace reminders.</summary>
    private const int ThirtyDays = 30;

    /// <summary>
    /// The key identifies what was shown last time. A different license, a new date or a stage change must not
    /// be suppressed by the reminder cadence.
    /// </summary>
    internal static string Key(LicenseNotice notice, DateTime? expires)
        => $"{notice.LicenseId}:{expires?.Ticks}:{notice.Stage}";

    /// <summary>
    /// Whether the reminder for <paramref name="notice"/> is due now.
    /// </summary>
    /// <remarks>
    /// <c>Locked</c>: due only when it has not been shown yet.
    /// <c>Grace</c>: due only within the final 30 days. In the last three days it is always due. Before that it
    /// is due when it was never shown, when the last showing lies in the future, or when at least three days have
    /// passed since the day it last showed.
    /// Any other stage: never due.
    /// </remarks>
    internal static bool ShouldShow(LicenseNotice notice, DateTime nowUtc, DateTime? lastShownUtc)
    {
        // Riyadh's own day, not UTC's.
        static DateOnly RiyadhDay(DateTime utc) => DateOnly.FromDateTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc).AddHours(3));

        // A locked notice is shown once and never again after that.
        if (notice.Stage == LicenseStage.Locked)
        {
            return lastShownUtc is null;
        }

        // Stages other than Grace, and any DaysLeft outside 0 to 30, are never due.
        if (notice.Stage != LicenseStage.Grace || notice.DaysLeft is < 0 or > ThirtyDays)
        {
            return false;
        }

        // The gap is counted in Riyadh calendar days. For example, a notice last shown at 23:00
        // UTC Monday falls on Riyadh Tuesday, and it is due again from 21:00 UTC Thursday, which
        // is Riyadh Friday.
        return notice.DaysLeft <= 3 || lastShownUtc is null || lastShownUtc > nowUtc
            || RiyadhDay(nowUtc).DayNumber - RiyadhDay(lastShownUtc.Value).DayNumber >= 3;
    }
}
