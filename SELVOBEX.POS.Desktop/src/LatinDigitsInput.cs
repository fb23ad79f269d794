/*
 * Install registers one typing handler and one pasting handler for every TextBox. Both handlers
 * rely on Latin for the character mapping. The typing handler inserts the converted text itself.
 * The pasting handler swaps in a replacement data object so the normal paste inserts converted
 * text. Boxes with a NumericTouchInput mode are left to its own normalizing, which drops the
 * Arabic thousands mark ٬ there instead of turning it into a comma and then a decimal point.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SELVOBEX.POS.Desktop;

/// <summary>يحوّل الأرقام العربية والفارسية المدخلة في خانات النص إلى أرقام
/// لاتينية عند الكتابة واللصق، ومعها الفاصل العشري العربي ٫ وفاصل الآلاف ٬.
/// معالج واحد مسجّل على فئة TextBox بدل استبداله في كل شاشة.</summary>
internal static class LatinDigitsInput
{
    /// <summary>
    /// Guards Install so that calling it again registers nothing more.
    /// </summary>
    private static bool _installed;

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewTextInputEvent,
            new TextCompositionEventHandler(OnText));
        EventManager.RegisterClassHandler(typeof(TextBox), System.Windows.DataObject.PastingEvent,
            new System.Windows.DataObjectPastingEventHandler(OnPaste));
    }

    /// <summary>
    /// Maps one character at a time, so the output always has the same length as the input, e.g.
    /// "١٢٫٥" becomes "12.5". It returns the original instance when nothing changed, and null or
    /// empty input comes back as is.
    /// </summary>
    internal static string Latin(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var changed = false;
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            char latin = c switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')), // ٠-٩
                >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')), // ۰-۹
                '\u066B' => '.',                                             // ٫
                '\u066C' => ',',                                             // ٬
                _ => c,
            };
            if (latin != c) { chars[i] = latin; changed = true; }
        }
        return changed ? new string(chars) : text;
    }

    private static void OnText(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox box || box.IsReadOnly
            || string.IsNullOrEmpty(e.Text) || NumericTouchInput.Mode(box).Length > 0) return;
        var latin = Latin(e.Text);
        // Unchanged input is left to the default TextBox handling.
        if (ReferenceEquals(latin, e.Text) || latin == e.Text) return;
        // Marking the event handled suppresses the original digits even when the length check
        // below then drops the text.
        e.Handled = true;
        // MaxLength 0 means no limit. With MaxLength 5, 4 characters present and no selection, one
        // converted digit fits; a second would make 6 and is discarded.
        if (box.MaxLength > 0 && box.Text.Length - box.SelectionLength
            + latin.Length > box.MaxLength) return;
        var at = box.SelectionStart;
        // Replacing the selection and then collapsing it puts the caret just after the inserted
        // text.
        box.SelectedText = latin;
        box.SelectionLength = 0;
        box.CaretIndex = at + latin.Length;
    }

    private static void OnPaste(object sender, System.Windows.DataObjectPastingEventArgs e)
    {
        // Only editable boxes whose paste carries Unicode text are handled; other formats paste
        // unchanged.
        if (sender is not TextBox { IsReadOnly: false } box || NumericTouchInput.Mode(box).Length > 0
            || e.SourceDataObject.GetData(System.Windows.DataFormats.UnicodeText) is not string raw)
            return;
        var latin = Latin(raw);
        if (latin == raw) return;
        // Both text formats are set, so whichever one the box reads carries the converted digits.
        var replacement = new System.Windows.DataObject();
        replacement.SetData(System.Windows.DataFormats.UnicodeText, latin);
        replacement.SetData(System.Windows.DataFormats.Text, latin);
        e.DataObject = replacement;
    }
}
