/*
 * Coordinates the link between cashier stations. A pure planning step decides whether a secondary
 * resumes its saved pairing or starts a new one from an invitation. On remote cashiers, input
 * hooks hold windows until an operation sent to the primary is verified, and all prompts go
 * through one shared dialog. The primary runtime starts, reloads and stops its local host and its
 * operation-source registration behind one semaphore. The host certificate comes from a machine
 * store when present, otherwise from a per-user protected file that is written whole through a
 * temporary file under a per-path lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Infrastructure.Central;

namespace SELVOBEX.POS.Desktop;

internal static class CentralPairingWorkflow
{
    /// <summary>
    /// Resume true means the saved, already paired profile is used as is; false means the returned
    /// profile has Paired false and still has to be paired.
    /// </summary>
    internal sealed record Plan(CentralClientProfile Profile, bool Resume);

    /// <summary>
    /// The checks run in a fixed order, so a company mismatch is reported even when the profile
    /// would otherwise resume, and expiry is checked only after the resume case. Example: saved
    /// profile paired, invitation with no TerminalId gives Resume true and the invitation is
    /// ignored; the same invitation naming the saved terminal is a recovery and needs a new secret.
    /// </summary>
    internal static Plan Prepare(
        CentralClientProfile? saved,
        CentralConnectionInvitation? invitation,
        string device,
        bool pending,
        DateTime now)
    {
        // 32 random bytes as 64 lowercase hex characters.
        string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        if (saved is not null && invitation is not null && saved.Invitation.CompanyId != invitation.CompanyId)
            throw new InvalidOperationException("هذا الجهاز مرتبط بمنشأة أخرى؛ افصل الاتصال من إعداداته أولًا / This device belongs to another company; disconnect it first");
        // Only invitations that name a terminal are recovery files; they must match the saved
        // terminal, while an invitation without a TerminalId skips this check.
        if (invitation?.TerminalId is { } invitedTerminal && saved is not null && saved.TerminalId != invitedTerminal)
            throw new InvalidOperationException("ملف الاستعادة يخص كاشيرًا آخر / Recovery targets another cashier");
        if (saved?.Paired is true && invitation?.TerminalId is null)
            return new(saved, true);
        if (invitation is null)
            throw new InvalidOperationException("اختر ملف الربط المؤقت من الرئيسي / Select the primary pairing file");
        // The comparison uses <=, so an invitation expiring exactly at now is already rejected.
        if (invitation.ExpiresUtc <= now)
            throw new InvalidOperationException("انتهى ملف الربط؛ أنشئ ملف استعادة جديدًا من الرئيسي / Pairing file expired; create a new invitation on the primary");
        // Recovery of a paired profile is refused while an operation is pending; an unpaired
        // profile may be replaced even when pending is true.
        if (saved?.Paired is true && pending)
            throw new InvalidOperationException("تحقق من العملية المعلقة قبل استعادة الربط / Resolve the pending operation before recovering pairing");
        // A paired profile gets a new secret, while an unpaired one keeps its secret so a retried
        // pairing sends the same value. A new profile takes the invitation's terminal id or a new
        // Guid.
        var profile = saved is not null
            ? saved with { Invitation = invitation, Paired = false, Secret = saved.Paired ? Secret() : saved.Secret }
            : new CentralClientProfile(invitation, invitation.TerminalId ?? Guid.NewGuid(), Secret(), device, false);
        return new(profile, false);
    }

    /// <summary>
    /// Cancellations and timeouts get a fixed hint about reaching the primary; any other error
    /// shows its own message through UiLanguage.Pick.
    /// </summary>
    internal static string Error(Exception error)
        => error is TaskCanceledException or TimeoutException
            ? UiLanguage.T("الرئيسي لم يرد خلال مهلة الاتصال. تأكد من تشغيله واتصال الجهازين بالشبكة نفسها، ثم استخدم إعداد الشبكة من «الكاشيرات المرتبطة» على الرئيسي وأعد المحاولة. الربط المحفوظ لم يُحذف.", "The primary did not respond in time. Check it is running and both devices share the LAN, apply network access in Connected cashiers on the primary, then retry. The saved pairing is preserved.")
            : UiLanguage.Pick(error.Message);
}

internal static class CentralPendingUi
{
    /// <summary>
    /// The one open dialog in the process; Show activates it instead of opening a second one.
    /// </summary>
    private static CentralPendingWindow? active;
    /// <summary>
    /// Marks windows already hooked, so calling Attach again adds no duplicate handlers.
    /// </summary>
    private static readonly DependencyProperty Attached =
        DependencyProperty.RegisterAttached("Attached", typeof(bool), typeof(CentralPendingUi), new PropertyMetadata(false));

    internal static void Attach(Window window)
    {
        // The pending window itself is excluded, so its own button clicks are not intercepted and
        // do not reopen the prompt.
        if (!CentralClientRuntime.IsRemote || window is LoginWindow or PasswordSetupWindow or CentralPendingWindow || window.Name == "ReminderDuePopup" || (bool)window.GetValue(Attached)) return;
        window.SetValue(Attached, true);
        // Preview events arrive before the window's controls see the input, so Prompt can swallow
        // the click or key.
        window.PreviewMouseDown += Prompt; window.PreviewKeyDown += Prompt;
    }

    internal static void Show(Window owner)
    {
        if (active is not null) { active.Activate(); return; }
        var client = CentralClientRuntime.Client;
        // Nothing opens when there is no client, no pending operation, or a reminder interaction
        // is in progress.
        if (client is null || client.Pending is null || client.HasPendingReminderInteraction) return;
        try
        {
            active = new CentralPendingWindow { Owner = owner };
            // ShowDialog blocks until the window closes; the finally clears active even if it
            // throws, so later prompts can open again.
            active.ShowDialog();
        }
        finally { active = null; }
    }

    private static void Prompt(object sender, InputEventArgs e)
    {
        var client = CentralClientRuntime.Client;
        if (client?.Pending is null || client.HasPendingReminderInteraction) return;
        // Handling the event stops the input from reaching the control. The dialog is queued on
        // the dispatcher and opens after the current input event.
        e.Handled = true;
        ((Window)sender).Dispatcher.BeginInvoke(() => Show((Window)sender));
    }
}

internal sealed class CentralPendingWindow : Window
{
    private readonly CentralClient client;

    internal CentralPendingWindow()
    {
        // Relies on Show having checked that a client exists before constructing this window.
        client = CentralClientRuntime.Client!;
        Loaded += (_, _) => Refresh();
        client.PendingChanged += Refresh;
        // Unsubscribing on Closed stops the client from calling Refresh on a closed window.
        Closed += (_, _) => client.PendingChanged -= Refresh;
        Title = UiLanguage.T("التحقق من العملية المعلقة", "Verify pending operation");
        Width = 540; Height = 340; MinWidth = 400; MinHeight = 290;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("توجد عملية أُرسلت إلى الرئيسي ولم تُحسم نتيجتها على هذا الجهاز. تحقق منها قبل عملية جديدة؛ يستعمل التحقق المرجع نفسه.", "An operation was sent to the primary and its result is unresolved on this device. Verify it before starting another operation; verification uses the same request ID."),
            TextWrapping = TextWrapping.Wrap
        });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) };
        panel.Children.Add(status);
        var retry = new Button { Content = UiLanguage.T("التحقق واستعادة النتيجة", "Verify and recover result") };
        panel.Children.Add(retry);
        retry.Click += async (_, _) =>
        {
            // Disabling the button prevents a second verification from starting while one is still
            // running.
            retry.IsEnabled = false;
            try
            {
                await CentralClientRuntime.Client!.ResolvePendingAsync();
                // DialogResult is set only while the window is shown; WPF throws when it is set on
                // a window that is not an open dialog.
                if (IsVisible) DialogResult = true;
            }
            catch (Exception error)
            {
                status.Text = UiLanguage.Pick(error.Message);
                // A failed verification still closes the dialog if the pending operation has been
                // cleared meanwhile.
                if (client.Pending is null && IsVisible) DialogResult = true;
            }
            finally { retry.IsEnabled = true; }
        };
        panel.Children.Add(new TextBlock
        {
            Text = UiLanguage.T("إذا كان الرئيسي غير متصل، يمكنك إغلاق النافذة والبرنامج. يحتفظ الجهاز بالطلب للتحقق منه عند العودة.", "If the primary is unavailable, you can close this window and the application. The request stays saved for verification when you return."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        });
    }

    /// <summary>
    /// PendingChanged may be raised off the UI thread, so the check runs on the window's dispatcher
    /// and closes the dialog once nothing is pending.
    /// </summary>
    private void Refresh()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (IsVisible && client.Pending is null)
                DialogResult = true;
        });
    }
}

internal static class CentralPrimaryRuntime
{
    /// <summary>
    /// Null when linking is disabled, when an external service hosts the link, or after a start
    /// failure.
    /// </summary>
    internal static WebManager.CentralCashierHost? Server { get; private set; }
    internal static string Status { get; private set; } = "";
    /// <summary>
    /// Serializes reload, release and stop, so two hosts are never started and disposal never
    /// overlaps a start.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The database whose primary operation source is registered; a non-null value means the
    /// registration must be cleared before a new one is made.
    /// </summary>
    private static string? database;

    /// <summary>
    /// Runs on the thread pool so the caller's thread does not carry the database and host startup.
    /// </summary>
    internal static Task ReloadAsync() => Task.Run(ReloadCoreAsync);

    private static async Task ReloadCoreAsync()
    {
        await Gate.WaitAsync();
        try
        {
            // The old host is disposed first so its listener is gone before a new one starts.
            if (Server is not null) { await Server.DisposeAsync(); Server = null; }
            if (database is not null)
                OperationSourceScope.ConfigurePrimary(database, null);
            database = AppPaths.Database(AppPaths.Root);
            Status = "";
            try
            {
                using var scope = AppServices.Provider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Persistence.PosDbContext>();
                var administration = new Persistence.Services.WorkstationAdministration(
                    db, AppServices.Get<Licensing.Services.ILicenseService>());
                var options = await administration.OptionsAsync();
                // When linking is disabled the method returns with no host and an empty status.
                if (!options.Enabled) return;
                // SingleAsync throws when the configured terminal is missing, not primary or
                // inactive; the catch below turns that into the status text.
                var terminal = await db.CashierTerminals.AsNoTracking().Include(x => x.Branch)
                    .SingleAsync(x => x.Id == options.PrimaryTerminalId && x.IsPrimary && x.IsActive);
                OperationSourceScope.ConfigurePrimary(database, new OperationSource(
                    database, terminal.Id, terminal.BranchId, terminal.CashAccountId,
                    terminal.Name, terminal.Branch.Name, null, false));
                if (CashierServiceControl.Hosting)
                {
                    Status = CashierServiceControl.Describe();
                }
                else
                {
                    // The certificate is supplied as a delegate rather than as a loaded
                    // certificate.
                    Server = await WebManager.CentralCashierHost.StartAsync(
                        database, options, AppServices.Get<Licensing.Services.ILicenseService>(),
                        () => CentralConnectionCertificate.LoadOrCreate(options),
                        AppServices.Get<IFiscalUnitSource>());
                    Status = UiLanguage.T("الربط يعمل على المنفذ ", "Listening on port ") + options.Port;
                }
            }
            catch (WebManager.CentralHostBusyException)
            {
                // A busy host reports the service description rather than an error.
                Status = CashierServiceControl.Describe();
            }
            catch (Exception error)
            {
                Status = UiLanguage.Pick(error.Message);
                App.Log(error);
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Stops only the host; the database and operation-source registration stay in place.
    /// </summary>
    internal static async Task ReleaseHostAsync()
    {
        await Gate.WaitAsync();
        try { if (Server is not null) { await Server.DisposeAsync(); Server = null; } }
        finally { Gate.Release(); }
    }

    internal static async Task StopAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (Server is not null) { await Server.DisposeAsync(); Server = null; }
            if (database is not null)
            {
                var writes = Persistence.Services.CentralDatabaseGate.For(database);
                // Taking the database's write gate and releasing it at once waits until a write
                // holding the gate has finished before the source is cleared.
                await writes.WaitAsync();
                writes.Release();
                OperationSourceScope.ConfigurePrimary(database, null);
                database = null;
            }
        }
        finally { Gate.Release(); }
    }
}

internal static class CentralConnectionCertificate
{
    /// <summary>
    /// Per-user certificate file under the application root, separate from the machine store.
    /// </summary>
    private static string PathName => System.IO.Path.Combine(AppPaths.Root, "central-security", "server.dpapi");
    private static CentralProtectedFile<CertificateData> UserVault =>
        new(PathName, "SELVOBEX.central.certificate.v1");

    /// <summary>
    /// A certificate in the machine store always wins. Otherwise the per-user one is used, renewed
    /// first when due.
    /// </summary>
    internal static System.Security.Cryptography.X509Certificates.X509Certificate2 LoadOrCreate(CentralCashierOptions options)
    {
        var root = AppPaths.Root;
        var now = DateTimeOffset.UtcNow;
        if (WebManager.CentralCertificateVault.HasMachine(root))
            return WebManager.CentralCertificateVault.LoadForHost(root, now);
        var pfx = UserPfx();
        try
        {
            if (WebManager.CentralCertificateVault.NeedsRenewal(pfx, now))
            {
                var renewed = WebManager.CentralCertificateVault.Renew(pfx, now);
                // The renewal overwrites whatever is stored, and the renewed bytes are zeroed
                // whether or not the write succeeds.
                try { UserVault.Update(_ => new CertificateData(Convert.ToBase64String(renewed))); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(renewed); }
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(pfx);
                // The old bytes are zeroed and the stored copy is read back, so the host serves
                // exactly what the vault holds; the outer finally zeroes that re-read copy.
                pfx = UserPfx();
            }
            return WebManager.CentralCertificateVault.Serving(pfx);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pfx); }
    }

    /// <summary>
    /// Uses the same precedence as LoadOrCreate: machine store first, then the per-user file.
    /// </summary>
    internal static System.Security.Cryptography.X509Certificates.X509Certificate2 PublicCertificate()
    {
        var pfx = WebManager.CentralCertificateVault.HasMachine(AppPaths.Root)
            ? WebManager.CentralCertificateVault.ReadMachine(AppPaths.Root)
            : UserPfx();
        try { return WebManager.CentralCertificateVault.Public(pfx); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pfx); }
    }

    /// <summary>
    /// Copies the per-user certificate to the machine store once, creating the per-user one first
    /// if none exists; nothing happens if a machine copy is already there.
    /// </summary>
    internal static void PrepareForService()
    {
        if (WebManager.CentralCertificateVault.HasMachine(AppPaths.Root))
            return;
        var pfx = UserPfx();
        try { WebManager.CentralCertificateVault.SaveMachine(AppPaths.Root, pfx); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(pfx); }
    }

    private static byte[] UserPfx()
    {
        var vault = UserVault;
        var data = vault.Read();
        if (data is null)
        {
            var created = WebManager.CentralCertificateVault.Create(DateTimeOffset.UtcNow);
            try
            {
                var createdData = new CertificateData(Convert.ToBase64String(created));
                // Keeps any value another caller stored under the same lock, and reading back
                // makes every caller in this process use the same certificate.
                vault.Update(existing => existing ?? createdData);
                data = vault.Read();
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(created); }
        }
        return Convert.FromBase64String(data!.Pfx);
    }

    private sealed record CertificateData(string Pfx);
}

internal sealed class CentralProtectedFile<T> where T : class
{
    /// <summary>
    /// Locks are keyed by full path, ignoring case, and shared by all instances. This matters
    /// because UserVault builds a new instance on every access.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly string file, purpose;

    public CentralProtectedFile(string path, string purpose)
    {
        this.purpose = purpose;
        // Resolving to a full path makes different spellings of one file share the same lock.
        file = Path.GetFullPath(path);
    }

    private object Gate => Gates.GetOrAdd(file, _ => new());
    internal T? Read() { lock (Gate) return ReadCore(); }
    private T? ReadCore()
    {
        if (!File.Exists(file)) return null;
        // Files larger than 2 MiB (2,097,152 bytes) are rejected before any decryption.
        const long maximumBytes = 2 * 1024 * 1024;
        if (new FileInfo(file).Length > maximumBytes)
            throw new InvalidDataException("حجم ملف ربط الكاشير غير صحيح / Invalid cashier state size");
        // Decrypts for the current Windows user with the purpose bytes as entropy, so a file
        // protected for another user or purpose fails to decrypt.
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(file), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);
        try
        {
            // A JSON null is rejected, and the decrypted bytes are zeroed whether or not
            // deserialization succeeds.
            return JsonSerializer.Deserialize<T>(bytes, Application.Identity.CentralRpc.Json)
                ?? throw new InvalidDataException("Invalid protected cashier state");
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Reads, changes and writes under one lock, so concurrent updates in this process cannot
    /// overwrite each other; a null result deletes the file.
    /// </summary>
    internal void Update(Func<T?, T?> update)
    {
        lock (Gate)
        {
            var value = update(ReadCore());
            if (value is null) { if (File.Exists(file)) File.Delete(file); return; }
            var plain = JsonSerializer.SerializeToUtf8Bytes(value, Application.Identity.CentralRpc.Json);
            byte[] encrypted;
            try { encrypted = ProtectedData.Protect(plain, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(plain); }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // A unique temporary name together with CreateNew means an existing file is never
            // written into.
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // WriteThrough and Flush(true) push the bytes to disk before the move, so the file
                // is never replaced by partly written data.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { stream.Write(encrypted); stream.Flush(true); }
                // The move replaces the target in one step, so readers see either the old content
                // or the new.
                File.Move(temp, file, true);
            }
            finally { CryptographicOperations.ZeroMemory(encrypted); if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
