/*
 * Shows a dialog where the cashier picks an item's options, grouped by option group. Each option
 * becomes a radio button or check box, and every click recomputes which required groups are still
 * empty and the unit price. Add stays disabled until every required group has a choice. Confirming
 * stores the checked options in Selected and closes with a true result; Cancel closes with false.
 * The longer constructors name the item in the title and, when editing a cart row, check the
 * row's current options and label the confirm button Save.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

internal sealed class ModifierChoiceWindow : Window
{
    /// <summary>
    /// Stays empty unless the dialog is confirmed.
    /// </summary>
    internal IReadOnlyList<ModifierOption> Selected { get; private set; } = Array.Empty<ModifierOption>();
    internal ModifierChoiceWindow(IReadOnlyList<ModifierOption> options, string productName, decimal basePrice)
        : this(options, productName, basePrice, Array.Empty<Guid>(), false) { }

    internal ModifierChoiceWindow(IReadOnlyList<ModifierOption> options, string productName, decimal basePrice,
        IReadOnlyCollection<Guid> selectedIds, bool editing) : this(options, basePrice)
    {
        if (!string.IsNullOrWhiteSpace(productName)) Title += " — " + productName;
        _refresh?.Invoke(selectedIds, editing);
    }

    /// <summary>Checks the given options, relabels confirm for an edit and recomputes the price line.</summary>
    private readonly Action<IReadOnlyCollection<Guid>, bool>? _refresh;

    internal ModifierChoiceWindow(IReadOnlyList<ModifierOption> options, decimal basePrice)
    {
        Title = UiLanguage.T("متغيرات الصنف", "Item options");
        Width = 460; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = UiLanguage.Direction;
        var root = new StackPanel { Margin = new Thickness(18) }; Content = root;
        root.Children.Add(new TextBlock { Text = UiLanguage.T("اختر الخيارات المطلوبة قبل الإضافة إلى الفاتورة.", "Select required options before adding to the invoice."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        var controls = new List<(ModifierOption Option, ToggleButton Toggle)>();
        // Groups are keyed by their Arabic name. The group's English name and its Required flag
        // come from its first option.
        foreach (var group in options.GroupBy(x => x.GroupNameAr))
        {
            var box = new GroupBox { Header = UiLanguage.Name(group.Key, group.First().GroupNameEn) };
            var panel = new WrapPanel(); box.Content = panel; root.Children.Add(box);
            foreach (var option in group)
            {
                // A single-choice option becomes a radio button. Radio buttons
                // sharing a parent panel are mutually exclusive in WPF, so each group's panel
                // forms its own set.
                bool radio = option.SingleChoice;
                ToggleButton toggle = radio ? new RadioButton { Margin = new Thickness(6) } : new CheckBox { Margin = new Thickness(6) };
                // The label uses the Arabic option name and its surcharge with two decimals, e.g.
                // "(+2.50)".
                toggle.Content = option.NameAr + " (+" + option.Price.ToString("N2") + ")";
                panel.Children.Add(toggle); controls.Add((option, toggle));
            }
        }
        var error = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) }; root.Children.Add(error);
        var price = new TextBlock { Margin = new Thickness(0, 10, 0, 0) }; root.Children.Add(price);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) }; root.Children.Add(actions);
        var confirm = new Button { Content = UiLanguage.T("إضافة", "Add"), MinWidth = 120, IsEnabled = false }; actions.Children.Add(confirm);
        var cancel = new Button { Content = UiLanguage.T("إلغاء", "Cancel"), MinWidth = 120 }; actions.Children.Add(cancel);
        void Update()
        {
            var chosen = controls.Where(x => x.Toggle.IsChecked == true).Select(x => x.Option).ToList();
            // A required group counts as missing when no checked option carries its key. With
            // required groups "Size" and "Sauce" and only a size checked, the list is just "Sauce"
            // and Add stays disabled.
            var missing = options.GroupBy(x => x.GroupNameAr).Where(g => g.First().Required && !chosen.Any(x => x.GroupNameAr == g.Key)).Select(g => UiLanguage.Name(g.Key, g.First().GroupNameEn)).ToList();
            confirm.IsEnabled = missing.Count == 0;
            error.Text = missing.Count == 0 ? "" : UiLanguage.T("اختر من: ", "Choose from: ") + string.Join("، ", missing);
            // Unit price is the base price plus every checked surcharge, e.g. 10.00 + 2.50 + 1.00
            // shows 13.50.
            price.Text = UiLanguage.T("سعر الوحدة: ", "Unit price: ") + (basePrice + chosen.Sum(x => x.Price)).ToString("N2") + " ⃁";
        }
        // Refreshes once at start and then on every toggle click.
        foreach (var control in controls) control.Toggle.Click += (_, _) => Update();
        Update();
        // Setting DialogResult also closes a window shown as a dialog.
        cancel.Click += (_, _) => DialogResult = false;
        // Selected is read from the toggles at confirm time, so it matches what is checked on
        // screen.
        confirm.Click += (_, _) => { Selected = controls.Where(x => x.Toggle.IsChecked == true).Select(x => x.Option).ToList(); DialogResult = true; };
        _refresh = (ids, editing) =>
        {
            foreach (var control in controls) control.Toggle.IsChecked = ids.Contains(control.Option.Id);
            if (editing) confirm.Content = UiLanguage.T("حفظ", "Save");
            Update();
        };
    }
}
