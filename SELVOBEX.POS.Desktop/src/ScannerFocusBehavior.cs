/*
 * Keeps keyboard focus on one barcode TextBox per window by listening for Button clicks, Enter
 * released in an editor field, focus leaving an editor, left clicks on empty background while an
 * editor TextBox is focused, and the window being activated. Every trigger calls Request. Request
 * queues a check on the dispatcher at Background priority, and a generation counter lets only the
 * newest queued check act. That check moves focus only if the window, the target, the ready
 * callback and the current focus all allow it, and only after the commit callback returns true.
 * Closing the window removes every handler and cancels any pending check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace SELVOBEX.POS.Desktop;

internal sealed class ScannerFocusBehavior
{
    /// <summary>
    /// Holds the instance on its window, so a second Attach on the same window does nothing.
    /// </summary>
    private static readonly DependencyProperty RegistrationProperty =
        DependencyProperty.RegisterAttached("Registration", typeof(ScannerFocusBehavior), typeof(ScannerFocusBehavior));

    private readonly Window owner;
    private readonly TextBox target;
    private readonly FrameworkElement[] editors;
    private readonly Func<bool> ready;
    private readonly Func<bool> commit;
    /// <summary>
    /// Raised by each request and on close, so a queued check whose captured number no longer
    /// matches returns without acting.
    /// </summary>
    private int generation;

    private ScannerFocusBehavior(Window owner, TextBox target, Func<bool> ready, Func<bool> commit, FrameworkElement[] editors)
    {
        this.owner = owner;
        this.target = target;
        this.ready = ready;
        this.commit = commit;
        this.editors = editors;
        // Passing true means events that controls already marked handled still arrive here.
        owner.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Clicked), true);
        owner.AddHandler(Keyboard.KeyUpEvent, new KeyEventHandler(KeyReleased), true);
        owner.AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(EditorLeft), true);
        owner.AddHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(BackgroundClicked), true);
        owner.Activated += Activated;
        owner.Closed += Closed;
    }

    internal static void Attach(
        Window owner,
        TextBox target,
        Func<bool> ready,
        Func<bool> commit,
        params FrameworkElement[] editors)
    {
        if (owner.GetValue(RegistrationProperty) is not null) return;
        owner.SetValue(RegistrationProperty, new ScannerFocusBehavior(owner, target, ready, commit, editors));
    }

    /// <summary>
    /// True when the source is one of the editors or a visual descendant of one. Non-visual sources
    /// always give false.
    /// </summary>
    private bool InEditor(object? source)
    {
        if (source is not DependencyObject element ||
            source is not (Visual or Visual3D)) return false;
        foreach (var editor in editors)
            if (ReferenceEquals(element, editor) || editor.IsAncestorOf(element)) return true;
        return false;
    }

    /// <summary>
    /// Only clicks inside a Button count. Other ButtonBase controls, such as toggle buttons, do not
    /// trigger a request.
    /// </summary>
    private void Clicked(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source &&
            Ancestor<Button>(source) is not null)
            Request();
    }

    /// <summary>
    /// Forced, because focus is still in an editor TextBox, which Request would otherwise leave
    /// alone.
    /// </summary>
    private void KeyReleased(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && InEditor(e.OriginalSource))
            Request(forceEditor: true);
    }

    private void EditorLeft(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving from an editor straight to the target needs nothing. Moving to another
        // text, password or combo box is left to the user.
        if (!InEditor(e.OldFocus) || ReferenceEquals(e.NewFocus, target)) return;
        if (e.NewFocus is null) { Request(forceEditor: true); return; }
        if (e.NewFocus is not (TextBox or PasswordBox or ComboBox)) Request();
    }

    private void Activated(object? sender, EventArgs e) => Request();

    /// <summary>
    /// Clicks on interactive controls, list rows, grid cells, menus or scrollbars are excluded so
    /// those controls keep their own focus handling.
    /// </summary>
    private void BackgroundClicked(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left ||
            Keyboard.FocusedElement is not TextBox focused ||
            !InEditor(focused) ||
            e.OriginalSource is not DependencyObject source) return;
        if (Ancestor<TextBoxBase>(source) is not null ||
            Ancestor<ButtonBase>(source) is not null ||
            Ancestor<ComboBox>(source) is not null ||
            Ancestor<DataGridCell>(source) is not null ||
            Ancestor<ListBoxItem>(source) is not null ||
            Ancestor<MenuItem>(source) is not null ||
            Ancestor<ScrollBar>(source) is not null ||
            Ancestor<Thumb>(source) is not null) return;
        Request(forceEditor: true);
    }

    internal void Request(bool forceEditor = false)
    {
        if (!ScannerFocusSettings.Enabled) return;
        // Example: three triggers in a row capture 1, 2 and 3. The first two queued checks see a
        // mismatch and return, so only the third runs.
        var request = ++generation;
        owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (request != generation || !ScannerFocusSettings.Enabled ||
                !owner.IsLoaded || !owner.IsVisible || !owner.IsActive ||
                !owner.IsEnabled || !target.IsVisible || !target.IsEnabled ||
                target.IsReadOnly || !ready() ||
                owner.OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) return;
            var focused = Keyboard.FocusedElement;
            // Focus inside another presentation source, such as a popup or another window, is left
            // where it is.
            if (focused is Visual visual &&
                PresentationSource.FromVisual(visual) is { } source &&
                !ReferenceEquals(source, PresentationSource.FromVisual(owner))) return;
            if (focused is TextBox editor && !ReferenceEquals(editor, target)) {
                // Another TextBox gives up focus only when the request is forced and that box
                // belongs to the editors.
                if (!forceEditor || !InEditor(editor)) return;
            }
            if (focused is PasswordBox or ComboBox ||
                (!forceEditor && focused is DataGridCell)) return;
            if (focused is DependencyObject currentObject &&
                Ancestor<ComboBox>(currentObject) is not null) return;
            // Commit runs last. If it returns false, focus stays where it is.
            if (!commit()) return;
            target.Focus();
            // Selecting all lets the next scan replace the previous text.
            target.SelectAll();
        });
    }

    /// <summary>
    /// Checks the node itself first, then follows visual parents for Visual or Visual3D nodes and
    /// logical parents for all others, returning the nearest match.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject node) where T : DependencyObject
    {
        for (DependencyObject? current = node; current is not null;
             current = current is Visual or Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
            if (current is T match) return match;
        return null;
    }

    private void Closed(object? sender, EventArgs e)
    {
        // Makes any check still queued give up.
        generation++;
        owner.Activated -= Activated;
        owner.Closed -= Closed;
        // RemoveHandler matches on the target and method, so new delegate instances remove the
        // handlers added earlier.
        owner.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Clicked));
        owner.RemoveHandler(Keyboard.KeyUpEvent, new KeyEventHandler(KeyReleased));
        owner.RemoveHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(EditorLeft));
        owner.RemoveHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(BackgroundClicked));
        owner.ClearValue(RegistrationProperty);
    }
}
