/*
 * Shows a hint under product search when the loaded results contain no active item. The catalog is
 * queried under the product load gate, and a hint either says a match exists but is filtered out,
 * or says nothing matched and may offer an Add button. The popup is built once and reused; it
 * closes when the window is deactivated or closed.
 */
using System.Windows.Controls.Primitives;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    internal Func<string, bool>? ConfirmMissingProductForCheck { get; set; }
    internal Func<ProductDialog, bool?>? PresentProductForCheck { get; set; }

    private void InstallMissingProductSearch()
    {
        Deactivated += (_, _) => CloseProductSearchPopups();
        Closed += (_, _) =>
        {
            // Cancels any pending delayed search so it cannot reopen a popup after the window has
            // closed.
            _searchDelay?.Cancel();
            CloseProductSearchPopups();
        };
    }

    private void CloseMissingProductHint()
    {
        if (_missingProductHint is not null) _missingProductHint.IsOpen = false;
    }

    private void CloseProductSearchPopups()
    {
        CloseMissingProductHint();
        if (_suggestions is not null) _suggestions.IsOpen = false;
    }

    private async Task<bool> HasGlobalCatalogMatchAsync(string term, CancellationToken ct = default)
    {
        // The gate stops this query overlapping product loading; if the wait is cancelled it
        // throws before entering try, so nothing is released.
        await _productLoadGate.WaitAsync(ct);
        try { return await _products.HasCatalogMatchAsync(term, ct); }
        finally { _productLoadGate.Release(); }
    }

    private async Task UpdateMissingProductHintAsync(string term, CancellationToken ct)
    {
        // An active loaded product means the search succeeded, so no hint is needed.
        if (term.Length == 0 || _addingMissingProduct || _paying || _loadedProducts.Any(x => x.IsActive))
        {
            CloseMissingProductHint();
            return;
        }

        var exists = await HasGlobalCatalogMatchAsync(term, ct);
        ct.ThrowIfCancellationRequested();
        // After the await the search text or state may have changed; a stale result is dropped.
        if (SearchBox.Text.Trim() != term || _addingMissingProduct || _paying || !IsVisible) return;
        ShowMissingProductHint(term, exists);
    }

    private void ShowMissingProductHint(string term, bool exists)
    {
        if (_suggestions is not null) _suggestions.IsOpen = false;
        if (_missingProductHint is null)
        {
            _missingProductText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            _addMissingProductButton = new Button
            {
                Content = UiLanguage.T("إضافة صنف", "Add item"),
                MinWidth = 0,
                MinHeight = 34,
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            UiStyle.SetIcon(_addMissingProductButton, "add");
            // The click reads _missingProductTerm when clicked, so the reused button always offers
            // the latest term.
            _addMissingProductButton.Click += async (_, _) =>
            {
                if (_missingProductTerm is null || _addingMissingProduct || _scanning || _paying) return;
                try { await OfferMissingProductAsync(_missingProductTerm, false); }
                catch (Exception ex) { MessageBox.Show(this, UiLanguage.Pick(ex.Message)); }
            };
            var content = new StackPanel();
            content.Children.Add(_missingProductText);
            content.Children.Add(_addMissingProductButton);
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(211, 221, 215)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Child = content
            };
            _missingProductHint = new Popup { Child = border, PlacementTarget = SearchBox, StaysOpen = false };
        }
        _missingProductTerm = term;
        var hintBorder = (Border)_missingProductHint.Child!;
        hintBorder.FlowDirection = FlowDirection;
        // Width is at least 250, follows the search box, and is capped at window width minus 32
        // (never below 250); a 600 box in a 500 window gives 468.
        hintBorder.Width = Math.Min(Math.Max(250, SearchBox.ActualWidth), Math.Max(250, ActualWidth - 32));
        _missingProductText!.Text = exists
            ? UiLanguage.T("الصنف موجود في الدليل لكنه لا يظهر ضمن النتائج الحالية. راجع الفلتر أو حالة الصنف ووحدته بدل إضافته مرة أخرى.",
                "An item matches in the catalog but is not in these results. Check filters and item/unit status instead of adding a duplicate.")
            : UiLanguage.T("لا توجد نتائج مطابقة.", "No matching items.");
        // Adding is offered only when nothing in the catalog matches and the user may create
        // products, which avoids duplicates.
        _addMissingProductButton!.Visibility = !exists && ProductAccess.CanCreate(_currentUser)
            ? Visibility.Visible : Visibility.Collapsed;
        _missingProductHint.Placement = PlacementMode.Bottom;
        // The popup opens only while the window is active and enabled.
        _missingProductHint.IsOpen = IsActive && IsEnabled;
    }
}
