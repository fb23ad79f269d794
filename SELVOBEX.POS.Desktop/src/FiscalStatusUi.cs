/*
 * Turns fiscal sending-status codes into UI pieces: a filter combo box that pairs each code with
 * its localized label, the localized text for one code, and a colour brush for each state.
 */
using System.Windows.Controls;
using System.Windows.Media;
using SELVOBEX.POS.Application.Sales;

namespace SELVOBEX.POS.Desktop;

internal static class FiscalStatusUi
{
    internal static ComboBox Selector(bool includeUnlinked = true)
    {
        // The entry with a null code, labelled by Label(null), is placed first and preselected, so
        // SelectedValue starts as null; includeUnlinked false drops the NONE code.
        ComboBox box = new()
        {
            DisplayMemberPath = nameof(Choice.Label),
            SelectedValuePath = nameof(Choice.Code),
            MinWidth = 170,
            ItemsSource = FiscalSendingStatus.Codes
            .Where(code => includeUnlinked || code != "NONE")
            .Select(code => new Choice(code, UiLanguage.Pick(FiscalSendingStatus.Label(code))))
            .Prepend(new Choice(null, UiLanguage.Pick(FiscalSendingStatus.Label(null)))).ToArray(),
            SelectedIndex = 0
        };
        return box;
    }

    internal static string Text(string? state)
        => UiLanguage.Pick(FiscalSendingStatus.Label(state));

    /// <summary>
    /// Any other code, null included, falls back to gray.
    /// </summary>
    internal static Brush Brush(string? state) => state switch
    {
        "ACCEPTED" => ThemeBrushes.Success,
        "REJECTED" => ThemeBrushes.Error,
        "UNKNOWN" => Brushes.Purple,
        "SENDING" or "WAITING" => Brushes.DarkGoldenrod,
        _ => Brushes.Gray
    };

    private sealed record Choice(string? Code, string Label);
}
