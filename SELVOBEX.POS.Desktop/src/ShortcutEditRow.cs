/*
 * One editable row of the settings shortcut grid: the stored shortcut with its gesture and
 * enabled flag open for editing, saved back through IShortcutService by id.
 */
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

internal sealed class ShortcutEditRow(ShortcutItem item)
{
    public Guid Id { get; } = item.Id;
    public string ActionCode { get; } = item.ActionCode;
    public string DisplayNameAr { get; } = item.DisplayNameAr;
    public string Scope { get; } = item.Scope;
    public string Gesture { get; set; } = item.Gesture;
    public bool IsEnabled { get; set; } = item.IsEnabled;
}
