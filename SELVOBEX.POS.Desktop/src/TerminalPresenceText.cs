/*
 * Turns a TerminalOption into one line of display text, either how long ago it last made contact
 * or which software version it reports, in Arabic or English through UiLanguage.T. The static
 * helpers hold the rules, and the IValueConverter wrapper lets XAML bindings pick one of them
 * through the constructor flag.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Renders a paired terminal's last contact or reported software version for display.
/// </summary>
internal sealed class TerminalPresenceText(bool version) : IValueConverter
{
    /// <summary>
    /// Contact younger than this reads as connected now; older contact falls through to minutes,
    /// then hours, then days.
    /// </summary>
    internal static readonly TimeSpan Connected = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Major.minor.build of this assembly, or empty when it carries no version; reported versions
    /// are compared to it as plain strings.
    /// </summary>
    internal static string CurrentVersion => typeof(TerminalPresenceText).Assembly.GetName().Version?.ToString(3) ?? "";

    internal static string LastContact(TerminalOption terminal, DateTime now)
    {
        if (terminal.IsPrimary) return UiLanguage.T("هذا الجهاز (الرئيسي)", "This device (primary)");
        if (terminal.LastSeenUtc is not { } seen) return UiLanguage.T("لم يتصل منذ هذا التحديث", "No contact since this update");

        var age = now - seen;
        if (age < Connected) return UiLanguage.T("● متصل الآن", "● Connected now");
        if (age < TimeSpan.FromHours(1)) return UiLanguage.T($"منذ {(int)age.TotalMinutes} دقيقة", $"{(int)age.TotalMinutes} min ago");
        if (age < TimeSpan.FromDays(1)) return UiLanguage.T($"منذ {(int)age.TotalHours} ساعة", $"{(int)age.TotalHours} h ago");
        // Example: contact 26 hours ago gives "1 days ago" followed by the contact date as
        // returned by RiyadhTime.InRiyadh.
        return UiLanguage.T($"منذ {(int)age.TotalDays} يوم", $"{(int)age.TotalDays} days ago") +
            " — " + RiyadhTime.InRiyadh(seen).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    internal static string Version(TerminalOption terminal)
    {
        if (terminal.IsPrimary) return CurrentVersion;
        if (terminal.LastSeenUtc is null) return "—";
        var reported = terminal.ClientVersion;
        if (reported is null) return UiLanguage.T("إصدار سابق — يحتاج تحديثًا", "Earlier version — update needed");
        return reported == CurrentVersion
            ? reported
            : reported + UiLanguage.T(" — يختلف عن الرئيسي", " — differs from the primary");
    }

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TerminalOption terminal ? version ? Version(terminal) : LastContact(terminal, DateTime.UtcNow) : "";

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
