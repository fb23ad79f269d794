/*
 * Remembers the order of a report grid's columns for each signed-in user and restores it. Each
 * column gets a stable key when the object is built. Use loads the user's JSON file and reapplies
 * the saved order for the named report. Every column drag then rewrites that report's entry in the
 * same file.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Infrastructure.Delivery;

namespace SELVOBEX.POS.Desktop;

internal sealed class ReportColumnOrder
{
    /// <summary>
    /// Columns paired with their keys, sorted by the grid's display order at construction; this is
    /// both the fallback order and the set of known keys.
    /// </summary>
    private readonly (DataGridColumn Column, string Key)[] _defaults;
    private readonly DataGrid _grid;
    private string? _file;
    private string? _report;

    internal ReportColumnOrder(DataGrid grid)
    {
        _grid = grid;
        var used = new HashSet<string>();
        _defaults = grid.Columns.Select((column, index) =>
        {
            var key = ColumnKey(column, index);
            // A repeated key falls back to the position key, so two columns bound to the same path
            // stay distinct.
            return (Column: column, Key: used.Add(key) ? key : $"@{index}");
        }).OrderBy(entry => entry.Column.DisplayIndex).ToArray();
        grid.ColumnReordered += (_, _) => Save();
    }

    internal static void Track(DataGrid grid, string report) => new ReportColumnOrder(grid).Use(report);

    internal void Use(string report)
    {
        var userId = AppServices.Provider?.GetService<ICurrentUser>()?.UserId;
        var file = userId is { } id ? Path.Combine(BackupManager.Root, "report-layouts", id.ToString("N") + ".json") : null;
        // Same report and same user file means the order is already applied, so nothing is
        // reloaded.
        if (_report == report && _file == file)
        {
            return;
        }
        _report = report;
        _file = file;
        var saved = file is null ? null : Read(file).GetValueOrDefault(report);
        var columns = _defaults.ToDictionary(entry => entry.Key, entry => entry.Column);
        // Saved keys come first and unknown ones are dropped, then every default key is appended
        // and Distinct keeps the first occurrence; saved [B] with defaults A, B, C gives B, A, C,
        // so columns missing from the file land at the end.
        var order = (saved ?? Array.Empty<string>()).Where(key => key is not null && columns.ContainsKey(key)).Concat(_defaults.Select(entry => entry.Key)).Distinct();
        var index = 0;
        foreach (var key in order)
        {
            columns[key].DisplayIndex = index++;
        }
        WindowLayoutSettings.UseScope(_grid, report);
    }

    private void Save()
    {
        if (_file is null || _report is null) return;
        try
        {
            var layouts = Read(_file);
            // Only this report's entry is replaced; layouts of other reports in the same file are
            // kept.
            layouts[_report] = _defaults.OrderBy(entry => entry.Column.DisplayIndex).Select(entry => entry.Key).ToArray();
            ServiceBackgroundFiles.Atomic(_file, JsonSerializer.SerializeToUtf8Bytes(layouts));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { App.Log(exception); }
    }

    private static Dictionary<string, string[]> Read(string file)
    {
        // A missing, unreadable or malformed file counts as no saved layouts.
        try { return JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllBytes(file)) ?? new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>
    /// Key is the binding path, else the sort member path, else the column's original position.
    /// </summary>
    private static string ColumnKey(DataGridColumn column, int index) =>
        column is DataGridBoundColumn { Binding: System.Windows.Data.Binding { Path.Path.Length: > 0 } binding } ? binding.Path.Path :
        column.SortMemberPath is { Length: > 0 } sortMemberPath ? sortMemberPath : $"@{index}";
}
