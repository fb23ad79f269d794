/*
 * Drives the till's licence-dependent presentation. TrialPresentation reads the licence status and
 * a trial sales count, and uses them in three ways: it fills a status button on main and POS
 * windows, it shows at most one renewal reminder per reminder key, and it supplies the permission
 * filter that the current user consults. UiAccess hides buttons and tab items whose attached
 * Permission or TaxFeature the user or licence does not allow; this runs when each button loads,
 * or when Apply walks a tree. UiLanguage holds the Arabic/English choice, fills application
 * resources from a bundled translation table and notifies listeners through Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Infrastructure.Security;

namespace SELVOBEX.POS.Desktop;

static class TrialPresentation
{
    /// <summary>
    /// Guards the class-handler registration, so repeated Install calls refresh state but never add
    /// a second Loaded handler.
    /// </summary>
    static bool _installed;
    /// <summary>
    /// Trial sales counted by the last Refresh; it stays 0 until Refresh runs and is forced to 0 on
    /// a remote cashier.
    /// </summary>
    internal static long Used { get; private set; }
    /// <summary>
    /// Queries the licence service on every access, so each property below reflects the current
    /// status rather than a cached one.
    /// </summary>
    internal static LicenseValidationResult Status => AppServices.Get<ILicenseService>().GetStatus();
    internal static bool IsTrial => Status.Status == LicenseStatus.Trial;
    internal static bool Settlement => Status.Settlement;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true when the licence is neither valid nor
    /// in settlement, or when a trial has reached 100 sales; a trial with Used at 100 is read-only
    /// whatever IsValid says.
    /// </summary>
    internal static bool ReadOnly => !Status.IsValid && !Status.Settlement || (IsTrial && Used >= 100);
    internal static bool TaxAllowed => SubscriptionTerms.HasTax(Status);
    internal static void Refresh()
    {
        // A remote cashier's sales history lives on the primary, so no local counter is read here.
        if (CentralClientRuntime.IsRemote)
        {
            Used = 0;
            foreach (Window window in System.Windows.Application.Current.Windows.Cast<Window>().Where(x => x is MainWindow or PosWindow))
                UpdateBanner(window);
            return;
        }
        var db = AppServices.Get<PosDbContext>();
        // Takes the larger of the stored trial sequence and the count of all invoices, including
        // query-filtered rows, so removing or hiding invoices cannot drop the count below the
        // sequence; a missing sequence row contributes 0, while two rows with that name make
        // SingleOrDefault throw.
        Used = Math.Max(db.DocumentSequences.AsNoTracking().Where(x => x.Name == "CommercialTrialSales").Select(x => x.CurrentValue).SingleOrDefault(), db.SalesInvoices.IgnoreQueryFilters().LongCount());
        foreach (Window window in System.Windows.Application.Current.Windows.Cast<Window>().Where(x => x is MainWindow or PosWindow)) UpdateBanner(window);
    }
    static void UpdateBanner(Window window)
    {
        // Windows without a Button named TrialStatusButton are left untouched.
        if (window.FindName("TrialStatusButton") is not Button button) return;
        var notice = AppServices.Get<ILicenseService>().Notice();
        // The cases are tried in order, so trial outranks archived, settlement, grace and
        // reminder; a plain valid licence with no notice gets null and the button collapses. With
        // Used at 30 the English text reads "70/100 left · Activate", and past 100 Math.Max holds
        // the remainder at 0.
        string? text = IsTrial ? UiLanguage.T($"متبقي {Math.Max(0, 100 - Used)}/{100} · تفعيل", $"{Math.Max(0, 100 - Used)}/{100} left · Activate")
            : Status.Status == LicenseStatus.Archived ? UiLanguage.T("منشأة مؤرشفة · التقارير والتسويات السابقة", "Archived company · reports and prior settlements")
            : Settlement ? UiLanguage.T("انتهى الاشتراك · البيع متوقف · تجديد", "Subscription ended · sales stopped · Renew")
            : notice.Stage == LicenseStage.Grace ? UiLanguage.T($"مهلة سماح {notice.DaysLeft} يوم · تجديد", $"Grace {notice.DaysLeft} days · Renew")
            : notice.Stage == LicenseStage.RenewalReminder ? UiLanguage.T($"ينتهي الاشتراك خلال {notice.DaysLeft} يوم · تجديد", $"Subscription ends in {notice.DaysLeft} days · Renew")
            : Status.Status == LicenseStatus.Valid ? null : UiLanguage.T("تجديد الاشتراك", "Renew subscription");
        button.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible; button.Content = text;
        // The tooltip appears only in settlement and is cleared in every other state.
        button.ToolTip = Settlement ? UiLanguage.T("التقارير والأرشيف والمرتجعات وتحصيل الآجل وإقفال المناوبات وإرسال الفواتير السابقة مستمرة. تواصل مع الدعم للتجديد.", "Reports, archive, refunds, credit collection, shifts and sending earlier invoices continue. Contact support to renew.") : null;
    }
    // One acknowledgement per run and at most one per reminder period.
    static readonly HashSet<string> ReminderKeysThisLaunch = new(StringComparer.Ordinal);
    internal static void ShowReminder(Window owner)
    {
        // Visual-check runs never show the dialog or touch the stamp file.
        if (App.IsVisualCheck) return;
        var notice = AppServices.Get<ILicenseService>().Notice();
        if (notice.Stage is not (LicenseStage.RenewalReminder or LicenseStage.Grace)) return;
        // Key ties the reminder to the notice and expiry, so a stored stamp with a different key
        // is treated as never shown and a new period starts fresh.
        var key = SubscriptionReminderSchedule.Key(notice, Status.License?.ExpiresAtUtc);
        if (ReminderKeysThisLaunch.Contains(key)) return;
        var path = Path.Combine(BackupManager.Root, "prefs", "license-reminder.json");
        ReminderStamp? last = null;
        // A missing, unreadable or malformed stamp file leaves last as null, the same as never
        // shown.
        try { if (File.Exists(path)) last = JsonSerializer.Deserialize<ReminderStamp>(File.ReadAllText(path)); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (JsonException) { }
        var now = DateTime.UtcNow;
        // The last-shown time is passed only when the stored key matches the current one.
        if (!SubscriptionReminderSchedule.ShouldShow(notice, now, last?.Key == key ? last.LastShownUtc : null)) return;
        // Falls back to any visible main or POS window when the owner is hidden; with none visible
        // the reminder is skipped and the key is not recorded.
        var window = owner.IsVisible ? owner : System.Windows.Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x.IsVisible && x is MainWindow or PosWindow);
        if (window == null) return;
        // Recorded before the dialog, so it cannot repeat in this run even if writing the stamp
        // below fails.
        ReminderKeysThisLaunch.Add(key);
        string text = notice.Stage == LicenseStage.Grace
            ? UiLanguage.T($"انتهى الاشتراك. بدأت مهلة سماح واحدة مدتها 3 أيام (متبقي {notice.DaysLeft} يوم)، وبعدها يتوقف البيع الجديد. تواصل مع الدعم للتجديد: {"0500000000"}",
                $"Subscription ended. A single 3-day grace started ({notice.DaysLeft} days left); new sales stop after it. Contact support to renew: {"0500000000"}")
            : UiLanguage.T($"ينتهي اشتراكك خلال {notice.DaysLeft} يوم. تواصل مع الدعم للتجديد: {"0500000000"}",
                $"Your subscription ends in {notice.DaysLeft} days. Contact support to renew: {"0500000000"}");
        MessageBox.Show(window, text, UiLanguage.T("تذكير الاشتراك", "Subscription reminder"), MessageBoxButton.OK, MessageBoxImage.Information);
        // The stamp is written only after the user closes the dialog; write failures are
        // swallowed, leaving the schedule to judge the next launch without it.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(path, JsonSerializer.SerializeToUtf8Bytes(new ReminderStamp(key, now))); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Shape persisted in license-reminder.json.
    /// </summary>
    sealed record ReminderStamp(string Key, DateTime LastShownUtc);
    internal static void Install()
    {
        // Refreshing first means the filter attached next sees the current count and status.
        Refresh();
        // The filter is attached only when the current user is the concrete CurrentUser type.
        if (AppServices.Get<ICurrentUser>() is CurrentUser user) user.PermissionFilter = Allowed;
        if (_installed) return; _installed = true;
        // handledEventsToo is true, so the banner updates even when a window's Loaded event was
        // already marked handled.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => { if (s is MainWindow or PosWindow) UpdateBanner((Window)s); }), true);
    }
    static bool Allowed(string code)
    {
        // Checked first: read-only allows only viewing codes, ahead of settlement and trial.
        if (ReadOnly) return code is "dashboard.view" or "purchases.view" or "products.view" or "sales.history.view" or "finance.aging.view" or "reports.view" or "finance.bank.view" or "finance.period.view";
        // Settlement keeps viewing plus after-sale work such as reprints, returns, shifts and
        // vouchers, but not sales.create.
        if (Settlement) return code is "dashboard.view" or "purchases.view" or "products.view" or "sales.reprint" or "shifts.manage" or "sales.history.view" or "finance.aging.view" or "sales.print" or "sales.return" or "reports.view" or "vouchers.create" or "settings.manage" or "accounts.manage" or "customers.manage" or "finance.bank.view" or "finance.period.view";
        // A licence that is neither read-only, in settlement nor trial allows every code.
        if (!IsTrial) return true;
        // Trial allows this fixed list; any code not named here, such as purchases.view, is
        // refused.
        return code is "accounts.manage" or "vouchers.create" or "products.manage" or "settings.manage" or "transfers.create" or "customers.manage" or "sales.outOfStock" or "pos.searchVisibility" or
            "dashboard.view" or "sales.discount" or "sales.quickPay" or "products.view" or "sales.reprint" or "shifts.manage" or "categories.manage" or "sales.changePrice" or "sales.create" or
            "reports.view" or "sales.print" or "sales.history.view" or "ui.keyboardConfirm" or "sales.paymentResult";
    }
    internal static void UpdateLicense(Window owner)
    {
        // A remote cashier cannot open activation and is only told to renew on the primary.
        if (CentralClientRuntime.IsRemote)
        {
            MessageBox.Show(owner, UiLanguage.T("اشتراك هذا الكاشير تابع للجهاز الرئيسي. جدّد أو عدّل المميزات على الرئيسي؛ يأخذ الكاشير التحديث عند الاتصال وتسجيل الدخول.", "This cashier uses the primary's subscription. Renew or change features on the primary; the cashier receives them when it connects and signs in."));
            return;
        }
        ActivationWindow.ForSubscription(AppServices.Get<ILicenseService>(), owner).ShowDialog();
        // Runs however the dialog closed, so the banner reflects any change made inside it.
        Refresh();
        if (Status.Status == LicenseStatus.Valid)
            MessageBox.Show(owner, UiLanguage.T("تم تفعيل الاشتراك. أغلق البرنامج وافتحه لتحديث جميع الشاشات.", "Subscription activated. Restart the application to refresh all screens."));
    }
    internal static void OpenReadOnly()
    {
        Refresh();
        if (!ReadOnly) return;
        // Does nothing when the archive is already the main window, so repeated calls do not stack
        // archives.
        var app = System.Windows.Application.Current; if (app.MainWindow is TrialArchiveWindow) return;
        // Windows are captured before the archive is created so it is not closed with them, and it
        // becomes MainWindow before the old ones close.
        var old = app.Windows.Cast<Window>().ToArray(); var archive = new TrialArchiveWindow(); app.MainWindow = archive; archive.Show(); foreach (var window in old) window.Close();
    }
}
public static class UiAccess
{
    /// <summary>
    /// Attached properties read by ApplyElement; the defaults false and empty string mean no
    /// restriction.
    /// </summary>
    public static readonly DependencyProperty TaxFeatureProperty = DependencyProperty.RegisterAttached("TaxFeature", typeof(bool), typeof(UiAccess), new PropertyMetadata(false));
    public static readonly DependencyProperty PermissionProperty = DependencyProperty.RegisterAttached("Permission", typeof(string), typeof(UiAccess), new PropertyMetadata(""));
    public static readonly DependencyProperty KeyboardApprovalProperty = DependencyProperty.RegisterAttached("KeyboardApproval", typeof(bool), typeof(UiAccess), new PropertyMetadata(false));
    public static bool GetTaxFeature(DependencyObject target) => (bool)target.GetValue(TaxFeatureProperty);
    public static void SetTaxFeature(DependencyObject target, bool value) => target.SetValue(TaxFeatureProperty, value);
    public static string GetPermission(DependencyObject target) => (string)target.GetValue(PermissionProperty);
    public static void SetPermission(DependencyObject target, string value) => target.SetValue(PermissionProperty, value);
    public static bool GetKeyboardApproval(DependencyObject target) => (bool)target.GetValue(KeyboardApprovalProperty);
    public static void SetKeyboardApproval(DependencyObject target, bool value) => target.SetValue(KeyboardApprovalProperty, value);
    internal static void Install()
    {
        // Only Button loads trigger this; other elements, such as tab items, are handled only when
        // Apply walks a tree.
        EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is FrameworkElement element) ApplyElement(element);
        }), true);
    }
    static void ApplyElement(FrameworkElement element)
    {
        // The tax check comes first and returns, so a tax element is hidden whatever its
        // permission. Elements are only ever hidden here, never made visible again.
        if (GetTaxFeature(element) && !TrialPresentation.TaxAllowed) { element.Visibility = Visibility.Collapsed; element.IsEnabled = false; return; }
        var permission = GetPermission(element);
        if (permission.Length == 0) return;
        if (!Allowed(AppServices.Get<ICurrentUser>(), permission)) { element.Visibility = Visibility.Collapsed; element.IsEnabled = false; }
    }
    internal static void Apply(DependencyObject root)
    {
        if (root is FrameworkElement element) ApplyElement(element);
        // Recurses depth-first through visual children; tab items that are not in the visual tree
        // are covered below.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) Apply(VisualTreeHelper.GetChild(root, i));
        if (root is TabControl tabs)
        {
            foreach (var item in tabs.Items.OfType<TabItem>()) ApplyElement(item);
            // If the selected tab was hidden, it selects the first visible tab, or null when none
            // remain.
            if (tabs.SelectedItem is TabItem selected && selected.Visibility != Visibility.Visible) tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(x => x.Visibility == Visibility.Visible);
        }
    }
    internal static bool Allowed(ICurrentUser user, string code)
        => code.Split('|', System.StringSplitOptions.RemoveEmptyEntries).Any(group => group.Split('&').All(user.HasPermission));
}
static class UiLanguage
{
    internal static bool English { get; private set; }
    internal static event Action? Changed;
    /// <summary>
    /// Falls back to Arabic whenever the English name is blank.
    /// </summary>
    internal static string Name(string ar, string en) => string.IsNullOrWhiteSpace(en) || !English ? ar : en;
    /// <summary>
    /// Records every pair it is asked for with UiRelocalizer, whichever language is active.
    /// </summary>
    internal static string T(string ar, string en) { UiRelocalizer.Remember(ar, en); return English ? en : ar; }
    internal static string Pick(string bilingual)
    {
        var i = bilingual.IndexOf(" / ", System.StringComparison.Ordinal);
        // For "A / B", English returns "B" and Arabic returns "A"; without the separator the whole
        // string is returned.
        return i < 0 ? bilingual : English ? bilingual[(i + 3)..] : bilingual[..i];
    }
    /// <summary>The language of a printed sample or document.</summary>
    internal enum Mode { Arabic, English, Bilingual }
    internal static System.Windows.FlowDirection Direction => English ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft;
    /// <summary>Caption of order and batch-operation messages.</summary>
    internal static string Orders => T("العمليات", "Operations");
    /// <summary>The localized text, or the original one when no translation is given.</summary>
    internal static string Format(string original, string localized) => string.IsNullOrWhiteSpace(localized) ? original : localized;
    /// <summary>The message of an error in the current language ("Arabic / English" messages are split).</summary>
    internal static string Error(Exception exception) => Pick(exception.Message);
    /// <summary>Switches between Arabic and English and saves the choice; false when the switch failed.</summary>
    internal static bool Toggle()
    {
        try { Apply(!English, save: true); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Pick(exception.Message), T("تنبيه", "Notice"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
    /// <summary>Translates the texts of a tree built before the current language was chosen.</summary>
    internal static void Apply(DependencyObject root) => UiRelocalizer.Apply(root);
    internal static void Initialize()
    {
        bool english = false;
        var path = Path.Combine(BackupManager.Root, "ui-language.txt");
        // Any read failure below leaves Arabic as the default.
        try
        {
            // A saved choice overrides the installer setting, and any saved content other than
            // "en" means Arabic.
            if (File.Exists(path)) english = File.ReadAllText(path).Trim() == "en";
            else
            {
                var install = Path.Combine(AppContext.BaseDirectory, "install-language.ini");
                if (File.Exists(install)) english = File.ReadAllLines(install).Any(x => x.Trim().Equals("Language=english", System.StringComparison.OrdinalIgnoreCase));
            }
        }
        catch { }
        // save is false, so startup never rewrites the preference file.
        Apply(english, false);
    }
    internal static void Apply(bool english, bool save = true)
    {
        System.Windows.Application.Current.Resources["Backup.FullHint"] = english
            ? "Full backup includes the database, product/category images, business logo, language, font and POS layout. Database-only restores do not restore images. Activation stays on this computer."
            : "النسخة الكاملة تشمل قاعدة البيانات وصور الأصناف والأقسام وشعار المنشأة واللغة والخط وترتيب شاشة البيع. استعادة ملف قاعدة فقط لا تعيد الصور. يبقى التفعيل على هذا الجهاز.";
        English = english;
        System.Windows.Application.Current.Resources["Money.Font"] = MoneyTypography.Font;
        var app = System.Windows.Application.Current;
        // The null-forgiving operator means a missing translation resource throws here instead of
        // yielding an empty table.
        using var data = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/SELVOBEX;component/Assets/ui-translations.json"))!.Stream;
        foreach (var item in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(data)!)
        {
            // Each entry must hold the chosen language's key, or the indexer throws
            // KeyNotFoundException.
            app.Resources[item.Key] = item.Value[english ? "en" : "ar"];
            if (item.Value.TryGetValue("ar", out var ar) && item.Value.TryGetValue("en", out var e)) UiRelocalizer.Remember(ar, e);
        }
        app.Resources["Pos.SplitterAlignment"] = english ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        app.Resources["Ui.Flow"] = english ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft;
        BusinessPeriod.UseGregorianCulture(english ? "en-US" : "ar-SA");   // report/receipt dates
        // The choice is persisted only when save is true.
        if (save) { Directory.CreateDirectory(BackupManager.Root); File.WriteAllText(Path.Combine(BackupManager.Root, "ui-language.txt"), english ? "en" : "ar"); }
        // Raised last, after every resource and the date culture have been updated.
        Changed?.Invoke();
    }
}
