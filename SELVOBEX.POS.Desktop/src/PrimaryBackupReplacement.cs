/*
 * Brings another company's backup onto this installation from the primary company's settings.
 * PrepareAsync refuses a backup of the active company itself (SameCompanyBackupException, so the
 * caller runs its ordinary restore), asks for confirmation, keeps a full return archive of the
 * current primary company, copies the chosen backup beside it and leaves a pending marker; the app
 * then restarts. ApplyPending, run at start-up before the company list is read, restores that
 * backup as its own recovered company through CompanyBackupRecovery (the catalog flags it, so the
 * licence and trial rules apply to it as to any recovered company), makes it the company opened at
 * sign-in and removes the marker. A failed apply renames the marker so start-up is not blocked by
 * it again, and the return archive always stays.
 */
using SELVOBEX.POS.Licensing.Companies;

namespace SELVOBEX.POS.Desktop;

internal static class PrimaryBackupReplacement
{
    internal sealed class SameCompanyBackupException() : InvalidOperationException("The backup belongs to the active company");

    private sealed record Pending(string Backup, string ReturnArchive, Guid PreviousCompany, DateTime PreparedUtc);

    private static string Folder(string installationRoot) => Path.Combine(installationRoot, "primary-replacement");
    private static string Marker(string installationRoot) => Path.Combine(Folder(installationRoot), "pending.json");

    internal static async Task PrepareAsync(string file, Window owner)
    {
        var active = CompanyRuntime.Active ?? throw new InvalidOperationException("No active company");
        var identity = await Task.Run(() => BackupManager.IdentityHint(file));
        if (identity == active.Id) throw new SameCompanyBackupException();
        if (MessageBox.Show(owner, UiLanguage.T(
                "هذه النسخة تخص منشأة أخرى. ستُستعاد كمنشأة مستقلة بعد إعادة التشغيل وتُفتح عند الدخول، وتُحفظ نسخة رجوع كاملة من المنشأة الحالية. متابعة؟",
                "This backup belongs to another company. After restart it is restored as its own company and opened at sign-in; a full return archive of the current company is kept. Continue?"),
                UiLanguage.T("استعادة منشأة أخرى", "Recover another company"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            throw new OperationCanceledException(UiLanguage.T("أُلغيت الاستعادة.", "Recovery cancelled."));
        var root = AppPaths.InstallationRoot;
        await Task.Run(() =>
        {
            if (Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase)) BackupManager.CheckArchive(file);
            else if (!Path.GetExtension(file).Equals(".db", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("اختر نسخة SELVOBEX من نوع ZIP أو DB / Select a SELVOBEX ZIP or DB backup");
            var folder = Folder(root);
            Directory.CreateDirectory(folder);
            var returnArchive = BackupManager.CreateArchive(Path.Combine(folder, "return"), BackupManager.Root, recordAndPrune: false);
            var copy = Path.Combine(folder, "backup-" + Guid.NewGuid().ToString("N") + Path.GetExtension(file).ToLowerInvariant());
            File.Copy(file, copy, false);
            var marker = Marker(root);
            File.WriteAllText(marker + ".tmp", JsonSerializer.Serialize(new Pending(copy, returnArchive, active.Id, DateTime.UtcNow)));
            File.Move(marker + ".tmp", marker, true);
        });
    }

    internal static void ApplyPending(CompanyCatalog catalog)
    {
        var marker = Marker(catalog.InstallationRoot);
        if (!File.Exists(marker)) return;
        try
        {
            var pending = JsonSerializer.Deserialize<Pending>(File.ReadAllText(marker)) ?? throw new InvalidDataException("Invalid replacement marker");
            var profile = CompanyBackupRecovery.Restore(catalog, pending.Backup);
            LoginPreferences.SetDefaultCompany(catalog.InstallationRoot, profile.Id);
            File.Delete(marker);
            File.Delete(pending.Backup);
        }
        catch (Exception ex)
        {
            App.Log(ex);
            File.Move(marker, marker + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".failed", true);
        }
    }
}
