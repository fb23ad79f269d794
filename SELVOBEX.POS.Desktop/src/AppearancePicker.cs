/*
 * Builds an appearance dialog whose controls edit draft choices (palette family, light/dark/system
 * mode, font, interface size) and redraw a small invoice sample, leaving the running theme alone
 * until Save. Open composes the window, and the font and size combos feed SetTypography, which
 * only touches the sample's own resources. Preview rebuilds the sample from resolved brushes and
 * remembers the palette so a selection change can redraw it. Save compares each draft with the
 * current setting and applies and persists only those that differ.
 */
using SELVOBEX.POS.Persistence;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SWC = System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

// Live appearance editor: facility defaults plus colour and display controls.
public sealed class AppearancePicker : StackPanel
{
    internal readonly ComboBox Family;
    internal readonly ComboBox Mode;
    private readonly Border _sample;
    /// <summary>
    /// Last palette passed to Preview; SelectionEdited redraws with it, so a mode or family change
    /// keeps the same colours.
    /// </summary>
    private ThemePalette _palette;
    /// <summary>
    /// Drafts start from the saved font and size, so TypographyChanged stays false until the user
    /// picks something else.
    /// </summary>
    internal string DraftFont { get; private set; } = MoneyTypography.Selection;
    internal string DraftSize { get; private set; } = InterfaceSettings.Size;

    internal void SetTypography(string font, string size)
    {
        DraftFont = font;
        DraftSize = size;
        _sample.Resources["Money.Font"] = MoneyTypography.For(font);
        // Writing into _sample.Resources reaches only the sample and its children; "Large" gives
        // 16, and "Normal" or any unknown size falls through to 14.
        _sample.Resources["Ui.BodySize"] = size switch { "Small" => 13.0, "Large" => 16.0, _ => 14.0 };
    }

    internal bool TypographyChanged =>
        DraftFont != MoneyTypography.Selection || DraftSize != InterfaceSettings.Size;
    /// <summary>
    /// Only index 1 means official; index 0, or -1 with nothing selected, means not official.
    /// </summary>
    internal bool Official => Family.SelectedIndex == 1;

    /// <summary>
    /// Index 0 and -1 both give Light; SetChoices maps the other way, so the two switches must stay
    /// in step.
    /// </summary>
    internal string ModeChoice =>
        Mode.SelectedIndex switch { 1 => "Dark", 2 => "System", _ => "Light" };

    internal event System.Action? Edited;

    private void SelectionEdited(object? sender, SWC.SelectionChangedEventArgs args)
    {
        Preview(_palette);
        Edited?.Invoke();
    }

    internal void SetChoices(bool official, string mode)
    {
        Family.SelectedIndex = official ? 1 : 0;
        Mode.SelectedIndex = mode switch { "Dark" => 1, "System" => 2, _ => 0 };
    }

    /// <summary>
    /// Settings are applied one after another; if one Apply throws, those before it have already
    /// been applied and persisted.
    /// </summary>
    internal void Save(ThemePalette classic)
    {
        // The passed palette keeps its colours but takes its family from the Family combo, and
        // record equality decides whether anything changed.
        var typeface = classic with { Official = Official };
        if (typeface != ThemeSettings.Current)
            ThemeSettings.Apply(typeface, persist: true);
        if (ModeChoice != AppThemeMode.Choice)
            AppThemeMode.Apply(ModeChoice, persist: true);
        if (DraftFont != MoneyTypography.Selection)
            MoneyTypography.Apply(DraftFont, save: true);
        if (DraftSize != InterfaceSettings.Size)
            InterfaceSettings.Apply(DraftSize, save: true);
    }

    // Resource templates for a chosen palette and mode — no Apply mutates
    // the shared dictionaries, so the live theme stays untouched.
    internal void Preview(ThemePalette palette)
    {
        _palette = palette;
        // With "System", the Windows setting is read at preview time, so a dark desktop shows the
        // dark variant.
        bool dark = ModeChoice == "Dark" || (ModeChoice == "System" && AppThemeMode.WindowsUsesDark());
        // Of the four resolved brushes the first is unused: total colours the title, line the
        // sample background and sell the Pay pill.
        var (_, total, line, sell) = ThemeSettings.Resolve(palette with { Official = Official }, dark);
        var selection = AppThemeMode.SampleBrush("SelectionBrush", Official, dark);
        _sample.Background = line;
        _sample.BorderBrush = AppThemeMode.SampleBrush("LineBrush", Official, dark);
        var stack = new StackPanel();
        // Appends one row whose item column fills the remaining width, beside fixed 62 px quantity
        // and 80 px total columns.
        void Row(string item, string quantity, string total, Brush? background, Brush? ink)
        {
            var grid = new Grid { Background = background,
                Margin = new Thickness(0, 2, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            foreach (var (cell, column) in new[] { (item, 0), (quantity, 1), (total, 2) })
            {
                var text = new TextBlock { Text = cell, Foreground = ink,
                    Margin = new Thickness(5, 2, 5, 2) };
                Grid.SetColumn(text, column);
                grid.Children.Add(text);
            }
            stack.Children.Add(grid);
        }
        var header = new DockPanel();
        var pill = new Border
        {
            Background = sell, CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10, 3, 10, 3),
            Child = new TextBlock { Text = UiLanguage.T("الدفع", "Pay"), Foreground = ThemeSettings.ContrastText(sell.Color) }
        };
        // The pill is added before the title, so the title, as the DockPanel's last child, fills
        // the width left of the pill.
        DockPanel.SetDock(pill, Dock.Right);
        header.Children.Add(pill);
        header.Children.Add(new TextBlock { Text = UiLanguage.T("معاينة الفاتورة", "Invoice preview"),
            Foreground = total, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(header);
        Row(UiLanguage.T("الصنف", "Item"), UiLanguage.T("الكمية", "Qty"), UiLanguage.T("الإجمالي", "Total"),
            AppThemeMode.SampleBrush("GridHeaderBrush", Official, dark),
            AppThemeMode.SampleBrush("GridHeaderTextBrush", Official, dark));
        Row(UiLanguage.T("وصلة شاشة", "Display cable"), "2", "50.00", selection,
            AppThemeMode.SampleBrush("SelectionTextBrush", Official, dark));
        // Replacing Child drops the previous preview, so repeated calls never stack rows.
        _sample.Child = stack;
    }

    internal static void Open(Window owner)
    {
        var picker = new AppearancePicker();
        var window = new Window
        {
            Owner = owner,
            Title = UiLanguage.T("المظهر", "Appearance"),
            SizeToContent = SizeToContent.Height,
            Width = 440,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(picker);
        // The combo selects by Code, so SelectedValue holds the same code that DraftFont stores,
        // while Name is what the user sees.
        var font = new ComboBox { ItemsSource = MoneyTypography.Choices, DisplayMemberPath = "Name",
            SelectedValuePath = "Code", SelectedValue = picker.DraftFont };
        // The stored codes are kept in the same order as the translated labels, so one index links
        // a label to its code.
        var sizes = new[] { "Small", "Normal", "Large" };
        var size = new ComboBox { ItemsSource = new[] { UiLanguage.T("صغير", "Small"), UiLanguage.T("متوسط", "Normal"), UiLanguage.T("كبير", "Large") } };
        size.SelectedIndex = System.Array.IndexOf(sizes, picker.DraftSize);
        // Either change pushes both current values, so the sample always shows the font and size
        // together.
        void Draft(object? s, SWC.SelectionChangedEventArgs a) => picker.SetTypography((string)font.SelectedValue, sizes[size.SelectedIndex]);
        font.SelectionChanged += Draft; size.SelectionChanged += Draft;
        panel.Children.Add(new Label { Content = UiLanguage.T("خط الواجهة", "Interface font"), Target = font }); panel.Children.Add(font);
        panel.Children.Add(new Label { Content = UiLanguage.T("حجم الخط والأزرار", "Text and button size"), Target = size }); panel.Children.Add(size);
        var save = new Button { Content = UiLanguage.T("حفظ المظهر", "Save appearance"), HorizontalAlignment = HorizontalAlignment.Left, IsDefault = true };
        save.Click += (_, _) =>
        {
            // Saving with ThemeSettings.Current keeps the present colours; DialogResult closes the
            // dialog only after Save returns, and on an exception the message is shown and the
            // dialog stays open.
            try { picker.Save(ThemeSettings.Current); window.DialogResult = true; }
            catch (System.Exception ex) { MessageBox.Show(window, ex.Message, window.Title); }
        };
        // Cancel closes without calling Save, so the drafts are dropped and no setting changes.
        var buttons = new WrapPanel { Children = { save, new Button { Content = UiLanguage.T("إلغاء", "Cancel"), IsCancel = true } } };
        panel.Children.Add(buttons);
        window.Content = panel;
        window.ShowDialog();
    }

    /// <summary>
    /// Stacks a label targeting combo above it, fills combo with options and appends the cell to
    /// choices.
    /// </summary>
    private static void ComboRow(string label, ComboBox combo, string[] options, ref System.Windows.Controls.WrapPanel choices)
    {
        var cell = new StackPanel { Margin = new Thickness(3, 0, 6, 0) };
        var prompt = new Label { Content = label, Target = combo, Padding = new Thickness(0, 0, 0, 2) };
        cell.Children.Add(prompt);
        combo.ItemsSource = options;
        cell.Children.Add(combo);
        choices.Children.Add(cell);
    }
}
