/*
 * Decides whether the signed-in user may see and use cashier connection controls, and turns a
 * primary flag into a role label for bindings.
 */
using System.Globalization;
using System.Windows.Data;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Desktop;

internal static class CashierConnectionAccessUi
{
    internal const string Capability = "connection-admin-v1";
    /// <summary>
    /// False when there is no current user. Both permissions are required. A remote client also
    /// needs the central server to advertise Capability; a local run skips that check.
    /// </summary>
    internal static bool Visible =>
        AppServices.Get<ICurrentUser>() is { } u &&
        u.HasPermission("settings.manage") &&
        u.HasPermission("cashiers.connection.manage") &&
        (!CentralClientRuntime.IsRemote || CentralClientRuntime.Supports(Capability));
    /// <summary>
    /// Call this before any connection change. It repeats the Visible check, needs a user id, and
    /// then asks ICashierConnectionAccess; any failure throws.
    /// </summary>
    internal static async Task RequireAsync()
    {
        if (!Visible || AppServices.Get<ICurrentUser>().UserId is not { } id ||
            !await AppServices.Get<ICashierConnectionAccess>().CanManageAsync(id))
            throw new UnauthorizedAccessException(UiLanguage.T(
                "تغيير اتصال الكاشير وفصله يحتاج صلاحية إدارة ربط الكاشيرات. راجع المسؤول.",
                "Changing or disconnecting a cashier requires the cashier connection permission. Contact the administrator."));
    }
}

internal sealed class CashierRoleText : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Primary; false, null or any other value gives Companion.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? UiLanguage.T("رئيسي", "Primary") : UiLanguage.T("مصاحب", "Companion");
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
