/*
 * Builds a WPF dialog that links this device to a primary register, either from a pairing
 * invitation file or from a saved, already-paired profile. Choosing a file checks and loads an
 * invitation, while the saved-profile button clears it and reuses the stored pairing. The connect
 * handler reads the stored profile and archives local data before a first link. It then lets
 * CentralPairingWorkflow.Prepare choose between resuming and pairing. Resuming probes the primary;
 * pairing saves the profile, pairs, and saves it again as paired. The shared busy flag blocks
 * re-entry and closing while that work runs.
 */
using System;
using System.IO;
using System.Text.Json;
using SELVOBEX.POS.Application.Identity;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Infrastructure.Central;
using SELVOBEX.POS.Licensing.Security;
using System.Windows;
using System.Windows.Controls;
namespace SELVOBEX.POS.Desktop;

internal sealed class CentralConnectWindow : Window
{
    private readonly TextBlock status=new TextBlock{TextWrapping=TextWrapping.Wrap}, company=new TextBlock{FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap};
    private readonly Button connect=new Button{Content=UiLanguage.T("ربط الجهاز","Connect device"),IsEnabled=false};
    /// <summary>
    /// Set only by a valid pairing file. It is null when the saved pairing is reused or the file is
    /// rejected, and it is passed to Prepare as it stands.
    /// </summary>
    private CentralConnectionInvitation? invitation;
    /// <summary>
    /// True while the connect handler runs. The other handlers and Closing check it, so no second
    /// pairing or disconnect can start part-way through.
    /// </summary>
    private bool busy;
    internal CentralConnectWindow()
    {
        Title=UiLanguage.T("ربط كاشير بالرئيسي","Connect a cashier to the primary");Width=540;Height=430;MinWidth=400;MinHeight=330;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var panel=new StackPanel{Margin=new Thickness(24)};
        Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("من الرئيسي: الإعدادات ← خدمات المنشأة ← الكاشيرات المرتبطة، ثم احفظ ملف الربط المؤقت وافتحه هنا. يجب اتصال الجهازين بالشبكة نفسها.", "On the primary: Settings → Company services → Connected cashiers. Save a temporary pairing file, then open it here. Both devices must be on the same LAN."), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = UiLanguage.T("تبقى بيانات هذا الجهاز السابقة محفوظة عند التحويل إلى الكاشير المرتبط.", "This device's existing local data stays saved when switching to a connected cashier."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        var pick=new Button{Content=UiLanguage.T("اختيار ملف الربط","Choose pairing file")};panel.Children.Add(pick);panel.Children.Add(company);panel.Children.Add(connect);panel.Children.Add(status);
        pick.Click+=(_,_)=>
        {
            var dialog=new OpenFileDialog{Filter="SELVOBEX cashier pairing|*.smcocashier"};
            if(dialog.ShowDialog(this)!=true)return;
            try
            {
                // Files over 16384 bytes are rejected before they are read into memory.
                if(new FileInfo(dialog.FileName).Length>16384)throw new InvalidDataException("Invalid invitation size");
                invitation=JsonSerializer.Deserialize<CentralConnectionInvitation>(File.ReadAllBytes(dialog.FileName),CentralRpc.Json)??throw new InvalidDataException("Invalid invitation");
                // Rejects an expired invitation, an empty company id, or a code that is not
                // exactly eight digits, such as 1234567. All three cases show the same expiry
                // message.
                if(invitation.ExpiresUtc<=DateTime.UtcNow||invitation.CompanyId==Guid.Empty||!System.Text.RegularExpressions.Regex.IsMatch(invitation.Code,"^[0-9]{8}$"))throw new InvalidDataException(UiLanguage.T("انتهى ملف الربط. أنشئ طلبًا جديدًا من الرئيسي.","Pairing invitation expired. Create a new one on the primary."));
                company.Text=invitation.CompanyName;connect.IsEnabled=true;status.Text="";
            }catch(Exception ex){invitation=null;connect.IsEnabled=false;status.Text=UiLanguage.Pick(ex.Message);}
        };
        // Read once when the window is built. The resume handler uses this snapshot, while the
        // connect handler reads the file again.
        var saved=CentralConnectionFiles.Read();
        var resume=new Button{Content=UiLanguage.T("استخدام الربط المحفوظ","Use saved connection"),Visibility=saved is { Paired:true}?Visibility.Visible:Visibility.Collapsed};
        resume.Click+=(_,_)=>
        {
            if(busy||saved is not{Paired:true})return;
            invitation=null;company.Text=saved.Invitation.CompanyName+"\n"+saved.Invitation.Endpoint;connect.Content=UiLanguage.T("فحص الاتصال والمتابعة","Check connection and continue");connect.IsEnabled=true;
            status.Text=UiLanguage.T("الربط محفوظ. لا تحتاج إلى ملف جديد عند تشغيل البرنامج؛ استخدم استعادة الربط فقط عند تغيير عنوان الرئيسي أو إصلاح الاقتران.","The pairing is saved. No new file is needed at startup; use recovery only to change the primary address or repair pairing.");
        };
        panel.Children.Add(resume);
        // When a paired profile exists, the resume state is shown straight away without a click.
        if(saved is { Paired:true})resume.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Added after the first pick handler, so it runs after the invitation is parsed. An
        // invitation that already carries a TerminalId is labelled as a recovery.
        pick.Click+=(_,_)=>{if(invitation!=null)connect.Content=invitation.TerminalId==null?UiLanguage.T("ربط الجهاز","Connect device"):UiLanguage.T("استعادة ربط هذا الكاشير","Recover this cashier connection");};
        connect.Click+=async(_,_)=>
        {
            if(busy)return;busy=true;pick.IsEnabled=resume.IsEnabled=connect.IsEnabled=false;
            try
            {
                // Refuses to pair while this device is itself hosting as a primary.
                if(CentralPrimaryRuntime.Server!=null||CashierServiceControl.Hosting)throw new InvalidOperationException(UiLanguage.T("أوقف تشغيل هذا الجهاز كرئيسي قبل ربطه بجهاز آخر.","Disable this device's primary mode before connecting it to another primary."));
                var data=CentralConnectionFiles.Read();
                // No stored profile means a first link, so local data is checked and archived
                // before anything is written.
                if(data==null)
                {
                    var backup=await CentralCutover.PrepareExistingLocalAsync();
                    if(backup!=null)status.Text=UiLanguage.T("حُفظت نسخة قبل الربط. تبقى الفواتير السابقة أرشيفًا مستقلًا؛ راجع نقد ومخزون الرئيسي قبل بدء البيع المرتبط.","A pre-connection backup is saved. Previous invoices remain a separate archive; review primary cash and stock before connected sales.");
                }
                // Pending work counts only when a stored profile has a non-null record in its disk
                // pending store. A first link always reports none.
                var hasPendingWork=data!=null&&new CentralDiskPendingStore(CentralConnectionFiles.DataRoot(data),data.Invitation.CompanyId,data.TerminalId).Read()!=null;
                // From here on, data is the profile chosen by Prepare, and the client, the store
                // and the saved files all use it.
                var plan=CentralPairingWorkflow.Prepare(data,invitation,DeviceFingerprint.GetCurrentDeviceId(),hasPendingWork,DateTime.UtcNow);data=plan.Profile;
                // A fresh pairing by a signed-in user must pass the cashier-connection access
                // check; resuming skips it.
                if(!plan.Resume&&AppServices.Get<ICurrentUser>().UserId is not null)await CashierConnectionAccessUi.RequireAsync().ConfigureAwait(true);
                var store=new CentralDiskPendingStore(CentralConnectionFiles.DataRoot(data),data.Invitation.CompanyId,data.TerminalId);
                using var client=new CentralClient(data.Invitation,data.TerminalId,data.Secret,DeviceFingerprint.GetCurrentDeviceId(),store);
                if(plan.Resume)
                    await client.GetLoginNamesAsync();
                else
                {
                    // The unpaired profile is saved before PairAsync, so a failed pairing leaves
                    // it on disk and the cancel button appears on the next open.
                    CentralConnectionFiles.Save(data);
                    var paired=await client.PairAsync(data.Invitation.Code);
                    // The primary's reply must name the same company and terminal as the profile.
                    if(paired.CompanyId!=data.Invitation.CompanyId||paired.TerminalId!=data.TerminalId)throw new InvalidDataException("Pair identity mismatch");
                    // After success the profile is stored as paired, with the one-time invitation
                    // code blanked.
                    CentralConnectionFiles.Save(data with{Paired=true,Invitation=data.Invitation with{Code=""}});
                }
                // busy is cleared before DialogResult closes the window, so the Closing handler
                // does not cancel the close.
                busy=false;DialogResult=true;
            }
            catch(Exception ex){status.Text=CentralPairingWorkflow.Error(ex);}
            finally{busy=false;pick.IsEnabled=resume.IsEnabled=connect.IsEnabled=true;}
        };
        var manualProfile=CentralConnectionFiles.Read();
        // Only an unpaired saved profile, meaning an unfinished pairing, offers a way back to
        // local mode.
        if(manualProfile != null && !manualProfile.Paired)
        {
            var cancelSaved=new Button{Content=UiLanguage.T("إلغاء محاولة الربط والعودة للتشغيل المحلي","Cancel pairing and return to local mode")};
            panel.Children.Add(cancelSaved);
            cancelSaved.Click+=(_,_)=>
            {
                if(busy)return;
                // Removes the stored connection first, then restarts the current company.
                try{CentralConnectionFiles.Disconnect();CompanyRuntime.RestartCurrent();}
                catch(Exception ex){status.Text=UiLanguage.Pick(ex.Message);}
            };
        }
        Closing+=(_,e)=>{if(busy)e.Cancel=true;};
    }
}
