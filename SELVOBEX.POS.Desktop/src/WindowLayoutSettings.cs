/*
 * Persists each signed-in user's window position and size, plus every DataGrid's column order,
 * widths and hidden flags, as one JSON file per window in a folder named after the user id. Track
 * attaches a TableState to a grid through a weak table, snapshots the column defaults and applies
 * any saved columns. Save walks the window's logical and visual trees, captures every grid and
 * writes the file with the current bounds; RestoreBounds reads the bounds back. Each state
 * remembers the user who created it and refuses changes once another user is signed in, so a
 * window left open across a sign-out cannot overwrite the next user's file.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace SELVOBEX.POS.Desktop;

internal static class WindowLayoutSettings
{
    /// <summary>
    /// Keyed weakly, so a grid's state and a window's default bounds go away with the control and
    /// are never unregistered explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, TableState> States = new();
    private static readonly ConditionalWeakTable<Window, Bounds> Defaults = new();
    /// <summary>
    /// The scope is joined to the grid name in the table key, so one grid showing different content
    /// keeps a separate layout per scope.
    /// </summary>
    private static readonly DependencyProperty ScopeProperty = DependencyProperty.RegisterAttached(
        "Scope", typeof(string), typeof(WindowLayoutSettings));

    internal sealed record Bounds(
        double Left,
        double Top,
        double Width,
        double Height,
        bool Maximized);

    internal sealed record Layout(
        Bounds? Window,
        Dictionary<string, ColumnSetting[]> Tables);

    /// <summary>
    /// Order is the column's DisplayIndex, and Unit holds a DataGridLengthUnitType name as text
    /// that Load parses back.
    /// </summary>
    internal sealed record ColumnSetting(
        string Key,
        int Order,
        double Width,
        string Unit,
        bool Hidden);

    /// <summary>
    /// Pairs a live column with its stable key and the values it had when first seen, which Reset
    /// restores.
    /// </summary>
    internal sealed class Entry
    {
        internal required DataGridColumn Column;
        internal required string Key;
        internal required DataGridLength DefaultWidth;
        internal required double DefaultMinWidth;
        internal required int DefaultOrder;
        /// <summary>
        /// The visibility the app itself sets, kept apart from the user's Hidden choice so unhiding
        /// returns to it instead of forcing Visible.
        /// </summary>
        internal Visibility SourceVisibility;
        internal bool Hidden;

        /// <summary>
        /// A header with no text falls back to a localized label with the one-based default
        /// position, so DefaultOrder 2 gives "Column 3".
        /// </summary>
        internal string Label
            => Column.Header switch
            {
                TextBlock t when t.Text.Length > 0 => t.Text,
                string s when s.Length > 0 => s,
                ContentControl { Content: string s } when s.Length > 0 => s,
                _ => UiLanguage.T("عمود ", "Column ") + (DefaultOrder + 1),
            };

        /// <summary>
        /// A column is available only if the app shows it and, when it carries a permission, the
        /// current user holds it; with no user service, a column with a permission is unavailable.
        /// </summary>
        internal bool Available
            => SourceVisibility == Visibility.Visible
               && (UiAccess.GetPermission(Column) is not { Length: > 0 } permission
                   || AppServices.Provider?.GetService(typeof(SELVOBEX.POS.Application.Abstractions.ICurrentUser))
                      is SELVOBEX.POS.Application.Abstractions.ICurrentUser user
                   && UiAccess.Allowed(user, permission));
    }

    internal sealed class TableState
    {
        internal readonly DataGrid Grid;
        internal readonly List<Entry> Entries = [];
        /// <summary>
        /// Captured from the signed-in user at construction; every mutating method returns early
        /// when it no longer matches, and IsCurrentActor lets Save and Reset throw instead.
        /// </summary>
        private readonly Guid? _actor = Actor;
        /// <summary>
        /// Set while this class changes visibility itself, so the visibility handler ignores those
        /// writes.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// The key whose saved layout was last applied; when the key changes, defaults are restored
        /// before the other layout loads.
        /// </summary>
        private string? _loadedKey;
        internal bool IsCurrentActor => _actor == Actor;

        internal string Key => KeyFor(Grid);

        internal static string KeyFor(DataGrid grid)
        {
            var scope = grid.GetValue(ScopeProperty) as string ?? "";
            // A grid named Orders with no scope gets "Orders-", and an unnamed grid with scope
            // sales gets "-sales".
            if (grid.Name.Length > 0 || scope.Length > 0)
                return grid.Name + "-" + scope;
            // Unnamed grids are keyed by their *structure* (column bindings),
            // not their index.
            return "schema-" + Hash(string.Join("|", grid.Columns.Select(ColumnKey)));
        }

        /// <summary>
        /// Falls back from SortMemberPath to the binding path and then to "@" plus the index, so an
        /// unbound template column is keyed by position.
        /// </summary>
        private static string ColumnKey(DataGridColumn column, int index)
        {
            if (!string.IsNullOrEmpty(column.SortMemberPath))
                return column.SortMemberPath;
            return column is DataGridBoundColumn { Binding: Binding { Path.Path: { Length: > 0 } p } } ? p : "@" + index;
        }

        internal TableState(DataGrid grid) => Grid = grid;

        internal void Load()
        {
            if (_actor != Actor)
                return;

            // Entries for removed columns are dropped and only unseen columns are added, so
            // existing entries keep their first-seen defaults.
            Entries.RemoveAll(x => !Grid.Columns.Contains(x.Column));
            foreach (var column in Grid.Columns.Where(x => Entries.All(e => !ReferenceEquals(e.Column, x))))
            {
                var n = Grid.Columns.IndexOf(column);
                var basis = ColumnKey(column, n);
                var entry = new Entry
                {
                    Column = column,
                    Key = basis + "#" + Grid.Columns.Take(n).Select(ColumnKey).Count(x => x == basis),
                    DefaultWidth = column.Width,
                    DefaultMinWidth = column.MinWidth,
                    DefaultOrder = column.DisplayIndex,
                    SourceVisibility = column.Visibility,
                };
                Entries.Add(entry);
                var descriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn));
                // When the app changes a column's visibility, that becomes the new source; if the
                // user hid the column and it is still available, it is collapsed again so the
                // choice persists.
                void changed(object? sender, EventArgs args)
                {
                    if (_applying)
                        return;
                    entry.SourceVisibility = column.Visibility;
                    if (entry.Available && entry.Hidden)
                        SetHidden(entry, true);
                }
                descriptor.AddValueChanged(column, changed);
                // The registration is removed when the window closes, so it does not outlive the
                // window.
                Window.GetWindow(Grid)?.Closed += (_, _) => descriptor.RemoveValueChanged(column, changed);
            }

            string key = Key;
            // The file belongs to a window, so nothing loads until the grid is in one, and each
            // key is applied only once.
            if (_loadedKey == key || Window.GetWindow(Grid) is not { } window)
                return;
            if (_loadedKey is not null)
                Reset();
            _loadedKey = key;
            // A grid with nothing saved keeps its defaults.
            if (!Read(window).Tables.TryGetValue(key, out var saved))
                return;

            _applying = true;
            try
            {
                // Columns are placed in ascending saved order so earlier positions settle first;
                // saved keys with no matching column are skipped.
                foreach (var column in saved.OrderBy(x => x.Order))
                    if (Entries.FirstOrDefault(x => x.Key == column.Key) is { } entry)
                    {
                        // The width is applied only if it is finite, within (0, 20000] and has a
                        // defined unit name; order and hidden still apply otherwise.
                        if (double.IsFinite(column.Width) && column.Width is > 0 and <= 20000
                            && Enum.TryParse(column.Unit, out DataGridLengthUnitType unit)
                            && Enum.IsDefined(unit))
                        {
                            // MinWidth becomes the default minimum lowered to the saved pixel
                            // width, so a saved 50 against a default minimum of 80 yields
                            // MinWidth 50 and width 50.
                            if (unit == DataGridLengthUnitType.Pixel)
                                entry.Column.MinWidth = Math.Min(entry.DefaultMinWidth, column.Width);
                            entry.Column.Width = new DataGridLength(column.Width, unit);
                        }
                        // An out-of-range order is clamped, so a saved 9 on a five-column grid
                        // becomes 4.
                        entry.Column.DisplayIndex = Math.Clamp(column.Order, 0, Grid.Columns.Count - 1);
                        SetHidden(entry, column.Hidden);
                    }
                // If every available column ended up hidden, the first available one is shown, so
                // the grid never loads with no visible column.
                if (Entries.Any(x => x.Available) && Entries.All(x => !x.Available || x.Hidden))
                    SetHidden(Entries.First(x => x.Available), false);
            }
            finally { _applying = false; }
        }

        /// <summary>
        /// The user's choice is recorded even for unavailable columns, but Visibility changes only
        /// for available ones, so unhiding never reveals a column the user may not see.
        /// </summary>
        internal void SetHidden(Entry entry, bool hidden)
        {
            if (_actor != Actor)
                return;
            entry.Hidden = hidden;
            if (!entry.Available)
                return;
            // The previous flag is restored rather than cleared, so a call made from inside Load
            // leaves Load's flag set.
            bool old = _applying;
            _applying = true;
            try
            {
                entry.Hidden = hidden;
                entry.Column.Visibility = hidden ? Visibility.Collapsed : entry.SourceVisibility;
            }
            finally { _applying = old; }
        }

        internal ColumnSetting[] Capture()
            => Entries.Where(x => Grid.Columns.Contains(x.Column))
                .Select(x =>
                {
                    // A visible, rendered column is captured by its actual pixel width.
                    bool weighted = x.Column.Visibility == Visibility.Visible && x.Column.ActualWidth > 0;
                    // A visible column with ActualWidth 140 is stored as 140 Pixel; any other
                    // column keeps its declared value and unit, so a hidden 2* column is stored as
                    // 2 and "Star".
                    return new ColumnSetting(x.Key, x.Column.DisplayIndex,
                        weighted ? x.Column.ActualWidth : x.Column.Width.Value,
                        (weighted ? DataGridLengthUnitType.Pixel : x.Column.Width.UnitType).ToString(), x.Hidden);
                })
                .ToArray();

        /// <summary>
        /// Restores widths, minimums and positions in default order and unhides every column; the
        /// file itself is cleared by the window-level Reset.
        /// </summary>
        internal void Reset()
        {
            if (_actor != Actor)
                return;
            foreach (var entry in Entries.Where(x => Grid.Columns.Contains(x.Column)).OrderBy(x => x.DefaultOrder))
            {
                entry.Column.MinWidth = entry.DefaultMinWidth;
                entry.Column.Width = entry.DefaultWidth;
                entry.Column.DisplayIndex = Math.Clamp(entry.DefaultOrder, 0, Grid.Columns.Count - 1);
                SetHidden(entry, false);
            }
        }
    }

    /// <summary>
    /// Changing the scope changes the key, so an already loaded grid is tracked again at once,
    /// which resets the old layout and applies the new scope's layout.
    /// </summary>
    internal static void UseScope(DataGrid grid, string scope)
    {
        grid.SetValue(ScopeProperty, scope);
        if (grid.IsLoaded)
            Track(grid);
    }

    /// <summary>
    /// Null when there is no service provider or no current-user service.
    /// </summary>
    private static Guid? Actor
        => AppServices.Provider?.GetService(typeof(SELVOBEX.POS.Application.Abstractions.ICurrentUser))
            is SELVOBEX.POS.Application.Abstractions.ICurrentUser user ? user.UserId : null;

    /// <summary>
    /// Yields the first 24 hex characters of the SHA-256 of the UTF-8 text, giving fixed-length
    /// keys and file names.
    /// </summary>
    private static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 24);

    /// <summary>
    /// A subclassed window is keyed by its type name, a plain one by its name, then by its tables,
    /// then by its title.
    /// </summary>
    private static string WindowKey(Window window)
    {
        if (window.GetType() != typeof(Window))
            return window.GetType().FullName!;
        if (window.Name.Length > 0)
            return "window-" + window.Name;

        // Plain, unnamed windows are keyed by their table schema when they have
        // one; otherwise by their title with its numbers masked.
        var tables = Tables(window).Select(TableState.KeyFor).ToArray();
        if (tables.Length > 0)
            return "table-window-" + Hash(string.Join("|", tables));
        // A title such as "Invoice 1042" becomes "Invoice #", so all such windows share one file.
        return "form-window-" + Hash(Regex.Replace(window.Title, @"\p{N}+", "#"));
    }

    private static string? FileFor(Window window)
    {
        // Without a signed-in user there is no file: Read returns an empty layout and Write
        // throws.
        if (Actor is not { } actor)
            return null;
        return Path.Combine(AppPaths.Root, "prefs", "window-layouts", actor.ToString("N"), Hash(WindowKey(window)) + ".json");
    }

    private static Layout Read(Window window)
    {
        try
        {
            // A missing, unreadable or malformed file yields an empty layout, and null tables or
            // column entries in the JSON are dropped.
            Layout? layout = FileFor(window) is { } file
                ? JsonSerializer.Deserialize<Layout>(File.ReadAllText(file))
                : null;
            return layout is null
                ? new(null, [])
                : layout with
                {
                    Tables = (layout.Tables ?? [])
                        .Where(x => x.Value is not null)
                        .ToDictionary(x => x.Key, x => x.Value.Where(c => c is not null && c.Key is not null).ToArray()),
                };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(null, []);
        }
    }

    private static void Write(Window window, Layout layout)
    {
        string? file = FileFor(window)
            ?? throw new UnauthorizedAccessException("Sign in before saving a personal layout.");
        // The whole layout is written each time, so callers merge with what they read first.
        SELVOBEX.POS.Infrastructure.Delivery.ServiceBackgroundFiles.Atomic(file, JsonSerializer.SerializeToUtf8Bytes(layout));
    }

    internal static bool RestoreBounds(Window window)
    {
        // Remember the caller's bounds before applying anything, so Reset can
        // return to them rather than to an arbitrary session-early value.
        _ = Defaults.GetValue(window, CurrentBounds);
        // With no saved bounds this returns false and the window stays as created.
        Bounds? saved = Read(window).Window;
        return saved is not null && ApplyBounds(window, saved);
    }

    private static Bounds CurrentBounds(Window window)
    {
        // When the window is maximized or minimized, RestoreBounds supplies the normal-state
        // rectangle, so the saved numbers always describe the unmaximized window plus a flag.
        Rect b = window.WindowState == WindowState.Normal
            ? new(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        return new(b.Left, b.Top, b.Width, b.Height, window.WindowState == WindowState.Maximized);
    }

    private static bool ApplyBounds(Window window, Bounds saved)
    {
        // Borderless windows are never moved, and bounds that are non-finite or smaller than 200
        // by 160 are rejected.
        if (window.WindowStyle == WindowStyle.None)
            return false;
        if (!double.IsFinite(saved.Left) || !double.IsFinite(saved.Top)
            || !double.IsFinite(saved.Width) || !double.IsFinite(saved.Height)
            || saved.Width < 200 || saved.Height < 160)
            return false;
        // Fixed-size windows keep their actual size and are only moved; MinWidth and MinHeight act
        // as a floor either way.
        bool sizable = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
        var screen = WindowBoundsPolicy.AvailableArea(window);
        var adapted = WindowBoundsPolicy.FitNormalBounds(
            new Rect(saved.Left, saved.Top,
                Math.Max(window.MinWidth, sizable ? saved.Width : window.ActualWidth),
                Math.Max(window.MinHeight, sizable ? saved.Height : window.ActualHeight)),
            screen);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        if (sizable)
        {
            // Returning to Normal and turning off content sizing first makes the sizes apply to
            // the normal bounds; maximizing is reapplied afterwards.
            window.WindowState = WindowState.Normal;
            window.SizeToContent = SizeToContent.Manual;
            window.Width = adapted.Width;
            window.Height = adapted.Height;
        }
        window.Left = adapted.Left;
        window.Top = adapted.Top;
        if (sizable && saved.Maximized)
            window.WindowState = WindowState.Maximized;
        return true;
    }

    internal static IEnumerable<DataGrid> Tables(DependencyObject root)
        => Collect(root, new());

    /// <summary>
    /// Walks both trees with a visited set so a node reachable both ways is yielded once, and stops
    /// at a DataGrid so grids nested inside it are not collected.
    /// </summary>
    private static IEnumerable<DataGrid> Collect(DependencyObject node, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(node))
            yield break;
        if (node is DataGrid grid)
        {
            yield return grid;
            yield break;
        }

        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            foreach (var nested in Collect(child, visited))
                yield return nested;
        if (node is Visual or Visual3D)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                foreach (var nested in Collect(VisualTreeHelper.GetChild(node, i), visited))
                    yield return nested;
    }

    internal static TableState Track(DataGrid grid)
    {
        // State is created once per grid, but every Track reloads so columns added later are
        // picked up.
        var state = States.GetValue(grid, x => new(x));
        state.Load();
        return state;
    }

    internal static bool HasSavedTable(DataGrid grid)
        => Window.GetWindow(grid) is { } window && Read(window).Tables.ContainsKey(TableState.KeyFor(grid));

    /// <summary>
    /// Layout is updated first so ActualWidth is current, and tables saved for grids not present
    /// now are kept; any grid left from an earlier user makes the save throw.
    /// </summary>
    internal static void Save(Window window)
    {
        window.UpdateLayout();
        var tables = new Dictionary<string, ColumnSetting[]>(Read(window).Tables ?? []);
        foreach (var table in Tables(window))
        {
            var state = Track(table);
            if (!state.IsCurrentActor)
                throw new UnauthorizedAccessException("The window belongs to an earlier signed-in user.");
            tables[state.Key] = state.Capture();
        }
        Write(window, new(CurrentBounds(window), tables));
    }

    /// <summary>
    /// Every grid is checked before the file is cleared, so a stale window changes nothing; a
    /// window never restored has no captured defaults and keeps its bounds.
    /// </summary>
    internal static void Reset(Window window)
    {
        var states = Tables(window).Select(Track).ToArray();
        if (states.Any(x => !x.IsCurrentActor))
            throw new UnauthorizedAccessException("The window belongs to an earlier signed-in user.");
        Write(window, new(null, []));
        foreach (var state in states)
            state.Reset();
        if (Defaults.TryGetValue(window, out Bounds? caller))
            ApplyBounds(window, caller);
    }
}
