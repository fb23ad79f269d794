/*
 * Gives every window a personal layout: Attach restores the signed-in user's saved bounds once and
 * binds Ctrl+Shift+L to a small menu. Actions builds that menu's items (save the window's size and
 * columns, choose the visible columns, go back to the default layout), which PosWindow also puts
 * into its tools menu. Saving needs a signed-in user; the message of a refused save is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SELVOBEX.POS.Desktop;

internal static class WindowLayoutMenu
{
    private static readonly DependencyProperty AttachedProperty = DependencyProperty.RegisterAttached(
        "Attached", typeof(bool), typeof(WindowLayoutMenu), new PropertyMetadata(false));

    internal static void Attach(Window window)
    {
        if ((bool)window.GetValue(AttachedProperty)) return;
        window.SetValue(AttachedProperty, true);
        try { WindowLayoutSettings.RestoreBounds(window); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { App.Log(ex); }
        var command = new RoutedCommand();
        window.CommandBindings.Add(new CommandBinding(command, (_, _) =>
        {
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint, FlowDirection = window.FlowDirection };
            foreach (var item in Actions(window)) menu.Items.Add(item);
            menu.IsOpen = true;
        }));
        window.InputBindings.Add(new KeyBinding(command, Key.L, ModifierKeys.Control | ModifierKeys.Shift));
    }

    internal static IEnumerable<MenuItem> Actions(Window window)
    {
        MenuItem Item(string name, string ar, string en, Action action)
        {
            var item = new MenuItem { Name = name, Header = UiLanguage.T(ar, en), Padding = new Thickness(10, 7, 10, 7) };
            item.Click += (_, _) =>
            {
                try { action(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    MessageBox.Show(window, UiLanguage.Pick(ex.Message), window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            return item;
        }
        yield return Item("LayoutSave", "حفظ تنسيق النافذة", "Save window layout", () => WindowLayoutSettings.Save(window));
        if (WindowLayoutSettings.Tables(window).Any())
            yield return Item("LayoutColumns", "الأعمدة الظاهرة", "Visible columns", () => new ColumnLayoutWindow(window) { Owner = window }.ShowDialog());
        yield return Item("LayoutReset", "التنسيق الافتراضي", "Default layout", () => WindowLayoutSettings.Reset(window));
    }
}
