/*
 * Gives WPF text and password boxes a popup number pad and cleans up what they contain. Install
 * registers class-wide handlers: focus or a left click on a box with a numeric mode opens the pad,
 * focus moving to any other element closes it, and every text change in a numeric TextBox has
 * Arabic-Indic and Persian digits and separators rewritten. Only one pad exists at a time, held in
 * shared static state. Opening a new pad always closes the previous one first. Closing a TextBox
 * pad pushes its text to the binding source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

public static class NumericTouchInput
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.RegisterAttached(
        "Mode", typeof(string), typeof(NumericTouchInput), new PropertyMetadata(""));
    /// <summary>
    /// One popup and its target TextBox are shared by every box, so Show and ShowPassword call
    /// Close before building a new pad.
    /// </summary>
    static bool _enabled; static Popup? _popup; static TextBox? _target;
    /// <summary>
    /// Turning the feature off also closes any pad that is open.
    /// </summary>
    public static bool Enabled { get => _enabled; set { _enabled = value; if (!value) Close(); } }
    public static string GetMode(DependencyObject value) => (string)value.GetValue(ModeProperty);
    public static void SetMode(DependencyObject value, string mode) => value.SetValue(ModeProperty, mode);
    public static void Mark(TextBox value, bool integer = false) => SetMode(value, integer ? "Integer" : "Decimal");
    public static void Mark(PasswordBox value, bool integer = true) => SetMode(value, "Integer");
    /// <summary>
    /// Class handlers cannot be removed, so the _installed flag keeps repeated calls from stacking
    /// duplicates. The final true also runs them for events already marked handled.
    /// </summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // GotKeyboardFocus bubbles through ancestors; sender == e.NewFocus limits this to the
        // element that actually took focus.
        EventManager.RegisterClassHandler(typeof(UIElement), UIElement.GotKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)((sender, e) =>
        { if (sender == e.NewFocus && sender is FrameworkElement element && !(sender is TextBox or PasswordBox)) { Close(); TouchKeyboardPolicy.LeaveEditor(element); } }), true);
        EventManager.RegisterClassHandler(typeof(PasswordBox), UIElement.GotKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)((sender, e) =>
        { if (sender is PasswordBox box) { if (GetMode(box).Length == 0 || !Enabled) Close(); else ShowPassword(box); } }), true);
        // Deferred with BeginInvoke so the pad opens after the click finishes. This also reopens
        // it when the box already had focus and no focus event fires.
        EventManager.RegisterClassHandler(typeof(PasswordBox), UIElement.PreviewMouseLeftButtonDownEvent, (MouseButtonEventHandler)((sender, e) =>
        { if (sender is PasswordBox box) box.Dispatcher.BeginInvoke(new Action(() => ShowPassword(box))); }), true);
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)Focused, true);
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewMouseLeftButtonDownEvent, (MouseButtonEventHandler)Pressed, true);
        EventManager.RegisterClassHandler(typeof(TextBox), TextBoxBase.TextChangedEvent, (TextChangedEventHandler)Normalize, true);
    }

    /// <summary>
    /// Builds the PIN pad. Done only closes, Clear empties the box, and backspace always drops the
    /// last character rather than the one at the caret.
    /// </summary>
    static void ShowPassword(PasswordBox box)
    {
        if (!Enabled || GetMode(box).Length == 0 || !box.IsEnabled || !box.IsVisible) return;
        Close(); if (!TouchKeyboardPolicy.UseInternal(box)) return;
        var grid = new UniformGrid { Columns = 3, FlowDirection = FlowDirection.LeftToRight };
        var keys = new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "⌫", "0", UiLanguage.T("مسح", "Clear"), UiLanguage.T("تم", "Done") };
        foreach (var key in keys)
        {
            var button = new Button { Content = key, Focusable = false, MinHeight = 44, MinWidth = 0, Margin = new Thickness(3), Padding = new Thickness(6) };
            button.Click += (_, _) =>
            {
                if (key == UiLanguage.T("تم", "Done")) Close();
                else if (key == UiLanguage.T("مسح", "Clear")) box.Clear();
                else if (key == "⌫") { if (box.Password.Length > 0) box.Password = box.Password[..^1]; }
                else if (box.MaxLength == 0 || box.Password.Length < box.MaxLength) box.Password += key;
            };
            grid.Children.Add(button);
        }
        _popup = new Popup
        {
            PlacementTarget = box,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Child = grid, Width = 250, Padding = new Thickness(8),
                CornerRadius = new CornerRadius(12), Background = Brushes.White,
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1)
            }
        };
        _popup.IsOpen = true;
    }

    /// <summary>
    /// An explicit Mode wins. Otherwise the first DataGridCell ancestor whose text column has a
    /// binding path decides. The last segment of a path such as "Line.Qty" is looked up on the row
    /// object, and an int? property yields "Integer". Any other type, or a null DataContext, yields
    /// "".
    /// </summary>
    internal static string Mode(TextBox box)
    {
        var declared = GetMode(box);
        if (declared.Length > 0) return declared;
        for (DependencyObject? parent = box; parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is not DataGridCell cell || cell.Column is not DataGridTextColumn column ||
                column.Binding is not Binding binding || binding.Path?.Path is not { } path) continue;
            var propertyName = path.Split('.').Last();
            var type = cell.DataContext?.GetType().GetProperty(propertyName)?.PropertyType;
            // Nullable.GetUnderlyingType rejects null, so typeof(object) is passed instead. That
            // returns null, and the original type is kept.
            type = Nullable.GetUnderlyingType(type ?? typeof(object)) ?? type;
            if (type == typeof(int) || type == typeof(long) || type == typeof(short)) return "Integer";
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return "Decimal";
            return "";
        }
        return "";
    }
    static void Focused(object sender, KeyboardFocusChangedEventArgs e)
    { if (sender is TextBox box) { if (!Enabled || Mode(box).Length == 0 || box.IsReadOnly) Close(); else Show(box); } }
    static void Pressed(object sender, MouseButtonEventArgs e)
    { if (sender is TextBox box) box.Dispatcher.BeginInvoke(new Action(() => Show(box))); }

    /// <summary>
    /// Setting box.Text below raises TextChanged again; this flag stops that re-entry from
    /// normalizing twice.
    /// </summary>
    static bool _normalizing;
    static void Normalize(object sender, TextChangedEventArgs e)
    {
        if (!_normalizing && sender is TextBox box)
        {
            var mode = Mode(box);
            if (mode.Length == 0) return;
            bool allowComma = mode == "IntegerList";
            // Each digit maps by its offset from its script's zero, so "١٢٫٥" becomes "12.5".
            // Commas become '.' except in IntegerList mode, where they stay list separators. The
            // Arabic thousands mark ٬ becomes ',' there too and is dropped in every other mode.
            var normalized = new string(box.Text.Where(c => allowComma || c != '٬').Select(c => c switch
            {
                >= '٠' and <= '٩' => (char)('0' + c - '٠'),
                >= '۰' and <= '۹' => (char)('0' + c - '۰'),
                '٫' => '.', ',' or '،' or '٬' => allowComma ? ',' : '.',
                _ => c
            }).ToArray());
            if (normalized == box.Text) return;
            _normalizing = true;
            // The caret is restored and clamped to the new length, so it does not jump to the
            // start after the text is replaced.
            try { int caret = box.CaretIndex; box.Text = normalized; box.CaretIndex = Math.Min(caret, normalized.Length); }
            finally { _normalizing = false; }
        }
    }

    static void Show(TextBox box)
    {
        var mode = Mode(box);
        if (!Enabled || mode.Length == 0 || box.IsReadOnly || !box.IsEnabled || !box.IsVisible) return;
        // Focus and a click both call Show for the same box, so a pad already open on that box is
        // left alone.
        if (_popup?.IsOpen == true && box == _target) return;
        Close(); if (!TouchKeyboardPolicy.UseInternal(box)) return; _target = box;
        // Selecting everything makes the first key replace the old value.
        box.SelectAll();
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("لوحة الأرقام", "Number pad"), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 4, 8, 8) });
        var grid = new UniformGrid { Columns = 3, FlowDirection = FlowDirection.LeftToRight };
        var keys = new[] {
            "7", "8", "9", "4", "5", "6", "1", "2", "3",
            (mode == "Phone" ? "+" : "−"), "0",
            (mode == "IntegerList" ? "," : "."), "⌫", UiLanguage.T("مسح", "Clear"), UiLanguage.T("تم", "Done") };
        foreach (var key in keys)
        {
            var button = new Button { Content = key, FontSize = key.Length > 2 ? 14 : 21, MinWidth = 0, MinHeight = 44, Margin = new Thickness(3), Padding = new Thickness(6), Focusable = false };
            // The decimal key is disabled for integer and phone modes, and the minus key is
            // disabled outside the two signed modes. Phone shows "+" instead of minus, and
            // IntegerList shows "," instead of ".".
            if ((key == "." && (mode == "Integer" || mode == "SignedInteger" || mode == "Phone"))
                || (key == "−" && mode != "Signed" && mode != "SignedInteger")) button.IsEnabled = false;
            button.Click += (_, _) =>
            {
                if (_target == null) return;
                if (key == UiLanguage.T("تم", "Done"))
                {
                    // Close clears _target, so the box is kept locally to commit its binding and
                    // raise a synthetic LostKeyboardFocus afterwards.
                    TextBox saved = _target;
                    Close();
                    saved.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    saved.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, Environment.TickCount, saved, null!)
                    { RoutedEvent = UIElement.LostKeyboardFocusEvent });
                    return;
                }
                if (key == UiLanguage.T("مسح", "Clear")) { _target.Clear(); return; }
                if (key == "⌫")
                {
                    // With no selection, the character before the caret is removed: "123" with the
                    // caret at 2 becomes "13" with the caret at 1.
                    if (_target.SelectionLength > 0) _target.SelectedText = "";
                    else if (_target.CaretIndex > 0) { int caret = _target.CaretIndex; _target.Text = _target.Text.Remove(caret - 1, 1); _target.CaretIndex = caret - 1; }
                    return;
                }
                var text = key == "−" ? "-" : key;
                // Checks run against the text as it will be once the selection is replaced.
                var remaining = _target.Text.Remove(_target.SelectionStart, _target.SelectionLength);
                if (text == "." && remaining.Contains('.')) return;
                // A sign is accepted only at position 0 and only when no sign remains.
                if ((text == "-" || text == "+") && (_target.SelectionStart != 0 || remaining.Contains('-') || remaining.Contains('+'))) return;
                // With everything selected, "." on "12.5" leaves remaining empty and inserts "0.".
                if (text == "." && remaining.Length == 0) text = "0.";
                // With MaxLength 4, "123" plus "." gives 3 + 1 = 4 and is accepted, while a fifth
                // character is refused.
                if (_target.MaxLength > 0 && remaining.Length + text.Length > _target.MaxLength) return;
                int start = _target.SelectionStart;
                _target.SelectedText = text;
                _target.CaretIndex = Math.Min(start + text.Length, _target.Text.Length);
                _target.SelectionLength = 0;
            };
            grid.Children.Add(button);
        }
        panel.Children.Add(grid);
        var border = new Border
        {
            Background = Brushes.White, BorderBrush = (Brush)System.Windows.Application.Current.Resources["PrimaryBrush"],
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(10), Width = 264, Child = panel
        };
        _popup = new Popup
        {
            Child = border, PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            Opacity = App.IsVisualCheck ? 0 : 1
        };
        _popup.Closed += (sender, _) =>
        {
            // A closed popup that is no longer the current one is ignored, so it cannot clear or
            // commit a newer pad's target.
            if (sender != _popup) return;
            var saved = _target;
            _target = null;
            if (saved == null) return;
            saved.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            saved.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, Environment.TickCount, saved, null!)
            { RoutedEvent = UIElement.LostKeyboardFocusEvent });
        };
        _popup.IsOpen = true;
    }
    /// <summary>
    /// Setting IsOpen false raises the popup's Closed handler for TextBox pads. _target is cleared
    /// here as well for PIN pads, which never set it.
    /// </summary>
    public static void Close() { if (_popup != null) _popup.IsOpen = false; _target = null; }
    private static bool _installed;
}
