/*
 * Editor tools for the receipt designer's free layout: they add boxes, build the side-panel editor
 * for one element or a multi-selection, edit item-table columns, and make route-assignment
 * callbacks. Every control writes straight back into the design when it changes: element edits go
 * through SetElement, and table and column edits go through Update with a transform of the whole
 * design. Each handler receives the current record and returns a changed copy made with `with`. It
 * reads its starting state from `_design` and adds its controls to `_panel`, which must already
 * exist when these methods run.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SELVOBEX.POS.Domain;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class ReceiptDesignerWindow
{
    /// <summary>
    /// New boxes start 20 mm tall, in the band and at the width that ToolBand and ToolWidth pick,
    /// with 80 as the width fallback passed in.
    /// </summary>
    private void AddFreeBox()
        => AddElement(new ReceiptFreeElement { Band = ToolBand(), Kind = "BOX", Width = ToolWidth(80d), Height = 20d });

    /// <summary>
    /// Fires the Click handlers of the first tool as if it had been pressed, so the first child
    /// must be a Button.
    /// </summary>
    private static void ClickFirstTool(WrapPanel tools)
        => ((Button)tools.Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    private void ElementEditor(string id)
    {
        // The element is looked up once to fill the controls; an unknown id builds no editor at
        // all.
        var element = _design.Free.Elements.FirstOrDefault(x => x.Id == id);
        if (element == null) return;

        // Every control edits through Change, which re-reads the element by id inside SetElement,
        // so comparisons are made against its current state rather than the values the editor was
        // built with. Pass rebuild as true when the edit changes what the rest of the window
        // shows.
        void Change(Func<ReceiptFreeElement, ReceiptFreeElement> change, bool rebuild = false)
            => SetElement(element.Id, e =>
            {
                var next = change(e);
                // Only growth in font size resizes the element. Height scales in proportion, but
                // never below about one line of the new size in millimetres (points × 25.4/72 ×
                // 1.35). Example: going from 10 to 12 with height 5 gives max(6, 5.715) = 6. Width
                // scales only for SOURCE elements; shrinking the font keeps the current size.
                if (next.FontSize > e.FontSize)
                    next = next with
                    {
                        Height = Math.Max(next.Height * next.FontSize / e.FontSize, next.FontSize * 25.4 / 72d * 1.35),
                        Width = e.Kind == "SOURCE" ? next.Width * next.FontSize / e.FontSize : next.Width
                    };
                // SourceStyleChanged only ever turns on. A SOURCE element is marked once any
                // layout or style property differs from its previous state, and the mark is then
                // kept for all later edits.
                return next with
                {
                    SourceStyleChanged = e.SourceStyleChanged || e.Kind == "SOURCE" && (e.FontSize != next.FontSize || e.Bold != next.Bold
                        || e.FontFamily != next.FontFamily || e.Italic != next.Italic || e.Underline != next.Underline || e.Align != next.Align
                        || e.Width != next.Width || e.Height != next.Height || e.Invert != next.Invert || e.Shade != next.Shade)
                };
            }, rebuild);

        // Makes a named numeric box that accepts 0 up to max and routes its value through Change.
        TextBox Number(string boxName, double value, double max, Func<ReceiptFreeElement, double, ReceiptFreeElement> apply)
        {
            var box = Dec(value, 0d, max, v => Change(e => apply(e, v)));
            box.Name = boxName;
            return box;
        }

        var elementName = new TextBox { Text = element.Name, Width = 160, Margin = new Thickness(4, 0, 0, 0) };
        elementName.TextChanged += (_, _) => Change(e => e with { Name = elementName.Text });
        _panel!.Children.Add(elementName);

        var band = new ComboBox { ItemsSource = new[] { "header", "body", "footer" }, SelectedItem = element.Band };
        // Moving to another band resets Y to 0 and rebuilds.
        band.SelectionChanged += (_, _) => { if (band.SelectedItem is string value) Change(e => e with { Band = value, Y = 0d }, true); };
        _panel.Children.Add(band);

        _panel.Children.Add(Number("ElementXBox", element.X, 300d, (e, v) => e with { X = v }));
        _panel.Children.Add(Number("ElementYBox", element.Y, 300d, (e, v) => e with { Y = v }));
        _panel.Children.Add(Number("ElementWidthBox", element.Width, 300d, (e, v) => e with { Width = v }));
        _panel.Children.Add(Number("ElementHeightBox", element.Height, 300d, (e, v) => e with { Height = v }));
        // Font size accepts 5 to 24, the same range as the other size boxes here.
        _panel.Children.Add(Dec(element.FontSize, 5d, 24d, v => Change(e => e with { FontSize = v })));

        var align = new ComboBox { ItemsSource = new[] { "Left", "Center", "Right" }, SelectedItem = element.Align };
        align.SelectionChanged += (_, _) => { if (align.SelectedItem is string value) Change(e => e with { Align = value }); };
        _panel.Children.Add(align);

        if (element.Kind == "IMAGE")
        {
            // Changing the image rebuilds the editor; Clear stores an empty path.
            void Image(string path) => Change(e => e with { ImagePath = path }, true);
            var stack = new StackPanel { Width = 176, Margin = new Thickness(0, 0, 0, 6) };
            var choose = new Button { Content = T("اختيار صورة", "Choose image") };
            choose.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "PNG images (*.png)|*.png" };
                if (dialog.ShowDialog(this) == true)
                    Image(dialog.FileName);
            };
            stack.Children.Add(choose);
            var clear = new Button { Content = T("مسح", "Clear") };
            clear.Click += (_, _) => Image("");
            stack.Children.Add(clear);
            _panel.Children.Add(stack);
        }
        else if (element.Kind == "BOX")
        {
            var shade = new CheckBox { Content = T("تظليل", "Shade"), IsChecked = element.Shade, Margin = new Thickness(0, 0, 0, 8) };
            shade.Click += (_, _) => Change(e => e with { Shade = shade.IsChecked == true });
            _panel.Children.Add(shade);
        }
        else
        {
            // The default font is stored as an empty FontFamily, so picking or typing the default
            // name clears any explicit family.
            var defaultFont = ReceiptPreview.DefaultFont;
            var font = new ComboBox { Width = 176, IsEditable = true, Margin = new Thickness(0, 0, 0, 6) };
            font.ItemsSource = ReceiptPreview.AvailableFonts;
            font.Text = string.IsNullOrWhiteSpace(element.FontFamily) ? defaultFont : element.FontFamily;
            void ApplyFont()
            {
                // Typed names are applied only when the box loses focus, and only if they are 1 to
                // 200 characters long; names picked from the list apply at once.
                if (font.Text.Length > 0 && font.Text.Length <= 200)
                    Change(e => e with { FontFamily = font.Text == defaultFont ? "" : font.Text });
            }
            font.SelectionChanged += (_, _) =>
            {
                if (font.SelectedItem is string family)
                    Change(e => e with { FontFamily = family == defaultFont ? "" : family });
            };
            font.LostKeyboardFocus += (_, _) => ApplyFont();
            _panel.Children.Add(font);

            var flags = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Each flag checkbox is added to the shared flags row as it is made and writes its
            // checked state through its apply function.
            CheckBox Flag(string flagName, string ar, string en, bool value, Func<ReceiptFreeElement, bool, ReceiptFreeElement> apply)
            {
                var box = new CheckBox { Name = flagName, Content = T(ar, en), IsChecked = value, Margin = new Thickness(0, 0, 12, 4) };
                box.Click += (_, _) => Change(e => apply(e, box.IsChecked == true));
                flags.Children.Add(box);
                return box;
            }
            Flag("ElementBoldFlag", "عريض", "Bold", element.Bold, (e, v) => e with { Bold = v });
            Flag("ElementItalicFlag", "مائل", "Italic", element.Italic, (e, v) => e with { Italic = v });
            Flag("ElementUnderlineFlag", "تسطير", "Underline", element.Underline, (e, v) => e with { Underline = v });
            Flag("ElementInvertFlag", "عكس", "Invert", element.Invert, (e, v) => e with { Invert = v });
            _panel.Children.Add(flags);

            if (element.Kind == "TEXT")
            {
                var text = new TextBox { Text = element.Text, Width = 176, Margin = new Thickness(0, 0, 0, 6) };
                text.TextChanged += (_, _) => Change(e => e with { Text = text.Text });
                _panel.Children.Add(text);
                var language = new TextBox { Text = element.Language, Width = 176, Margin = new Thickness(0, 0, 0, 6) };
                language.TextChanged += (_, _) => Change(e => e with { Language = language.Text });
                _panel.Children.Add(new Label { Content = T("لغة الحقل", "Text language"), MaxWidth = 176 });
                _panel.Children.Add(language);
            }
            else if (element.Kind == "FIELD")
            {
                var field = new TextBox { Text = element.Field, Width = 176, Margin = new Thickness(0, 0, 0, 6) };
                field.TextChanged += (_, _) => Change(e => e with { Field = field.Text }, true);
                _panel.Children.Add(field);
                var label = new TextBox { Text = element.LabelOverride, Width = 176, Margin = new Thickness(0, 0, 0, 6) };
                label.TextChanged += (_, _) => Change(e => e with { LabelOverride = label.Text });
                _panel.Children.Add(label);
                // When no total size is set, the box shows the element's own font size.
                _panel.Children.Add(Dec(element.TotalFontSize ?? element.FontSize, 5d, 24d, v => Change(e => e with { TotalFontSize = v })));
            }
        }

        var locked = new CheckBox { Content = T("قفل", "Lock"), IsChecked = element.Locked, Margin = new Thickness(0, 0, 12, 4) };
        // Lock, Hide and Condition edits all rebuild the editor.
        locked.Click += (_, _) => Change(e => e with { Locked = locked.IsChecked == true }, true);
        _panel.Children.Add(locked);
        var hidden = new CheckBox { Content = T("إخفاء", "Hide"), IsChecked = element.Hidden, Margin = new Thickness(0, 0, 12, 4) };
        hidden.Click += (_, _) => Change(e => e with { Hidden = hidden.IsChecked == true }, true);
        _panel.Children.Add(hidden);

        var condition = new TextBox { Text = element.Condition, Width = 176, Margin = new Thickness(0, 0, 0, 6) };
        condition.TextChanged += (_, _) => Change(e => e with { Condition = condition.Text }, true);
        _panel.Children.Add(condition);

        var duplicate = new Button { Content = T("نسخ", "Duplicate"), Margin = new Thickness(0, 0, 6, 6) };
        // The copy gets a new 32-hex-digit id, is offset by 2 on both axes and is always unlocked.
        // It is built from the element as it was when this editor opened.
        duplicate.Click += (_, _) => AddElement(element with { Id = Guid.NewGuid().ToString("N"), X = element.X + 2d, Y = element.Y + 2d, Locked = false });
        _panel.Children.Add(duplicate);
        var remove = new Button { Content = T("حذف", "Remove"), Margin = new Thickness(0, 0, 6, 6) };
        remove.Click += (_, _) => RemoveElement(element.Id);
        _panel.Children.Add(remove);
    }

    /// <summary>
    /// The actions apply to the whole current selection; ids is only read by Remove.
    /// </summary>
    private void SelectionActions(IReadOnlyList<string> ids)
    {
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        Button Action(string name, string ar, string en, Action click)
        {
            var button = new Button { Name = name, Content = T(ar, en), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 6) };
            button.Click += (_, _) => click();
            actions.Children.Add(button);
            return button;
        }
        Action("ElementLockButton", "قفل", "Lock", () => SetSelected(e => e with { Locked = true }));
        Action("ElementUnlockButton", "فتح", "Unlock", () => SetSelected(e => e with { Locked = false }));
        Action("ElementCopyButton", "نسخ", "Copy", () => { CopySelection(); Paste(); });
        // The ids are copied before the loop so removals cannot disturb the list being enumerated.
        Action("ElementRemoveButton", "حذف", "Remove", () => { foreach (var id in ids.ToList()) RemoveElement(id); });
        _panel!.Children.Add(actions);
    }

    private void ItemsColumns()
    {
        _panel!.Children.Add(Dec(_design.Free.ItemsFontSize, 5d, 24d, v => Update(d => d with { Free = d.Free with { ItemsFontSize = v } }, false, false)));
        var shade = new CheckBox { Content = T("تظليل رأس الجدول", "Shade table header"), IsChecked = _design.Free.ItemsHeaderShade, Margin = new Thickness(0, 0, 0, 8) };
        shade.Click += (_, _) => Update(d => d with { Free = d.Free with { ItemsHeaderShade = shade.IsChecked == true } }, false, false);
        _panel.Children.Add(shade);
        // ColumnKeys sets both which checkboxes appear and the canonical column order.
        foreach (var column in ReceiptFreeDesign.ColumnKeys)
        {
            var key = column.Item1;
            var current = _design.Free.Columns.FirstOrDefault(x => x.Key == key);
            var check = new CheckBox { Content = key, IsChecked = current != null, Margin = new Thickness(0, 0, 12, 4) };
            // Ticking a column drops any existing entry for that key, adds it back at 15 mm with
            // no size overrides, and re-sorts by ColumnKeys order. Example: with order A, B, C and
            // only C present, ticking A gives A, C. Unticking only removes the entry.
            check.Click += (_, _) => Update(d =>
            {
                var columns = d.Free.Columns.Where(c => c.Key != key).ToList();
                if (check.IsChecked == true)
                {
                    var order = ReceiptFreeDesign.ColumnKeys.Select(c => c.Item1).ToList();
                    columns.Add(new ReceiptFreeColumn(key, 15d, null, null));
                    columns = columns.OrderBy(c => order.IndexOf(c.Key)).ToList();
                }
                return d with { Free = d.Free with { Columns = columns } };
            }, true, false);
            _panel.Children.Add(check);
            // The width box offers 0 to 80 and shows 15 for a column that is absent. Its edits
            // change only a column already in the list, so while unticked they have no effect.
            _panel.Children.Add(Dec(current?.WidthMm ?? 15d, 0d, 80d, v => Update(d => d with { Free = d.Free with { Columns = d.Free.Columns.Select(c =>
                c.Key != key ? c : c with { WidthMm = v }).ToList() } }, false, false)));
        }
    }

    /// <summary>
    /// Builds an optional font-size override box for one table column. It is disabled when the
    /// column is not in the design, and shows the value with at most one decimal.
    /// </summary>
    private TextBox ColumnSizeBox(string key, ReceiptFreeColumn? current, string name, double? value,
        Func<ReceiptFreeColumn, double?, ReceiptFreeColumn> apply, string tip)
    {
        var box = new TextBox { Name = name, Text = value?.ToString("0.#", CultureInfo.InvariantCulture) ?? "",
            HorizontalContentAlignment = HorizontalAlignment.Center, IsEnabled = current != null,
            Margin = new Thickness(4, 0, 0, 0), ToolTip = tip };
        NumericTouchInput.Mark(box, false);
        box.TextChanged += (_, _) =>
        {
            // Text set while the window is loading must not write back into the design.
            if (_loading) return;
            double? size = null;
            // Empty text clears the override (null). Otherwise the Arabic decimal separator is
            // turned into '.', and values outside 5 to 24 or that fail to parse are ignored.
            // Accepted values are rounded to one decimal, so "12٫34" stores 12.3.
            if (box.Text.Trim().Length > 0)
            {
                if (!double.TryParse(box.Text.Replace('٫', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    || parsed < 5d || parsed > 24d) return;
                size = Math.Round(parsed, 1);
            }
            Update(d => d with { Free = d.Free with { Columns = d.Free.Columns.Select(c =>
                c.Key == key ? apply(c, size) : c).ToList() } }, false, false);
        };
        return box;
    }

    /// <summary>
    /// Both return deferred callbacks: a route is chosen by index with no key, and a key is passed
    /// with -1 as the index.
    /// </summary>
    private Func<Task> AssignRoute(int index) => () => AssignAsync(index, null);

    private Func<Task> AssignKey(string key) => () => AssignAsync(-1, key);
}
