/*
 * Backs the cashier sales window: it holds the size and height choice tables, a fixed favourites
 * category id and a helper that moves elements into grid cells. Every cart text or selection edit
 * asks for a deferred save, and the timer tick then writes the draft through SaveCartDraft. On
 * close the timer stops, and the draft is kept for an expired idle session or cleared when it is
 * this window's unsubmitted request. Menu pages are fetched at the size of the visible tile grid,
 * and the nested row types feed the cart and suggestion lists.
 */
using System.Printing;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;
using IOPath = System.IO.Path;
namespace SELVOBEX.POS.Desktop;
    public partial class PosWindow : Window
    {
        private static readonly DependencyProperty HeaderHintProperty = DependencyProperty.RegisterAttached(
            "HeaderHint", typeof(CartHeaderHint), typeof(PosWindow));
        /// <summary>
        /// Each entry pairs an Arabic and an English label with a font em size, and the sizes rise
        /// with position from 13 to 21.
        /// </summary>
        internal static readonly (string Ar, string En, double Value)[] TileNameSizes =
        [
            ("صغير", "Small", 13.0),
            ("متوسط", "Medium", 15.0),
            ("كبير", "Large", 18.0),
            ("كبير جدًا", "Extra large", 21.0)
        ];
        /// <summary>
        /// Factor multiplies a row height, with Normal at index 2 as 1.00; a base of 40 at Compact
        /// gives 34.
        /// </summary>
        internal static readonly (string Ar, string En, double Value)[] RowHeights =
        [
            ("منخفض جدًا", "Very compact", 0.65),
            ("منخفض", "Compact", 0.85),
            ("عادي", "Normal", 1.00),
            ("مرتفع", "Tall", 1.20),
            ("مرتفع جدًا", "Extra tall", 1.40)
        ];
        /// <summary>
        /// A fixed sentinel id for the favourites pseudo-category; SearchMenuPageAsync turns it
        /// into no category filter plus the favourites flag.
        /// </summary>
        internal static readonly Guid FavoritesCategoryId = new("f4f0c1a5-0000-4000-8000-00000000fa71");
        private static readonly int[] TouchSizes = [0, 24, 26, 28, 30, 32, 34, 36, 40, 42];

        /// <summary>
        /// Always resets the column, the row and a span of 1, so an element that spanned several
        /// columns now fills a single cell.
        /// </summary>
        internal static void PlaceInCell(FrameworkElement child,
            System.Windows.Controls.Panel target, int column = 0, int row = 0)
        {
            if (!ReferenceEquals(child.Parent, target))
            {
                // A WPF element can have only one logical parent, so it must leave its old panel
                // before being added to the new one.
                PosWindow.RemoveFromPanel(child);
                target.Children.Add(child);
            }

            Grid.SetColumn(child, column);
            Grid.SetRow(child, row);
            Grid.SetColumnSpan(child, 1);
        }

        /// <summary>
        /// Disk and encryption failures are only logged so the sales screen keeps running; any
        /// other exception still propagates.
        /// </summary>
        private void CartSaveTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                SaveCartDraft();
            }
            catch (IOException exception)
            {
                App.Log(exception);
            }
            catch (CryptographicException exception)
            {
                App.Log(exception);
            }
        }
        /// <summary>
        /// Edits do not write at once; each one only schedules the timer-driven save.
        /// </summary>
        private void CartField_TextChanged(object sender, TextChangedEventArgs e) { ScheduleCartSave(); }
        private void CartDetails_TextChanged(object sender, TextChangedEventArgs e) { ScheduleCartSave(); }
        private void CartSelection_Changed(object sender, SelectionChangedEventArgs e) { ScheduleCartSave(); }
        private void CartDraftWindow_Closed(object sender, EventArgs e)
        {
            // The timer is stopped first so that a pending tick cannot write after the window has
            // closed.
            _cartSaveTimer.Stop();
            // Nothing is touched when drafts are blocked, the cart was submitted, or the window is
            // being reopened.
            if (_cartDraftBlocked || _submittedCart != null || _reopen) return;
            try
            {
                // An expired session keeps the cart as a draft; a normal close removes the stored
                // draft only if it is this request's and unsubmitted, and any other draft is
                // returned unchanged.
                if (IdleSession.ClosingExpiredSession)
                    SaveCartDraft();
                else
                    _cartDraftFile.Update(old => old?.Input.RequestId == _requestId && !old.Submitted
                        ? null
                        : old);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                App.Log(exception);
            }
        }
        private async void TablesButton_Click(object sender, RoutedEventArgs e) { await TablesButtonAsync(); }
        private void TablesButton_Loaded(object sender, RoutedEventArgs e) { PlaceTablesButton(); }
        private void TablesButtonHost_Changed(object sender, EventArgs e) { PlaceTablesButton(); }
        /// <summary>
        /// The page size is rows times columns, so 4 by 5 fetches 20 items for page _page, with
        /// stock taken from the sale warehouse.
        /// </summary>
        private Task<IReadOnlyList<ProductListItem>> SearchMenuPageAsync(string term, Guid category,
            CancellationToken ct)
            => _products.SearchAsync(term, _page,
                EffectiveMenuRows * EffectiveMenuColumns, ct,
                category == Guid.Empty || category == FavoritesCategoryId ? null : category,
                null, "SALE", null, _saleWarehouse.WarehouseId, null, false,
                category == FavoritesCategoryId);

        /// <summary>
        /// The extra cart row shows "+" as its number; only SearchText is live, and every other
        /// value is empty or null so the bound cells stay blank.
        /// </summary>
        private sealed class BarcodeEntryPlaceholder : INotifyPropertyChanged
        {
            public bool IsEntryPlaceholder => true;
            public string Number => "+";
            public string Name => "";
            public string Code => "";
            public string Unit => "";
            public string LastPurchaseText => "";
            public string LineNote => "";
            public decimal? Quantity => null;
            public decimal? UnitPrice => null;
            public decimal? GrossAmount => null;
            public decimal? Discount => null;
            public decimal? Tax => null;
            public decimal? Total => null;
            public decimal? Stock => null;
            public bool CanChangeUnit => false;
            public bool TracksSerialNumbers => false;
            public string SerialSummary => "";
            public string WarrantySummary => "";
            public bool HasWarrantyOptions => false;
            public string WarrantyLabel => "";
            private string _searchText = "";
            public string SearchText
            {
                get => _searchText;
                set
                {
                    // Unchanged values raise no notification, which avoids redundant binding
                    // updates.
                    if (_searchText == value) return;
                    _searchText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchText)));
                }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
        }
        private sealed record Suggestion(ProductListItem Product, bool ShowStock = true)
        {
            /// <summary>
            /// Computed again on each access from the product's sale unit.
            /// </summary>
            private ProductUnitView? Selected
                => ProductUnitSelection.ForSale(Product);
            /// <summary>
            /// The unit name is appended only when the product offers more than one unit.
            /// </summary>
            public string Name => ItemNamePresentation.Display(Product.NameAr, Product.NameEn)
                + (Product.UnitChoices.Count > 1
                    ? " — " + UiLanguage.Name(Selected!.Name, Selected.NameEn)
                    : "");
            private string Barcode => Selected is not null ? Selected.Barcode : Product.Barcode;
            public string Details => Product.ProductNumber
                + (string.IsNullOrWhiteSpace(Barcode) ? "" : " • " + Barcode);
            public string Price => (Selected?.SalePrice ?? Product.SalePrice)
                .ToString("N2");
            public string Number => Product.ProductNumber;
            public FlowDirection NameFlow => PurchaseResultTable.NameDirection(Name);
            /// <summary>
            /// Stock is held in base units and divided by the selected unit's factor: 12 with
            /// BaseFactor 6 shows "2", and without a unit it is divided by 1.
            /// </summary>
            public string Quantity => ShowStock
                ? (Product.CurrentQuantity / (Selected?.BaseFactor ?? 1m)).ToString("0.###") : "";
            public string Stock => ShowStock
                ? UiLanguage.T("المتوفر: ", "Stock: ")
                    + (Product.CurrentQuantity / (Selected?.BaseFactor ?? 1m)).ToString("0.###")
                : "";
            /// <summary>
            /// The colour follows the raw quantity, so zero or a negative quantity shows the error
            /// brush.
            /// </summary>
            public Brush StockBrush => Product.CurrentQuantity > 0
                ? ThemeBrushes.Success : ThemeBrushes.Error;
        }
        /// <summary>
        /// Every flag defaults to true except Code.
        /// </summary>
        private sealed record TableOptions(bool Code = false, bool Unit = true, bool Stock = true,
            bool Notes = true, bool LastPurchase = true, bool Discount = true)
        {
            // Choices of the cart table's "more" menu; each one shows a column or changes how
            // the amounts are shown.
            public bool ShowBarcode { get; init; } = true;
            public bool ShowCatalogNumber { get; init; }
            public bool ShowDiscount { get; init; } = true;
            public bool ShowTotal { get; init; } = true;
            public bool ShowTotalsAfterDiscount { get; init; } = true;
            public bool ShowTax { get; init; }
            public bool PricesIncludeTax { get; init; }
            public bool ShowQuantity { get; init; } = true;
            public bool ShowUnitPrice { get; init; } = true;
        }
    }
