/*
 * State shared between the settings pages built in code and the handlers kept in other pieces:
 * the company page's controls and reload, the follow-up pairing group, the installment editor
 * and the data-cleanup tools. The pages fill these when they are built; the handlers then act on
 * the same controls.
 */
using System.Windows.Threading;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Infrastructure.Delivery;

namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow
{
    /// <summary>The company page's controls and its list reload.</summary>
    private sealed record CompanyControls(DataGrid List, TextBlock Error, Panel Lifecycle, TextBox Name, ComboBox Activity,
        Button Replace, Button Reactivate, Button Create, Func<Task> Reload);

    private CompanyControls? _companies;
    private FollowupPairingGroup? _followup;

    private DataGrid list => Companies.List;
    private TextBlock error => Companies.Error;
    private Panel lifecycle => Companies.Lifecycle;
    private TextBox name => Companies.Name;
    private ComboBox activity => Companies.Activity;
    private Button replace => Companies.Replace;
    private Button reactivate => Companies.Reactivate;
    private Button create => Companies.Create;
    private CompanyControls Companies => _companies ?? throw new InvalidOperationException(UiLanguage.T("صفحة المنشآت غير متاحة.", "The companies page is not available."));

    private Button more => Followup.more;
    private TextBlock status => Followup.status;
    private TabItem page => Followup.page;
    private DispatcherTimer statusTimer => Followup.statusTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
    private FollowupPairingGroup Followup => _followup ?? throw new InvalidOperationException(UiLanguage.T("صفحة المتابعة غير متاحة.", "The follow-up page is not available."));

    // The installment provider editor of the installments page.
    private IInstallmentAdministration _installments = null!;
    private DataGrid installmentList = new();
    private TextBox instName = new(), instRate = new(), instFee = new();
    private CheckBox instEnabled = new();
    private Button saveInstallment = new();
    private TextBlock installmentStatus = new();
    private Guid? selectedInstallmentId;

    /// <summary>The data-cleanup buttons; hidden until a tool is allowed.</summary>
    private readonly WrapPanel tools = new() { Visibility = Visibility.Collapsed };

    /// <summary>Reloads the company list in the background; failures show in the page's text.</summary>
    private void LoadCompanies()
    {
        if (_companies is not { } companies) return;
        _ = Reload();
        async Task Reload()
        {
            try { await companies.Reload(); }
            catch (Exception ex) { companies.Error.Text = UiLanguage.Pick(ex.Message); }
        }
    }

    private void RefreshFollowupStatus() => _followup?.RefreshStatus();

    /// <summary>After report counters change, the page's service status is read again.</summary>
    private Task LoadFollowupCountsAsync()
    {
        RefreshFollowupStatus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the user may run the follow-up service; test also needs active synchronization in
    /// the licence, otherwise reading saved reports is enough.
    /// </summary>
    private async Task SaveFollowupCredentialsAsync(bool test) => await Followup.AuthorizeAsync(synchronize: test);

    /// <summary>
    /// Runs a follow-up command from the page, named after the FollowupPairingGroup method that does
    /// the work: RequestRefresh asks the service for fresh reports, every other command (Pair)
    /// issues a new one-device pairing invitation. The other button stays
    /// off while it runs; failure shows failureText (or the error) in the status line.
    /// </summary>
    private async Task RunIntegrationActionAsync(Button other, string command, string? failureText = null)
    {
        var group = Followup;
        other.IsEnabled = false;
        try
        {
            if (command == nameof(FollowupPairingGroup.RequestRefresh))
            {
                await group.AuthorizeAsync();
                ServiceBackgroundFiles.Atomic(SELVOBEX.WebManager.Followup.FollowupRunner.RefreshPath(AppPaths.Root), []);
                FollowupRuntime.Start();
                group.status.Text = UiLanguage.T("طُلب تحديث التقارير. تظهر النتيجة بعد اكتمال المزامنة.", "Report refresh requested; its result appears after synchronization completes.");
            }
            else group.Pair(other, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            group.status.Text = failureText is null ? UiLanguage.Pick(ex.Message) : UiLanguage.T(failureText, ex.Message);
            group.status.Visibility = Visibility.Visible;
        }
        finally { other.IsEnabled = true; }
    }

    private void CleanupUnusedItems() => OpenProductsCleanup();

    /// <summary>Opens the sales or purchase list in trial cleanup, where DocumentBrowser offers delete when IDataCleanupService allows it.</summary>
    private void CleanupSale() => new DocumentBrowser(AppServices.Get<SELVOBEX.POS.Application.Finance.IDocumentService>(), _currentUser, purchase: false, trialCleanup: true) { Owner = this }.ShowDialog();

    private void CleanupPurchase() => new DocumentBrowser(AppServices.Get<SELVOBEX.POS.Application.Finance.IDocumentService>(), _currentUser, purchase: true, trialCleanup: true) { Owner = this }.ShowDialog();
}
