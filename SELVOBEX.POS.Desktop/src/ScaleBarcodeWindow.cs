/*
 * Builds a settings window entirely in code for editing a scale-label barcode layout held as a
 * ScaleBarcodeProfile. Each layout field is a TextBox kept in a dictionary keyed by a profile
 * property name. Loading and the fixed-label template copy values into those boxes by reflection,
 * and Build parses them back into a profile. The decode button previews a typed barcode with the
 * parsed form. The save button checks the current user's rights, then validates the profile and
 * stores it as JSON under the same settings key that loading reads. Every failure ends up as text
 * in the footer status line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal sealed class ScaleBarcodeWindow : Window
{
    private static String T(String ar, String en) => UiLanguage.T(ar, en);
    internal ScaleBarcodeWindow()
    {
        Title = T("إعدادات باركود الميزان", "Scale barcode settings"); Width = 740; Height = 640; MinWidth = 580; MinHeight = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var frame = new DockPanel { Margin = new Thickness(16) }; Content = frame;
        // The footer is docked and added before the scroll viewer because a DockPanel lets its
        // last child fill the remaining space. Reversing the order would let the footer take that
        // space instead.
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); frame.Children.Add(footer);
        var save = new Button { Content = T("حفظ النموذج", "Save profile"), MinHeight = 36, MinWidth = 150, HorizontalAlignment = HorizontalAlignment.Right, FontWeight = FontWeights.Bold }; DockPanel.SetDock(save, Dock.Right); footer.Children.Add(save);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,12,0), Foreground = Brushes.DarkSlateGray }; footer.Children.Add(status);
        var panel = new StackPanel(); var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; frame.Children.Add(scroll);
        panel.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("Ui.Heading"), FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = T("قراءة ملصق مطبوع دون اتصال مباشر بالميزان. ترتيب الحقول: البادئة، الصنف، الوزن، السعر، الإجمالي، اللاحقة. الخانات غير المستخدمة = صفر.", "Read a printed label without connecting to a scale. Field order: prefix, item, weight, unit price, total, suffix. Unused field lengths = zero."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,8), Opacity = 0.85 });
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,8) }; enabled = new CheckBox { Content = T("تفعيل باركود الميزان", "Enable scale barcodes"), Margin = new Thickness(0,0,16,0), VerticalContentAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold }; top.Children.Add(enabled);
        // Index 3 (Custom) is selected in the initializer, before the SelectionChanged handler is
        // attached below, so opening the window never overwrites a field.
        template = new ComboBox { ItemsSource = new[] { T("وزن", "Weight"), T("إجمالي", "Total amount"), T("وزن وسعر", "Weight and unit price"), T("مخصص", "Custom"), T("نموذج ميزانك الفعلي: 20 + صنف + مبلغ + تحقق", "Your real label: 20 + item + amount + check") }, SelectedIndex = 3, MinWidth = 280, Height = 32, VerticalContentAlignment = VerticalAlignment.Center }; top.Children.Add(template); panel.Children.Add(top);
        panel.Children.Add(new TextBlock { Text = T("النموذج الفعلي: 2000111009006 = الصنف 00111، مبلغ العبوة 9.00، رقم التحقق 6. لا يتضمن وزنًا؛ تُحسب الكمية من المبلغ وسعر وحدة الصنف. اضبط خيار شمول الضريبة حسب إعداد الميزان.", "Real label: 2000111009006 = item 00111, pack amount 9.00, check digit 6. No weight is encoded; quantity is derived from the amount and product unit price. Set VAT inclusion to match the scale."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8), FontSize = 11, Opacity = 0.75 });
        var grid = new Grid { Margin = new Thickness(0,4,0,8) }; grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel(); var right = new StackPanel(); Grid.SetColumn(left,0); Grid.SetColumn(right,2); grid.Children.Add(left); grid.Children.Add(right); panel.Children.Add(grid);
        // Keys must match public property names of ScaleBarcodeProfile. The template and load
        // handlers look properties up by these strings, and the null-forgiving GetProperty call
        // throws on a mismatch.
        fields = new Dictionary<String, TextBox>();
        Add(left, "Prefix", "بادئة باركود الميزان", "Barcode prefix");
        Add(left, "CodeDigits", "عدد خانات كود الصنف", "Item code digits");
        Add(left, "WeightDigits", "عدد خانات الوزن", "Weight digits");
        Add(left, "PriceDigits", "عدد خانات سعر الوحدة", "Unit price digits");
        Add(left, "TotalDigits", "عدد خانات الإجمالي", "Total amount digits");
        Add(left, "SuffixDigits", "عدد خانات اللاحقة والتحقق", "Suffix digits (including check digit)");
        Add(right, "WeightDivisor", "عامل تقسيم الوزن (مثال 1000)", "Weight divisor (e.g. 1000)");
        Add(right, "PriceDivisor", "عامل تقسيم السعر (مثال 100)", "Unit price divisor (e.g. 100)");
        Add(right, "TotalDivisor", "عامل تقسيم الإجمالي (مثال 100)", "Total amount divisor (e.g. 100)");
        Add(right, "QuantityFactor", "معامل التحويل لوحدة المخزون", "Conversion factor to product stock unit");
        var toggles = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,6,0,8) };
        tax = new CheckBox { Content = T("مبالغ الملصق شاملة الضريبة", "Label amounts include VAT"), Margin = new Thickness(0,0,24,0), VerticalContentAlignment = VerticalAlignment.Center }; toggles.Children.Add(tax);
        check = new CheckBox { Content = T("التحقق من رقم التحقق الأخير (خانة واحدة)", "Validate last check digit (one suffix digit)"), VerticalContentAlignment = VerticalAlignment.Center }; toggles.Children.Add(check);
        panel.Children.Add(toggles);
        panel.Children.Add(new TextBlock { Text = T("تجربة واختبار باركود", "Test a barcode"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,4,0,2) });
        var sampleGrid = new Grid { Margin = new Thickness(0,2,0,4) }; sampleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); sampleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) }); sampleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        sample = new TextBox { FlowDirection = FlowDirection.LeftToRight, Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6,0,6,0) }; Grid.SetColumn(sample,0); sampleGrid.Children.Add(sample);
        var decode = new Button { Content = T("تحليل ومعاينة", "Decode and preview"), Height = 32 }; Grid.SetColumn(decode,2); sampleGrid.Children.Add(decode); panel.Children.Add(sampleGrid);
        // Custom (3) leaves the boxes alone. The fixed-label choice (4) copies every field from
        // PriceLabel20, built with the current VAT box state, turns on both enabling and
        // check-digit validation, and fills the sample. The first three choices only rewrite the
        // weight/price/total digit counts: Weight gives 5/0/0, Total amount 0/0/5, and Weight and
        // unit price 5/5/0. Prefix, code, suffix and divisors keep their values.
        template.SelectionChanged += (_, _) => { if (template.SelectedIndex == 3) return; if (template.SelectedIndex == 4) { var real = ScaleBarcodeProfile.PriceLabel20(tax.IsChecked == true); foreach (var pair in fields) pair.Value.Text = Convert.ToString(typeof(ScaleBarcodeProfile).GetProperty(pair.Key)!.GetValue(real), CultureInfo.InvariantCulture) ?? ""; enabled.IsChecked = check.IsChecked = true; sample.Text = "2000111009006"; return; } fields["WeightDigits"].Text = template.SelectedIndex == 1 ? "0" : "5"; fields["PriceDigits"].Text = template.SelectedIndex == 2 ? "5" : "0"; fields["TotalDigits"].Text = template.SelectedIndex == 1 ? "5" : "0"; };
        // Runs once the window is shown. A missing setting becomes "{}" and a null deserialization
        // becomes a new profile, so an unsaved install shows the profile defaults. Values are
        // formatted with the invariant culture so that Build can parse them back.
        Loaded += async (_, _) => { try { var p = JsonSerializer.Deserialize<ScaleBarcodeProfile>(await AppServices.Get<IApplicationSettingsService>().GetAsync("Scale.BarcodeProfile") ?? "{}") ?? new(); foreach (var pair in fields) pair.Value.Text = Convert.ToString(typeof(ScaleBarcodeProfile).GetProperty(pair.Key)!.GetValue(p), CultureInfo.InvariantCulture) ?? ""; enabled.IsChecked = p.Enabled; tax.IsChecked = p.AmountsIncludeTax; check.IsChecked = p.CheckDigit; } catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); } };
        // Decodes with a copy whose Enabled is forced to true, so the preview does not follow the
        // enable box. Parse errors from Build and decoding errors both appear as the status text.
        // The length shown comes from the form, letting the user compare it with the sample.
        decode.Click += (_, _) => { try { var form = Build(); var label = (form with { Enabled = true }).Decode(sample.Text.Trim()); status.Text = $"{T("الطول", "Length")}: {form.Length} | {T("الصنف", "Item")}: {label.ProductCode} | {T("الوزن", "Weight")}: {label.Weight} | {T("سعر الوحدة", "Unit price")}: {label.Price} | {T("الإجمالي", "Total")}: {label.Total}"; } catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); } };
        // The button stays disabled while the save is awaited and is re-enabled in finally, so
        // repeated clicks cannot start overlapping writes. A user without an id or without
        // settings.manage gets an UnauthorizedAccessException, whose message lands in the status
        // line. Otherwise the form is parsed, validated and serialized, and the user id is passed
        // to the settings service.
        save.Click += async (_, _) => { save.IsEnabled = false; try { var actor = AppServices.Get<ICurrentUser>(); if (actor.UserId is not { } userId || !actor.HasPermission("settings.manage")) throw new UnauthorizedAccessException(); var form = Build(); form.Validate(); await AppServices.Get<IApplicationSettingsService>().SetAsync("Scale.BarcodeProfile", JsonSerializer.Serialize(form), userId); status.Text = T("تم حفظ النموذج. اختبر ملصقًا حقيقيًا قبل الاستخدام الفعلي.", "Profile saved. Test a real label before live use."); } catch (Exception exception) { status.Text = UiLanguage.Pick(exception.Message); } finally { save.IsEnabled = true; } };
    }
    private Dictionary<String, TextBox> fields = null!;
    /// <summary>
    /// These map onto Enabled, AmountsIncludeTax and CheckDigit. They stay out of fields because
    /// Build reads them as booleans, not text.
    /// </summary>
    private CheckBox enabled = null!, tax = null!, check = null!;
    private ComboBox template = null!;
    private TextBox sample = null!;
    /// <summary>
    /// Adds a caption and an input box to one column and registers the box under key. The key also
    /// selects the touch input mode.
    /// </summary>
    private void Add(StackPanel parent, String key, String ar, String en)
    {
        parent.Children.Add(new TextBlock { Text = T(ar, en), Margin = new Thickness(0,4,0,2), FontSize = 12 });
        var box = new TextBox { FlowDirection = FlowDirection.LeftToRight, Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6,0,6,0) };
        // Prefix and the digit counts get integer input, while the divisors and the factor get
        // decimal input. Build keeps Prefix as trimmed text, so its leading zeros survive.
        NumericTouchInput.SetMode(box, key == nameof(ScaleBarcodeProfile.Prefix) ? "Integer" : key.EndsWith("Digits") ? "Integer" : "Decimal");
        parent.Children.Add(box); fields[key] = box;
    }
    /// <summary>
    /// Parses every box with the invariant culture. An empty or non-numeric box throws
    /// FormatException and a too-large value throws OverflowException; both callers catch these and
    /// show the message. No range checks happen here, so save relies on Validate for them.
    /// </summary>
    private ScaleBarcodeProfile Build()
    {
        Int32 Digits(String key) => Int32.Parse(fields[key].Text, CultureInfo.InvariantCulture);
        Decimal Divisor(String key) => Decimal.Parse(fields[key].Text, CultureInfo.InvariantCulture);
        return new ScaleBarcodeProfile
        {
            Enabled = enabled.IsChecked == true, Prefix = fields["Prefix"].Text.Trim(),
            CodeDigits = Digits("CodeDigits"), WeightDigits = Digits("WeightDigits"), PriceDigits = Digits("PriceDigits"), TotalDigits = Digits("TotalDigits"), SuffixDigits = Digits("SuffixDigits"),
            WeightDivisor = Divisor("WeightDivisor"), PriceDivisor = Divisor("PriceDivisor"), TotalDivisor = Divisor("TotalDivisor"), QuantityFactor = Divisor("QuantityFactor"),
            AmountsIncludeTax = tax.IsChecked == true, CheckDigit = check.IsChecked == true
        };
    }
}
