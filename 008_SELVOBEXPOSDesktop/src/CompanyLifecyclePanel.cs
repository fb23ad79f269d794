/*
 * Runs one company lifecycle request from the settings companies page: archive, remove an empty
 * trial, archive and replace, or reactivate. It checks the selection and the user's permission,
 * carries the request out through CompanyLifecycle, reloads the web runtime and the list, and
 * reports the outcome in the page's message line instead of throwing.
 */
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Licensing.Companies;

namespace SELVOBEX.POS.Desktop;

internal static class CompanyLifecyclePanel
{
    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    /// <summary>
    /// request is the CompanyApplicationRequest kind (Archive, DestroyTrial, ArchiveAndReplace or
    /// Reactivate); a null reason means the reason dialog was cancelled and nothing happens.
    /// service is the lifecycle application service the page resolved; the desktop carries the
    /// request out locally through CompanyLifecycle, which records it with the reason.
    /// </summary>
    internal static async Task RunAsync(DataGrid list, TextBlock message, Enum request, string? reason, ICurrentUser user, object? service, Func<Task> refresh)
    {
        if (reason is null) return;
        if (list.SelectedItem is not CompanyProfile profile)
        {
            message.Text = T("اختر منشأة من القائمة.", "Select a company.");
            return;
        }
        if (user.UserId is null || !user.HasPermission("companies.archive"))
        {
            message.Text = T("يلزم صلاحية أرشفة المنشآت.", "Company archive permission is required.");
            return;
        }
        var kind = request.ToString();
        var owner = Window.GetWindow(list);
        string? replacement = null;
        if (kind == "ArchiveAndReplace")
        {
            replacement = ReceiptDesignNaming.Ask(owner, T("اسم المنشأة الجديدة التي تأخذ مقعد «", "Name of the new company taking the seat of «") + profile.Name + "»",
                "", _ => false);
            if (replacement is null) return;
        }
        var question = kind switch
        {
            "DestroyTrial" => T("إزالة قاعدة التجربة الفارغة «", "Remove the empty trial «") + profile.Name + T("»؟ تُحفظ نسخة رجوع.", "»? A return copy is kept."),
            "Reactivate" => T("إعادة تشغيل «", "Reactivate «") + profile.Name + T("» بمقعد مرخص متاح؟", "» with a free licensed seat?"),
            "ArchiveAndReplace" => T("أرشفة «", "Archive «") + profile.Name + T("» واستخدام مقعدها لـ «", "» and use its seat for «") + replacement + "»?",
            _ => T("أرشفة «", "Archive «") + profile.Name + T("»؟ تبقى بياناتها وتقاريرها محفوظة.", "»? Its data and reports stay preserved.")
        };
        if ((owner is null ? MessageBox.Show(question, T("تأكيد الإجراء", "Confirm action"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                           : MessageBox.Show(owner, question, T("تأكيد الإجراء", "Confirm action"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)) != MessageBoxResult.Yes)
            return;
        list.IsEnabled = false;
        try
        {
            switch (kind)
            {
                case "DestroyTrial":
                    await CompanyLifecycle.ArchiveOnlyAsync(profile.Id, reason, removeEmptyTrial: true);
                    message.Text = T("أزيلت قاعدة التجربة وحُفظت نسخة الرجوع.", "Trial removed; return copy preserved.");
                    break;
                case "Reactivate":
                    var reactivated = await CompanyLifecycle.ReactivateAsync(profile.Id, reason, Guid.NewGuid());
                    message.Text = T("أعيد تشغيل «", "Reactivated «") + reactivated.Name + "».";
                    break;
                case "ArchiveAndReplace":
                    var created = await CompanyLifecycle.ReplaceAsync(profile.Id, replacement!, profile.Activity ?? "Shop", reason, Guid.NewGuid());
                    message.Text = T("«", "«") + created.Name + T("» متاحة من شاشة الدخول.", "» is available on the login screen.");
                    break;
                default:
                    await CompanyLifecycle.ArchiveOnlyAsync(profile.Id, reason);
                    message.Text = T("أُرشفت المنشأة وبقي سجلها محفوظًا.", "Company archived; history preserved.");
                    break;
            }
            await WebRuntime.ReloadAsync();
        }
        catch (Exception ex) { message.Text = UiLanguage.Pick(ex.Message); }
        finally
        {
            list.IsEnabled = true;
            try { await refresh(); }
            catch (Exception ex) { message.Text += "\n" + UiLanguage.Pick(ex.Message); }
        }
    }
}
