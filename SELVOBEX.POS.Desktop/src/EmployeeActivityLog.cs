/*
 * Records a reprint of a named document by the current user as employee activity on a background
 * task, skipping remote clients and blank names.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Client-side hook for employee activity the desktop records itself — a reprint.
/// Recording is fire-and-forget; failures are logged.
/// </summary>
internal static class EmployeeActivityLog
{
    internal static void Reprint(string document, string? details = null)
    {
        if (CentralClientRuntime.IsRemote || string.IsNullOrWhiteSpace(document)) return;
        // The user id is read before the task starts; it stays null when no service provider is
        // set.
        var user = AppServices.Provider is not null ? AppServices.Get<ICurrentUser>().UserId : null;
        _ = Task.Run(async () =>
        {
            try
            {
                var db = ReportDelivery.OpenDatabase();
                // The finally block disposes the database even when recording throws.
                try { await EmployeeActivity.RecordAsync(db, user, "Reprint", document, details); }
                finally { if (db is not null) await db.DisposeAsync(); }
            }
            catch (Exception ex) { App.Log(ex); }
        });
    }
}
