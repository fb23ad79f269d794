/*
 * The restaurant table map of the sales screen. It lists the tables that have an open order, with
 * guests and total, and lets the cashier open one of them or type the name of a free table.
 * Chosen holds the picked table name when the dialog closes with true.
 */
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal sealed class TablesWindow : Window
{
    internal string? Chosen { get; private set; }

    internal TablesWindow()
    {
        Title = UiLanguage.T("الطاولات", "Tables"); Width = 620; Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var entry = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(entry, Dock.Top);
        var open = new Button { Content = UiLanguage.T("فتح", "Open"), IsDefault = true, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(open, Dock.Right);
        var name = new TextBox { MaxLength = 40, FontSize = 16 };
        entry.Children.Add(open);
        entry.Children.Add(name);
        root.Children.Add(entry);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        var tables = new WrapPanel();
        root.Children.Add(new ScrollViewer { Content = tables, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        open.Click += (_, _) =>
        {
            var text = name.Text.Trim();
            if (text.Length == 0) { status.Text = UiLanguage.T("اكتب اسم الطاولة أو اخترها.", "Type a table name or pick one."); return; }
            Pick(text);
        };
        Loaded += async (_, _) =>
        {
            name.Focus();
            try
            {
                var orders = await AppServices.Get<ITableOrderService>().OpenAsync();
                foreach (var order in orders.OrderBy(x => x.Table, StringComparer.CurrentCulture))
                {
                    var button = new Button
                    {
                        Content = $"{order.Table}\n{UiLanguage.T("ضيوف", "Guests")}: {order.Guests}",
                        MinWidth = 110, MinHeight = 70, Margin = new Thickness(4)
                    };
                    button.Click += (_, _) => Pick(order.Table);
                    tables.Children.Add(button);
                }
                if (orders.Count == 0) status.Text = UiLanguage.T("لا توجد طاولات مفتوحة.", "No open tables.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                status.Text = UiLanguage.Pick(ex.Message);
            }
        };
    }

    private void Pick(string table)
    {
        Chosen = table;
        DialogResult = true;
    }
}
