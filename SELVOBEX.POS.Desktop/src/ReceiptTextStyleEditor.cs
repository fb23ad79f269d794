/*
 * Builds a panel where a receipt field is picked from a list, a checkbox opts that field into
 * custom formatting, and size, font and weight controls edit its entry in a working style
 * dictionary. Choosing a field copies its entry into the controls while the _loading flag is set,
 * so their change events do not write back. Any later control change calls SaveField, which either
 * rewrites or removes the selected field's entry. Value checks the size text and hands out a copy
 * of the dictionary, or null when no field is customized.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WpfTextBox = System.Windows.Controls.TextBox;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Per-line text formatting editor: the field, whether it is customized, and its
/// size/font/weight. Every control saves immediately into a working style
/// dictionary read by <c>Value</c>; "Reset this text" drops one entry;
/// customization is OFF by default so nothing changes until the cashier acts.
/// </summary>
internal sealed class ReceiptTextStyleEditor : WpfPanel
{
    /// <summary>
    /// Working styles keyed by field key; a key is present only while that field is customized.
    /// </summary>
    private readonly Dictionary<string, ReceiptTextStyle> _styles;
    private readonly System.Windows.Controls.ComboBox _field;
    private readonly System.Windows.Controls.CheckBox _custom;
    private readonly WpfTextBox _size;
    private readonly System.Windows.Controls.ComboBox _font;
    private readonly System.Windows.Controls.ComboBox _weight;
    /// <summary>
    /// Set while LoadField fills the controls, so the change events it raises skip SaveField.
    /// </summary>
    private bool _loading;

    /// <param name="keys">Optional subset of receipt fields (e.g. the totals section
    /// only offers totals); null = the full catalog.</param>
    internal ReceiptTextStyleEditor(IReadOnlyDictionary<string, ReceiptTextStyle> styles, IReadOnlyCollection<string>? keys = null)
    {
        // Falls back to an empty dictionary when Normalize yields null, so later lookups and
        // removals never see null.
        _styles = ReceiptTextFields.Normalize(styles) ?? new();
        _field = new System.Windows.Controls.ComboBox { MinWidth = 240, DisplayMemberPath = nameof(ReceiptTextFields.Field.Label) };
        _custom = new() { Content = UiLanguage.T("تخصيص هذا النص", "Customize this text") };
        _size = new() { Width = 85 };
        _font = new() { MinWidth = 130 };
        _weight = new() { MinWidth = 120 };
        NumericTouchInput.Mark(_size, false);
        Children.Add(new TextBlock { Text = UiLanguage.T("تنسيق كل نص", "Text formatting — every text"), FontWeight = FontWeights.Bold, Margin = new(0, 12, 0, 6) });
        _field.Name = "TextStyleFieldBox";
        _size.Name = "TextStyleSizeBox";
        _custom.Name = "TextStyleCustomCheck";
        // The filter keeps catalog order; keys that are not in the catalog are ignored.
        _field.ItemsSource = keys is null ? ReceiptTextFields.All : ReceiptTextFields.All.Where(x => keys.Contains(x.Key)).ToArray();
        Children.Add(_field);
        Children.Add(_custom);
        var line = new System.Windows.Controls.WrapPanel();
        Children.Add(line);
        // Puts a caption above each control and adds the pair to the shared wrap panel.
        void add(string label, System.Windows.Controls.Control output)
        {
            var sp = new WpfPanel { Margin = new(0, 4, 12, 4) };
            sp.Children.Add(new TextBlock { Text = label });
            sp.Children.Add(output);
            line.Children.Add(sp);
        }

        add(UiLanguage.T("الحجم (14–72)", "Size (14–72)"), _size);
        add(UiLanguage.T("نوع الخط", "Font family"), _font);
        add(UiLanguage.T("سماكة الخط", "Font weight"), _weight);
        // These tags are the Font values stored in a style, and LoadField finds its item with
        // First, so every stored Font must equal one of them.
        foreach (var (tag, content) in new[] { ("DEFAULT", UiLanguage.T("افتراضي النموذج", "Template default")), ("Noto", UiLanguage.T("نوتو عربي", "Noto Arabic")), ("Tajawal", UiLanguage.T("تجوال", "Tajawal")), ("Cairo", UiLanguage.T("القاهرة", "Cairo")) })
            _font.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = tag, Content = content });
        // Weight 0 is the Default item; like fonts, every stored Weight must match one of these
        // tags for LoadField's First lookup.
        foreach (var (weight, content) in new[] { (0, UiLanguage.T("افتراضي", "Default")), (400, UiLanguage.T("عادي", "Regular")), (500, UiLanguage.T("متوسط", "Medium")), (700, UiLanguage.T("عريض", "Bold")), (900, UiLanguage.T("عريض جدًا", "Heavy")) })
            _weight.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = weight, Content = content });
        var reset = new Button { Content = UiLanguage.T("استعادة تنسيق هذا النص", "Reset this text") };
        Children.Add(reset);
        // Removes only the selected field's entry, then reloads it, which unchecks the box while
        // _loading is set and so saves nothing.
        reset.Click += (_, _) => { if (_field.SelectedItem is ReceiptTextFields.Field f) { _styles.Remove(f.Key); LoadField(); } };
        // Handlers are attached after the combo items are filled, so filling them triggers no
        // saves.
        _field.SelectionChanged += (_, _) => LoadField();
        _custom.Checked += (_, _) => SaveField();
        _custom.Unchecked += (_, _) => SaveField();
        _size.TextChanged += (_, _) => SaveField();
        _font.SelectionChanged += (_, _) => SaveField();
        _weight.SelectionChanged += (_, _) => SaveField();
        Children.Add(new TextBlock { Text = UiLanguage.T("اختر النص وعدّل تنسيقه ثم اضغط «معاينة النموذج» لرؤية نتيجة الطباعة قبل الحفظ. لا تتغير بيانات الفاتورة.", "Choose a field and format it, then preview the print result before saving. Invoice values remain unchanged."), TextWrapping = TextWrapping.Wrap, Opacity = .75 });
        // Set after the handlers exist so the first field is loaded through LoadField.
        _field.SelectedIndex = 0;
    }

    private void LoadField()
    {
        if (_field.SelectedItem is not ReceiptTextFields.Field field)
        {
            return;
        }

        _loading = true;
        // Whether the key exists doubles as the field's customized state.
        var custom = _styles.TryGetValue(field.Key, out var style);
        style ??= new(null, "DEFAULT", 0, false, false, false);
        _custom.IsChecked = custom;
        // Invariant culture keeps the text in the same form SaveField parses; a null size shows as
        // an empty box.
        _size.Text = style.Size?.ToString(CultureInfo.InvariantCulture) ?? "";
        _font.SelectedItem = _font.Items.Cast<System.Windows.Controls.ComboBoxItem>().First(x => (string)x.Tag == style.Font);
        _weight.SelectedItem = _weight.Items.Cast<System.Windows.Controls.ComboBoxItem>().First(x => (int)x.Tag == style.Weight);
        _size.IsEnabled = _font.IsEnabled = _weight.IsEnabled = custom;
        _loading = false;
    }

    private void SaveField()
    {
        if (_loading || _field.SelectedItem is not ReceiptTextFields.Field field)
        {
            return;
        }

        // The size, font and weight controls are editable only while the box is checked.
        _size.IsEnabled = _font.IsEnabled = _weight.IsEnabled = _custom.IsChecked == true;
        if (_custom.IsChecked != true)
        {
            // Unchecking discards the whole entry, so its earlier size, font and weight are not
            // kept.
            _styles.Remove(field.Key);
            return;
        }

        // Parsing runs on every keystroke: typing 1 then 8 stores 14 and then 18, 80 stores 72,
        // and empty, unparsable or non-finite text stores null.
        double? size = double.TryParse(_size.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? Math.Clamp(value, 14, 72) : null;
        // The with expression keeps the existing entry's other values and replaces only size, font
        // and weight; a missing selection falls back to DEFAULT and 0.
        _styles[field.Key] = (_styles.GetValueOrDefault(field.Key) ?? new(null, "DEFAULT", 0, false, false, false)) with { Size = size, Font = (_font.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "DEFAULT", Weight = (_weight.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is int weight ? weight : 0 };
    }

    internal Dictionary<string, ReceiptTextStyle>? Value
    {
        get
        {
            // SaveField has already clamped the value, so this check stops an out-of-range entry
            // from being saved silently. It reads only the selected field's text, and an empty box
            // passes.
            if (_custom.IsChecked == true && !string.IsNullOrWhiteSpace(_size.Text) && (!double.TryParse(_size.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var size) || !double.IsFinite(size) || size is < 14 or > 72))
            {
                throw new ArgumentException(UiLanguage.T("حجم النص يجب أن يكون من 14 إلى 72", "Text size must be between 14 and 72"));
            }

            // Returns a new dictionary, so edits made after the read do not change the returned
            // value.
            return _styles.Count == 0 ? null : new(_styles);
        }
    }
}
