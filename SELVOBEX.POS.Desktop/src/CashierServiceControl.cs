/*
 * Reports on, prepares and disables the Windows service that hosts cashier stations. Its state is
 * read from a status file under the app root on every call, so results are never cached. Setup
 * first prepares the certificate and vaults from the current account. It then runs the service
 * executable elevated, passing a verb and the root path, and reads back a reason file the setup
 * may leave when it fails. After starting, WaitHostingAsync polls that same status file.
 */
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using SELVOBEX.WebManager;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Desktop;

internal static class CashierServiceControl
{
    internal static CashierServiceIdentity Identity => CashierServiceIdentity.ForRoot(AppPaths.Root);
    internal static CashierServiceStatus? Read() => CashierServiceStatus.Read(Identity.StatusFile);
    /// <summary>
    /// A missing status file counts as not hosting.
    /// </summary>
    internal static bool Hosting => Read()?.Hosting(DateTime.UtcNow) == true;
    /// <summary>
    /// The checks run in order. A missing status means the service is not configured. A stale
    /// status is reported as stopped or not responding, depending on the last recorded state. Only
    /// a fresh status is described by its state. Any unlisted state falls through to the error
    /// text.
    /// </summary>
    internal static string Describe()
    {
        var status = Read();
        if (status is null) return UiLanguage.T("خدمة Windows للكاشيرات غير مهيأة؛ الربط يعمل من البرنامج وهو مفتوح.", "The cashier Windows service is not configured; connections run while this application is open.");
        if (!status.Fresh(DateTime.UtcNow)) return status.State == "stopped"
            ? UiLanguage.T("خدمة Windows للكاشيرات متوقفة.", "The cashier Windows service is stopped.")
            : UiLanguage.T("خدمة Windows للكاشيرات لا ترد؛ راجع خدمات Windows أو أعد تجهيزها.", "The cashier Windows service is not responding; check Windows services or prepare it again.");
        return status.State switch
        {
            "running" => UiLanguage.T("الكاشيرات تعمل من خدمة Windows منذ إقلاع الجهاز، ولو كان على شاشة الدخول أو البرنامج مغلقًا. المنفذ ", "Cashiers are served by the Windows service from startup, even at the sign-in screen or with this application closed. Port ") + status.Port +
                (status.CertificateNotAfterUtc is { } notAfter ? UiLanguage.T("؛ شهادة الاتصال حتى ", "; connection certificate until ") + notAfter.ToString("yyyy-MM-dd") : ""),
            "standby" => UiLanguage.T("الخدمة جاهزة وتنتظر؛ البرنامج المفتوح يستضيف الكاشيرات الآن، وتتولاها الخدمة تلقائيًا عند إغلاقه.", "The service is waiting: this open application hosts the cashiers now; the service takes over automatically when it closes."),
            "disabled" => UiLanguage.T("الخدمة تعمل لكن تشغيل الجهاز كرئيسي متوقف.", "The service runs but primary mode is off."),
            "unlicensed" => UiLanguage.T("الخدمة متوقفة: ميزة الكاشيرات غير متاحة في الترخيص.", "The service is idle: the cashier feature is not licensed."),
            _ => UiLanguage.T("تعذر تشغيل الخدمة: ", "The service could not start: ") + UiLanguage.Pick(status.Error ?? "")
        };
    }
    /// <summary>
    /// For Phase2 it fails before any Windows prompt if the chosen environment's vault is not in
    /// machine scope. Other modes skip that check.
    /// </summary>
    internal static async Task PrepareAndStartAsync(string fiscalMode, string fiscalEnvironment)
    {
        // UI verification runs never touch the real service.
        if (App.IsVisualCheck) throw new InvalidOperationException("Service setup is disabled in UI verification");
        CentralConnectionCertificate.PrepareForService();
        // Convert every environment's vault to machine scope from this account
        // so the later elevated service can access it.
        foreach (var environment in ZatcaEnvironment.All)
            ZatcaProtectedVault.ConvertToMachineScope(AppPaths.Root, environment);
        if (fiscalMode == "Phase2" && !ZatcaProtectedVault.IsMachineScope(AppPaths.Root, ZatcaEnvironment.Parse(fiscalEnvironment)))
            throw new InvalidOperationException(UiLanguage.T("خزنة وحدة الفوترة غير موجودة لهذه المنشأة.", "The tax unit vault of this company was not found."));
        await RunElevatedAsync("--configure-cashier");
    }
    /// <summary>
    /// Unlike setup, disabling needs no certificate or vault preparation; it only runs the elevated
    /// disable verb.
    /// </summary>
    internal static Task DisableAsync()
    {
        if (App.IsVisualCheck) throw new InvalidOperationException("Service setup is disabled in UI verification");
        return RunElevatedAsync("--disable-cashier");
    }
    /// <summary>
    /// Polls every 500 ms until the deadline, then checks once more, so a service that comes up in
    /// the last interval still counts. A zero or negative timeout gives a single check. A 5-second
    /// timeout makes about ten checks plus the final one.
    /// </summary>
    internal static async Task<bool> WaitHostingAsync(TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            if (Hosting) return true;
            await Task.Delay(500);
        }
        return Hosting;
    }
    private static async Task RunElevatedAsync(string verb)
    {
        var service = Path.Combine(AppContext.BaseDirectory, "SELVOBEX.WebService.exe");
        if (!File.Exists(service))
            throw new InvalidOperationException(UiLanguage.T("ملفات الخدمة غير موجودة؛ يلزم المثبت الشامل للخدمة.", "Install the package containing the service."));
        // UseShellExecute must be true for the runas verb to raise the Windows elevation prompt.
        var info = new ProcessStartInfo(service) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        info.ArgumentList.Add(verb);
        info.ArgumentList.Add(AppPaths.Root);
        var reasonFile = Path.Combine(AppPaths.Root, "logs", "cashier-service-setup.txt");
        // Removes any leftover reason file so a reason read after failure belongs to this run; a
        // failed delete is ignored.
        try { File.Delete(reasonFile); } catch { }
        Process? process;
        try { process = Process.Start(info); }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException(UiLanguage.T("لم تتم الموافقة على رسالة Windows؛ لم يتغير شيء. أعد المحاولة واضغط «نعم».", "The Windows confirmation was declined; nothing changed. Try again and choose Yes."));
        }
        // Process.Start can return null, which is turned into an error; the process is disposed
        // when the method ends.
        using var _ = process ?? throw new InvalidOperationException("Service setup did not start");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            string reason = "";
            // Reading the reason is best effort: a missing or unreadable file leaves only the
            // generic message.
            try { if (File.Exists(reasonFile)) reason = File.ReadAllText(reasonFile).Trim(); } catch { }
            throw new InvalidOperationException(
                UiLanguage.T("تعذر إعداد خدمة الكاشيرات.", "Cashier service setup failed.") +
                (reason.Length > 0 ? "\n" + UiLanguage.T("السبب: ", "Reason: ") + SetupReason(reason) : "") + "\n" +
                UiLanguage.T("تأكد أن البرنامج مثبت لكل المستخدمين داخل Program Files، وأنك وافقت على رسالة Windows.", "Make sure SELVOBEX is installed for all users under Program Files and you approved the Windows prompt."));
        }
    }
    /// <summary>
    /// Matches known English fragments case-insensitively and the first match wins. Any other
    /// reason is shown unchanged.
    /// </summary>
    private static string SetupReason(string reason) =>
        reason.Contains("Save primary mode first", StringComparison.OrdinalIgnoreCase) ? UiLanguage.T("فعّل «تشغيل هذا الجهاز كرئيسي» واحفظ أولًا.", "Enable and save primary mode first.") :
        reason.Contains("Prepare the cashier service", StringComparison.OrdinalIgnoreCase) ? UiLanguage.T("لم تُجهز شهادة الاتصال للخدمة؛ أعد المحاولة من هذا الحساب.", "The connection certificate was not prepared; try again from this account.") :
        reason.Contains("Tax unit vault", StringComparison.OrdinalIgnoreCase) ? UiLanguage.T("لم تُجهز خزنة وحدة الفوترة للخدمة؛ أعد المحاولة من حساب Windows الذي ربط الوحدة.", "The tax unit vault was not prepared; try again from the Windows account that linked the unit.") :
        reason.Contains("Install SELVOBEX for all users", StringComparison.OrdinalIgnoreCase) ? UiLanguage.T("البرنامج ليس مثبتًا داخل Program Files.", "SELVOBEX is not installed under Program Files.") :
        reason.Contains("different executable", StringComparison.OrdinalIgnoreCase) ? UiLanguage.T("توجد خدمة سابقة من مسار تثبيت آخر؛ أزل النسخة القديمة أولًا.", "A previous service from another install path exists; remove the old installation first.") :
        reason.Contains("Firewall", StringComparison.OrdinalIgnoreCase) ? UiLanguage.T("تعذر إعداد جدار Windows للخدمة.", "The Windows Firewall rule for the service could not be set.") :
        reason;
}
