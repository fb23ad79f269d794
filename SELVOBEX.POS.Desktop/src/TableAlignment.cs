/*
 * Restyles a WPF DataGrid once by deriving centred header, stretched cell and centred wrapping
 * text-column styles from the styles already in effect, then keeps the column widths the user
 * chooses. Center builds the styles and hands the new header style to RememberWidths before
 * assigning it, so the reset context menu can still be added to it. RememberWidths reads saved
 * widths when set up, writes them after a short pause, after a drag, on unload and on window
 * close, and reloads them when the window switches between maximised and restored. Its local
 * functions share the current profile, file path, default widths, a save timer and a flag that
 * mutes saving while widths are set in code.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Aligns a DataGrid like the design: headers are centered, cells stretch
/// with a 2px padding, and bound text columns are centered both horizontally
/// and vertically. Column widths the user drags are remembered per user.
/// </summary>
internal static class TableAlignment
{
    /// <param name="windowProfiles">Keep separate width profiles for the
    /// maximized and the restored window.</param>
    internal static void Center(DataGrid grid, string key,
        bool windowProfiles = false, Style? headerStyle = null,
        bool saveOnDragOnly = false)
    {
        // Any earlier Tag value is replaced by the marker, so a grid that already carries Tag
        // "aligned" is left untouched.
        if ((grid.Tag as string) == "aligned") return;
        grid.Tag = "aligned";

        // The base header style is the explicit argument, else the grid's own header style, else
        // the theme style keyed by the header type.
        var td = headerStyle ?? grid.ColumnHeaderStyle
                   ?? grid.TryFindResource(typeof(DataGridColumnHeader)) as Style;
        var headerCenter = new Style(typeof(DataGridColumnHeader), td);
        headerCenter.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Center));

        // Applied once per grid; the Tag guard above keeps repeated calls from
        // rebuilding the styles.
        var cellAlign = new Style(typeof(DataGridCell),
            grid.TryFindResource(typeof(DataGridCell)) as Style);
        cellAlign.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Stretch));
        cellAlign.Setters.Add(new Setter(Control.PaddingProperty,
            new Thickness(2)));
        grid.CellStyle = cellAlign;

        // Text columns: start from the column's own ElementStyle and make every
        // column read its font size from the DataGrid via a binding.
        foreach (var column in grid.Columns.OfType<DataGridTextColumn>())
        {
            // Based on the column's existing ElementStyle, so setters declared for the column
            // still apply unless overridden here.
            var style = new Style(typeof(System.Windows.Controls.TextBlock), column.ElementStyle);
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontSizeProperty,
                new Binding("FontSize") { RelativeSource = new RelativeSource(
                    RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) }));
            style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center));
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty,
                TextAlignment.Center));
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextWrappingProperty,
                TextWrapping.Wrap));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty,
                new Thickness(4, 2, 4, 2)));
            column.ElementStyle = style;

            // The editing TextBox gets the same grid-bound font size and centring, so text does
            // not jump when a cell enters edit mode.
            var edit = new Style(typeof(TextBox), column.EditingElementStyle);
            edit.Setters.Add(new Setter(Control.FontSizeProperty,
                new Binding("FontSize") { RelativeSource = new RelativeSource(
                    RelativeSourceMode.FindAncestor, typeof(DataGrid), 1) }));
            edit.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
                HorizontalAlignment.Center));
            edit.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty,
                VerticalAlignment.Center));
            column.EditingElementStyle = edit;
        }

        RememberWidths(grid, key, headerCenter, windowProfiles, saveOnDragOnly);
        // Assigned only after RememberWidths has added its context-menu setter, because a Style is
        // sealed once it is in use.
        grid.ColumnHeaderStyle = headerCenter;
    }

    /// <summary>Separate file per signed-in user: column widths are personal
    /// preferences. Without a signed-in user (login screen) a "login" file is used.</summary>
    private static string WidthsFile(string key)
    {
        var id = AppServices.Get<Application.Abstractions.ICurrentUser>().UserId;
        // The id is written in its "N" form, and a null id falls back to the shared "login" name.
        return Path.Combine(AppPaths.Root, "prefs", $"table-widths-{key}-{id?.ToString("N") ?? "login"}.json");
    }

    /// <summary>Persists the user's dragged column widths between uses. Saved
    /// widths are applied when the grid is set up; width changes save after a
    /// 350ms pause.</summary>
    private static void RememberWidths(DataGrid grid, string key, Style header, bool windowProfiles, bool saveOnDragOnly)
    {
        // Captured before any saved widths are applied, so a reset returns to the widths declared
        // for the grid.
        var defaults = grid.Columns.Select(c => c.Width).ToList();
        // The older file name has no user part and is read only for the restored-window profile
        // when no per-user file exists.
        var legacy = Path.Combine(AppPaths.Root, "prefs", $"table-widths-{key}.json");
        bool resetting = false;
        DispatcherTimer? timer = null;
        // The maximized window keeps its own width profile.
        string ProfileSuffix() => windowProfiles && Window.GetWindow(grid) is { WindowState: WindowState.Maximized }
            ? "-maximized" : "";
        string profile = "";
        // Restore at setup sets profile and file again; Persist and the reset item always use
        // whatever these hold at that moment.
        string file = WidthsFile(key);
        void Restore(bool restoreDefaults)
        {
            // Keeps width changes made here from restarting the save timer.
            resetting = true;
            timer?.Stop();
            profile = ProfileSuffix();
            file = WidthsFile(key + profile);
            try
            {
                if (restoreDefaults)
                    for (int i = 0; i < defaults.Count; i++)
                        grid.Columns[i].Width = profile.Length > 0 && defaults[i].IsAbsolute
                            ? new DataGridLength(defaults[i].Value * 1.15) : defaults[i];
                string? source = File.Exists(file) ? file
                    : profile.Length == 0 ? legacy : null;
                var widths = source is null ? null : System.Text.Json.JsonSerializer.Deserialize<double[]>(File.ReadAllText(source));
                // Layouts saved before the purchases grid gained a column: move
                // the saved widths into place and give the new column 100px.
                if (key == "purchases" && widths is { Length: 10 }
                    && grid.Columns.Count == 11
                    && grid.Columns[9].SortMemberPath == nameof(ViewModels.PurchaseRow.LastPurchasePrice))
                    widths = [widths[0], widths[1], widths[2], widths[4], widths[5],
                              widths[6], widths[7], widths[8], widths[3], 100, widths[9]];
                // A saved list whose length differs from the column count, including the "[]"
                // written by reset, is ignored, so the current widths stay.
                if (widths is not null && widths.Length == grid.Columns.Count)
                    for (int i = 0; i < widths.Length; i++)
                        if (double.IsFinite(widths[i]) && widths[i] >= 24)
                            grid.Columns[i].Width = new DataGridLength(widths[i]);
            }
            catch { }
            finally { resetting = false; }
        }
        void Persist()
        {
            try
            {
                // Fixed widths are saved as set; star or auto columns save their rendered width,
                // no less than MinWidth, so 143.6 is saved as 144, or as 0 when saveOnDragOnly is
                // set.
                var widths = grid.Columns.Select(c => Math.Round(c.Width.IsAbsolute
                    ? c.Width.Value
                    : saveOnDragOnly ? 0 : Math.Max(c.MinWidth, c.ActualWidth))).ToArray();
                // One bad value stops the whole save, so the file never holds a partial layout; a
                // saved 0 later fails the 24 check in Restore and that column keeps its default.
                if (widths.Any(x => !double.IsFinite(x) || x < 24 && (!saveOnDragOnly || x != 0))) return;
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(widths));
            }
            catch { }
        }
        Restore(restoreDefaults: false);
        // Each width change restarts the timer, so only the last change within 350ms leads to a
        // write.
        timer = new() { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) => { timer.Stop(); Persist(); };
        if (!saveOnDragOnly)
        {
            // Columns are watched through the Width property descriptor because they expose no
            // width-changed event; only columns present now are watched.
            var widthProp = DependencyPropertyDescriptor.FromProperty(
                DataGridColumn.WidthProperty, typeof(DataGridColumn));
            EventHandler? changed = null;
            changed = (_, _) => { if (!resetting) { timer.Stop(); timer.Start(); } };
            var watched = grid.Columns.ToList();
            bool watching = false;
            void Watch(bool on)
            {
                if (on == watching) return;
                watching = on;
                foreach (var col in watched)
                    if (on) widthProp.AddValueChanged(col, changed);
                    else widthProp.RemoveValueChanged(col, changed);
            }
            Watch(true);
            grid.Loaded += (_, _) => Watch(true);
            grid.Unloaded += (_, _) => Watch(false);
        }
        // With saveOnDragOnly, only a header divider drag saves.
        grid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, e) =>
        {
            // Drags of other thumbs inside the grid, such as a scroll bar's, are ignored in this
            // mode.
            if (saveOnDragOnly && e.OriginalSource is not (Thumb { TemplatedParent: DataGridColumnHeader })) return;
            timer.Stop(); Persist();
        }), true);
        grid.Unloaded += (_, _) => { if (timer.IsEnabled) { timer.Stop(); Persist(); } };
        if (windowProfiles)
        {
            Window? owner = null;
            // Saves to the old profile's file before Restore switches profile and file, otherwise
            // the old widths would be written under the new profile.
            EventHandler changed = (_, _) => { if (ProfileSuffix() != profile) { timer.Stop(); Persist(); Restore(restoreDefaults: true); } };
            void Attach()
            {
                // Attach runs both now and on every Loaded, and this check plus the null window
                // check make it hook the window at most once.
                if (owner is not null) return;
                owner = Window.GetWindow(grid);
                if (owner is null) return;
                owner.StateChanged += changed;
                // Detach from the window when it closes.
                owner.Closed += (_, _) =>
                {
                    owner.StateChanged -= changed;
                    if (timer.IsEnabled) { timer.Stop(); Persist(); }
                };
                // Covers a grid that first joins a window which is already maximised.
                if (ProfileSuffix() != profile) Restore(restoreDefaults: true);
            }
            grid.Loaded += (_, _) => Attach();
            Attach();
        }

        var reset = new MenuItem { Header = UiLanguage.T("إعادة مقاسات الأعمدة الافتراضية", "Reset column sizes") };
        reset.Click += (_, _) =>
        {
            // The flag keeps the default widths set below from queueing a save.
            resetting = true; timer.Stop();
            for (int i = 0; i < defaults.Count; i++)
                grid.Columns[i].Width = profile.Length > 0 && defaults[i].IsAbsolute
                    ? new DataGridLength(defaults[i].Value * 1.15) : defaults[i];
            resetting = false;
            // An empty list marks the file as reset: it exists, so the legacy file is skipped, and
            // Restore ignores its zero length.
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, "[]"); } catch { }
        };
        // The menu copies the grid's flow direction so it lays out the same way as the grid.
        header.Setters.Add(new Setter(FrameworkElement.ContextMenuProperty,
            new ContextMenu { Items = { reset }, FlowDirection = grid.FlowDirection }));
        // Raise DataGrid's small default minimum column width.
        foreach (var col in grid.Columns) col.MinWidth = Math.Max(col.MinWidth, 36);
    }
}
