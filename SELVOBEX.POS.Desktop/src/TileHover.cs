/*
 * Stores a card's border brush in an attached property for the duration of a hover, so it can be
 * restored afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Keeps a card's original border brush while a hover brush is shown,
/// so the original can be restored when the pointer leaves.
/// </summary>
internal static class TileHover
{
    /// <summary>
    /// Registered with no metadata, so an unset value reads as null.
    /// </summary>
    private static readonly DependencyProperty OriginalProperty =
        DependencyProperty.RegisterAttached("OriginalBorder", typeof(Brush), typeof(TileHover));

    // Remember only the first border so a re-enter while hovering cannot
    // capture the hover brush as the thing to restore.
    internal static void RememberBorder(this Border card, Brush brush)
    {
        if (card.ReadLocalValue(OriginalProperty) == DependencyProperty.UnsetValue)
        {
            card.SetValue(OriginalProperty, brush);
        }
    }

    /// <summary>
    /// Returns the stored brush, or null if none was remembered, and clears it so the next hover
    /// records a fresh original.
    /// </summary>
    internal static Brush? TakeBorder(this Border card)
    {
        var brush = card.GetValue(OriginalProperty) as Brush;
        card.ClearValue(OriginalProperty);
        return brush;
    }
}
