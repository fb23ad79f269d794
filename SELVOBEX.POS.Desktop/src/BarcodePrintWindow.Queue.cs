/*
 * Handles the queue's buttons and the hand-off to printing. The two pickers feed
 * AddLabelBatchAsync and LoadPurchaseProductsAsync, rows are removed or cleared directly, and
 * Items turns the queue into the flat list of labels that preview and printing lay out.
 */
using System.Windows;
using Controls = System.Windows.Controls;
using Input = System.Windows.Input;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Domain.Catalog;

namespace SELVOBEX.POS.Desktop;

public partial class BarcodePrintWindow
{
    /// <summary>
    /// A null or empty result, including a cancelled picker, adds nothing. Chosen copy counts
    /// replace those of rows already queued for the same product and unit.
    /// </summary>
    async void AllProducts_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new BarcodeAllProductsWindow(_products) { Owner = this };
            var result = PresentAllProductsForCheck is null ? (picker.ShowModal() == true ? picker.Chosen : null) : PresentAllProductsForCheck(picker);
            if (result is null || result.Count <= 0) return;
            await AddLabelBatchAsync(result.Select(x => (x.Product, (int?)x.Copies)));
        }
        catch (Exception ex) { StatusText.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// Rechecks the permission and central support that control the button, then loads the chosen
    /// invoice's lines as product ids and quantities.
    /// </summary>
    async void FromPurchase_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var user = AppServices.Get<ICurrentUser>();
            if (!user.HasPermission("products.barcode.importPurchase")) throw new UnauthorizedAccessException(T("ليست لديك صلاحية استيراد أصناف المشتريات للباركود.", "Purchase barcode import permission required."));
            if (!CentralClientRuntime.Supports("purchase-label-import-grant-v1")) throw new InvalidOperationException(T("حدّث الجهاز الرئيسي أولًا.", "Update the primary first."));
            var picker = new BarcodePurchasePickerWindow { Owner = this };
            var chosen = PresentPurchasePickerForCheck is null ? (picker.ShowModal() == true ? picker.Chosen : null) : PresentPurchasePickerForCheck(picker);
            if (chosen is not { } purchaseId) return;
            var lines = await AppServices.Get<IBarcodePurchaseSource>().LinesAsync(purchaseId);
            await LoadPurchaseProductsAsync(lines.Select(x => (x.Key, x.Value)));
        }
        catch (Exception ex) { StatusText.Text = UiLanguage.Pick(ex.Message); }
    }

    /// <summary>
    /// The button's Tag holds its row. Pending edits are committed before removal, so no cell or
    /// row edit is left open on a row that is gone.
    /// </summary>
    void RemoveRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Controls.Button { Tag: LabelRow row })
        {
            QueueGrid.CommitEdit(Controls.DataGridEditingUnit.Cell, true);
            QueueGrid.CommitEdit(Controls.DataGridEditingUnit.Row, true);
            _queue.Remove(row); UpdateCount();
        }
        e.Handled = true;
    }

    void Clear_Click(object sender, RoutedEventArgs e)
    {
        // An empty list, or any answer other than an explicit Yes, leaves the queue as it is; No
        // is the default button.
        if (_queue.Count == 0 || MessageBox.Show(this, T("تفريغ قائمة الطباعة؟", "Clear the print list?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _queue.Clear();
        UpdateCount();
    }

    void UpdateCount()
    {
        // Shows the number of rows and the total number of labels, summed as long.
        CountText.Text = $"{UiLanguage.T("الأصناف", "Items")}: {_queue.Count:N0}  ·  {UiLanguage.T("الملصقات", "Labels")}: {_queue.Sum(x => (long)x.Copies):N0}";
    }

    /// <summary>
    /// Commits grid edits and validates the profile and every copy count. For each row that will
    /// print, it checks that the barcode fits the label's barcode width in millimetres. Each row is
    /// then repeated once per copy, so a row with 3 copies gives three entries and rows with zero
    /// copies are dropped.
    /// </summary>
    IReadOnlyList<LabelRow> Items()
    {
        if (!QueueGrid.CommitEdit(Controls.DataGridEditingUnit.Cell, true) || !QueueGrid.CommitEdit(Controls.DataGridEditingUnit.Row, true))
            throw new ArgumentException(T("راجع أعداد النسخ؛ يجب أن تكون أرقامًا صحيحة.", "Correct the copy counts; use whole numbers."));
        _profile.Validate();
        BarcodeLabelLayout.ValidateCopies(_queue.Select(x => x.Copies));
        foreach (var row in _queue.Where(x => x.Copies > 0))
            BarcodeLabelLayout.ValidateBarcodeWidth(row.Barcode, BarcodeLabelRenderer.BarcodeWidth(_profile.WidthMm * 96 / 25.4) * 25.4 / 96);
        return [.. _queue.Where(x => x.Copies > 0).SelectMany(x => Enumerable.Repeat(x, x.Copies))];
    }
}
