/*
 * Adds an amount-correction button to a voucher or transfer panel and runs the correction dialog
 * behind it. Add shows the button only to users with the matching edit permission when the central
 * runtime supports "financial-edits-v1". The button starts disabled and is enabled only after an
 * asynchronous eligibility check run on load. Show builds a modal window that parses the new
 * amount and sends the old amount, new amount, reason and employee id to the edits service. On
 * success it closes both the dialog and its owner, and a saving flag blocks closing while a
 * request is pending.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;

namespace SELVOBEX.POS.Desktop;

internal static class FinancialEditUi
{
    /// <summary>
    /// The transfer flag picks the transfer or voucher path for the permission, the eligibility
    /// check and the save call alike.
    /// </summary>
    internal static void Add(Window owner, Panel panel, Guid id, string number, decimal oldAmount, bool transfer)
    {
        var user = AppServices.Get<ICurrentUser>();
        var permission = transfer ? "transfers.edit" : "vouchers.edit";
        // Returning early adds nothing to the panel, so users without the permission never see the
        // control.
        if (!user.HasPermission(permission) || !CentralClientRuntime.Supports("financial-edits-v1")) return;
        var button = new Button { Name="EditFinancialAmount", Content=UiLanguage.T("تعديل المبلغ","Edit amount"), HorizontalAlignment=HorizontalAlignment.Left, Margin=new Thickness(0,10,0,0), IsEnabled=false };
        panel.Children.Add(button);
        // Eligibility is checked in Loaded so the panel shows before the async call completes. A
        // negative answer or any exception collapses the button, and exceptions are logged rather
        // than shown.
        button.Loaded += async (_,_) => { try { var edits = AppServices.Get<IFinancialDocumentEdits>(); button.IsEnabled = transfer ? await edits.CanEditTransferAsync(id,user.UserId!.Value) : await edits.CanEditVoucherAsync(id,user.UserId!.Value); if (!button.IsEnabled) button.Visibility = Visibility.Collapsed; } catch(Exception ex){ App.Log(ex); button.Visibility=Visibility.Collapsed; } };
        button.Click += (_, _) => Show(owner, id, number, oldAmount, transfer);
    }

    static void Show(Window owner, Guid id, string number, decimal oldAmount, bool transfer)
    {
        var window = new Window { Name="FinancialAmountEditWindow", Title=UiLanguage.T("تعديل مبلغ ","Edit amount: ")+number, Owner=owner, Width=500, SizeToContent=SizeToContent.Height, MaxHeight=Math.Max(350,SystemParameters.WorkArea.Height-30), WindowStartupLocation=WindowStartupLocation.CenterOwner, FlowDirection=owner.FlowDirection };
        var panel = new StackPanel { Margin=new Thickness(18) };
        window.Content = new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text=UiLanguage.T($"المبلغ المسجل: {oldAmount:N2}",$"Recorded amount: {oldAmount:N2}"),FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(new TextBlock { Text=UiLanguage.T("المبلغ الصحيح","Correct amount"),Margin=new Thickness(0,12,0,2)});
        // The field is prefilled in invariant two-decimal form, so 1234.5 shows as "1234.50" and
        // the invariant parse on save reads it back unchanged.
        var amount = new TextBox { Name="CorrectedFinancialAmount", Text=oldAmount.ToString("0.00",CultureInfo.InvariantCulture), FlowDirection=System.Windows.FlowDirection.LeftToRight };
        panel.Children.Add(amount);
        panel.Children.Add(new TextBlock { Text=UiLanguage.T("سبب التعديل (إلزامي)","Reason (required)"),Margin=new Thickness(0,10,0,2)});
        var reason = new TextBox { Name="FinancialEditReason", MaxLength=500 };
        panel.Children.Add(reason);
        panel.Children.Add(new TextBlock { Text=UiLanguage.T("يحفظ التعديل مستند تصحيح وبديلًا مرتبطًا بتاريخ اليوم، ويسجل المبلغ السابق والجديد والسبب في نشاط الموظف.","Saves a linked correction and replacement dated today, and records the previous/new amounts and reason in employee activity."),TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,10,0,0)});
        var status = new TextBlock { Name="FinancialEditStatus", TextWrapping=TextWrapping.Wrap, Foreground=ThemeBrushes.Error }; panel.Children.Add(status);
        var buttons = new WrapPanel { Margin=new Thickness(0,14,0,0) }; panel.Children.Add(buttons);
        var back = new Button { Content=UiLanguage.T("إلغاء","Cancel"), IsCancel=true }; buttons.Children.Add(back);
        var save = new Button { Name="SaveFinancialEdit", Content=UiLanguage.T("حفظ التعديل","Save edit")}; buttons.Children.Add(save);
        var saving = false;
        // Invariant culture is tried first, then the current culture. Only when both parses fail
        // does the status show an error, and nothing is sent.
        save.Click += async (_,_) => { if(!decimal.TryParse(amount.Text,NumberStyles.Number,CultureInfo.InvariantCulture,out var newAmount) && !decimal.TryParse(amount.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out newAmount)) { status.Text=UiLanguage.T("أدخل مبلغًا صحيحًا","Enter a valid amount"); return; }
            // Saving is set and both buttons are disabled before the await, so a second click or
            // the Cancel button cannot start a duplicate save. Saving is cleared before
            // window.Close so the Closing handler lets the window close, and the owner is closed
            // as well.
            saving=true;save.IsEnabled=back.IsEnabled=false; try { var edits=AppServices.Get<IFinancialDocumentEdits>(); var employee=AppServices.Get<ICurrentUser>().UserId!.Value; var number=transfer ? await edits.EditTransferAsync(id,oldAmount,newAmount,reason.Text,employee) : await edits.EditVoucherAsync(id,oldAmount,newAmount,reason.Text,employee); MessageBox.Show(window,UiLanguage.T("حُفظ التعديل. رقم المستند البديل: ","Edit saved. Replacement number: ")+number);saving=false;window.Close();owner.Close(); }
            catch(Exception e){saving=false;status.Text=UiLanguage.Pick(e.Message);save.IsEnabled=back.IsEnabled=true;} };
        window.Loaded += (_,_)=>{amount.Focus();amount.SelectAll();};
        // Cancelling Closing while saving also stops the title-bar close button during the
        // request.
        window.Closing += (_,e)=>{if(saving) e.Cancel=true;};
        window.ShowDialog();
    }
}
