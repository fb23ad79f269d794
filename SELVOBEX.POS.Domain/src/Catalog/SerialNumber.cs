/*
 * Gives serials a comparable form: Normalize folds compatibility characters, maps both
 * Arabic-Indic digit ranges to ASCII digits and uppercases, so "ab٣" becomes "AB3".
 */
using System.Text;
using System.Text.Json;

namespace SELVOBEX.POS.Domain.Catalog;

public static class SerialNumber
{
    public static string Normalize(string value)
    {
        var raw=(value??"").Trim().Normalize(NormalizationForm.FormKC).Select(c=>c is >= '٠' and <= '٩'?(char)('0'+c-'٠'):c is >= '۰' and <= '۹'?(char)('0'+c-'۰'):c);
        var normalized=new string(raw.ToArray()).ToUpperInvariant();
        // Length and spacing are checked on the final normalized text.
        if(normalized.Length is<1 or>128 || normalized.Any(c=>char.IsControl(c) || char.IsWhiteSpace(c))) throw new ArgumentException("الرقم التسلسلي من1إلى128حرفًا دون مسافات داخلية / Serial must be 1-128 characters without internal spaces");
        return normalized;
    }
    /// <summary>
    /// Null input and a JSON null both give an empty list.
    /// </summary>
    public static IReadOnlyList<string> Read(string? json)=>json is null?[]:JsonSerializer.Deserialize<string[]>(json)??[];
}
