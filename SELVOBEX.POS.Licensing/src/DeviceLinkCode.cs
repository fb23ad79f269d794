/*
 * The device number that the activation service assigns to a Windows device, for the customer to
 * read out to support. Its stored form is 12 ASCII digits; Normalize accepts what a person or the
 * service may send (spaces, hyphens, Arabic-Indic digits) and Format shows it as 1234-5678-9012.
 */
namespace SELVOBEX.POS.Licensing;

public static class DeviceLinkCode
{
    public const int Length = 12;

    /// <summary>True only for the stored form: exactly 12 ASCII digits.</summary>
    public static bool IsCode(string? value) => value is { Length: Length } && value.All(char.IsAsciiDigit);

    /// <summary>
    /// Drops spaces and hyphens and maps Arabic-Indic and Eastern Arabic-Indic digits to ASCII;
    /// anything that does not then give exactly 12 digits throws FormatException.
    /// </summary>
    public static string Normalize(string value)
    {
        var digits = new System.Text.StringBuilder(Length);
        foreach (var c in value ?? "")
        {
            if (c is ' ' or '-' or '\u00A0') continue;
            if (char.IsAsciiDigit(c)) digits.Append(c);
            else if (c is >= '\u0660' and <= '\u0669') digits.Append((char)('0' + (c - '\u0660')));
            else if (c is >= '\u06F0' and <= '\u06F9') digits.Append((char)('0' + (c - '\u06F0')));
            else throw new FormatException("Invalid device code");
        }
        var code = digits.ToString();
        return IsCode(code) ? code : throw new FormatException("Invalid device code");
    }

    /// <summary>Groups of four joined by hyphens; a value that is not a code is shown as given.</summary>
    public static string Format(string code) =>
        IsCode(code) ? $"{code[..4]}-{code[4..8]}-{code[8..]}" : code;
}
