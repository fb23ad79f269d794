/*
 * Builds a tabbed finance setup window and shows each tab only if the current user holds one of
 * that tab's permissions. Each tab builder adds its controls and registers a loader in _loaders.
 * When the window loads, those loaders run one after another in the order they were registered.
 * Every button action and loader goes through Run, which allows one operation at a time through
 * the shared _busy flag and turns any exception into a warning message. Closing the window is
 * refused while an operation is running. All reads and writes go to IFinanceAdministration and the
 * other resolved services, and each call passes the current user's id.
 */
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Exports;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SELVOBEX.POS.Desktop;

internal sealed class FinanceSetupWindow : Window
{
    /// <summary>
    /// Every service call in this window passes _user.UserId.Value, so a user id must already be
    /// set when the window is built.
    /// </summary>
    private readonly IFinanceAdministration _service=AppServices.Get<IFinanceAdministration>();
    private readonly ICurrentUser _user=AppServices.Get<ICurrentUser>();
    private readonly TabControl _tabs=new TabControl();
    /// <summary>
    /// Each tab adds its startup load here. The order of calls decides the load order: openings,
    /// then card-to-bank, then card fees, then owner drawings.
    /// </summary>
    private readonly List<Func<Task>> _loaders=new List<Func<Task>>();
    /// <summary>
    /// True while a Run operation is in progress. It blocks new button work and window closing
    /// until the operation ends.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// selected is an index among the tabs actually shown, so the same number can open different
    /// tabs for users with different permissions.
    /// </summary>
    internal FinanceSetupWindow(int selected=0)
    {
        Title=T("الافتتاح والرسوم ومسحوبات المالك","Openings, fees and owner drawings");
        Width=900;Height=680;MinWidth=520;MinHeight=400;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // Arabic text uses right-to-left layout and English uses left-to-right. Numeric boxes
        // override this to stay left-to-right.
        FlowDirection=UiLanguage.English?FlowDirection.LeftToRight:FlowDirection.RightToLeft;
        Content=_tabs;
        if(_user.HasPermission("accounts.opening.manage")) AddOpenings();
        if(_user.HasPermission("finance.cardFees.enable")||_user.HasPermission("finance.cardFees.rate")||
            _user.HasPermission("accounts.manage")) AddCardFees();
        if(_user.HasPermission("finance.ownerDraw.create")) AddOwnerDraw();
        // The requested index is clamped to the tabs that exist. For example, selected=2 with only
        // two visible tabs selects index 1. With no tabs, nothing is selected.
        if(_tabs.Items.Count>0) _tabs.SelectedIndex=Math.Clamp(selected,0,_tabs.Items.Count-1);
        // Tabs stay disabled until every loader has finished. Each loader runs inside Run, which
        // catches its own errors, so a failed loader shows a warning and the next one still runs.
        Loaded+=async (_,_)=>{
            _tabs.IsEnabled=false;
            try{
                foreach(var loader in _loaders) await loader();
            }
            finally{_tabs.IsEnabled=true;}
        };
        // Cancels closing while any Run operation is still awaiting, so a save is never cut off by
        // the window closing.
        Closing+=(_,e)=>{if(_busy)e.Cancel=true;};
    }

    private static string T(string ar,string en)=>UiLanguage.T(ar,en);

    /// <summary>
    /// Creates a left-to-right text box for amounts that starts at the given text and is marked for
    /// decimal touch input. The text is only parsed when a handler reads it.
    /// </summary>
    private static TextBox Amount(string value="0")
    {
        var box=new TextBox{Text=value,MinWidth=110,FlowDirection=FlowDirection.LeftToRight};
        NumericTouchInput.SetMode(box,"Decimal");
        return box;
    }

    /// <summary>
    /// Adds a wrapped caption above the control, so every form row stacks vertically in the tab's
    /// StackPanel.
    /// </summary>
    private static void Field(Panel panel,string caption,UIElement control)
    {
        panel.Children.Add(new TextBlock{Text=caption,Margin=new Thickness(4,8,4,2),TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(control);
    }

    /// <summary>
    /// Returns the block so callers can change its text later, as the sign explanation and the
    /// settlement summary do.
    /// </summary>
    private static TextBlock Hint(Panel panel,string text)
    {
        var block=new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,8,4,8)};
        panel.Children.Add(block);
        return block;
    }

    /// <summary>
    /// Horizontal scrolling is disabled so the 800-wide panel wraps to the window width instead of
    /// scrolling sideways.
    /// </summary>
    private StackPanel Tab(string name)
    {
        var panel=new StackPanel{Margin=new Thickness(16),MaxWidth=800,HorizontalAlignment=HorizontalAlignment.Stretch};
        _tabs.Items.Add(new TabItem{Header=name,Content=new ScrollViewer{Content=panel,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}});
        return panel;
    }

    /// <summary>
    /// A click that arrives while another operation is running is ignored silently, not queued. The
    /// clicked button is disabled only for its own run, and _busy is reset in finally whether the
    /// work succeeded or threw. Exception messages pass through UiLanguage.Pick before they are
    /// shown.
    /// </summary>
    private async Task Run(Button button,Func<Task> work)
    {
        if(_busy)return;
        _busy=true;
        button.IsEnabled=false;
        try{await work();}
        catch(Exception ex){
            MessageBox.Show(this,UiLanguage.Pick(ex.Message),Title,MessageBoxButton.OK,MessageBoxImage.Warning);
        }
        finally{
            button.IsEnabled=true;
            _busy=false;
        }
    }

    /// <summary>
    /// Adds export and print buttons that both read the given period pickers at click time,
    /// independent of the summary button.
    /// </summary>
    private void InstallCardReportTools(Panel panel,DatePicker from,DatePicker to)
    {
        var tools=new WrapPanel();
        panel.Children.Add(tools);
        var export=new Button{Content=T("تصدير التفاصيل Excel","Export details to Excel")};
        tools.Children.Add(export);
        var print=new Button{Content=T("معاينة / طباعة التقرير","Preview / print report"),
            Visibility=_user.HasPermission("sales.print")&&_user.HasPermission("sales.reprint")?Visibility.Visible:Visibility.Collapsed};
        tools.Children.Add(print);
        // Needs both dates, then fetches the summary and the detail rows with two separate service
        // calls in sequence for the same period and user.
        async Task<(DateTime From,DateTime To,CardFeeSummary Summary,IReadOnlyList<CardFeeDetail> Details)> LoadAsync()
        {
            if(from.SelectedDate is not DateTime first||to.SelectedDate is not DateTime last)
                throw new ArgumentException(T("حدد الفترة.","Choose a period."));
            var summary=await _service.CardFeeReportAsync(first,last,_user.UserId.Value,default);
            var details=await _service.CardFeeDetailsAsync(first,last,_user.UserId.Value,default);
            return (first,last,summary,details);
        }
        // The file name carries the period start and end as yyyyMMdd. If the save dialog is
        // cancelled, nothing is written.
        export.Click+=async (_,_)=>await Run(export,async()=>{
            var report=await LoadAsync();
            var dialog=new SaveFileDialog{Filter="Excel workbook|*.xlsx",
                FileName=$"SELVOBEX-Card-Fees-{report.From:yyyyMMdd}-{report.To:yyyyMMdd}.xlsx"};
            if(dialog.ShowDialog(this)==true)
                ExcelWorkbook.Write(dialog.FileName,CardFeeReportOutput.Sheets(report.From,report.To,report.Summary,report.Details),true);
        });
        print.Click+=async (_,_)=>await Run(print,async()=>{
            var report=await LoadAsync();
            // Print settings are loaded only to supply the company name for the report header.
            var options=await ReceiptPrintOptions.LoadAsync(AppServices.Get<IApplicationSettingsService>(),null);
            DocumentOutput.Show(CardFeeReportOutput.Document(options.CompanyName,report.From,report.To,report.Summary,report.Details),
                T("رسوم الشبكة والتحصيل المتوقع","Card fees and expected settlement"),this,null,true,null,null);
        });
    }

    private void AddOpenings()
    {
        var panel=Tab(T("الأرصدة الافتتاحية","Opening balances"));
        var existing=new Button{Content=T("مراجعة وترحيل الافتتاحيات المسجلة في بطاقات الأطراف","Review and post existing party openings"),
            HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(4,4,4,8)};
        panel.Children.Add(existing);
        // Opens the review of party openings and waits for it to close. Run keeps this window's
        // other actions blocked until then.
        existing.Click+=async (_,_)=>await Run(existing,async()=>
            await LegacyOpeningReview.ShowAsync(this,_service,_user.UserId.Value));
        Hint(panel,T("افتتاح مرة واحدة لحساب أو طرف جديد دون تعاملات. يحفظ التاريخ والمنفذ والقيد المتوازن. لا يغيّر فاتورة سابقة ولا ينشئ ضريبة.",
            "One dated, balanced opening per new account or party without prior transactions. Saves actor and date; does not change invoices or create VAT."));
        // Code is the kind string sent to the service, and Name is the localized label shown in
        // the list.
        var kind=new ComboBox{
            ItemsSource=new[]{
                new{Code="Account",Name=T("نقد / بنك / شبكة","Cash / bank / card")},
                new{Code="Customer",Name=T("عميل","Customer")},
                new{Code="Supplier",Name=T("مورد","Supplier")}},
            DisplayMemberPath="Name",SelectedValuePath="Code",SelectedIndex=0};
        Field(panel,T("نوع الرصيد","Opening type"),kind);
        var search=new TextBox();
        Field(panel,T("ابحث بالاسم أو الرقم (أول200نتيجة)","Search name or number (first 200 matches)"),search);
        var target=new ComboBox{DisplayMemberPath="DisplayName",SelectedValuePath="Id",MaxDropDownHeight=260};
        Field(panel,T("الحساب أو الطرف","Account or party"),target);
        var reload=new Button{Content=T("بحث","Search"),HorizontalAlignment=HorizontalAlignment.Left};
        panel.Children.Add(reload);
        var meaning=Hint(panel,"");
        var date=new DatePicker{SelectedDate=RiyadhTime.Today};
        Field(panel,T("تاريخ الافتتاح","Opening date"),date);
        var amount=Amount("0");
        Field(panel,T("المبلغ","Amount"),amount);
        var reason=new TextBox{MaxLength=500};
        Field(panel,T("بيان الرصيد ومصدره","Opening description and source"),reason);
        var save=new Button{Content=T("مراجعة واعتماد الافتتاح","Review and approve opening"),
            HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(4,14,4,8)};
        panel.Children.Add(save);
        var history=new DataGrid{IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,
            Height=180,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};
        panel.Children.Add(history);
        foreach(var (header,path,width) in new[]{
            (T("التاريخ","Date"),"Date",140d),
            (T("النوع","Type"),"Kind",100d),
            (T("المبلغ","Amount"),"Amount",120d),
            (T("البيان","Description"),"Reason",350d)})
            history.Columns.Add(new DataGridTextColumn{Header=header,
                Binding=new Binding(path){StringFormat=path=="Date"?"yyyy/MM/dd":path=="Amount"?"N2":null},
                Width=width});
        // Columns start as Date, Kind, Amount, Reason. Inserting at 3 gives Date, Kind, Amount,
        // After corrections, Reason. Inserting at 2 then gives Date, Kind, Account/party, Amount,
        // After corrections, Reason, so index 1 is still Kind when it is rebound below.
        history.Columns.Insert(3,new DataGridTextColumn{Header=T("بعد التصحيح","After corrections"),
            Binding=new Binding("ApprovedAmount"){StringFormat="N2"},Width=140});
        history.Columns.Insert(2,new DataGridTextColumn{Header=T("الحساب / الطرف","Account / party"),
            Binding=new Binding("TargetName"),Width=230});
        ((DataGridTextColumn)history.Columns[1]).Binding=new Binding("Kind"){Converter=new OpeningKindConverter()};
        var correct=new Button{Content=T("تصحيح الافتتاح المحدد بمستند حالي","Correct selected opening with a current document"),
            HorizontalAlignment=HorizontalAlignment.Left};
        panel.Children.Add(correct);

        // Reloads the target list for the selected kind and search text, clears the target
        // selection, updates the sign explanation and refreshes the full opening history. This
        // runs at window load, on Search, when the kind changes, and after each save or
        // correction.
        async Task LoadAsync()
        {
            target.ItemsSource=await _service.OpeningTargetsAsync((string)kind.SelectedValue,search.Text,_user.UserId.Value,default);
            target.SelectedIndex=-1;
            // The meaning of the sign depends on the kind. A positive customer amount is owed by
            // the customer, and a positive supplier amount is owed to the supplier.
            meaning.Text=(kind.SelectedValue as string) switch{
                "Customer"=>T("الموجب: مبلغ على العميل. السالب: مبلغ له. لا افتتاح للعميل النقدي.",
                    "Positive: customer owes you. Negative: you owe the customer. No cash-customer opening."),
                "Supplier"=>T("الموجب: مبلغ للمورد علينا. السالب: مبلغ لنا عنده.",
                    "Positive: you owe the supplier. Negative: supplier owes you."),
                _=>T("رصيد الحساب. النقد لا يكون سالبًا.","Account balance. Cash cannot be negative.")};
            history.ItemsSource=await _service.OpeningsAsync(_user.UserId.Value,default);
        }

        // Needs a target, a date and an amount parsed with the current culture using
        // NumberStyles.Number, which allows a sign and group separators. The confirmation defaults
        // to No, and only Yes continues.
        async Task SaveAsync()
        {
            if(target.SelectedItem is not OpeningTarget selectedTarget||date.SelectedDate is not DateTime openedOn||
                !decimal.TryParse(amount.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out var value))
                throw new ArgumentException(T("اختر الطرف والتاريخ وأدخل مبلغًا صحيحًا.","Select target and date, and enter a valid amount."));
            if(MessageBox.Show(this,$"{selectedTarget.DisplayName}\n{openedOn:yyyy/MM/dd} — {value:N2}\n"+
                T("اعتماد افتتاح غير قابل للتعديل المباشر؟","Approve an opening that cannot be directly edited?"),
                Title,MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)
                return;
            // The kind is read again from the combo box at save time, so it must still match the
            // kind the target list was loaded for.
            await _service.OpenBalanceAsync(new OpeningBalanceInput((string)kind.SelectedValue,selectedTarget.Id,value,openedOn,reason.Text),
                _user.UserId.Value,default);
            // Only the amount and description are reset. LoadAsync then clears the target
            // selection and reloads the history.
            amount.Text="0";
            reason.Clear();
            await LoadAsync();
        }

        // Opens a modal dialog to enter the full corrected amount of the selected opening. The
        // screen text says the difference is posted today and the original is kept.
        async Task CorrectAsync()
        {
            if(history.SelectedItem is not OpeningBalanceView selected)
                throw new ArgumentException(T("اختر افتتاحًا من السجل أولًا.","Select an opening record first."));
            var dialog=new Window{Owner=this,Title=T("تصحيح الافتتاح","Opening correction"),Width=510,
                MaxWidth=SystemParameters.WorkArea.Width-32,MaxHeight=SystemParameters.WorkArea.Height-32,
                SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,
                FlowDirection=this.FlowDirection};
            var body=new StackPanel{Margin=new Thickness(16)};
            dialog.Content=new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            Hint(body,T($"المعتمد حاليًا {selected.ApprovedAmount:N2}. يسجل الفرق بتاريخ اليوم دون تغيير الأصل أو إنشاء حركة دفع فعلية. أقفل مناوبة الحساب قبل التصحيح.",
                $"Currently approved: {selected.ApprovedAmount:N2}. Posts the difference today, preserving the original, without an actual payment. Close the account shift before correction."));
            // Starts from the currently approved amount formatted to two decimals, so leaving it
            // unchanged sends the same value back.
            var corrected=Amount(selected.ApprovedAmount.ToString("0.00"));
            Field(body,T("الافتتاح الصحيح كاملًا","Correct full opening amount"),corrected);
            var memo=new TextBox{MaxLength=500};
            Field(body,T("سبب التصحيح","Correction reason"),memo);
            var commit=new Button{Content=T("اعتماد التصحيح","Approve correction"),Margin=new Thickness(4,14,4,4)};
            body.Children.Add(commit);
            // Created once when the dialog opens, so every commit attempt from this dialog,
            // including retries after an error, sends the same operation id.
            var operation=Guid.NewGuid();
            var saving=false;
            // Stops the dialog from closing while a correction request is still awaiting.
            dialog.Closing+=(_,e)=>{if(saving)e.Cancel=true;};
            // Parses the amount with the current culture and sends the old approved amount
            // together with the new one. Errors are shown over the dialog, which stays open so the
            // user can retry.
            commit.Click+=async (_,_)=>{
                if(saving)return;
                saving=true;
                commit.IsEnabled=false;
                try{
                    if(!decimal.TryParse(corrected.Text,out var value))
                        throw new ArgumentException(T("المبلغ غير صحيح.","Invalid amount."));
                    await _service.CorrectOpeningAsync(new OpeningCorrectionInput(operation,selected.Id,selected.ApprovedAmount,value,memo.Text),
                        _user.UserId.Value,default);
                    // Cleared before DialogResult is set, because setting DialogResult closes the
                    // dialog and the Closing handler would otherwise cancel that close.
                    saving=false;
                    dialog.DialogResult=true;
                }
                catch(Exception ex){MessageBox.Show(dialog,UiLanguage.Pick(ex.Message));}
                finally{
                    saving=false;
                    commit.IsEnabled=true;
                }
            };
            // Blocks until the dialog closes. The outer Run keeps _busy set for the whole time.
            dialog.ShowDialog();
            // Reloads whether the correction was committed or the dialog was cancelled.
            await LoadAsync();
        }

        reload.Click+=async (_,_)=>await Run(reload,LoadAsync);
        // The IsLoaded check skips kind changes before the window is shown, before the startup
        // loader has run. Run uses the Search button, so it is disabled during the reload.
        kind.SelectionChanged+=async (_,_)=>{
            if(IsLoaded) await Run(reload,LoadAsync);
        };
        // The startup load uses the same path as the Search button.
        _loaders.Add(()=>Run(reload,LoadAsync));
        save.Click+=async (_,_)=>await Run(save,SaveAsync);
        correct.Click+=async (_,_)=>await Run(correct,CorrectAsync);
    }

    /// <summary>
    /// Builds the card-fee tab. It holds the fee policy, the optional card-to-bank controls, a
    /// period picker, the summary and detail grid, and export and print.
    /// </summary>
    private void AddCardFees()
    {
        var panel=Tab(T("رسوم الشبكة","Card processing fees"));
        Hint(panel,T("رسوم على جزء الشبكة فقط. تُسجّل مصروفًا منفصلًا دون زيادة فاتورة العميل أو ضريبتها. مطابقة الإقفال على إجمالي عمليات الجهاز؛ التجميع على الصافي. لا تُلغى الرسوم تلقائيًا عند المرتجع لعدم افتراض ردّ المزود لها؛ يسجل ردّ الرسوم الفعلي بسند مستقل.",
            "Fees apply only to card payments, as a separate expense without changing customer totals or VAT. Match gross terminal operations; sweep net. Refunds do not automatically refund processing fees; record confirmed provider adjustments separately."));
        // The tab can be visible through accounts.manage alone, so each control is limited by its
        // own permission.
        var enabled=new CheckBox{Content=T("تفعيل رسوم الشبكة","Enable card fees"),
            IsEnabled=_user.HasPermission("finance.cardFees.enable")};
        panel.Children.Add(enabled);
        var rate=Amount("0.8");
        rate.IsReadOnly=!_user.HasPermission("finance.cardFees.rate");
        // The rate is a percentage. For example, 0.8 on 1,000 card payments gives 1000 × 0.8 / 100
        // = 8.
        Field(panel,T("النسبة٪ — 0.8تعني8ريالات لكل1000","Percent — 0.8 means 8 per 1,000"),rate);
        var save=new Button{Content=T("حفظ السياسة للعمليات القادمة","Save policy for future operations"),
            HorizontalAlignment=HorizontalAlignment.Left};
        panel.Children.Add(save);
        // Placed here so the card-to-bank controls appear between the fee policy and the report.
        // Its loader is also registered before the fee-policy loader.
        AddCardToBank(panel);
        var from=new DatePicker{SelectedDate=RiyadhTime.Today};
        var to=new DatePicker{SelectedDate=RiyadhTime.Today};
        Field(panel,T("من تاريخ","From date"),from);
        Field(panel,T("إلى تاريخ","Through date"),to);
        var show=new Button{Content=T("عرض ملخص التحصيل","Settlement summary"),HorizontalAlignment=HorizontalAlignment.Left};
        panel.Children.Add(show);
        var result=Hint(panel,"");
        InstallCardReportTools(panel,from,to);
        var details=new DataGrid{IsReadOnly=true,CanUserAddRows=false,AutoGenerateColumns=false,
            Height=200,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};
        foreach(var (header,path) in new[]{
            (T("التاريخ","Date"),"Date"),
            (T("المستند","Document"),"Number"),
            (T("الحساب","Account"),"Account"),
            (T("الموظف","Employee"),"Employee"),
            (T("الشبكة","Card amount"),"Amount"),
            (T("النسبة %","Rate %"),"Rate"),
            (T("الرسوم","Fee"),"Fee"),
            (T("الصافي","Net"),"Net")})
            details.Columns.Add(new DataGridTextColumn{Header=header,
                Binding=new Binding(path){StringFormat=path switch{
                    "Date"=>"yyyy/MM/dd HH:mm",
                    "Rate"=>"0.####",
                    "Amount" or "Fee" or "Net"=>"N2",
                    _=>null}},
                Width=150});
        panel.Children.Add(details);
        // Loads the saved policy into the controls. "0.####" keeps up to four decimals and drops
        // trailing zeros, so 0.80 shows as 0.8.
        _loaders.Add(()=>Run(save,async()=>{
            var options=await _service.CardFeesAsync(_user.UserId.Value,default);
            enabled.IsChecked=options.Enabled;
            rate.Text=options.RatePercent.ToString("0.####",CultureInfo.CurrentCulture);
        }));
        // Saves the checkbox state and the rate parsed with the current culture. The confirmation
        // text says earlier charges keep the rate they were charged at.
        save.Click+=async (_,_)=>await Run(save,async()=>{
            if(!decimal.TryParse(rate.Text,out var percent))
                throw new ArgumentException(T("النسبة غير صحيحة.","Invalid percentage."));
            await _service.ConfigureCardFeesAsync(new CardFeeOptions(enabled.IsChecked==true,percent),_user.UserId.Value,default);
            MessageBox.Show(this,T("حُفظت السياسة. العمليات السابقة محفوظة بنسبتها الأصلية.","Policy saved. Previous charges retain their original rate."));
        });
        // Needs both dates. The period is not checked for order here.
        show.Click+=async (_,_)=>await Run(show,async()=>{
            if(from.SelectedDate is not DateTime first||to.SelectedDate is not DateTime last)
                throw new ArgumentException(T("حدد الفترة.","Choose a period."));
            var data=await _service.CardFeeReportAsync(first,last,_user.UserId.Value,default);
            // Each detail row is a record copied with its Date passed through BusinessPeriod.Local
            // before display. The grid shows that date with minutes.
            details.ItemsSource=(await _service.CardFeeDetailsAsync(first,last,_user.UserId.Value,default))
                .Select(d=>d with{Date=BusinessPeriod.Local(d.Date)}).ToArray();
            result.Text=T($"صافي حركة الشبكة بعد المرتجعات والسندات: {data.Gross:N2}\nرسوم العمليات: {data.Fees:N2}\nصافي التحصيل المتوقع: {data.ExpectedNet:N2}",
                $"Card movements after refunds and vouchers: {data.Gross:N2}\nProcessing fees: {data.Fees:N2}\nExpected net settlement: {data.ExpectedNet:N2}");
        });
    }

    /// <summary>
    /// On a remote client this section adds no controls and registers no loader.
    /// </summary>
    private void AddCardToBank(Panel panel)
    {
        if(CentralClientRuntime.IsRemote)return;
        // Without accounts.manage the controls are disabled, but the loader still fills them so
        // the current policy is visible.
        var canManage=_user.HasPermission("accounts.manage");
        panel.Children.Add(new TextBlock{Text=T("نقل الشبكة إلى البنك","Card money to the bank"),
            FontWeight=FontWeights.SemiBold,Margin=new Thickness(4,16,4,2)});
        Hint(panel,T("عند التفعيل: اعتماد إقفال المناوبة ينقل مبلغ الشبكة لهذه المناوبة (بعد رسومها المسجلة) إلى البنك المختار مباشرة بسند تحويل. عند الإيقاف: يبقى في حساب الشبكة حتى تسجل التحويل عند وصول الإيداع. لا يغير الإقفالات السابقة.",
            "On: approving a shift closing moves that shift's card money (after its recorded fees) to the chosen bank with a transfer. Off: it stays in the card account until you record the deposit transfer. Earlier closings are unchanged."));
        var enabled=new CheckBox{Name="CardToBankEnabled",
            Content=T("نقل الشبكة إلى البنك تلقائيًا عند اعتماد الإقفال","Move card money to the bank automatically when a closing is approved"),
            IsEnabled=canManage};
        panel.Children.Add(enabled);
        var bank=new ComboBox{Name="CardToBankAccount",DisplayMemberPath="DisplayName",SelectedValuePath="Id",
            IsEnabled=canManage,MinWidth=260};
        Field(panel,T("البنك","Bank"),bank);
        var save=new Button{Name="CardToBankSave",Content=T("حفظ","Save"),HorizontalAlignment=HorizontalAlignment.Left,IsEnabled=canManage};
        panel.Children.Add(save);
        // Only accounts of type Bank are offered. The saved bank id is selected only if it is
        // among them.
        _loaders.Add(()=>Run(save,async()=>{
            bank.ItemsSource=(await AppServices.Get<IFinanceService>().GetAccountsAsync(false,default))
                .Where(a=>a.Type==AccountType.Bank).ToArray();
            // The policy is read and written through PosDbContext directly rather than through the
            // finance administration service.
            var policy=await CardToBankPolicy.ReadAsync(AppServices.Get<PosDbContext>(),default);
            enabled.IsChecked=policy.Enabled;
            bank.SelectedValue=policy.BankAccountId;
        }));
        // With no bank selected, SelectedValue is null and a null bank id is saved with the chosen
        // on/off state.
        save.Click+=async (_,_)=>await Run(save,async()=>{
            await CardToBankPolicy.SaveAsync(AppServices.Get<PosDbContext>(),
                new CardToBankOptions(enabled.IsChecked==true,bank.SelectedValue as Guid?),_user.UserId.Value,default);
            MessageBox.Show(this,enabled.IsChecked==true
                ?T("حُفظ: الشبكة تنتقل إلى البنك عند اعتماد كل إقفال قادم.","Saved: card money moves to the bank when each coming closing is approved.")
                :T("حُفظ: الشبكة تبقى في حسابها حتى تسجيل الإيداع.","Saved: card money stays in its account until the deposit is recorded."));
        });
    }

    /// <summary>
    /// Records payments to the owner from a cash or bank account and opens the owner's ledger
    /// statement.
    /// </summary>
    private void AddOwnerDraw()
    {
        Panel panel=Tab(T("تحويل إلى المالك","Owner drawings"));
        Hint(panel,T("مسحوبات من حقوق الملكية وليست مصروف تشغيل؛ لا تُخفض الربح. يحفظ سند دفع قابلًا للتتبع والعكس بالصلاحية.",
            "An equity drawing, not an operating expense. Does not reduce profit. Saves a traceable payment voucher reversible with permission."));
        var account=new ComboBox{DisplayMemberPath="DisplayName",SelectedValuePath="Id"};
        Field(panel,T("الحساب الذي يخرج منه المبلغ","Source account"),account);
        var date=new DatePicker{SelectedDate=RiyadhTime.Today};
        Field(panel,T("التاريخ","Date"),date);
        var amount=Amount("0");
        Field(panel,T("المبلغ","Amount"),amount);
        var notes=new TextBox{MaxLength=500};
        Field(panel,T("البيان","Description"),notes);
        var save=new Button{Content=T("مراجعة وحفظ التحويل إلى المالك","Review and save owner drawing"),
            HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(4,14,4,8)};
        panel.Children.Add(save);
        var statement=new Button{Content=T("كشف حساب المالك","Owner account statement"),
            HorizontalAlignment=HorizontalAlignment.Left,
            Visibility=_user.HasPermission("accounts.manage")?Visibility.Visible:Visibility.Collapsed};
        panel.Children.Add(statement);
        // The source list is limited to accounts of type Cash or Bank.
        _loaders.Add(()=>Run(save,async()=>{
            account.ItemsSource=(await AppServices.Get<IFinanceService>().GetAccountsAsync(false,default))
                .Where(a=>a.Type is AccountType.Cash or AccountType.Bank).ToArray();
        }));
        // The amount is parsed with the current culture. The confirmation defaults to No, and only
        // Yes saves.
        save.Click+=async (_,_)=>await Run(save,async()=>{
            if(account.SelectedItem is not AccountItem source||date.SelectedDate is not DateTime paidOn||
                !decimal.TryParse(amount.Text,out var value))
                throw new ArgumentException(T("أكمل الحساب والتاريخ والمبلغ.","Complete account, date and amount."));
            if(MessageBox.Show(this,$"{source.DisplayName}\n{value:N2}\n"+T("تأكيد خروج المبلغ للمالك؟","Confirm the payment to the owner?"),
                Title,MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)
                return;
            // The service returns the voucher number, which is used for the preview and for the
            // message if the preview fails.
            var number=await _service.OwnerDrawAsync(new OwnerDrawInput(source.Id,value,paidOn,notes.Text),_user.UserId.Value,default);
            // The form is cleared before the preview, so if the preview fails the saved payment
            // cannot be submitted again by pressing save with the same values.
            amount.Text="0";
            notes.Clear();
            // A preview failure is caught here, not in Run, so the message says the voucher was
            // saved instead of showing a general failure warning.
            try{await VoucherPrinter.ShowAsync(this,number);}
            catch(Exception ex){
                MessageBox.Show(this,T("تم حفظ السند ","Voucher saved: ")+number+
                    T(". تعذرت المعاينة فقط؛ لا تعِد تسجيل العملية. ",". Only preview failed; do not submit the payment again. ")+
                    UiLanguage.Pick(ex.Message));
            }
        });
        // Shows the statement for the account numbered "3103" in the account list. If none exists,
        // an error is raised. If more than one matches, SingleOrDefault throws.
        statement.Click+=async (_,_)=>await Run(statement,async()=>{
            var drawings=(await AppServices.Get<IFinanceService>().GetAccountsAsync(false,default))
                .SingleOrDefault(a=>a.Number=="3103");
            if(drawings is null)
                throw new InvalidOperationException(T("لا توجد مسحوبات مسجلة.","No drawings recorded."));
            var title=T("كشف حساب المالك","Owner account statement");
            var rows=await AppServices.Get<IDocumentService>().AccountStatementAsync(drawings.Id);
            // Opened as a modal window, so the button stays disabled until the ledger window is
            // closed.
            new LedgerWindow(title,rows,null){Owner=this}.ShowDialog();
        });
    }
}
