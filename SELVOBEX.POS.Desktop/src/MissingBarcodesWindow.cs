/*
 * Shows a window that previews barcodes for products lacking one and then generates them after
 * confirmation. On load it asks the product service for a preview and shows the proposed barcodes
 * in a read-only grid. Confirming sends exactly the previewed items back to the service to
 * generate. The handlers share the preview, the current user id captured at construction and a
 * busy flag that blocks repeat clicks and closing during generation.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

internal sealed class MissingBarcodesWindow : Window
{
    internal MissingBarcodesWindow()
    {
        Title = UiLanguage.T("توليد باركود للأصناف بدون باركود", "Generate missing product barcodes");
        Width = 920; Height = 660; MinWidth = 600; MinHeight = 420; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var footer = new StackPanel { }; DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap }; footer.Children.Add(status);
        var buttons = new WrapPanel(); footer.Children.Add(buttons);
        var apply = new Button { Content = UiLanguage.T("تأكيد وتوليد الباركودات المعروضة", "Confirm and generate displayed barcodes"), IsEnabled = false };
        buttons.Children.Add(apply);
        var close = new Button { Content = UiLanguage.T("إغلاق", "Close") };
        buttons.Children.Add(close); close.Click += (_, _) => Close();
        var warning = new TextBlock { Text = UiLanguage.T("معاينة فقط قبل التأكيد. لا يتغير باركود قائم، وتُستبعد أصناف الميزان والنطاقات المحجوزة. يعاد التحقق عند التنفيذ.", "Preview only until confirmed. Existing barcodes, scale items and reserved ranges are protected and rechecked on execution."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) }; DockPanel.SetDock(warning, Dock.Top); root.Children.Add(warning);
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };
        foreach (var pair in new[] { (UiLanguage.T("رقم الصنف", "Item number"), "Number"), (UiLanguage.T("الاسم", "Name"), "Name"), (UiLanguage.T("الباركود المقترح", "Proposed barcode"), "Barcode") }) grid.Columns.Add(new DataGridTextColumn { Header = pair.Item1, Binding = new System.Windows.Data.Binding(pair.Item2), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        root.Children.Add(grid);
        // The user id is read once when the window is built. A null id makes the preview fail and
        // keeps Apply from doing anything.
        BarcodeBulkPreview? preview = null; IProductService service = AppServices.Get<IProductService>(); var actor = AppServices.Get<ICurrentUser>().UserId; bool busy = false;
        Loaded += async (_, _) =>
        {
            try
            {
                // Without a signed-in user the exception's message is shown in the status line and
                // Apply stays disabled.
                if (actor is null) throw new UnauthorizedAccessException();
                preview = await service.PreviewMissingBarcodesAsync(actor.Value); grid.ItemsSource = preview.Items;
                status.Text = UiLanguage.T($"مؤهل: {preview.Items.Count} — أصناف ميزان مستبعدة: {preview.ExcludedScaleItems}", $"Eligible: {preview.Items.Count} — excluded scale items: {preview.ExcludedScaleItems}");
                // Apply is enabled only when at least one item is eligible, and no other line ever
                // sets it back to true.
                apply.IsEnabled = preview.Items.Count > 0;
            }
            catch (Exception error) { status.Text = error.Message; }
        };
        apply.Click += async (_, _) =>
        {
            // Ignores clicks while a run is active or when there is no preview or user.
            if (busy || preview is null || actor is null) return;
            if (MessageBox.Show(this, UiLanguage.T($"إنشاء {preview.Items.Count} باركود؟", "Generate " + preview.Items.Count + " barcodes?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Apply stays disabled after the run, so each window generates at most once.
            busy = true; apply.IsEnabled = false;
            // The status shows the full error count but lists only the first 20 messages.
            try { var result = await service.GenerateMissingBarcodesAsync(preview.Items, actor.Value); status.Text = UiLanguage.T($"ناجح: {result.Generated} — متجاوز: {result.Skipped} — أخطاء: {result.Errors.Count}", $"Generated: {result.Generated} — skipped: {result.Skipped} — errors: {result.Errors.Count}") + "\n" + string.Join("\n", result.Errors.Take(20)); }
            catch (Exception error) { status.Text = error.Message; }
            finally { busy = false; }
        };
        // Closing is refused while generation runs, so the window cannot go away mid-request.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
    }
}
