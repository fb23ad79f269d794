/*
 * Logic for the purchase invoice screen. Refresh renumbers the lines, prices each line through
 * PurchasePricing, and writes the invoice totals to the summary and footer labels. Product entry
 * goes through the search box: typed text fills a suggestion popup that the arrow keys, Escape and
 * Enter control. Enter adds an exact match first, then the highlighted suggestion, and otherwise
 * offers to create the missing product. The history and report buttons open modal windows. A past
 * invoice picked for reorder is loaded after its dialog closes.
 */
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SELVOBEX.POS.Desktop;

public partial class PurchaseWindow
{
    /// <summary>
    /// Must run after any line change, because it renumbers the lines and writes back each line's
    /// Tax and Total.
    /// </summary>
    private void Refresh()
    {
        // The serial column is shown only when at least one line tracks serial numbers.
        if (_purchaseSerialColumn != null) _purchaseSerialColumn.Visibility = _lines.Any(x => x.TracksSerialNumbers)
            ? Visibility.Visible : Visibility.Collapsed;
        // Net adds up taxable amounts, so the grand total is net plus tax and the discount is not
        // subtracted a second time.
        decimal net = 0, discount = 0, tax = 0;
        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i]; line.Number = i + 1;
            var calculation = PurchasePricing.Calculate(line.Quantity, line.Price, line.Discount, line.TaxRate,
                _purchaseEntryInclusive, _purchaseRecoveryPercent).Calculation;
            line.Tax = calculation.Tax; line.Total = calculation.Total; net += calculation.TaxableAmount;
            discount += calculation.Discount; tax += calculation.Tax;
        }
        TotalText.Text = UiLanguage.T($"الإجمالي: {net + tax:N2} ⃁", $"Total: {net + tax:N2} ⃁");
        NetSummaryText.Text = UiLanguage.T($"قبل الضريبة: {net:N2} ⃁", $"Net: {net:N2} ⃁");
        TaxSummaryText.Text = UiLanguage.T($"الضريبة: {tax:N2} ⃁", $"VAT: {tax:N2} ⃁");
        DiscountSummaryText.Text = UiLanguage.T($"الخصم: {discount:N2} ⃁", $"Discount: {discount:N2} ⃁");
        CountSummaryText.Text = UiLanguage.T(
            $"الكمية: {_lines.Sum(x => x.Quantity):0.###} | الأصناف: {_lines.Count}",
            $"Qty: {_lines.Sum(x => x.Quantity):0.###} | Items: {_lines.Count}");
        NetText.Text = $"{net:N2} ⃁"; DiscountText.Text = $"{discount:N2} ⃁";
        TaxText.Text = $"{tax:N2} ⃁"; QuantityLabel.Text = UiLanguage.T("الكمية", "Quantity");
        QuantityText.Text = _lines.Sum(x => x.Quantity).ToString("0.###"); GrandText.Text = $"{net + tax:N2} ⃁";
        (DiscountLabel.Visibility, DiscountText.Visibility) = (Visibility.Visible, Visibility.Visible);
        // The paid amount follows the total only while it still equals the last suggested value.
        // For example, if Paid shows 100.00 and _suggestedPaid is 100, a new total of 115 sets
        // Paid to 115.00. A typed 90 is left alone, and Credit is never changed.
        if (_paymentMethod.SelectedValue is PaymentMethod method && method != PaymentMethod.Credit
            && decimal.TryParse(PaidBox.Text, out var current) && current == _suggestedPaid)
        {
            _suggestedPaid = net + tax; PaidBox.Text = _suggestedPaid.ToString("0.00");
        }
    }
    private async void History_Click(object sender, RoutedEventArgs e)
    {
        // Loads the invoice only after the modal browser closes, and only if a reorder was chosen.
        var window = new DocumentBrowser(AppServices.Get<IDocumentService>(), _user, purchase: true) { Owner = this };
        window.ShowDialog();
        if (window.ReorderInvoiceId is { } invoiceId)
        {
            try { await LoadReorderAsync(invoiceId); }
            catch (Exception failure) { ShowAddError(failure); }
        }
    }
    private void Report_Click(object sender, RoutedEventArgs e)
    {
        var window = AppServices.Get<ReportsWindow>();
        window.Configure(ReportKind.PurchaseInvoices); window.Owner = this; window.ShowDialog();
    }
    private void ShowSuggestions()
    {
        // Suggestions work only while _barcode is true.
        if (!_barcode) return;
        // Empty text gives an empty list, which closes the popup. Inactive products are never
        // offered.
        var items = SearchBox.Text.Trim().Length == 0 ? [] : _found.Where(x => x.IsActive)
            .Select(x => new Suggestion(x)).ToList();
        // The popup is built once and reused. StaysOpen false lets a click elsewhere close it.
        if (_suggestions is null)
        {
            (FrameworkElement host, _suggestionList) = PurchaseResultTable.Create(FlowDirection, "PurchaseSuggestionList", true);
            _suggestionList.PreviewMouseLeftButtonUp += async (_, _) => await AddSuggestionAsync();
            _suggestions = new Popup { Child = host, PlacementTarget = SearchBox,
                Placement = PlacementMode.Top, StaysOpen = false };
        }
        _suggestionList.ItemsSource = items; _suggestionList.Width = Math.Max(520, SearchBox.ActualWidth);
        // The first row is preselected, so Enter can add it without any arrow key.
        if (items.Count > 0) _suggestionList.SelectedIndex = 0;
        // Stays closed if the search box has lost focus while the search was running.
        _suggestions.IsOpen = items.Count > 0 && SearchBox.IsKeyboardFocusWithin;
    }
    private async Task AddSuggestionAsync()
    {
        try
        {
            // Does nothing when no row is selected. Otherwise it closes the popup before adding,
            // then clears the box and gives it focus again.
            if (_suggestionList?.SelectedItem is not Suggestion s) return;
            _suggestions!.IsOpen = false; await AddAsync(s.Product); SearchBox.Clear(); SearchBox.Focus();
        }
        catch (Exception failure) { ShowAddError(failure); }
    }
    private async void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_suggestions?.IsOpen == true && _suggestionList != null)
        {
            if (e.Key == System.Windows.Input.Key.Down)
            {
                // Clamped at both ends. For example, with 3 items at index 2, Min(2, 3) keeps
                // index 2.
                _suggestionList.SelectedIndex = Math.Min(_suggestionList.Items.Count - 1, _suggestionList.SelectedIndex + 1);
                _suggestionList.ScrollIntoView(_suggestionList.SelectedItem); e.Handled = true; return;
            }
            if (e.Key == System.Windows.Input.Key.Up)
            {
                _suggestionList.SelectedIndex = Math.Max(0, _suggestionList.SelectedIndex - 1);
                _suggestionList.ScrollIntoView(_suggestionList.SelectedItem); e.Handled = true; return;
            }
            if (e.Key == System.Windows.Input.Key.Escape) { _suggestions.IsOpen = false; e.Handled = true; return; }
        }
        // Only Enter triggers a search. Other keys fall through to normal typing.
        if (e.Key != System.Windows.Input.Key.Return) return;
        e.Handled = true; var term = SearchBox.Text.Trim(); if (term.Length == 0) return;
        try
        {
            var results = await SearchPurchaseProductsAsync(term, 50);
            // An exact match is a matched unit, or a barcode or product number equal to the term
            // ignoring case. It is added right away and takes priority over the highlighted
            // suggestion.
            var exact = results.FirstOrDefault(x => x.IsActive && (x.MatchedUnitId is not null
                || string.Equals(x.Barcode, term, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.ProductNumber, term, StringComparison.OrdinalIgnoreCase)));
            if (exact is not null)
            {
                if (_suggestions != null) _suggestions.IsOpen = false; await AddAsync(exact);
                SearchBox.Clear(); return;
            }
            // Without an exact match, Enter adds the highlighted suggestion.
            if (_suggestions?.IsOpen == true) { await AddSuggestionAsync(); return; }
            // Offers to create a product only when no active result exists. The box is cleared
            // only if that offer reports success.
            if (!results.Any(x => x.IsActive) && await OfferMissingPurchaseProductAsync(term))
                SearchBox.Clear();
        }
        catch (Exception failure) { ShowAddError(failure); }
    }
}
