/*
 * Defines the helper types that back the main window's panels: small display records, a converter
 * that shows a product's purchase price, and handler objects that hold their own controls and the
 * owning window and supply the event methods those panels are wired to. Each handler class has
 * public fields that must be set before its methods run; most methods read or change the owner's
 * members. Language and gesture changes reach the handlers through events, and their Detach
 * methods remove those subscriptions. Clock and pulse handlers also stop their timer or cancel
 * pending work when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

public partial class MainWindow
{
    internal sealed partial record DashboardAccountView
    {
        /// <summary>
        /// Init-only properties over backing fields, so a view is fixed once built and record
        /// equality compares those fields.
        /// </summary>
        public string Name { get => _name; init => _name = value; }
        public decimal Balance { get => _balance; init => _balance = value; }
        public string Number { get => _number; init => _number = value; }
        public string Detail { get => _detail; init => _detail = value; }
        internal AccountType Type { get => _type; init => _type = value; }
        // The backing fields start from the positional parameters, so the properties above
        // replace the generated ones without losing the values passed in.
        private string _name = Name;
        private decimal _balance = Balance;
        private string _number = Number;
        private string _detail = Detail;
        private AccountType _type;
    }

    /// <summary>
    /// Id is nullable, so one choice can stand for no category.
    /// </summary>
    private sealed record CategoryChoice(Guid? Id, string Name);
    private sealed record ProductKindChoice(string Id, string Name);

    /// <summary>Shows a product's purchase price, or a dash when it has none.</summary>
    private sealed class PurchasePriceDisplay : IValueConverter
    {
        private readonly Func<Guid, decimal?> _price;
        public PurchasePriceDisplay(Func<Guid, decimal?> price) => _price = price;
        /// <summary>
        /// Anything other than a Guid, or a Guid with no price, shows the dash; a price of 12.5
        /// shows as "12.50" under an English culture, with the culture's separators.
        /// </summary>
        public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
            => value is Guid id && _price(id) is { } price
                ? price.ToString("N2", culture)
                : "—";
        /// <summary>
        /// Binding.DoNothing leaves the source untouched, so the column is display-only.
        /// </summary>
        public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// owner and services must be set before any handler is attached, because every method
    /// dereferences them without checks.
    /// </summary>
    private sealed class PanelHandlers
    {
        public MainWindow owner;
        public IServiceProvider services;

        public PanelHandlers() { }

        /// <summary>
        /// Runs as async void because it is an event handler, so every failure is caught here and
        /// shown in a message box instead of escaping.
        /// </summary>
        internal async void DeleteSelectedProduct(object a, RoutedEventArgs b)
        {
            ProductListItem p = owner.ProductsGrid.SelectedItem as ProductListItem;
            if (p == null) return;
            string reason = CleanupConfirmation.Reason(owner.PanelOwner, p.NameAr);
            // A null reason means the user cancelled the confirmation, so nothing is deleted.
            if (reason == null) return;
            // Disabling the button while the delete and reload are in flight blocks a second
            // delete of the same row; finally re-enables it even when the service throws.
            owner._deleteProduct.IsEnabled = false;
            try
            {
                await services.GetRequiredService<SELVOBEX.POS.Application.Catalog.IDataCleanupService>().DeleteProductAsync(p.Id, reason);
                // Reloading after the delete makes the grid drop the removed product.
                await owner.LoadProductsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner.PanelOwner, UiLanguage.Pick(ex.Message));
            }
            finally
            {
                owner._deleteProduct.IsEnabled = true;
            }
        }

        internal void ToggleRowSelection(object sender, MouseButtonEventArgs e)
        {
            // Finds the grid row that contains the clicked element; a click outside any row yields
            // null and is ignored.
            DataGridRow r = ItemsControl.ContainerFromElement(owner.ProductsGrid, (DependencyObject)sender) as DataGridRow;
            if (r != null)
            {
                r.IsSelected = !r.IsSelected;
                // Marking the event handled stops it routing further, so the grid's own click
                // handling does not also change the selection; clicks then add or remove rows one
                // at a time.
                e.Handled = true;
            }
        }

        internal async void ShowPartnerBalances(object a, RoutedEventArgs b)
        {
            // ShowDialog blocks until the balances window closes, so partners are reloaded only
            // afterwards; the window gets true only when the mode is exactly "suppliers".
            new PartnerBalancesWindow(owner._partnerMode == "suppliers") { Owner = owner.PanelOwner }.ShowDialog();
            await owner.LoadPartnersAsync();
        }

        internal void DetachLanguage(object a, EventArgs b)
        {
            // Removing a new delegate works because delegates compare by target and method.
            UiLanguage.Changed -= new Action(owner.LanguageChanged);
        }
    }

    private sealed class ClockHandlers
    {
        public TextBlock clock;
        public TextBlock dates;
        public DispatcherTimer clockTimer;

        public ClockHandlers() { }

        internal void Refresh()
        {
            // Both lines are built from this one reading, so time and dates always agree.
            DateTime riyadh = RiyadhTime.Now;
            // Gregorian and Umm al-Qura Hijri dates side by side.
            CultureInfo gregorian = (CultureInfo)CultureInfo.GetCultureInfo(UiLanguage.English ? "en-US" : "ar-SA").Clone();
            gregorian.DateTimeFormat.Calendar = new GregorianCalendar();
            CultureInfo hijri = (CultureInfo)CultureInfo.GetCultureInfo("ar-SA").Clone();
            hijri.DateTimeFormat.Calendar = new UmAlQuraCalendar();
            clock.Text = riyadh.ToString("HH:mm:ss", CultureInfo.InvariantCulture); // 24h always
            dates.Text = riyadh.ToString("yyyy/MM/dd", gregorian) + UiLanguage.T(" م", " CE") + " • " + riyadh.ToString("yyyy/MM/dd", hijri) + UiLanguage.T(" هـ", " AH");
        }

        internal void OnTick(object a, EventArgs b)
        {
            Refresh();
        }

        internal void OnLoaded(object a, RoutedEventArgs b)
        {
            // Filling the text at load avoids a blank clock until the first tick.
            Refresh();
            this.clockTimer.Start();
        }

        internal void OnClosed(object sender, EventArgs f)
        {
            clockTimer.Stop();
        }
    }

    private sealed class CheckedTotalHandlers
    {
        public List<(CheckBox check, decimal size)> checks;
        public TextBlock total;
        public RoutedEventHandler checkedHandler;
        public RoutedEventHandler uncheckedHandler;

        public CheckedTotalHandlers() { }

        internal void Recount()
        {
            // Only IsChecked == true counts; unchecked and indeterminate boxes are left out.
            List<(CheckBox check, decimal size)> list = checks.Where(x => x.check.IsChecked == true).ToList();
            decimal checkedTotal = list.Sum(x => x.size);
            // With sizes 10, 2.5 and 7 and the first two checked, the count is 2 and the total
            // 12.50.
            total.Text = UiLanguage.T($"المجموع ({list.Count})  {checkedTotal:N2} ⃁", $"Total ({list.Count})  {checkedTotal:N2} ⃁");
        }

        internal void OnChecked(object a, RoutedEventArgs b)
        {
            Recount();
        }

        internal void OnUnchecked(object a, RoutedEventArgs b)
        {
            Recount();
        }
    }

    private sealed class PaletteHandlers
    {
        public MainWindow owner;
        public TextBlock label;
        public Border keys;

        public PaletteHandlers() { }

        internal void OpenPalette(object a, RoutedEventArgs b)
        {
            CommandPalette.Open(this.owner, null);
        }

        internal void ApplyTexts()
        {
            label.Text = UiLanguage.T("ابحث أو اكتب أمرًا…", "Search or run a command…");
            ((TextBlock)this.keys.Child).Text = CommandPalette.GestureText;
            keys.Visibility = ((CommandPalette.Gesture == null) ? Visibility.Collapsed : Visibility.Visible);
            // The shortcut is appended in parentheses only when a gesture is set, matching the
            // hidden key badge.
            owner._paletteButton.ToolTip = UiLanguage.T("صفحات وإجراءات، أصناف وباركود، عملاء وموردون، فواتير وحسابات" + ((CommandPalette.Gesture == null) ? "" : " (" + CommandPalette.GestureText + ")"), "Pages and actions, items and barcodes, customers and suppliers, invoices and accounts" + ((CommandPalette.Gesture == null) ? "" : " (" + CommandPalette.GestureText + ")"));
            AutomationProperties.SetName(owner._paletteButton, UiLanguage.T("البحث الموحد", "Unified search"));
        }

        internal void Detach(object a, EventArgs b)
        {
            UiLanguage.Changed -= new Action(ApplyTexts);
            CommandPalette.GestureChanged -= new Action(ApplyTexts);
        }

        internal void OnSizeChanged(object a, SizeChangedEventArgs e)
        {
            double w = e.NewSize.Width;
            // Under 820 the button is 120 wide with its label collapsed; from 820 below 1100 it is
            // 260; from 1100 up it is 340. A width of 900 gives 260 with the label shown.
            owner._paletteButton.Width = ((w < 820.0) ? 120 : ((w < 1100.0) ? 260 : 340));
            label.Visibility = ((w < 820.0) ? Visibility.Collapsed : Visibility.Visible);
        }
    }

    private sealed class HiddenFilter
    {
        public HashSet<string> hidden;

        public HiddenFilter() { }

        internal bool IsShown(string key)
        {
            // hidden must be set first; a key counts as shown only when it is absent from the set.
            return !hidden.Contains(key);
        }
    }

    private sealed class TimelineHandlers
    {
        public Button button;
        public MainWindow owner;

        public TimelineHandlers() { }

        internal void ApplyText()
        {
            button.Content = UiLanguage.T("السجل الزمني", "Operation timeline");
        }

        internal void OpenTimeline(object a, RoutedEventArgs b)
        {
            // Without the permission the click does nothing and shows no message.
            if (owner._currentUser.HasPermission("reports.operations.timeline"))
            {
                // Show is non-modal, so the main window stays usable.
                new OperationTimelineWindow() { Owner = owner }.Show();
            }
        }

        internal void Detach(object a, EventArgs b)
        {
            UiLanguage.Changed -= new Action(ApplyText);
        }
    }

    private sealed class PulseHandlers
    {
        public MainWindow owner;
        public Grid parts;
        public FrameworkElement[] cells;
        public TextBlock title;
        public TextBlock barsTitle;
        public TextBlock legend;
        public TextBlock topTitle;

        public PulseHandlers() { }

        internal void OnClick(object a, MouseButtonEventArgs e)
        {
            FigureDrawers.ShowTodaySales(this.owner, false);
            e.Handled = true;
        }

        internal void OnKeyDown(object a, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                // Enter and Space give keyboard users the same action as a click.
                case Key.Space:
                    FigureDrawers.ShowTodaySales(this.owner, false);
                    e.Handled = true;
                    break;
            }
        }

        internal void OnSizeChanged(object a, SizeChangedEventArgs e)
        {
            // big is true when the card is under 760 wide, which selects the stacked layout.
            bool big = e.NewSize.Width < 760.0;
            // Rows are cleared on every resize, so the wide layout always has a single row and the
            // narrow one exactly two.
            this.parts.RowDefinitions.Clear();
            if (big)
            {
                this.parts.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
                this.parts.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
            }
            for (int i = 0; i < this.cells.Length; i++)
            {
                // Narrow: cells 0 and 2 share the top row in columns 0 and 1, and cell 1 drops to
                // row 1 spanning both columns. Wide: cell i sits in column i.
                Grid.SetColumn(this.cells[i], big ? ((i != 2) ? 0 : 1) : i);
                Grid.SetRow(this.cells[i], (!big || i != 1) ? 0 : 1);
                Grid.SetColumnSpan(this.cells[i], (big && i == 1) ? 2 : 1);
                // Every cell except the first on its row gets a 12 left gap; the stacked cell 1
                // gets an 8 top gap instead.
                this.cells[i].Margin = new Thickness((i == 0 || (big && i == 1)) ? 0 : 12.0, (big && i == 1) ? 8.0 : 0.0, 0.0, 0.0);
            }
            this.parts.ColumnDefinitions[0].Width = new GridLength(1.05, GridUnitType.Star);
            this.parts.ColumnDefinitions[1].Width = new GridLength(big ? 1.25 : 1.6, GridUnitType.Star);
            // Column 2 collapses to zero when narrow, since no cell uses it then; parts must
            // already have three columns.
            this.parts.ColumnDefinitions[2].Width = (big ? new GridLength(0.0) : new GridLength(1.25, GridUnitType.Star));
        }

        internal void ApplyTexts()
        {
            this.title.Text = UiLanguage.T("صافي مبيعات اليوم حتى الآن", "Net sales today so far");
            this.barsTitle.Text = UiLanguage.T("صافي المبيعات — آخر 7 أيام", "Net sales — last 7 days");
            this.legend.Text = UiLanguage.T("بعد المرتجعات • اليوم حتى اللحظة", "After returns • today so far");
            this.topTitle.Text = UiLanguage.T("الأكثر مبيعًا اليوم", "Top sellers today");
            owner._pulse.ToolTip = UiLanguage.T("انقر لعرض فواتير اليوم ومرتجعاته", "Click for today's invoices and returns");
            // Redrawing the last loaded figures lets a language change relabel them without
            // reloading.
            TodayPulse pulse = this.owner.LastPulse;
            if (pulse != null)
            {
                this.owner.ShowPulse(pulse);
            }
        }

        internal void Detach(object a, EventArgs b)
        {
            UiLanguage.Changed -= new Action(ApplyTexts);
        }

        internal void OnClosed(object sender, EventArgs f)
        {
            // The null-conditional leaves this a no-op when no read was started.
            owner._pulseRead?.Cancel();
        }
    }
}
