namespace SELVOBEX.POS.Desktop;

/// <summary>User-configurable backup preferences (folder, triggers, retention).</summary>
internal sealed record BackupPreferences(
    string Folder = "",
    bool OnStartup = false,
    bool OnExit = false,
    int IntervalHours = 0,
    int Keep = 10,
    int ReminderDays = 3);
