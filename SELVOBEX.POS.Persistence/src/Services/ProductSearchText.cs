/*
 * Turns search text into at most eight distinct normalised words and folds Arabic letter variants,
 * so different spellings compare as equal.
 */
using Microsoft.EntityFrameworkCore;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// The ONE definition of how a search query splits into normalised words — every word
/// must match, per term.
/// </summary>
public static class ProductSearchText
{
    /// <summary>
    /// Splits on any whitespace and drops words that end up empty. For example, "أحمد احمد" gives
    /// one word.
    /// </summary>
    public static IReadOnlyList<string> Words(string? query) =>
        string.IsNullOrWhiteSpace(query)
            ? Array.Empty<string>()
            : query.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
                .Select(Normalize)
                .Where(w => w.Length > 0)
                .Distinct()
                .Take(8)
                .ToArray();

    /// <summary>
    /// Trims and lower-cases, then folds hamza-alef forms to bare alef, ta marbuta to ha, and alef
    /// maksura to ya.
    /// </summary>
    public static string Normalize(string text) =>
        text.Trim().ToLowerInvariant()
            .Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا')
            .Replace('ة', 'ه')
            .Replace('ى', 'ي');
}
