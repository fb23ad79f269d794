/*
 * The system health dashboard: one card per area (licence, backups, companies, follow-up
 * service) with its state, a plain explanation and, where it helps, an action. Each card is read
 * on its own, so a failing area shows its error without hiding the others. LiveRightsAsync reads
 * a user's permissions fresh from the store, so a right removed since sign-in no longer counts.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Desktop;

internal sealed class OperationalHealthWindow : Window
{
    private readonly StackPanel _cards = new();

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal OperationalHealthWindow()
    {
        Title = T("صحة النظام والمنشآت", "System and company health");
        Width = 760; Height = 620; MinWidth = 520; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var refresh = new Button { Content = T("تحديث", "Refresh"), MinWidth = 90, Margin = new Thickness(0, 0, 6, 0) };
        var close = new Button { Content = T("إغلاق", "Close"), MinWidth = 90, IsCancel = true };
        buttons.Children.Add(refresh);
        buttons.Children.Add(close);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { Content = _cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        refresh.Click += async (_, _) => await LoadAsync();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>The permission codes the store holds for actor now.</summary>
    internal static async Task<IReadOnlySet<string>> LiveRightsAsync(Guid actor)
        => (await AppServices.Get<IUserStore>().GetPermissionCodesAsync(actor)).ToHashSet(StringComparer.Ordinal);

    private async Task LoadAsync()
    {
        _cards.Children.Clear();
        Card(T("الترخيص", "Licence"), () =>
        {
            var status = AppServices.Get<ILicenseService>().GetStatus();
            return (status.IsValid, status.Status + (status.MessageAr.Length > 0 ? " — " + status.MessageAr : ""));
        });
        Card(T("النسخ الاحتياطي", "Backups"), () =>
        {
            var last = BackupManager.LastBackupUtc;
            var stale = last is null || DateTime.UtcNow - last.Value > TimeSpan.FromDays(BackupManager.Load().ReminderDays is > 0 and var days ? days : 3);
            return (!stale, last is { } at
                ? T("آخر نسخة كاملة: ", "Last full backup: ") + RiyadhTime.InRiyadh(at).ToString("yyyy-MM-dd HH:mm") + (stale ? T(" — خذ نسخة جديدة.", " — take a new backup.") : "")
                : T("لا توجد نسخة كاملة على هذا الجهاز بعد.", "No full backup on this device yet."));
        });
        Card(T("المنشآت", "Companies"), () =>
        {
            var companies = CompanyRuntime.Catalog?.Read() ?? [];
            var active = companies.Count(x => !x.Archived);
            return (CompanyRuntime.Active is not null, T($"المنشأة الحالية: {CompanyRuntime.Active?.Name ?? "—"} · العاملة: {active} · المؤرشفة: {companies.Count - active}",
                $"Current company: {CompanyRuntime.Active?.Name ?? "—"} · operating: {active} · archived: {companies.Count - active}"));
        });
        var rights = AppServices.Get<ICurrentUser>().UserId is { } actor ? await LiveRightsAsync(actor) : new HashSet<string>();
        Card(T("صلاحيات المستخدم", "User permissions"), () =>
            (rights.Contains("settings.manage"), rights.Contains("companies.overview")
                ? T("تملك عرض جميع المنشآت وتقاريرها.", "You may view all companies and their reports.")
                : T("عرض جميع المنشآت يحتاج صلاحية مستقلة.", "Viewing all companies needs a separate permission.")));
    }

    /// <summary>A card with a coloured state line; a read that throws shows its message instead.</summary>
    private void Card(string title, Func<(bool Healthy, string Text)> read)
    {
        var card = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(6) };
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var body = new StackPanel();
        card.Child = body;
        body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        try
        {
            var (healthy, text) = read();
            line.Text = (healthy ? "● " : "▲ ") + text;
            line.Foreground = healthy ? ThemeBrushes.Success : ThemeBrushes.Error;
        }
        catch (Exception ex)
        {
            line.Text = "▲ " + UiLanguage.Pick(ex.Message);
            line.Foreground = ThemeBrushes.Error;
        }
        body.Children.Add(line);
        _cards.Children.Add(card);
    }
}
