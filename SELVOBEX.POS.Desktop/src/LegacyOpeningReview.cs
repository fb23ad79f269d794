/*
 * Shows a modal review of customer and supplier opening balances loaded from
 * IFinanceAdministration, and lets staff post them to the accounts in one confirmed step. The
 * loaded review supplies the rows, a matched flag, a message and a stamp, and the stamp is sent
 * back unchanged with the posting request. Posting is offered only when the review matched and has
 * rows. A shared busy flag links the save handler to the window's closing handler.
 */
using SELVOBEX.POS.Application.Finance;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

internal static class LegacyOpeningReview
{
    internal static async Task ShowAsync(Window owner, IFinanceAdministration service,
        Guid actor)
    {
        // The review is loaded once per window, and nothing here reloads it after a failed
        // posting.
        var review = await service.LegacyOpeningsAsync(actor);
        var window = new Window
        {
            Owner = owner,
            Title = Localize("مراجعة افتتاحيات العملاء والموردين", "Review existing party openings"),
            Width = 850, Height = 650,
            MaxWidth = SystemParameters.WorkArea.Width - 24,
            MaxHeight = SystemParameters.WorkArea.Height - 24, MinWidth = 520, MinHeight = 400,
            FlowDirection = owner.FlowDirection,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var layout = new DockPanel { Margin = new Thickness(16) };
        window.Content = layout;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        // The message colour shows whether the review matched: dark slate grey when it did, the
        // theme error brush when it did not.
        header.Children.Add(new TextBlock
        {
            Text = UiLanguage.Pick(review.Message),
            Foreground = review.Matched ? Brushes.DarkSlateGray : ThemeBrushes.Error,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 4, 4, 10)
        });
        // Sums match Kind exactly against "Customer" or "Supplier", and rows of any other kind
        // count only toward the opening total. Example: customer rows of 100 and 50 and a supplier
        // row of 30 show 3 openings, 150.00 and 30.00.
        header.Children.Add(new TextBlock
        {
            Text = Localize($"{review.Rows.Count} افتتاح — العملاء {review.Rows.Where(r => r.Kind == "Customer").Sum(r => r.Opening):N2} — الموردون {review.Rows.Where(r => r.Kind == "Supplier").Sum(r => r.Opening):N2}",
                       $"{review.Rows.Count} openings — customers {review.Rows.Where(r => r.Kind == "Customer").Sum(r => r.Opening):N2} — suppliers {review.Rows.Where(r => r.Kind == "Supplier").Sum(r => r.Opening):N2}"),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold
        });
        var footer = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 0)
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        // The posting date defaults to today in Riyadh time; the save handler does nothing if the
        // picker is cleared.
        var date = new DatePicker
        {
            SelectedDate = RiyadhTime.Today,
            MaxWidth = 180, HorizontalAlignment = HorizontalAlignment.Left
        };
        footer.Children.Add(new TextBlock
        {
            Text = Localize("تاريخ الترحيل (الفترات المقفلة لا تُعدل)",
                       "Posting date (closed periods stay protected)")
        });
        footer.Children.Add(date);
        var reason = new TextBox
        {
            MaxLength = 500,
            Text = Localize("اعتماد وترحيل افتتاحيات الأطراف المسجلة",
                       "Adopt recorded party opening balances")
        };
        footer.Children.Add(new TextBlock
        {
            Text = Localize("البيان", "Description"), Margin = new Thickness(4, 8, 4, 2)
        });
        footer.Children.Add(reason);
        // Save is enabled only when the review matched and has at least one row. The finally block
        // restores this same rule after every attempt.
        var save = new Button
        {
            Content = Localize("تأكيد الترحيل إلى الحسابات دون زيادة رصيد الأطراف", "Confirm ledger posting without increasing party balances"),
            IsEnabled = review.Matched && review.Rows.Count > 0,
            Margin = new Thickness(4, 10, 4, 0)
        };
        footer.Children.Add(save);
        var ids = new DataGrid
        {
            IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false,
            ItemsSource = review.Rows
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(ids,
            ScrollBarVisibility.Auto);
        layout.Children.Add(ids);
        // Only the two money columns get an N2 format; name and kind bind as plain text.
        foreach (var (header2, binding, width) in new[]
        {
            (Localize("الطرف", "Party"), nameof(LegacyOpeningItem.Name), 300d),
            (Localize("النوع", "Type"), nameof(LegacyOpeningItem.Kind), 100d),
            (Localize("الافتتاح المسجل", "Recorded opening"), nameof(LegacyOpeningItem.Opening), 160d),
            (Localize("الرصيد الحالي — يبقى كما هو", "Current balance — unchanged"), nameof(LegacyOpeningItem.CurrentBalance), 200d)
        }) ids.Columns.Add(new DataGridTextColumn
        {
            Header = header2,
            Binding = new Binding(binding)
            {
                StringFormat = binding is
                    nameof(LegacyOpeningItem.Opening) or
                    nameof(LegacyOpeningItem.CurrentBalance) ? "N2" : null },
            Width = width
        });
        // One operation id is created per window and sent with every save attempt from it,
        // including a retry after an error.
        var operation = Guid.NewGuid();
        var busy = false;
        // While a posting is in flight the window refuses to close.
        window.Closing += (_, e) => { if (busy) e.Cancel = true; };
        save.Click += async (_, _) =>
        {
            if (busy || date.SelectedDate is not DateTime posting) return;
            // The confirmation defaults to No, so only an explicit Yes proceeds.
            if (MessageBox.Show(window,
                Localize("سيضاف افتتاح الذمم إلى الحسابات مقابل حقوق الملكية. لن يضاف المبلغ مرة ثانية إلى بطاقة العميل أو المورد، ولن تتغير الفواتير أو الضريبة. متابعة؟",
                    "Posts opening receivables/payables against equity, without increasing party balances again or changing invoices/VAT. Continue?"),
                window.Title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            busy = true; save.IsEnabled = false;
            try
            {
                await service.AdoptLegacyOpeningsAsync(operation, review.Stamp,
                    posting, reason.Text, actor);
                // busy is cleared before DialogResult is set, because setting it closes the window
                // and the Closing handler would otherwise cancel that close.
                busy = false;
                System.Windows.MessageBox.Show(window,
                    Localize("تم ترحيل الافتتاحيات وتطابق رصيد الأطراف والحسابات.",
                        "Opening balances posted; party and control balances match."));
                window.DialogResult = true;
            }
            catch (Exception ex)
            {
                // A failure leaves the window open with the service message shown.
                System.Windows.MessageBox.Show(window, UiLanguage.Pick(ex.Message));
            }
            finally
            {
                busy = false;
                save.IsEnabled = review.Matched && review.Rows.Count > 0;
            }
        };
        // ShowDialog blocks until the window closes, so the returned task completes only after the
        // review is dismissed or posted.
        window.ShowDialog();
    }
    internal static string Localize(string ar, string en) => UiLanguage.T(ar, en);
}
