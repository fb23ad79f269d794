/*
 * "Business details and tax linking": the settings page's entry to the seller data and the
 * e-invoicing stage. It carries the company fields the user edited but has not saved on the
 * settings page, hands them to the step-by-step FiscalSettingsWindow, and reports Changed once
 * that window saved, so the settings page reloads its company fields.
 */
namespace SELVOBEX.POS.Desktop;

internal sealed class CompanyFiscalWindow : Window
{
    private readonly IReadOnlyDictionary<string, string> _unsaved;

    /// <summary>True once the seller or fiscal settings were saved from this window.</summary>
    internal bool Changed { get; private set; }

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal CompanyFiscalWindow(IReadOnlyDictionary<string, string> unsaved)
    {
        _unsaved = unsaved;
        Title = T("بيانات المنشأة والربط الضريبي", "Business details and tax linking");
        Width = 560; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new Thickness(18) };
        Content = body;
        body.Children.Add(new TextBlock { Text = Title, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
        body.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(0, 0, 0, 12),
            Text = unsaved.Count == 0
                ? T("اختر المرحلة وأكمل بيانات البائع والعنوان الوطني، ثم اربط الفوترة الإلكترونية عند الحاجة.",
                    "Choose the stage, complete the seller data and national address, then link e-invoicing when needed.")
                : T("تنتقل التعديلات غير المحفوظة في صفحة الإعدادات إلى نموذج البيانات: ", "Unsaved edits from the settings page are carried into the form: ") + string.Join("، ", unsaved.Keys)
        });
        var details = new Button { Content = T("بيانات البائع ومرحلة الفوترة", "Seller data and invoicing stage"), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 6) };
        UiStyle.SetIcon(details, "settings");
        details.Click += (_, _) => OpenDetails();
        body.Children.Add(details);
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 90, Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();
        body.Children.Add(close);
    }

    /// <summary>
    /// The unsaved page edits seed the form; a save there marks this window Changed.
    /// </summary>
    private void OpenDetails()
    {
        var dialog = new FiscalSettingsWindow(_unsaved) { Owner = this };
        dialog.ShowDialog();
        Changed |= dialog.Saved;
    }
}
