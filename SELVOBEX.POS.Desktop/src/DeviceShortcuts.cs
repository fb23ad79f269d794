/*
 * Keeps per-terminal overrides of the shared sale-screen shortcuts as a JSON map from action code
 * to gesture and enabled flag. Read loads that map and falls back to an empty one on missing or
 * unreadable files. Apply overlays it on the shared list, but only on a remote client.
 * ShowEditorAsync builds one editable row per POS-scope shortcut, validates and de-duplicates the
 * keys, and passes Save only the rows that differ from the shared list. The file is the only state
 * these methods share, and Apply sees a saved change the next time it runs.
 */
using System.IO;
using SELVOBEX.POS.Application.Settings;
using System.Text.Json;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Keyboard shortcuts per device. A terminal may remap only itself, so changing
/// a shortcut on one device never changes another.
/// </summary>
internal static class DeviceShortcuts
{
    /// <summary>
    /// Gesture holds the trimmed text as typed in the editor, and the map key is the shortcut's
    /// ActionCode.
    /// </summary>
    internal sealed record Override(string Gesture, bool Enabled);

    /// <summary>
    /// Recomputed on every access; it sits in a prefs folder under BackupManager.Root.
    /// </summary>
    private static string File => System.IO.Path.Combine(BackupManager.Root, "prefs", "device-shortcuts.json");

    internal static Dictionary<string, Override> Read()
    {
        try
        {
            // A missing file gives an empty map, and so does a file whose JSON is the literal
            // null, because Deserialize then returns null.
            return System.IO.File.Exists(File)
                ? JsonSerializer.Deserialize<Dictionary<string, Override>>(System.IO.File.ReadAllText(File)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // IO, JSON and access errors are logged and treated as no overrides, so the device
            // falls back to the primary's shortcuts; any other exception type propagates.
            App.Log(ex);
            return new();
        }
    }

    /// <summary>Merge this device's gestures over the loaded shortcut list.</summary>
    internal static IReadOnlyList<ShortcutItem> Apply(IReadOnlyList<ShortcutItem> shortcuts)
    {
        // No routing means there is no per-device concept: the default on this
        // machine is the default. Terminals are the only ones who get overrides.
        if (!CentralClientRuntime.IsRemote)
        {
            return shortcuts;
        }

        // The file is read on every call, which is why a save takes effect the next time the sale
        // screen loads its shortcuts.
        var local = Read();
        if (local.Count == 0)
        {
            return shortcuts;
        }

        // An override replaces both gesture and enabled flag, and override codes absent from the
        // list are ignored. Example: this device maps another action to F9 and enables it, while
        // the shared TransferPayment is also F9 with no local override; the step below then
        // returns TransferPayment disabled, comparing gestures trimmed and case-insensitively.
        var effective = shortcuts.Select(x => local.TryGetValue(x.ActionCode, out var over)
            ? x with { Gesture = over.Gesture, IsEnabled = over.Enabled }
            : x).ToList();

        // Transfer payment, when this device does not override it, is turned off
        // if an enabled override on this device already uses the same key.
        return effective.Select(x => x.ActionCode == "POS.TransferPayment"
            && !local.ContainsKey(x.ActionCode)
            && effective.Any(other => other.ActionCode != x.ActionCode && other.IsEnabled
                && local.ContainsKey(other.ActionCode)
                && other.Gesture.Trim().Equals(x.Gesture.Trim(), StringComparison.OrdinalIgnoreCase))
            ? x with { IsEnabled = false }
            : x).ToList();
    }

    internal static void Save(Dictionary<string, Override> values)
    {
        // GetDirectoryName cannot be null here because File is always a combined path, and
        // creating the prefs folder first lets the first save succeed.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        // Writing to a side file first means a failed write leaves the previous file untouched.
        // Exceptions are not caught here; the editor catches IO and access errors.
        var temp = File + ".new";
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(values));
        System.IO.File.Move(temp, File, true);
    }

    internal static async System.Threading.Tasks.Task ShowEditorAsync(System.Windows.Window owner)
    {
        // Only POS-scope shortcuts are edited, and the list is loaded before any window is built.
        var shortcuts = (await AppServices.Get<IShortcutService>().GetAllAsync())
            .Where(x => x.Scope == "POS").ToList();
        var local = Read();
        var dialog = new System.Windows.Window
        {
            Title = Localize("اختصارات لوحة المفاتيح لهذا الجهاز", "Keyboard shortcuts on this device"),
            Owner = owner,
            Width = 640,
            Height = 560,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            FlowDirection = UiLanguage.English
                ? System.Windows.FlowDirection.LeftToRight
                : System.Windows.FlowDirection.RightToLeft,
        };
        var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(16) };
        dialog.Content = root;

        var hint = new System.Windows.Controls.TextBlock
        {
            Text = Localize(
                "التغيير هنا لهذا الجهاز فقط. ما لا تغيّره يتبع اختصارات الجهاز الرئيسي. "
                + "اكتب المفتاح مثل F2 أو Ctrl+N.",
                "Changes apply to this device only; anything unchanged follows the primary. "
                + "Type a key such as F2 or Ctrl+N."),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 10),
        };
        System.Windows.Controls.DockPanel.SetDock(hint, System.Windows.Controls.Dock.Top);
        root.Children.Add(hint);

        var status = new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
        };
        // Save and reset dock right, and status, added last, fills the remaining width of the bar.
        var bar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(bar);
        var save = new System.Windows.Controls.Button
        {
            Name = "SaveDeviceShortcutsButton",
            Content = Localize("حفظ لهذا الجهاز", "Save for this device"),
            MinWidth = 140,
        };
        var reset = new System.Windows.Controls.Button
        {
            Content = Localize("استرجاع اختصارات الرئيسي", "Restore the primary's shortcuts"),
            Margin = new System.Windows.Thickness(8, 0, 8, 0),
        };
        System.Windows.Controls.DockPanel.SetDock(save, System.Windows.Controls.Dock.Right);
        System.Windows.Controls.DockPanel.SetDock(reset, System.Windows.Controls.Dock.Right);
        bar.Children.Add(save);
        bar.Children.Add(reset);
        bar.Children.Add(status);

        var rows = new List<(ShortcutItem Item, System.Windows.Controls.TextBox Box, System.Windows.Controls.CheckBox Enabled)>();
        var panel = new System.Windows.Controls.StackPanel();
        // Added after the top hint and the bottom bar, so as the last child it fills the centre of
        // the DockPanel.
        root.Children.Add(new System.Windows.Controls.ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
        });
        foreach (var item in shortcuts)
        {
            // A row starts from this device's override when there is one, otherwise from the
            // shared value.
            var current = local.TryGetValue(item.ActionCode, out var over)
                ? over
                : new Override(item.Gesture, item.IsEnabled);
            var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(150) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            // The Arabic display name is shown whatever the UI language.
            var name = new System.Windows.Controls.TextBlock
            {
                Text = item.DisplayNameAr,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            var box = new System.Windows.Controls.TextBox
            {
                Text = current.Gesture,
                Margin = new System.Windows.Thickness(8, 0, 8, 0),
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
            };
            System.Windows.Controls.Grid.SetColumn(box, 1);
            var toggle = new System.Windows.Controls.CheckBox
            {
                Content = Localize("مفعل", "On"),
                IsChecked = current.Enabled,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            System.Windows.Controls.Grid.SetColumn(toggle, 2);
            row.Children.Add(name);
            row.Children.Add(box);
            row.Children.Add(toggle);
            panel.Children.Add(row);
            // Each row keeps its shared item next to its controls, so both button handlers can
            // compare the controls against the shared values.
            rows.Add((item, box, toggle));
        }

        // Only the controls change here. After a Save, every row equals the shared value, so an
        // empty map is written.
        reset.Click += (_, _) =>
        {
            foreach (var row in rows)
            {
                row.Box.Text = row.Item.Gesture;
                row.Enabled.IsChecked = row.Item.IsEnabled;
            }
            status.Text = Localize("اضغط «حفظ» لتطبيق اختصارات الرئيسي.", "Press Save to use the primary's shortcuts.");
        };
        save.Click += (_, _) =>
        {
            // Built from scratch on each click, so the saved file replaces every earlier override
            // rather than merging with it.
            var values = new Dictionary<string, Override>();
            var used = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // This trimmed text is used for validation, for the duplicate check and for the
                // stored value alike.
                var text = row.Box.Text.Trim();
                try
                {
                    // A conversion result that is not a KeyGesture, null included, counts as a
                    // parse failure. The first invalid row stops the save with nothing written.
                    if (new System.Windows.Input.KeyGestureConverter().ConvertFromInvariantString(text)
                        is not System.Windows.Input.KeyGesture)
                    {
                        throw new FormatException();
                    }
                }
                catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
                {
                    status.Foreground = ThemeBrushes.Error;
                    status.Text = Localize("مفتاح غير صالح: ", "Invalid key: ") + row.Item.DisplayNameAr + " — " + text;
                    row.Box.Focus();
                    return;
                }
                // Only enabled rows are checked and recorded, case-insensitively through the
                // comparer on used. Example: row A "F2" on and row B "f2" on reports a clash
                // naming A; a disabled row with F2 is skipped entirely.
                if (row.Enabled.IsChecked == true && used.TryGetValue(text, out var clash))
                {
                    status.Foreground = ThemeBrushes.Error;
                    status.Text = Localize($"المفتاح {text} مستخدم مرتين: {clash} و{row.Item.DisplayNameAr}",
                        $"{text} is used twice: {clash} and {row.Item.DisplayNameAr}");
                    row.Box.Focus();
                    return;
                }
                if (row.Enabled.IsChecked == true)
                {
                    used[text] = row.Item.DisplayNameAr;
                }
                // A row is stored only when its key text or enabled state differs from the shared
                // value. The text comparison is ordinal, so "f2" against a shared "F2" still
                // becomes an override.
                if (text != row.Item.Gesture || (row.Enabled.IsChecked == true) != row.Item.IsEnabled)
                {
                    values[row.Item.ActionCode] = new Override(text, row.Enabled.IsChecked == true);
                }
            }
            try
            {
                // The dialog stays open after saving, and the sale screen picks up the change
                // through Apply when it next opens.
                Save(values);
                status.Foreground = ThemeBrushes.Success;
                status.Text = Localize("✓ حُفظت. تُطبَّق عند فتح شاشة البيع التالية.",
                    "✓ Saved. They apply the next time the sale screen opens.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                status.Foreground = ThemeBrushes.Error;
                status.Text = ex.Message;
            }
        };
        // Blocks until the dialog closes, and only then does the returned task complete.
        dialog.ShowDialog();
    }

    internal static string Localize(string ar, string en) => UiLanguage.T(ar, en);
}
