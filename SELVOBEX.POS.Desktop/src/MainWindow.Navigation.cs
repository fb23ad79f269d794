/*
 * Opens the dashboard or a panel window for products, customers or suppliers when a side-menu
 * button is clicked, and adds two optional side-menu buttons after checking the current user and
 * stored data. Navigate reads the route from the clicked button's Tag and resets the dashboard
 * view before any panel opens. Each creator builds its button once, inserts it into the StoreGroup
 * panel, reorganizes the navigation and keeps the caption in step with UiLanguage.Changed until
 * the window closes.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Purchases;
using SELVOBEX.POS.Application.Finance;
using Microsoft.Win32;
using QRCoder;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Infrastructure.Security;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Desktop;

public partial class MainWindow
{
    private async void Navigate(object sender, RoutedEventArgs e)
    {
        // A sender that is not a Button, or has no Tag, falls back to the dashboard route; an
        // unknown tag only resets the panel and title.
        var route = (sender as Button)?.Tag?.ToString() ?? "dashboard";
        DashboardPanel.Visibility = Visibility.Visible;
        PageTitle.Text = UiLanguage.T("الرئيسية", "Dashboard");
        if (route == "dashboard")
        {
            // _panelHost may be null when no panel window has been opened yet, so the close is
            // skipped.
            _panelHost?.Close();
            await LoadDashboardAsync();
        }
        else if (route == "products")
            await ShowPanelWindowAsync(ProductsPanel, "ProductsWindow", UiLanguage.T("الأصناف", "Products"), LoadProductsAsync);
        else if (route is "customers" or "suppliers")
        {
            // The mode is stored in a field before UpdatePartnerButtons runs, so the buttons
            // reflect customers or suppliers.
            _partnerMode = route;
            UpdatePartnerButtons();
            await ShowPanelWindowAsync(PartnersPanel, "PartnersWindow", route == "customers" ? UiLanguage.T("العملاء", "Customers") : UiLanguage.T("الموردون", "Suppliers"), LoadPartnersAsync);
        }
    }

    private async Task CreateExpiryNavAsync()
    {
        try
        {
            // The null check means repeated calls add the button at most once; the setting is read
            // with false passed as its default.
            if (_expiryNav == null && StockExpiry.CanView(_currentUser) && await UiSettings.Flag(AppServices.Get<IApplicationSettingsService>(), "Inventory.TrackExpiry", false))
            {
                _expiryNav = new Button { Name = "ExpiryNav", Style = (Style)FindResource("SideButton"), Content = UiLanguage.T("قرب انتهاء الصلاحية", "Near expiry") };
                UiStyle.SetIcon(_expiryNav, "calendar");
                UiAccess.SetPermission(_expiryNav, "products.view|products.manage|purchases.manage");
                _expiryNav.Click += async (_, _) => await ShowPanelWindowAsync(ExpiryPanel, "ExpiryWindow", UiLanguage.T("قرب انتهاء الصلاحية", "Near expiry"), LoadExpiryAsync);
                var navChildren = ((Panel)StoreGroup.Content).Children;
                // Math.Min keeps the index valid in a short panel: with two children the button is
                // appended at index 2.
                navChildren.Insert(Math.Min(3, navChildren.Count), _expiryNav);
                OrganizeNavigation();
                // The count is refreshed on every activation; this handler is attached only once
                // because of the null check above.
                Activated += async (_, _) => await CountExpiryAsync(false);
                Action onLanguageChanged = () =>
                {
                    _expiryNav.Content = UiLanguage.T("قرب انتهاء الصلاحية", "Near expiry");
                    MarkNavigationGroupKeys();
                    ApplyFilter(true);
                };
                UiLanguage.Changed += onLanguageChanged;
                // Removing the handler on close stops the closed window from reacting to later
                // language changes.
                Closed += (_, _) => UiLanguage.Changed -= onLanguageChanged;
                await CountExpiryAsync(true);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private async Task CreateFitmentNavAsync()
    {
        try
        {
            // The button appears only when the fitment service reports at least one record.
            if (_fitmentNav == null && FitmentSearchWindow.Allowed(_currentUser) && await AppServices.Get<IFitmentService>().AnyAsync())
            {
                _fitmentNav = new Button { Name = "FitmentNav", Style = (Style)FindResource("SideButton"), Content = UiLanguage.T("بحث قطع الغيار بالسيارة", "Find parts by vehicle") };
                UiStyle.SetIcon(_fitmentNav, "search");
                UiAccess.SetPermission(_fitmentNav, "products.view|products.manage|sales.create");
                // The search window opens modally, owned by this window, with null passed to it.
                _fitmentNav.Click += (_, _) => new FitmentSearchWindow(null) { Owner = this }.ShowDialog();
                var navChildren = ((Panel)StoreGroup.Content).Children;
                // With fewer than two children the button is appended at the end instead.
                navChildren.Insert(Math.Min(2, navChildren.Count), _fitmentNav);
                OrganizeNavigation();
                Action onLanguageChanged = () =>
                {
                    _fitmentNav.Content = UiLanguage.T("بحث قطع الغيار بالسيارة", "Find parts by vehicle");
                    MarkNavigationGroupKeys();
                    ApplyFilter(true);
                };
                UiLanguage.Changed += onLanguageChanged;
                Closed += (_, _) => UiLanguage.Changed -= onLanguageChanged;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
}
