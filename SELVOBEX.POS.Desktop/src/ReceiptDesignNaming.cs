/*
 * Names and copies of print designs: Ask prompts for a design name and refuses an empty, too long
 * or taken one; Taken compares names without case; Copy makes an independent copy with a new id;
 * FromForm starts a new design from a saved design code or a ready template code.
 */
using System.Text.Json;

namespace SELVOBEX.POS.Desktop;

internal static class ReceiptDesignNaming
{
    private const int MaxLength = 60;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal static bool Taken(IEnumerable<ReceiptDesign> designs, string name)
        => designs.Any(x => string.Equals(x.Name.Trim(), name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Returns the trimmed name, or null when the dialog is cancelled. The dialog stays open with
    /// a message while the name is empty, longer than 60 characters or taken.
    /// </summary>
    internal static string? Ask(Window? owner, string prompt, string suggested, Func<string, bool> taken)
    {
        var dialog = new Window
        {
            Title = T("اسم النموذج", "Design name"), Width = 460, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner, FlowDirection = owner?.FlowDirection ?? FlowDirection.LeftToRight
        };
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var box = new TextBox { Name = "DesignNameInput", Text = suggested, MaxLength = MaxLength };
        body.Children.Add(box);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.Error, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(error);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var ok = new Button { Content = T("حفظ", "Save"), IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = T("إلغاء", "Cancel"), IsCancel = true, MinWidth = 80 };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        body.Children.Add(buttons);
        dialog.Content = body;
        string? result = null;
        ok.Click += (_, _) =>
        {
            var name = box.Text.Trim();
            error.Text = name.Length == 0 ? T("اكتب اسمًا", "Type a name")
                : name.Length > MaxLength ? T("الاسم طويل", "The name is too long")
                : taken(name) ? T("يوجد نموذج بهذا الاسم", "A design with this name exists") : "";
            if (error.Text.Length > 0) return;
            result = name;
            dialog.DialogResult = true;
        };
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// A deep copy, so editing the copy's sections, blocks or free elements leaves the source
    /// untouched; an empty name keeps the source's name for the caller to replace.
    /// </summary>
    internal static ReceiptDesign Copy(ReceiptDesign design, string name)
    {
        var copy = JsonSerializer.Deserialize<ReceiptDesign>(JsonSerializer.Serialize(design)) ?? design;
        return copy with { Id = Guid.NewGuid().ToString("N"), Name = name.Length == 0 ? design.Name : name };
    }

    /// <summary>
    /// A saved design code gives a copy of that design; FREE_A4 and FREE_THERMAL give blank free
    /// designs; any other code is a ready template, A4 or thermal.
    /// </summary>
    internal static ReceiptDesign FromForm(string code, string name)
    {
        if (ReceiptDesigns.Find(code) is { } saved) return Copy(saved, name);
        if (code == "FREE_A4") return ReceiptDesigns.NewFree(name, true, "SALE");
        if (code == "FREE_THERMAL") return ReceiptDesigns.NewFree(name, false, "SALE");
        if (ReceiptDesigns.A4Bases.Contains(code)) return ReceiptDesigns.NewA4(name) with { BaseTemplate = code, Language = "ar" };
        return ReceiptDesigns.Normalize(new ReceiptDesign { Name = name, A4 = false, BaseTemplate = code, Blocks = [] });
    }
}
