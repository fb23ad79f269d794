/*
 * Turns one company's health snapshot into a list of issue codes, each with a severity. An
 * archived company yields only a single informational issue. A company that is not ready yields
 * one error and stops, using its own warning text when there is one. Otherwise each check below
 * runs on its own and adds its issue in a fixed order, so a company may get several issues at
 * once.
 */
namespace SELVOBEX.WebManager;

public sealed record OperationalIssue(string Code, OperationalSeverity Severity);

public static class OperationalHealthAssessment
{
    public static IReadOnlyList<OperationalIssue> Issues(CompanyOperationalHealth state, DateTime now)
    {
        if (state.Archived) return [new OperationalIssue("archived", OperationalSeverity.Info)];
        List<OperationalIssue> result = [];
        if (!state.Ready)
        {
            result.Add(new OperationalIssue(state.Warning ?? "database-unavailable", OperationalSeverity.Error));
            return result;
        }

        if (state.UnknownFiscal is > 0) result.Add(new("fiscal-unknown", OperationalSeverity.Error));
        if (state.RejectedFiscal is > 0) result.Add(new("fiscal-rejected", OperationalSeverity.Warning));
        if (state.PendingFiscal is > 0)
        {
            // Pending submissions count as due when the next deadline is at most two hours away;
            // for example, a deadline 90 minutes ahead gives a warning and a past deadline gives
            // an error.
            var due = state.NextFiscalDeadlineUtc is { } d && d <= now.AddHours(2);
            var overdue = state.NextFiscalDeadlineUtc is { } o && o <= now;
            result.Add(new(due ? "fiscal-due" : "fiscal-pending", overdue ? OperationalSeverity.Error : OperationalSeverity.Warning));
        }

        // A backup stamped more than five minutes in the future is reported as a clock problem.
        // The reminder age is clamped to between 1 and 365 days, so a setting of 0 is treated as
        // one day.
        if (state.LastBackupUtc is null) result.Add(new("backup-missing", OperationalSeverity.Warning));
        else if (state.LastBackupUtc.Value > now.AddMinutes(5))
            result.Add(new("backup-clock", OperationalSeverity.Warning));
        else if (now - state.LastBackupUtc.Value > TimeSpan.FromDays(Math.Clamp(state.BackupReminderDays, 1, 365)))
            result.Add(new("backup-old", OperationalSeverity.Warning));
        // The threshold is 1 GiB (1,073,741,824 bytes); an unknown free-space value is only
        // informational.
        if (state.FreeBytes is { } free and < 1024L * 1024 * 1024) result.Add(new("disk-low", OperationalSeverity.Error));
        else if (state.FreeBytes is null) result.Add(new("disk-unknown", OperationalSeverity.Info));
        if (state.LinkedTerminals is > 0 && state.Service is "stopped" or "unresponsive" or "error" or "unlicensed")
            result.Add(new("host-unavailable", OperationalSeverity.Error));
        // Reported only when some terminals are linked and fewer than that number are online.
        if (state.LinkedTerminals is > 0 && state.OnlineTerminals < state.LinkedTerminals)
            result.Add(new("cashiers-offline", OperationalSeverity.Info));
        if (state.Jobs is "attention" or "error" or "unresponsive")
            result.Add(new("jobs-attention", OperationalSeverity.Warning));
        // Delivery failures are looked at only once the delivery state is known, so the two issues
        // never appear together.
        if (!state.DeliveryStateKnown) result.Add(new("delivery-unknown", OperationalSeverity.Warning));
        else if (state.DeliveryFailures > 0) result.Add(new("delivery-failed", OperationalSeverity.Warning));
        if (state.FollowupState is "attention" or "subscription" or "stale" or "unknown")
            result.Add(new("followup-attention", OperationalSeverity.Warning));
        return result;
    }
}
