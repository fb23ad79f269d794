/*
 * Installs one class-level PreviewKeyDown handler for every Window. The handler is registered to
 * run even for events already marked handled, although it returns early on those itself. The
 * checks run in a fixed order: modifiers and focus first, then Enter inside editors, then Enter
 * that would reach a protected default button, then Enter or Space on a focused button, and last
 * the arrow keys. Permission checks apply only when a current user with a UserId can be resolved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

/// <summary>ملاحة لوحة المفاتيح في النوافذ: Enter وSpace ينشّطان الزر المركّز،
/// والأسهم تنقل التركيز بين العناصر. المستخدم الذي لا يملك صلاحية
/// التأكيد بلوحة المفاتيح لا يستطيع تنشيط الأزرار المحمية بها.</summary>
internal static class KeyboardNavigationPolicy
{
    /// <summary>
    /// Setting this false at run time lets every key pass through untouched.
    /// </summary>
    internal static bool Enabled { get; set; } = true;

    internal static void Install()
        => EventManager.RegisterClassHandler(
            typeof(Window),
            UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((_, e) =>
            {
                // Any modifier skips the handler, so combinations such as Ctrl+Enter keep their
                // normal behaviour.
                if (!Enabled || e.Handled || Keyboard.Modifiers != ModifierKeys.None)
                    return;
                if (_ is not Window) return;
                if (Keyboard.FocusedElement is not FrameworkElement focused) return;
                // When the provider or service is missing, approval is null and every later
                // `approval?.UserId is not null` test fails, so no permission restriction applies.
                var approval = AppServices.Provider?.GetService(typeof(Application.Abstractions.ICurrentUser))
                    as Application.Abstractions.ICurrentUser;
                // Enter stays with the editor in multi-line text boxes, date text boxes, and
                // anything inside a DataGrid or ComboBox.
                if (e.Key == Key.Enter && focused is not Button && PreserveEditorEnter(focused))
                    return;
                // This stops Enter from reaching the window's default button when the user lacks
                // ui.keyboardConfirm and a visible, enabled default button marked for keyboard
                // approval exists.
                if (e.Key == Key.Enter && focused is not Button
                    && approval?.UserId is not null
                    && !approval.HasPermission("ui.keyboardConfirm")
                    && FindDefault((Window)_))
                {
                    e.Handled = true;
                    return;
                }
                if ((e.Key == Key.Enter || e.Key == Key.Space)
                    && focused is Button keyboardButton)
                {
                    // Only buttons marked for keyboard approval are blocked; unmarked buttons
                    // still activate for users without the permission.
                    if (UiAccess.GetKeyboardApproval(keyboardButton)
                        && approval?.UserId is not null
                        && !approval.HasPermission("ui.keyboardConfirm"))
                    {
                        e.Handled = true;
                        return;
                    }
                    if (keyboardButton.IsEnabled && keyboardButton.IsVisible)
                    {
                        // The routed Click event is raised directly on the button, its Command (if
                        // any) is executed, and the key is consumed only if the button could
                        // actually be clicked.
                        keyboardButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        if (keyboardButton.Command is RoutedCommand routedCommand)
                        {
                            var target = keyboardButton.CommandTarget ?? keyboardButton;
                            if (routedCommand.CanExecute(keyboardButton.CommandParameter, target))
                                routedCommand.Execute(keyboardButton.CommandParameter, target);
                        }
                        else if (keyboardButton.Command?.CanExecute(keyboardButton.CommandParameter) == true)
                            keyboardButton.Command.Execute(keyboardButton.CommandParameter);
                        e.Handled = true;
                    }
                    return;
                }
                // Arrow keys inside these controls are left to the controls' own navigation.
                if (focused is TextBox or PasswordBox or ComboBox
                    or System.Windows.Controls.DataGrid or ListBox) return;
                var direction = e.Key switch
                {
                    Key.Right => FocusNavigationDirection.Right,
                    Key.Left => FocusNavigationDirection.Left,
                    Key.Up => FocusNavigationDirection.Up,
                    Key.Down => FocusNavigationDirection.Down,
                    _ => (FocusNavigationDirection?)null,
                };
                if (direction is not null)
                {
                    focused.MoveFocus(new TraversalRequest(direction.Value));
                    e.Handled = true;
                }
            }),
            true);

    /// <summary>
    /// Walks up the visual tree from the focused element, so an editor nested at any depth inside a
    /// grid or combo box still keeps Enter.
    /// </summary>
    private static bool PreserveEditorEnter(FrameworkElement focused)
    {
        if (focused is TextBox { AcceptsReturn: true } or System.Windows.Controls.Primitives.DatePickerTextBox)
            return true;
        for (DependencyObject? item = focused;
            item is not null;
            item = VisualTreeHelper.GetParent(item))
        {
            if (item is System.Windows.Controls.DataGrid or System.Windows.Controls.ComboBox)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Depth-first search that stops at the first matching button and checks the root itself before
    /// its children; the cost grows with the size of the window's visual tree.
    /// </summary>
    private static bool FindDefault(DependencyObject root)
    {
        if (root is Button button
            && button.IsDefault
            && button.IsVisible
            && button.IsEnabled
            && UiAccess.GetKeyboardApproval(button))
            return true;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            if (FindDefault(VisualTreeHelper.GetChild(root, i))) return true;
        }
        return false;
    }
}
