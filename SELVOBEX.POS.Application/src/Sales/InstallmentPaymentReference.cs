/*
 * Packs a provider name and a sale reference into one string and reads the provider back, choosing
 * a separator that ProviderName can split on.
 */
namespace SELVOBEX.POS.Application.Sales;

/// <summary>Stores provider plus sale reference in one string.</summary>
public static class InstallmentPaymentReference
{
    private const string LegacySeparator=" — ";
    private const char UnambiguousSeparator='\u001F';

    public static string Format(string provider,string reference)
        =>provider.Contains(LegacySeparator,StringComparison.Ordinal)
            ? FormattableString.Invariant($"{provider}{UnambiguousSeparator}{reference}")
            : FormattableString.Invariant($"{provider}{LegacySeparator}{reference}");

    /// <summary>Returns null when no delimiter follows a non-empty provider prefix.</summary>
    public static string? ProviderName(string? reference)
    {
        if(reference is null)return null;
        var unambiguous=reference.IndexOf(UnambiguousSeparator);
        // The unit separator takes priority, so a dash inside the provider name never ends it
        // early.
        var end=unambiguous>=0?unambiguous:reference.IndexOf(LegacySeparator,StringComparison.Ordinal);
        // Both -1 (no separator found) and 0 (empty prefix) give null.
        if(end<=0)return null;
        var provider=reference[..end].Trim();
        return provider.Length==0?null:provider;
    }
}
