/*
 * Translates the literal text of a visible screen between Arabic and English, using pairs learned
 * through Remember. Remember fills two opposite maps. Apply picks one map by the current language,
 * walks the logical and visual trees, refreshes bound Text and Content, and passes only locally
 * set strings through Swap. A pair must have been remembered before Apply can translate it.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SELVOBEX.POS.Desktop;

// Language correction for a visible screen. Bindings update language-aware
// values when the language changes, so local literals are reconciled here.
internal static class UiRelocalizer
{
    /// <summary>
    /// Keyed by the Arabic text, with the English text as the value; ToArabic holds the same pairs
    /// reversed. Ordinal keys match only exact, case-sensitive text.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ToEnglish = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, string> ToArabic = new(StringComparer.Ordinal);

    /// <summary>
    /// Skips empty text, text over 80 characters, pairs whose two sides are equal, and every pair
    /// once ToEnglish holds more than 6000 entries. TryAdd keeps the first value for each key, so
    /// each map ignores a later pair for a key it already has.
    /// </summary>
    internal static void Remember(string ar, string en)
    {
        if (ar.Length is > 80 or 0 || en.Length is > 80 or 0 || ar == en || ToEnglish.Count > 6000)
        {
            return;
        }
        ToEnglish.TryAdd(ar, en);
        ToArabic.TryAdd(en, ar);
    }

    internal static void Apply(DependencyObject root)
    {
        var map = UiLanguage.English ? ToEnglish : ToArabic;
        foreach (var element in Tree(root))
        {
            if (element is TextBlock or ContentControl)
            {
                // Bound values re-read their source so that language-aware values come out in the
                // new language; the null-conditional skips properties with no binding, such as
                // Content on a TextBlock.
                BindingOperations.GetBindingExpressionBase(element, TextBlock.TextProperty)?.UpdateTarget();
                BindingOperations.GetBindingExpressionBase(element, ContentControl.ContentProperty)?.UpdateTarget();
            }

            switch (element)
            {
                case TextBlock text when Local(text, TextBlock.TextProperty):
                    if (Swap(text.Text, map) is { } sideText) { text.Text = sideText; }
                    break;
                // A HeaderedContentControl is also a ContentControl, so its Header is reached only
                // when this case's guard fails.
                case ContentControl content when content.Content is string sideContent && Local(content, ContentControl.ContentProperty) &&
                    Swap(sideContent, map) is { } replacedContent:
                    content.Content = replacedContent;
                    break;
                case HeaderedContentControl { Header: string header } headed when Local(headed, HeaderedContentControl.HeaderProperty):
                    if (Swap(header, map) is { } sideHeader) { headed.Header = sideHeader; }
                    break;
                case DataGrid grid:
                    foreach (var column in grid.Columns)
                    {
                        if (column.Header is string columnHeader && Swap(columnHeader, map) is { } sideColumn)
                        {
                            column.Header = sideColumn;
                        }
                    }
                    break;
            }

            // Tool tips are checked after the switch, so an element matched by any case can also
            // have its tip swapped.
            if (element is FrameworkElement { ToolTip: string tip } withTip && Local(withTip, FrameworkElement.ToolTipProperty) &&
                Swap(tip, map) is { } sideTip)
            {
                withTip.ToolTip = sideTip;
            }
        }
    }

    // Preserves trailing punctuation such as "Total:" around known terms.
    private static string? Swap(string text, ConcurrentDictionary<string, string> map)
    {
        if (map.TryGetValue(text, out var swapped))
        {
            return swapped;
        }

        // Only one suffix is stripped and put back. With "Total" mapped to X, "Total:" returns X
        // followed by ":", while "Total: " with a trailing space returns null and stays unchanged.
        foreach (var suffix in new[] { " ▾", " ▼", "…", ":" })
        {
            if (text.EndsWith(suffix, StringComparison.Ordinal) &&
                map.TryGetValue(text[..^suffix.Length], out swapped))
            {
                return swapped + suffix;
            }
        }

        return null;
    }

    private static bool Local(DependencyObject element, DependencyProperty property)
    {
        if (BindingOperations.IsDataBound(element, property))
        {
            return false;
        }

        // Only a value set directly on the element counts; values that come from styles,
        // templates, inheritance or defaults give false and are left as they are.
        var source = DependencyPropertyHelper.GetValueSource(element, property);
        return source.BaseValueSource == BaseValueSource.Local && !source.IsExpression;
    }


    /// <summary>
    /// Walks depth-first through both logical and visual children. The seen set yields a node only
    /// once when it appears in both trees. Each node is yielded before its children are read, so
    /// the walk sees any edits Apply makes to that node.
    /// </summary>
    private static IEnumerable<DependencyObject> Tree(DependencyObject root)
    {
        var seen = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!seen.Add(node))
            {
                continue;
            }

            yield return node;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            {
                stack.Push(child);
            }

            if (node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            {
                for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
                {
                    stack.Push(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
                }
            }
        }
    }
}
