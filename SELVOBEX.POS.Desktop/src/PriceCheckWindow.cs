/*
 * Looks up one product from a scanned or typed query and shows its shelf price, unit, offer and
 * details in a window built entirely in code. Enter in the search box runs CheckAsync, which
 * searches the product service, picks a single item by code match or sole hit, and passes it to
 * Show. Show fills the result panel, or puts a message on the idle line, and restarts a 25-second
 * timer whose tick calls Reset. _pricing starts with built-in defaults and is replaced by the
 * stored settings once the window loads, so any price shown before then uses the defaults. A
 * version counter shared by overlapping checks lets only the newest search update the screen.
 */
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

/// <summary>Scan or search an item name and read its shelf price. Open to users who may sell
/// or view products.</summary>
internal sealed class PriceCheckWindow : System.Windows.Window
{
    /// <summary>
    /// Kept so Show can decide at display time whether the stock quantity is listed.
    /// </summary>
    private readonly SELVOBEX.POS.Application.Abstractions.ICurrentUser _user;
    private readonly System.Windows.Controls.TextBox _box;
    private readonly System.Windows.Controls.TextBlock _name, _price, _unit, _offer, _details;
    private readonly System.Windows.Controls.Border _offerBand;
    private readonly System.Windows.Controls.StackPanel _result;
    private readonly System.Windows.Controls.TextBlock _idle;
    private readonly System.Windows.Threading.DispatcherTimer _clear;
    /// <summary>
    /// Used until Loaded replaces it with the stored settings; if that load fails, these values
    /// stay for the life of the window.
    /// </summary>
    private ShelfPricing _pricing = new(true, false, 15M);
    /// <summary>
    /// Every non-empty check increments this; a search whose captured number no longer matches
    /// finished after a newer one started and is dropped. For example, scans A (1) and B (2)
    /// overlap, and A's late result is ignored.
    /// </summary>
    private int _version;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// Either permission is enough to open the window; stock is still shown only for products.view,
    /// as decided in Show.
    /// </summary>
    internal static bool Allowed(SELVOBEX.POS.Application.Abstractions.ICurrentUser user)
        => user.HasPermission("sales.create") || user.HasPermission("products.view");

    internal PriceCheckWindow()
    {
        // Resolved once at construction, so every later permission check in Show uses this same
        // user object.
        _user = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>();

        _box = new()
        {
            Name = "PriceCheckBox",
            FontSize = 22,
            MinHeight = 46,
            Padding = new(10, 4, 10, 4),
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            MaxLength = 120,
        };
        _name = new()
        {
            Name = "PriceCheckName",
            FontSize = 28,
            FontWeight = System.Windows.FontWeights.Bold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
        };
        _price = new()
        {
            Name = "PriceCheckPrice",
            FontSize = 64,
            FontWeight = System.Windows.FontWeights.Bold,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        _unit = new()
        {
            Name = "PriceCheckUnit",
            FontSize = 18,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        _offer = new()
        {
            Name = "PriceCheckOffer",
            FontSize = 20,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
        };
        _details = new()
        {
            Name = "PriceCheckDetails",
            FontSize = 14,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        _offerBand = new()
        {
            CornerRadius = new(8),
            Margin = new(0, 10, 0, 0),
            Padding = new(14, 6, 14, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 241, 214)),
            Visibility = System.Windows.Visibility.Collapsed,
        };
        _offerBand.Child = _offer;
        _result = new()
        {
            Name = "PriceCheckResult",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Visibility = System.Windows.Visibility.Collapsed,
        };
        _result.Children.Add(_name);
        _result.Children.Add(_price);
        _result.Children.Add(_unit);
        _result.Children.Add(_offerBand);
        _result.Children.Add(new System.Windows.Controls.Border
        {
            Height = 1,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(226, 231, 228)),
            Margin = new(40, 16, 40, 10),
        });
        _result.Children.Add(_details);
        _idle = new()
        {
            Name = "PriceCheckIdle",
            Text = T("جاهز للمسح", "Ready to scan"),
            FontSize = 20,
            TextAlignment = System.Windows.TextAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        // A resource reference rather than a fixed brush, so it follows the resource if it
        // changes; Show overrides it with the error brush and Reset restores it.
        _idle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
        _details.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
        _unit.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
        _price.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PrimaryBrush");

        // After a while without a scan the screen goes back to "ready to scan".
        _clear = new() { Interval = System.TimeSpan.FromSeconds(25) };
        Title = T("فحص السعر", "Price check");
        Width = 760;
        Height = 560;
        MinWidth = 480;
        MinHeight = 420;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        FlowDirection = UiLanguage.English ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft;
        Background = System.Windows.Media.Brushes.White;

        var root = new System.Windows.Controls.DockPanel { Margin = new(22) };
        Content = root;
        var top = new System.Windows.Controls.StackPanel();
        top.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = T(
                "امسح الباركود أو اكتب رقم الصنف أو اسمه ثم Enter",
                "Scan a barcode, or type an item number or name and press Enter"),
            FontSize = 15,
            Margin = new(0, 0, 0, 8),
        });
        top.Children.Add(_box);
        System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
        root.Children.Add(top);

        // Vertically centred so the price sits where the eye already is.
        root.Children.Add(new System.Windows.Controls.Grid
        {
            Margin = new(0, 18, 0, 0),
            Children =
            {
                _idle,
                new System.Windows.Controls.ScrollViewer
                {
                    Content = _result,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                },
            },
        });

        // Enter is marked handled so it goes no further than the box.
        _box.KeyDown += async delegate(object _, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            e.Handled = true;
            // Checking must keep the focus: a pistol-grip scanner fires a burst of characters and
            // then Enter, and the second scan belongs in the box rather than on a Close button.
            await CheckAsync(_box.Text);
        };
        // A preview handler on the window itself, so Escape closes it whichever child has focus.
        PreviewKeyDown += delegate(object _, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Escape) return;
            e.Handled = true;
            Close();
        };
        // Reset stops the timer, so each display gets at most one automatic reset.
        _clear.Tick += delegate(object _, System.EventArgs _)
        {
            Reset();
        };
        // Stops the timer so a pending tick cannot reset the controls of a closed window.
        Closed += delegate(object _, System.EventArgs _)
        {
            _clear.Stop();
        };
        Loaded += async delegate(object _, System.Windows.RoutedEventArgs _)
        {
            // The settings are a single keyed read; keep the display rule even if it slips.
            try
            {
                _pricing = await ShelfPricing.LoadAsync(AppServices.Get<SELVOBEX.POS.Application.Settings.IApplicationSettingsService>());
            }
            catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
            {
                // The failed load's message replaces the ready prompt; scanning still works, with
                // the default pricing.
                _idle.Text = UiLanguage.Pick(ex.Message);
            }
            // Focus is set whether or not the load succeeded, so a scanner can be used straight
            // away.
            _box.Focus();
        };
    }

    /// <summary>The shelf price as the pricing settings display it.</summary>
    internal decimal ShelfPrice(decimal price, ProductListItem item)
        => _pricing.Price(price, item.IsTaxable, item.TaxRate);

    internal async System.Threading.Tasks.Task CheckAsync(string text)
    {
        // Null becomes empty, and surrounding spaces from a scanner or typing are dropped before
        // matching.
        var query = (text ?? "").Trim();
        // A scan burst is replaced wholesale by the next code.
        _box.SelectAll();
        _box.Focus();
        // An empty query changes nothing on screen and does not restart the idle timer.
        if (query.Length == 0) return;

        var version = ++_version;
        try
        {
            // Only whether the result holds none, one or several items matters below.
            var hits = await AppServices.Get<IProductService>().SearchAsync(query, 1, 2, default, null, null, "SALE");
            // Another check started while this one waited, so that newer check owns the screen.
            if (version != _version) return;
            // Two hits that are both names rather than codes is ambiguous: refuse to guess which
            // item a cashier's shelf label should quote.
            var item = hits.FirstOrDefault(x => x.MatchedUnitId.HasValue
                        || string.Equals(x.Barcode, query, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.ProductNumber, query, System.StringComparison.OrdinalIgnoreCase))
                    ?? (hits.Count == 1 ? hits[0] : null);
            // For example, "milk" with two name-only hits gives null and a count of 2, so the
            // ambiguity message appears. A query equal to one hit's product number picks that hit
            // even when a second hit is present.
            if (item == null)
            {
                Show(null, hits.Count > 1
                    ? T("أكثر من صنف بهذا الاسم — اكتب كلمة أدق أو امسح الباركود.", "More than one item matches — type a closer word or scan the barcode.")
                    : T("لا يوجد صنف بهذا الباركود أو الاسم.", "No item has this barcode or name."));
                return;
            }
            Show(item, null, query);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            // An error from a superseded search is not shown.
            if (version == _version) Show(null, UiLanguage.Pick(ex.Message));
        }
    }

    /// <summary>
    /// A null item means message mode; scanned is the query text and is used only for the barcode
    /// line.
    /// </summary>
    private void Show(ProductListItem? item, string? message, string? scanned = null)
    {
        // Stopping and then starting restarts the 25-second countdown, so the latest result or
        // message stays up for the full interval.
        _clear.Stop();
        _clear.Start();
        if (item == null)
        {
            _result.Visibility = System.Windows.Visibility.Collapsed;
            _idle.Visibility = System.Windows.Visibility.Visible;
            _idle.Text = message ?? "";
            // Assigning directly overrides the MutedBrush reference until Reset sets it again.
            _idle.Foreground = ThemeBrushes.Error;
            return;
        }
        _idle.Visibility = System.Windows.Visibility.Collapsed;
        _result.Visibility = System.Windows.Visibility.Visible;

        // The detail list holds only base rows, so resolve whichever unit was scanned — a carton
        // code must not show the piece price as though it were the carton's own.
        var unit = item.MatchedUnitId is { } matched
            && matched != item.BaseUnitId
            ? item.UnitChoices.FirstOrDefault(x => x.UnitId == matched) : null;
        // Falls back to the item's base price when no other unit matched, or when the matched unit
        // is not among UnitChoices.
        var price = unit?.SalePrice ?? item.SalePrice;
        var base_ = item.UnitChoices.FirstOrDefault(x => x.UnitId == item.BaseUnitId);
        // If the base unit is not among the choices, the item's own Unit text is used instead.
        var baseName = base_ == null ? item.Unit : UiLanguage.Name(base_.Name, base_.NameEn);
        // For example, a carton with factor 12 gives "Carton (12 Piece)". The factor prints in
        // invariant culture with up to three decimals, so 2.5 shows as "2.5".
        var title = unit == null ? baseName
            : UiLanguage.Name(unit.Name, unit.NameEn)
              + " (" + unit.BaseFactor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + baseName + ")";

        _name.Text = UiLanguage.Name(item.NameAr, item.NameEn);
        _price.Text = Money(ShelfPrice(price, item));
        // Cashiers need VAT stated; "taxable" alone leaves it to be worked out by the customer.
        var vat = _pricing.Note(item.IsTaxable);
        // This yields "Price per " plus the title, a separator, then the VAT note; with an empty
        // title, only the note remains.
        _unit.Text = (string.IsNullOrWhiteSpace(title) ? "" : T("السعر لكل ", "Price per ") + title + "   •   ") + vat;

        // An offer on the base unit shows what the shelf actually charges once it applies.
        if (unit == null && item.OfferUnitDiscount > 0 && !string.IsNullOrWhiteSpace(item.OfferName))
        {
            // The discounted price is floored at zero before going through ShelfPrice, so a
            // discount of 12 on a sale price of 10 shows the shelf price of 0. Offers are skipped
            // entirely when a non-base unit was scanned.
            _offer.Text = T("عرض: ", "Offer: ") + UiLanguage.Name(item.OfferName, item.OfferNameEn)
                          + "   —   " + T("بعد العرض ", "After offer ")
                          + Money(ShelfPrice(System.Math.Max(0, item.SalePrice - item.OfferUnitDiscount), item));
            _offerBand.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            _offerBand.Visibility = System.Windows.Visibility.Collapsed;
        }

        var details = new System.Collections.Generic.List<string> { T("رقم الصنف ", "Item ") + item.ProductNumber };
        // When the match came through a unit, the scanned text is shown, since it may be that
        // unit's barcode rather than the item's own.
        var barcode = scanned != null && item.MatchedUnitId.HasValue ? scanned : item.Barcode;
        if (!string.IsNullOrWhiteSpace(barcode)) details.Add(T("الباركود ", "Barcode ") + barcode);
        // A user with only sales.create sees no quantity; the quantity is labelled with the base
        // unit name.
        if (_user.HasPermission("products.view"))
            details.Add(T("المتوفر ", "In stock ") + item.CurrentQuantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                        + (string.IsNullOrWhiteSpace(baseName) ? "" : " " + baseName));
        // Inactive items still show their price; only this note marks them.
        if (!item.IsActive) details.Add(T("الصنف موقوف عن البيع", "Item is not for sale"));
        _details.Text = string.Join("   •   ", details);
    }

    private void Reset()
    {
        _clear.Stop();
        // Clearing the box and taking focus leaves it ready for the next scan.
        _box.Clear();
        _box.Focus();
        _result.Visibility = System.Windows.Visibility.Collapsed;
        _idle.Visibility = System.Windows.Visibility.Visible;
        _idle.Text = T("جاهز للمسح", "Ready to scan");
        _idle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
    }

    /// <summary>
    /// All money text goes through ShelfPricing.Money, so the main price and the offer price are
    /// formatted the same way.
    /// </summary>
    private static string Money(decimal value) => ShelfPricing.Money(value);
}
