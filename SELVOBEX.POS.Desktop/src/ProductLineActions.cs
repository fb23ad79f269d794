/*
 * Builds the product right-click menu and attaches it to any surface. Install listens for
 * right-button releases and walks up the element trees from the click point to the surface,
 * looking for a product id in a DataContext. It gives up if the path passes through a text input.
 * When an id is found, it builds a fresh menu through Create for that id. Each item appears only
 * when the user holds its permissions, and the check is repeated when the item is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using SELVOBEX.POS.Application.Abstractions;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// القائمة المشتركة لإجراءات الصنف: بطاقة الصنف وتقرير حركته، كلٌّ حسب صلاحيته.
/// </summary>
internal static class ProductLineActions
{
    /// <summary>
    /// تبني القائمة بالعناصر التي يملك المستخدم صلاحيتها، وتعيد التحقق من الصلاحية عند النقر.
    /// </summary>
    internal static ContextMenu Create(ICurrentUser user, Func<Task> card, Action movement)
    {
        var menu = new ContextMenu { FlowDirection = UiLanguage.English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft };

        // The item card needs both permissions. The click handler checks them again, so a menu
        // that is still open never runs an action the user can no longer perform.
        if (user.HasPermission("products.documentCard") && user.HasPermission("products.manage"))
        {
            var open = new MenuItem { Header = UiLanguage.T("بطاقة الصنف", "Item card") };
            open.Click += async (_, _) =>
            {
                if (user.HasPermission("products.documentCard") && user.HasPermission("products.manage"))
                    await card();
            };
            menu.Items.Add(open);
        }

        if (user.HasPermission("products.movement.view"))
        {
            var move = new MenuItem { Header = UiLanguage.T("تقرير حركة الصنف", "Item movement report") };
            move.Click += (_, _) => { if (user.HasPermission("products.movement.view")) movement(); };
            menu.Items.Add(move);
        }

        return menu;
    }

    /// <summary>
    /// يفتح القائمة عند الضغط بزر الماوس الأيمن على عنصر يحمل معرّف صنف في سياق بياناته،
    /// ويتجاهل حقول الإدخال.
    /// </summary>
    internal static void Install(
        FrameworkElement surface,
        ICurrentUser user,
        Func<object?, Guid?> identify,
        Func<bool> busy,
        Func<Guid, Task> card,
        Action<Guid> movement)
    {
        // handledEventsToo makes the menu open even when a child control has already marked the
        // mouse-up as handled.
        surface.AddHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            // Clicks during busy work, and clicks whose source is not a DependencyObject, are
            // ignored.
            if (e.ChangedButton != MouseButton.Right || busy()
                || e.OriginalSource is not DependencyObject origin)
                return;
            Guid? productId = null;
            // The walk stops at the surface; it stops early only when a text input is found on the
            // path.
            for (var current = origin; current is not null; current = Parent(current))
            {
                // A text or password box anywhere on the path cancels the menu, leaving that
                // control's own right-click behaviour.
                if (current is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox)
                    return;
                // Only the first id found is kept, so the innermost DataContext that identifies a
                // product wins.
                if (productId is null && current is FrameworkElement element
                    && identify(element.DataContext) is { } id)
                    productId = id;
                if (ReferenceEquals(current, surface))
                    break;
            }
            if (productId is not { } resolved)
                return;

            var menu = Create(user,
                () => card(resolved),
                () => movement(resolved));
            // Once a product id is found, the event is marked handled even if the user has no
            // permitted items and no menu opens.
            e.Handled = true;
            if (menu.Items.Count == 0)
                return;
            menu.PlacementTarget = surface;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }), handledEventsToo: true);
    }

    /// <summary>
    /// Visuals are walked through the visual tree and everything else through the logical tree, so
    /// content elements such as text runs still reach their container.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject element) =>
        element is System.Windows.Media.Media3D.Visual3D or System.Windows.Media.Visual
            ? System.Windows.Media.VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
}
