/*
 * Runs the activation window. On load it probes connectivity and, when online and no device code
 * is known yet, registers the device so the code box can be filled. The Check activation button
 * runs the same path but first restores the licence from the server. When the probe or a call
 * fails, the offline panel appears, and from it the local panel lets the user paste or load an
 * activation code, which is applied synchronously. The _busy flag keeps the async online path and
 * the local handlers from overlapping, and _closed plus the lifetime token stop UI updates after
 * the window closes. Every successful route ends in OpenLogin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
namespace SELVOBEX.POS.Desktop;

public partial class ActivationWindow : Window
{
    readonly ILicenseService licenses;
    readonly IServiceProvider services;
    readonly OnlineActivation _online;
    readonly Func<Task<bool>> _connectionProbe;
    /// <summary>
    /// Cancelled in the Closed handler so pending probe, restore and registration calls stop when
    /// the window goes away.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// _busy blocks re-entry while an online check runs, _closed stops control updates after
    /// Closed, and _opened keeps OpenLogin from creating a second login window.
    /// </summary>
    bool _busy, _closed, _opened;
    /// <summary>
    /// Set by ConfigureRenewal; Exit and OpenLogin then close this window instead of shutting the
    /// app down or opening sign-in.
    /// </summary>
    bool _subscription;

    public ActivationWindow(ILicenseService licenses, IServiceProvider services)
        : this(licenses, services, null, null) { }

    /// <summary>
    /// The public constructor passes null for both the client and the probe, so the default probe
    /// below is used.
    /// </summary>
    internal ActivationWindow(ILicenseService licenses, IServiceProvider services,
        HttpClient? http, Func<Task<bool>>? probe)
    {
        InitializeComponent();
        this.licenses = licenses;
        this.services = services;
        _online = new OnlineActivation(licenses, http);
        // Without an injected probe, a visual check run always reports offline so no network call
        // is made.
        _connectionProbe = probe ?? (App.IsVisualCheck ? static () => Task.FromResult(false)
            : () => _online.HasConnectionAsync(_lifetime.Token));
        Title = ChoiceTitle.Text = T("تفعيل البرنامج", "Activate SELVOBEX");
        LicenseDetails.Header = T("تفاصيل الاشتراك", "Subscription details");
        DeviceCodeLabel.Text = T("رقم جهازك", "Your device code");
        DeviceCodeHint.Text = T(
            "أعطِ هذا الرقم للدعم. بعد اعتماد اشتراكك اضغط التحقق من التفعيل. الرقم مرتبط بهذا الجهاز.",
            "Give this code to support. Once your subscription is approved, check activation. The code belongs to this device.");
        VerifyChoiceButton.Content = T("التحقق من التفعيل", "Check activation");
        ContactButton.Content = T("تواصل معنا  ", "Contact us  ") + "0500000000";
        OfflineHint.Text = T("تعذر الوصول لخدمة التفعيل. يمكنك إعادة التحقق بعد الاتصال، أو استخدام التفعيل المحلي.",
            "Activation is unavailable. Check again when connected, or use local activation.");
        ConnectButton.Content = T("توصيل الإنترنت", "Connect to internet");
        LocalChoiceButton.Content = LocalPanel.Header = T("التفعيل بدون إنترنت", "Activate offline");
        LocalHint.Text = T(
            "أرسل المعرّف الكامل للدعم، ثم أدخل كود التفعيل أو اختر ملفه. لا ترسل أي مفتاح خاص.",
            "Send the full device ID to support, then enter the activation code or select its file.");
        CopyDeviceButton.Content = T("نسخ المعرّف", "Copy ID");
        DeviceIdBox.Text = licenses.DeviceId;
        PasteActivationButton.Content = T("لصق الكود", "Paste code");
        ImportLocalActivationButton.Content = T("اختيار ملف التفعيل", "Choose activation file");
        LocalActivateButton.Content = T("حفظ التفعيل", "Save activation");
        ContinueButton.Content = T("متابعة إلى الدخول", "Continue to sign in");
        // The QR carries the same full device ID shown in DeviceIdBox, so it can be scanned
        // instead of copied.
        DeviceQr.Source = QrImage.Create(licenses.DeviceId, 6);
        ShowDeviceCode();
        RefreshLicenseSummary();
        // The first load runs the online path without verifying, so it only registers the device
        // and shows its code.
        Loaded += async (_, _) => await ChooseOnlineAsync(false);
        // _closed is set before cancelling so the catch filters in ChooseOnlineAsync already see
        // it when the cancellation surfaces.
        Closed += (_, _) => { _closed = true; _lifetime.Cancel(); };
    }

    /// <summary>
    /// With verify false it shows a known code or registers to get one; with verify true it also
    /// restores from the server and refreshes the summary first. A call made while busy or closed
    /// returns at once.
    /// </summary>
    internal async Task ChooseOnlineAsync(bool verify)
    {
        if (_busy || _closed) return;
        if (!verify && _online.DeviceCode is not null)
        {
            ShowDeviceCode();
            return;
        }
        _busy = true;
        // Kept disabled for the whole call so Save and Continue cannot act on a licence that
        // restore may still change.
        VerifyChoiceButton.IsEnabled = LocalActivateButton.IsEnabled = ContinueButton.IsEnabled = false;
        try
        {
            // When offline only the offline panel is shown; the finally block still re-enables the
            // buttons.
            if (!await _connectionProbe()) { if (!_closed) OfflinePanel.Visibility = Visibility.Visible; return; }
            // _closed is checked again after each await because the window may have closed while
            // waiting.
            if (_closed) return;
            OfflinePanel.Visibility = Visibility.Collapsed;
            if (verify)
            {
                StatusText.Text = T("جارٍ التحقق من التفعيل…", "Checking activation…");
                var restoreMessage = await _online.RestoreAsync(_lifetime.Token);
                if (_closed) return;
                RefreshLicenseSummary();
                StatusText.Text = restoreMessage;
                // Continue appears here only when restore installed a licence; registration below
                // runs either way.
                if (_online.Installed) ContinueButton.Visibility = Visibility.Visible;
            }
            try
            {
                // A known code skips registration, so after one success it is not repeated for
                // this window.
                if (_online.DeviceCode is null) await _online.RegisterDeviceAsync(_lifetime.Token);
                if (!_closed) ShowDeviceCode();
            }
            catch (OperationCanceledException) when (_closed) { }
            catch (Exception ex)
            {
                if (!_closed)
                {
                    OfflinePanel.Visibility = Visibility.Visible;
                    // During verify, a registration error replaces the restore message only when
                    // nothing was installed and the server reported no expiry, so a successful
                    // restore is not overwritten by an error.
                    if (!verify || (!_online.Installed && !_online.ExpiredOnServer))
                        StatusText.Text = UiLanguage.Pick(ex.Message);
                }
            }
        }
        catch (OperationCanceledException) when (_closed) { }
        catch (Exception ex)
        {
            // Catches probe and restore failures; a cancellation is swallowed only when it comes
            // from closing.
            if (!_closed)
            {
                StatusText.Text = UiLanguage.Pick(ex.Message);
                OfflinePanel.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _busy = false;
            if (!_closed)
                VerifyChoiceButton.IsEnabled = LocalActivateButton.IsEnabled = ContinueButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Click handlers must return void; ChooseOnlineAsync catches its own exceptions.
    /// </summary>
    async void VerifyChoice_Click(object sender, RoutedEventArgs e) => await ChooseOnlineAsync(true);

    void LocalChoice_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Once revealed, the local panel stays visible for the rest of the window's life.
        LocalPanel.Visibility = Visibility.Visible;
        LocalPanel.IsExpanded = true;
    }

    void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets Windows resolve the ms-settings URI to its network settings
            // page.
            Process.Start(new ProcessStartInfo("ms-settings:network") { UseShellExecute = true });
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    void Contact_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var code = _online.DeviceCode;
            // Without a device code the chat message is a general enquiry; with one it carries the
            // formatted code.
            var text = code is null
                ? T("استفسار عن SELVOBEX POS للويندوز", "SELVOBEX POS for Windows enquiry")
                : T("رقم جهاز SELVOBEX للويندوز: ", "SELVOBEX Windows device code: ") + DeviceLinkCode.Format(code);
            // The text is escaped because it may hold Arabic letters and spaces that must travel
            // as one query value.
            Process.Start(new ProcessStartInfo("https://wa.me/966500000000?text=" + Uri.EscapeDataString(text))
            { UseShellExecute = true });
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Builds the window over an open owner, with services from AppServices.Provider and renewal
    /// mode on.
    /// </summary>
    internal static ActivationWindow ForSubscription(ILicenseService licenses, Window owner)
    {
        var window = new ActivationWindow(licenses, AppServices.Provider)
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.ConfigureRenewal();
        return window;
    }

    /// <summary>
    /// Switches the title and Exit wording, and makes closing return to the caller.
    /// </summary>
    internal void ConfigureRenewal()
    {
        _subscription = true;
        Title = T("التفعيل والاشتراك", "Activation and subscription");
        ExitButton.Content = T("إغلاق", "Close");
        RefreshLicenseSummary();
    }

    internal bool NeedsNewActivation
    {
        get
        {
            var result = licenses.GetStatus();
            // Expired and Pending are not listed, so an existing licence in those states returns
            // false.
            return result.License is null || result.Status is
                LicenseStatus.Invalid or LicenseStatus.NotActivated or
                LicenseStatus.Revoked or LicenseStatus.Tampered;
        }
    }

    void ShowDeviceCode()
    {
        var code = _online.DeviceCode;
        // Until a code exists the box keeps its current text.
        if (code is null) return;
        DeviceCodeBox.Text = DeviceLinkCode.Format(code);
    }

    void RefreshLicenseSummary()
    {
        // Status is re-read on every call, so each path shows the current licence.
        var result = licenses.GetStatus();
        LicenseSummaryHost.Content = LicenseSummaryView.Create(result, inherited: false);
        LicenseDetails.Visibility = result.License is not null && result.Status != LicenseStatus.NotActivated
            ? Visibility.Visible : Visibility.Collapsed;
        LicenseStateText.Text = result.Status switch
        {
            LicenseStatus.Valid => T("الاشتراك مفعّل على هذا الجهاز", "Subscription active on this device"),
            LicenseStatus.Expired => T("انتهى الاشتراك — تواصل معنا للتجديد ثم تحقق من التفعيل",
                "Subscription expired — contact us to renew, then check activation"),
            LicenseStatus.Pending => T("الاشتراك محفوظ ويبدأ في الموعد المحدد",
                "The saved subscription starts on its scheduled date"),
            _ => T("التفعيل من الدعم مباشرة باستخدام رقم جهازك",
                "Support activates your subscription using your device code")
        };
        // Continue needs NeedsNewActivation false and IsValid true together.
        ContinueButton.Visibility = !NeedsNewActivation && result.IsValid
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void OpenLogin()
    {
        // As an owned window it returns true to the caller, and in renewal mode it just closes.
        // Otherwise it takes LoginWindow from the service provider and makes it MainWindow before
        // this window closes.
        if (_opened) return;
        if (Owner is not null)
        {
            DialogResult = true;
            return;
        }
        if (_subscription)
        {
            Close();
            return;
        }
        _opened = true;
        var login = services.GetRequiredService<LoginWindow>();
        System.Windows.Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Status is read again here rather than trusting the button's visibility.
        if (!_busy && licenses.GetStatus().IsValid) OpenLogin();
    }

    void CopyDeviceId_Click(object sender, RoutedEventArgs e)
    {
        // Copies the full device ID from DeviceIdBox, which is taken from a different source than
        // the code in DeviceCodeBox.
        Clipboard.SetText(DeviceIdBox.Text);
        StatusText.Text = T("تم نسخ معرّف الجهاز.", "Device ID copied.");
    }

    void PasteActivation_Click(object sender, RoutedEventArgs e)
    {
        // Trims spaces and line breaks picked up when copying; non-text clipboard content leaves
        // the box unchanged.
        if (Clipboard.ContainsText()) ActivationCodeBox.Text = Clipboard.GetText().Trim();
    }

    void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // On success it goes straight to OpenLogin; otherwise the panel stays open with the
        // message.
        var result = licenses.Activate(ActivationCodeBox.Text);
        StatusText.Text = UiLanguage.Pick(result.MessageAr);
        RefreshLicenseSummary();
        if (result.IsValid) OpenLogin();
    }

    void ImportLocalActivation_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dialog = new OpenFileDialog
        {
            Filter = T("ملف التفعيل|*.lic;*.txt|كل الملفات|*.*", "Activation file|*.lic;*.txt|All files|*.*")
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var info = new FileInfo(dialog.FileName);
            // Files over 32 × 1024 = 32,768 bytes are rejected before reading, so choosing the
            // wrong file does not load a large file into the box.
            if (info.Length > 32 * 1024) throw new InvalidDataException(
                T("ملف التفعيل أكبر من الحجم المسموح.", "Activation file is too large."));
            // The content is only placed in the box; saving still needs Save activation.
            ActivationCodeBox.Text = File.ReadAllText(info.FullName).Trim();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Only the standalone startup window shuts the app down; a renewal window, an owned window
        // or a visual check run just closes.
        if (_subscription || Owner is not null || App.IsVisualCheck) Close();
        else System.Windows.Application.Current.Shutdown();
    }
}
