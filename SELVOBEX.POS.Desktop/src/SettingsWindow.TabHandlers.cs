/*
 * Drives several tabs of the settings window. It builds the follow-up device menu on each click
 * and keeps the follow-up status fresh through a timer. It also edits instalment providers, adds
 * data-cleanup buttons that are gated by permissions, shows or hides order-label options and
 * builds a cashier test receipt. The timer is started when the tab loads and stopped when the
 * window closes. selectedInstallmentId is the link between the provider shown in the editor and
 * the next save. The tools panel is rebuilt from empty each time cleanup tools load.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow : Window
{
    private void FollowupButton(object sender, RoutedEventArgs e)
    {
        // A new menu is built on every click, so enabled states such as file existence and
        // permissions reflect the moment it opens.
        var menu = new ContextMenu { PlacementTarget = more };
        var launch = new MenuItem { Header = UiLanguage.T("تشغيل المتابعة مع إقلاع Windows", "Run follow-up from Windows startup") };
        launch.Click += async (_, _) =>
        {
            try
            {
                // Credentials are saved with test set to true before the service change is applied
                // and the status refreshed; a failure at any step only sets the status text.
                await SaveFollowupCredentialsAsync(test: true);
                await WebServiceControl.ApplyAsync(false);
                RefreshFollowupStatus();
            }
            catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); }
        };
        menu.Items.Add(launch);
        var auditItem = new MenuItem { Header = UiLanguage.T("جلسات الجرد الواردة", "Received stock counts") };
        auditItem.Click += (_, _) => ShowFollowupCounts();
        menu.Items.Add(auditItem);
        // Enabled only on a non-remote client whose user holds both permissions; this is checked
        // once, when the menu is built.
        var catalog = new MenuItem { Header = UiLanguage.T("إضافات الأصناف الواردة", "Received catalog additions"), IsEnabled = !CentralClientRuntime.IsRemote && AppServices.Get<ICurrentUser>().HasPermission("web.productsAdd") && AppServices.Get<ICurrentUser>().HasPermission("products.manage") };
        catalog.Click += (_, _) => new RemoteCatalogRequestsWindow { Owner = this }.ShowDialog();
        menu.Items.Add(catalog);
        var revoke = new MenuItem { Header = UiLanguage.T("فصل أجهزة الإدارة المرتبطة", "Unlink manager devices") };
        revoke.Click += async (_, _) =>
        {
            try
            {
                await SaveFollowupCredentialsAsync(test: false);
                // Credentials are saved before the confirmation prompt, so they stay saved even
                // when the user answers No.
                if (MessageBox.Show(this, UiLanguage.T("فصل أجهزة الإدارة؟ ستبقى التقارير محفوظة ويمكن إعادة الربط لاحقًا.", "Unlink manager devices? Saved reports remain available after a new authorized pairing."), "SELVOBEX متابعة", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                // If no follow-up configuration can be read, the thrown InvalidOperationException
                // ends the handler and its message goes to the status text.
                var configuration = SELVOBEX.WebManager.Followup.FollowupFiles.Read(AppPaths.Root) ?? throw new InvalidOperationException();
                await new SELVOBEX.WebManager.Followup.FollowupClient(FollowupRuntime.Http).RevokeAsync(configuration, CancellationToken.None);
                status.Text = UiLanguage.T("فُصلت أجهزة الإدارة.", "Manager devices were unlinked.");
            }
            catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); }
        };
        menu.Items.Add(revoke);
        var refresh = new MenuItem { Header = UiLanguage.T("تحديث حالة الخدمة", "Refresh service status") };
        refresh.Click += (_, _) => RefreshFollowupStatus();
        menu.Items.Add(refresh);
        menu.IsOpen = true;
        menu.Items.Add(new Separator());
        // Export is enabled only when the configuration file exists and import only when it does
        // not, so exactly one of the two is enabled when the menu opens.
        var recoveryExport = new MenuItem { Header = UiLanguage.T("حفظ نسخة استعادة الربط", "Save pairing recovery"), IsEnabled = File.Exists(SELVOBEX.WebManager.Followup.FollowupFiles.ConfigurationPath(AppPaths.Root)) };
        recoveryExport.Click += async (_, _) =>
        {
            try { await SaveFollowupCredentialsAsync(test: false); ExportFollowupRecovery(); }
            catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); }
        };
        menu.Items.Add(recoveryExport);
        var recoveryImport = new MenuItem { Header = UiLanguage.T("استعادة الربط على الجهاز البديل", "Restore replacement device pairing"), IsEnabled = !File.Exists(SELVOBEX.WebManager.Followup.FollowupFiles.ConfigurationPath(AppPaths.Root)) };
        recoveryImport.Click += async (_, _) =>
        {
            // Credentials are saved before the recovery import and the status is refreshed
            // afterwards so the window shows the restored pairing.
            try { await SaveFollowupCredentialsAsync(test: false); ImportFollowupRecovery(); RefreshFollowupStatus(); }
            catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); }
        };
        menu.Items.Add(recoveryImport);
    }

    private void FollowupStatusTick(object sender, EventArgs eventArgs)
    {
        // Ticks do nothing unless the follow-up tab is selected and the window is visible.
        if (page.IsSelected && IsVisible) RefreshFollowupStatus();
    }

    private void FollowupLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // Refreshing immediately means the status does not wait for the first tick.
        RefreshFollowupStatus();
        statusTimer.Start();
    }

    private void FollowupClosed(object sender, EventArgs eventArgs)
        => statusTimer.Stop();

    /// <summary>
    /// Reloads providers for the actor and reselects the one with id select; when select is null or
    /// missing from the list, FirstOrDefault yields null and nothing is selected.
    /// </summary>
    private async Task ReloadInstallments(Guid actor, Guid? select = null)
    {
        var providers = await _installments.ProvidersAsync(actor);
        installmentList.ItemsSource = providers;
        installmentList.SelectedItem = providers.FirstOrDefault(x => x.Id == select);
    }

    private void InstallmentSelect(object sender, SelectionChangedEventArgs eventArgs)
        => ShowInstallment(installmentList.SelectedItem as InstallmentProviderView);

    private void InstallmentNew(object sender, RoutedEventArgs eventArgs)
    {
        // Clearing the selection and the editor sets selectedInstallmentId to null, so the next
        // save passes no id.
        installmentList.SelectedItem = null;
        ShowInstallment(null);
        instName.Focus();
    }

    private async void InstallmentRefresh(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // Returns silently when there is no signed-in user id or the user lacks
            // installments.manage.
            if (_currentUser.UserId is not { } actor || !_currentUser.HasPermission("installments.manage")) return;
            await ReloadInstallments(actor, null);
        }
        catch (Exception exception) { installmentStatus.Text = UiLanguage.Pick(exception.Message); }
    }

    private void ShowInstallment(InstallmentProviderView? provider)
    {
        selectedInstallmentId = provider?.Id;
        instName.Text = provider?.Name ?? "";
        // Rates show up to four decimals in invariant culture, e.g. 0.0275 gives "0.0275" and 1.5
        // gives "1.5"; the fixed fee always shows two decimals, e.g. 5 gives "5.00".
        instRate.Text = (provider?.FeeRate ?? 0m).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        instFee.Text = (provider?.FixedFee ?? 0m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        instEnabled.IsChecked = provider?.Enabled ?? false;
    }

    private async void InstallmentSave(object sender, RoutedEventArgs eventArgs)
    {
        // Without a user id the save is skipped and the button is left untouched.
        if (_currentUser.UserId is not { } actor) return;
        // Disabled while awaiting so a second click cannot start another save; the finally block
        // re-enables it even on failure.
        saveInstallment.IsEnabled = false;
        try
        {
            // Rate and fee are both read through InstallmentGrid.Money; the returned id is used to
            // reselect the saved provider after the reload.
            var id = await _installments.SaveProviderAsync(new InstallmentProviderInput(selectedInstallmentId, instName.Text, instEnabled.IsChecked == true, InstallmentGrid.Money(instRate.Text), InstallmentGrid.Money(instFee.Text)), actor);
            await ReloadInstallments(actor, id);
            installmentStatus.Text = UiLanguage.T("حُفظ إعداد المزود.", "Provider settings saved.");
        }
        catch (Exception exception) { installmentStatus.Text = UiLanguage.Pick(exception.Message); }
        finally { saveInstallment.IsEnabled = true; }
    }

    private async Task DataToolsAsync()
    {
        try
        {
            var cleanup = AppServices.Get<IDataCleanupService>();
            // Clearing first keeps repeated loads from adding duplicate buttons.
            tools.Children.Clear();
            await Cleanup("حذف أصناف غير مرتبطة", "Remove unlinked items", "products.delete", "products.view", CleanupUnusedItems, cleanup);
            await Cleanup("حذف فاتورة بيع تجريبية", "Remove a trial sale", "sales.delete", "sales.history.view", CleanupSale, cleanup);
            await Cleanup("حذف فاتورة شراء تجريبية", "Remove a trial purchase", "purchases.delete", "purchases.view", CleanupPurchase, cleanup);
            // The panel shows only if at least one button was added; any exception hides it and is
            // logged rather than shown.
            tools.Visibility = tools.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception exception) { tools.Visibility = Visibility.Collapsed; App.Log(exception); }
    }

    private async void DataToolsLoaded(object sender, RoutedEventArgs eventArgs)
        => await DataToolsAsync();

    private async Task Cleanup(string text, string english, string permission, string view, Action action, IDataCleanupService cleanup)
    {
        // A button is added only when the user holds the view permission and the service reports
        // the delete permission available.
        if (!_currentUser.HasPermission(view) || !await cleanup.AvailableAsync(permission)) return;
        var button = new Button { Content = Tr(text, english) };
        tools.Children.Add(button);
        button.Click += async (_, _) =>
        {
            try
            {
                // Availability is checked again on every click because it can change after
                // loading; if it is now unavailable, the whole panel is hidden and the reason is
                // shown in a message box.
                if (!await cleanup.AvailableAsync(permission))
                {
                    tools.Visibility = Visibility.Collapsed;
                    throw new UnauthorizedAccessException(Tr("الحذف غير متاح بالترخيص أو الصلاحيات أو بسبب السجل الضريبي.", "Cleanup is blocked by entitlement, permissions or fiscal history."));
                }
                action();
            }
            catch (Exception exception) { MessageBox.Show(this, UiLanguage.Pick(exception.Message)); }
        };
    }

    private void OrderLabelDefaultChanged(object sender, RoutedEventArgs eventArgs)
        => OrderLabelOptions.Visibility = Visibility.Visible;

    private void OrderLabelDefaultCleared(object sender, RoutedEventArgs eventArgs)
        => OrderLabelOptions.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Adds a block with a semibold heading above a grid of the given check boxes to groups.
    /// </summary>
    private void ListLabels(StackPanel groups, string label, string english, params CheckBox[] controls)
    {
        var group = new StackPanel { Margin = new System.Windows.Thickness(0, 2, 0, 5) };
        group.Children.Add(new TextBlock { Text = UiLanguage.T(label, english), FontWeight = System.Windows.FontWeights.SemiBold });
        group.Children.Add(OptionGrid(controls));
        groups.Children.Add(group);
    }

    private async Task<(FlowDocument Document, PrinterRoute Route)> TestReceiptDocumentAsync()
    {
        // Unsaved printer changes take priority through the pending invoice route; otherwise the
        // saved routes are loaded and exactly one must have the cashier role, since Single throws
        // on none or several.
        var route = _printers.HasChanges ? _printers.InvoiceRoute() : (await PrinterRoutes.LoadAsync(_appSettings)).Single(x => x.Role == "cashier");
        var template = route.Template;
        var paper = route.Paper;
        // An A4 template forces A4 paper whatever paper the route names.
        if (ReceiptDesigns.IsA4(template)) paper = "A4";
        // The with expression takes the current print options and overrides only paper size and
        // template.
        var options = (await CurrentPrintOptionsAsync()) with { PaperSize = paper, Template = template };
        var receipt = await ReceiptPreview.FromSettingsAsync(_appSettings, options);
        // The layout is decoded from the route using the normalized template; the route is
        // returned alongside the document so the caller has its printer settings.
        return (ReceiptPrinter.Create(receipt, options, route.Language, false, ReceiptLayoutSettings.Decode(route.Layout, AndroidReceipt.Normalize(template)), false, null, null), route);
    }
}
