/*
 * Builds a search box with a dropdown of matches for the settings window, and indexes the window's
 * labels the first time a query is long enough. Each keystroke runs Refresh, which filters and
 * ranks that index into ListBoxItems tagged with their Entry. A click, Enter, or Open all lead to
 * Go. Go selects the entry's tabs and expands its sections, then waits for the dispatcher before
 * it scrolls, focuses and flashes the target, so the newly shown content has been laid out. The
 * index is built once and never rebuilt, so controls added or made visible later are not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

// Index and search over the settings window. The index is never hand-authored:
// it is harvested on the first search by walking the window's own logical tree,
// so every label the panel really renders is searchable. Text is compared after
// `CommandPalette.Normalize`, the same folding the command palette uses.
internal sealed class SettingsSearch
{
    private readonly Window _owner;
    private readonly TextBox _box;
    private readonly Popup _popup;
    private readonly ListBox _results;
    /// <summary>
    /// Stays null until the first Refresh with a usable query, and is reused for every later
    /// keystroke.
    /// </summary>
    private List<Entry> _index;

    /// <summary>
    /// The grid holding the text box, placeholder and icon; the host places it in its layout.
    /// </summary>
    internal FrameworkElement Box { get; }

    internal SettingsSearch(Window owner)
    {
        _owner = owner;
        // Placeholder drawn over the text box; hit testing is off so clicks fall through to the
        // box underneath.
        var hint = new TextBlock
        {
            Text = UiLanguage.T("ابحث في الإعدادات… (Ctrl+F)", "Search settings… (Ctrl+F)"),
            Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x95, 0x92)),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(32, 0, 8, 0),
        };
        var icon = new VisualIcon
        {
            Kind = "search", Width = 15, Height = 15,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // The left padding of 30 leaves room for the icon (margin 10, width 15), and the hint's
        // margin of 32 lines its text up with typed text.
        _box = new TextBox
        {
            Name = "SettingsSearchBox", MinHeight = 32,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(30, 2, 8, 2)
        };
        // The text box comes first so the hint and icon paint above it.
        var box = new Grid
        {
            Width = 420, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12),
            Children = { _box, hint, icon }
        };
        Box = box;

        // StaysOpen false closes the popup when the user clicks elsewhere.
        _popup = new Popup
        {
            StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true
        };
        _results = new ListBox
        {
            Name = "SettingsSearchResults", MaxHeight = 360,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        _popup.PlacementTarget = _box;
        _popup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD9, 0xDE, 0xD8)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4), Child = _results,
            FlowDirection = owner.FlowDirection
        };
        _box.TextChanged += (_, _) =>
        {
            hint.Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Refresh();
        };
        _box.PreviewKeyDown += Keys;
        // ContainerFromElement maps the clicked visual back to its row; the "no setting" row has
        // no Entry tag, so clicking it does nothing.
        _results.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source
                && ItemsControl.ContainerFromElement(_results, source) is ListBoxItem row
                && row.Tag is Entry entry) Go(entry);
        };
        // Hooked on the window, so Ctrl+F works from any control in it; the modifiers must be
        // exactly Control, so Ctrl+Shift+F does not match.
        owner.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                _box.Focus();
                _box.SelectAll();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Setting the text raises TextChanged, so this takes the same path as typing.
    /// </summary>
    internal void Search(string text) => _box.Text = text;

    /// <summary>
    /// Only rows tagged with an Entry count, so the placeholder row never appears here.
    /// </summary>
    internal IReadOnlyList<string> ResultTitles => _results.Items.OfType<ListBoxItem>()
        .Select(r => r.Tag).OfType<Entry>().Select(e => e.Title).ToList();

    /// <summary>
    /// The index counts rows in display order; an index out of range, or the placeholder row,
    /// returns false without navigating.
    /// </summary>
    internal bool Open(int index)
    {
        if (_results.Items.OfType<ListBoxItem>().ElementAtOrDefault(index)?.Tag is not Entry entry)
            return false;
        Go(entry);
        return true;
    }

    private void Refresh()
    {
        string[] words = CommandPalette.Normalize(_box.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _results.Items.Clear();
        // Items are cleared before this check, so a query whose trimmed text is under two
        // characters, such as "a", leaves an empty, closed list.
        if (words.Length == 0 || _box.Text.Trim().Length < 2) { _popup.IsOpen = false; return; }
        _index ??= BuildIndex();
        // Every word must occur somewhere in the normalized title plus path, in any order. For
        // "tax rate", a "Tax rate" entry and a "Rate" entry under a "Tax" tab both match. The
        // first ranks ahead because its title starts with the first word; ties go to shorter
        // titles, and at most 12 are kept.
        var ranked = _index.Where(e => words.All(w => CommandPalette.Normalize(e.Title + " " + e.Path).Contains(w, StringComparison.Ordinal)))
            .OrderBy(e => CommandPalette.Normalize(e.Title).StartsWith(words[0], StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(e => e.Title.Length).Take(12);
        foreach (var entry in ranked)
            _results.Items.Add(new ListBoxItem
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(6, 3, 6, 3), Children =
                    {
                        new TextBlock { Text = entry.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock
                        {
                            Text = entry.Path, FontSize = 12,
                            Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x67, 0x64)),
                            TextTrimming = TextTrimming.CharacterEllipsis
                        }
                    }
                },
                Tag = entry, Cursor = Cursors.Hand
            });
        // With no match a disabled placeholder row is shown; otherwise the first row is
        // preselected so Enter opens it at once.
        if (_results.Items.Count == 0)
            _results.Items.Add(new ListBoxItem
            {
                Content = new TextBlock { Text = UiLanguage.T("لا يوجد إعداد بهذا الاسم.", "No setting by that name."), Margin = new Thickness(6) },
                IsEnabled = false
            });
        else _results.SelectedIndex = 0;
        ((FrameworkElement)_popup.Child).Width = Math.Max(320, _box.ActualWidth);
        // The width was just set to at least 320 or the box's current width, whichever is larger.
        _popup.IsOpen = true;
    }

    private void Keys(object sender, KeyEventArgs e)
    {
        // The count leaves out the placeholder, so arrows never land on it; Down stops at the last
        // match and Up stops at 0.
        int hits = _results.Items.OfType<ListBoxItem>().Count(i => i.Tag is Entry);
        if (e.Key == Key.Down && hits > 0)
        { _results.SelectedIndex = Math.Min(hits - 1, _results.SelectedIndex + 1); e.Handled = true; }
        else if (e.Key == Key.Up && hits > 0)
        { _results.SelectedIndex = Math.Max(0, _results.SelectedIndex - 1); e.Handled = true; }
        else if (e.Key == Key.Enter && (_results.SelectedItem as ListBoxItem)?.Tag is Entry chosen)
        { Go(chosen); e.Handled = true; }
        else if (e.Key == Key.Escape && _popup.IsOpen) { _popup.IsOpen = false; e.Handled = true; }
    }

    // ---- generic harvest ----------------------------------------------

    private sealed record Entry(string Title, string Path, FrameworkElement Target,
        IReadOnlyList<TabItem> Tabs, IReadOnlyList<Expander> Sections);

    /// Walk the live window once: every labelled container becomes a result,
    /// located by where it sits — its tab and the expander(s) around it.
    private List<Entry> BuildIndex()
    {
        var entries = new List<Entry>();
        // Keys are the normalized title and location, so a label repeated in the same place is
        // listed once.
        var seen = new HashSet<string>();
        void Walk(DependencyObject node, List<TabItem> tabs, List<Expander> sections)
        {
            // A collapsed element is skipped together with its whole subtree.
            if (node is FrameworkElement fe && fe.Visibility == Visibility.Collapsed
                && node is not TabItem) return;
            if (node is TabItem onTab)
            {
                if (onTab.Visibility == Visibility.Collapsed) return;
                // The lists are copied rather than changed in place, so each branch carries only
                // its own ancestry and siblings never see each other's tabs.
                tabs = [.. tabs, onTab];
            }
            if (node is Expander onCard) sections = [.. sections, onCard];
            // Titles come from headers, check box or radio content, and free-standing TextBlocks
            // of 3 to 70 trimmed characters that are not inside a button.
            string title = node switch
            {
                TabItem t => Text(t.Header),
                Expander e => Text(e.Header),
                GroupBox g => Text(g.Header),
                ToggleButton { Content: not null } t when node is CheckBox or RadioButton => Text(t.Content),
                TextBlock tb when tb.Parent is not ButtonBase and not ContentPresenter && Ancestor<ButtonBase>(tb) == null
                    && tb.Text.Trim() is { Length: >= 3 and <= 70 } line => line.Trim(),
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(title))
            {
                // Tab headers come first, then enclosing expanders, leaving out the node itself
                // and any part that is blank or equal to the title. A "Port" label in expander
                // "Hardware" on tab "Devices" gives "Devices › Hardware".
                string location = string.Join(" › ", tabs.Select(t => Text(t.Header))
                    .Concat(sections.Where(s => s != node).Select(s => Text(s.Header)))
                    .Where(x => !string.IsNullOrWhiteSpace(x) && x != title));
                // The stored title drops trailing colons, asterisks and spaces ("Port:" becomes
                // "Port"), but the duplicate key is built from the untrimmed title.
                if (seen.Add(CommandPalette.Normalize(title + "|" + location)))
                    entries.Add(new Entry(title.TrimEnd(':', '*', ' '), location,
                        Target(node), tabs, sections));
            }
            // Only the logical tree is walked, so template parts are never indexed; children that
            // are not DependencyObjects, such as plain strings, are dropped.
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
                Walk(child, tabs, sections);
        }
        Walk(_owner, [], []);
        return entries;
    }

    /// Hit the control the label talks about: the nearest input when the label
    /// sits beside it, otherwise the container itself.
    private static FrameworkElement Target(DependencyObject node)
    {
        if (node is TextBlock label && label.Parent is Panel panel)
        {
            // In a StackPanel holding TextBlock "Port" followed by a TextBox, the TextBox becomes
            // the target; if the next child is not a Control, the label itself is used.
            int i = panel.Children.IndexOf(label);
            if (i >= 0 && i + 1 < panel.Children.Count && panel.Children[i + 1] is Control next)
                return next;
        }
        return (FrameworkElement)node;
    }

    /// <summary>
    /// Unknown header types give an empty string, which the location join then filters out.
    /// </summary>
    private static string Text(object? header) => header switch
    {
        string s => s,
        TextBlock tb => tb.Text,
        Panel p => string.Join(" ", p.Children.OfType<TextBlock>().Select(x => x.Text)),
        ContentControl c => Text(c.Content),
        _ => ""
    };

    private void Go(Entry entry)
    {
        _popup.IsOpen = false;
        // Tabs are selected outermost first, and every enclosing section is opened, so nested
        // content becomes visible.
        foreach (var tab in entry.Tabs) tab.IsSelected = true;
        foreach (var section in entry.Sections) section.IsExpanded = true;
        if (entry.Target is Expander own) own.IsExpanded = true;
        // Loaded priority runs after the newly selected tab and expanded sections have been laid
        // out, so BringIntoView and Focus find real positions.
        _owner.Dispatcher.BeginInvoke(() =>
        {
            entry.Target.BringIntoView();
            // Tab items are never focused, which leaves keyboard focus where selecting the tab put
            // it.
            if (entry.Target is Control control && control.Focusable && control is not TabItem) control.Focus();
            Flash(entry.Target);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void Flash(FrameworkElement target)
    {
        var color = new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xB8));
        var property = target switch
        {
            Control => Control.BackgroundProperty,
            TextBlock => TextBlock.BackgroundProperty,
            Panel => Panel.BackgroundProperty,
            _ => null
        };
        if (property == null) return;
        // Only a local value is captured; when there is none, UnsetValue is returned and the tick
        // clears the property, so styles and inherited values apply again. Element types without a
        // known background property get no highlight.
        var previous = target.ReadLocalValue(property);
        target.SetValue(property, color);
        // Each flash has its own timer, which stops on its first tick after 1.6 seconds.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (previous == DependencyProperty.UnsetValue) target.ClearValue(property);
            else target.SetValue(property, previous);
        };
        timer.Start();
    }

    private static T? Ancestor<T>(DependencyObject node) where T : DependencyObject
    {
        // Walks logical parents upward and returns the nearest one of type T, or null at the root.
        for (var parent = LogicalTreeHelper.GetParent(node); parent != null; parent = LogicalTreeHelper.GetParent(parent))
            if (parent is T hit) return hit;
        return null;
    }
}
