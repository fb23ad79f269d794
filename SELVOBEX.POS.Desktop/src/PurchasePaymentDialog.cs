/*
 * Collects how a posted purchase invoice is paid and returns it as a PurchasePaymentChoice. The
 * constructor builds the whole layout in code: five method toggle buttons, a part-payment panel,
 * an account picker, an optional request-note expander, and the confirm and cancel buttons. Every
 * method click goes through Select, which sets the shared _selected code, restyles the buttons,
 * then calls FillAccounts and Update in that order. Confirm validates against that state, and Done
 * stores Choice and closes the window only when it was opened through ShowModal.
 */
using System.Globalization;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

internal sealed class PurchasePaymentDialog:Window
{
    /// <summary>
    /// Full payments always send exactly this amount; a part payment must be strictly between zero
    /// and it.
    /// </summary>
    private readonly decimal _total;
    private readonly IReadOnlyList<AccountItem> _accounts;
    /// <summary>
    /// Keyed by the codes "Cash", "Card", "Transfer", "Credit" and "Part"; Select indexes it
    /// directly, so any other code throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string,ToggleButton> _methods=new();
    private readonly ComboBox _account=new() { DisplayMemberPath="Name",SelectedValuePath="Id",Name="PurchasePayAccount" };
    private readonly ComboBox _partMethod=new() { Name="PurchasePayPartMethod" };
    private readonly TextBox _paid=new() { Name="PurchasePayPaid" };
    private readonly TextBlock _rest=new() { FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,6,0,0) };
    private readonly TextBlock _error=new() { Foreground=ThemeBrushes.Error,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0) };
    private readonly StackPanel _accountField=new();
    private readonly StackPanel _partFields=new();
    private readonly Button _confirm=new() { Name="PurchasePayConfirm",IsDefault=true,MinWidth=140 };
    /// <summary>
    /// Current method code; PayingMethod maps any code other than the three paying ones and "Part"
    /// to Credit.
    /// </summary>
    private string _selected;

    private static string T(string ar,string en)=>UiLanguage.T(ar,en);

    internal PurchaseWindow.PurchasePaymentChoice Choice { get; private set; }

    /// <summary>
    /// Set only by ShowModal, so Done sets DialogResult only when the window is a real dialog; WPF
    /// throws if DialogResult is set on a window not shown with ShowDialog.
    /// </summary>
    bool _modal;
    internal bool? ShowModal() { _modal=true; return ShowDialog(); }

    internal PurchasePaymentDialog(
        decimal total,
        PartnerListItem supplier,
        IReadOnlyList<AccountItem> accounts,
        bool mayCredit,
        PaymentMethod? last,
        string requestNote)
    {
        _selected="Cash";
        _total=total;
        _accounts=accounts;
        Title=T("الدفع","Payment");
        Width=560;
        SizeToContent=SizeToContent.Height;
        ResizeMode=ResizeMode.NoResize;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        FlowDirection=UiLanguage.English?FlowDirection.LeftToRight:FlowDirection.RightToLeft;
        var root=new StackPanel { Margin=new Thickness(20) };
        Content=root;
        root.Children.Add(new TextBlock { Text=T("إجمالي فاتورة المشتريات","Purchase invoice total"),Opacity=.75 });
        root.Children.Add(new TextBlock { Name="PurchasePayTotal",Text=Money(total),Style=(Style)FindResource("Ui.Metric"),
            FontWeight=FontWeights.Bold,Foreground=(Brush)System.Windows.Application.Current.FindResource("PrimaryBrush"),Margin=new Thickness(0,0,0,4) });
        root.Children.Add(new TextBlock { Text=T("المورد: ","Supplier: ")+supplier.DisplayName,Margin=new Thickness(0,0,0,12),
            TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=supplier.DisplayName });
        // Null means credit is allowed; a missing permission is reported before the cash-supplier
        // case.
        string reason=!mayCredit?T("الآجل يتطلب صلاحية «الشراء بالآجل من الموردين».","Credit needs the «credit purchases» permission.")
            : supplier.IsSystemCash?T("المورد النقدي يُدفع له كامل المبلغ؛ اختر موردًا آخر للشراء بالآجل.","The cash supplier is paid in full; choose another supplier to buy on credit."):null;
        var methods=new UniformGrid { Columns=3,Margin=new Thickness(0,0,0,10) };
        root.Children.Add(methods);
        foreach(var (code,ar,en)in new[]
        {
            ("Cash",     "نقدي","Cash"),
            ("Card",     "شبكة","Card"),
            ("Transfer", "تحويل بنكي","Bank transfer"),
            ("Credit",   "آجل","Credit"),
            ("Part",     "جزء مدفوع والباقي آجل","Part paid, rest on credit")
        })
        {
            var button=new ToggleButton { Name="PurchasePay"+code,
                Content=new TextBlock { Text=T(ar,en),TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center },
                MinHeight=44,Margin=new Thickness(3),Padding=new Thickness(6,2,6,2) };
            // These three codes match PaymentMethod member names, which is what lets Enum.Parse
            // turn the code into the icon's method.
            if(code is "Cash" or "Card" or "Transfer")
            {
                var stack=new StackPanel { Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center };
                var label=(TextBlock)button.Content; button.Content=null;
                var icon=PaymentIcons.Icon(Enum.Parse<PaymentMethod>(code),30);
                icon.Margin=new Thickness(0,0,7,0);
                stack.Children.Add(icon);
                stack.Children.Add(label);
                button.Content=stack;
            }
            // Parsed as (Credit or Part) and reason set: both credit options are disabled
            // together, and ShowOnDisabled keeps the reason visible as a tooltip.
            if(code is "Credit" or "Part" && reason!=null)
            {
                button.IsEnabled=false;
                ToolTipService.SetShowOnDisabled(button,true);
                button.ToolTip=reason;
            }
            // Each lambda captures its own iteration's code, so every button selects its own
            // method.
            button.Click+=(_,_)=>Select(code);
            _methods[code]=button;
            methods.Children.Add(button);
        }
        _partFields.Children.Add(Label(T("يُدفع الجزء بـ","Part paid by")));
        foreach(var (value,ar,en)in new[]
        {
            (PaymentMethod.Cash,  "نقدي","Cash"),
            (PaymentMethod.Card,  "شبكة","Card"),
            (PaymentMethod.Transfer,"تحويل بنكي","Bank transfer")
        }) _partMethod.Items.Add(new ComboBoxItem { Content=T(ar,en),Tag=value });
        // The handler is attached after this default, so building the dialog does not trigger a
        // refill; later changes refill accounts because the part method decides the account type.
        _partMethod.SelectedIndex=0;
        _partMethod.SelectionChanged+=(_,_)=>{ FillAccounts(); Update(); };
        _partFields.Children.Add(_partMethod);
        _partFields.Children.Add(Label(T("المبلغ المدفوع الآن","Amount paid now")));
        NumericTouchInput.SetMode(_paid,"Decimal");
        _paid.TextChanged+=(_,_)=>Update();
        _partFields.Children.Add(_paid);
        _partFields.Children.Add(_rest);
        root.Children.Add(_partFields);
        _accountField.Children.Add(Label(T("من حساب","From account")));
        _accountField.Children.Add(_account);
        root.Children.Add(_accountField);
        if(requestNote!=null)
        {
            root.Children.Add(new Expander { Header=T("مقارنة الاستلام بطلب الشراء","Compare arrival with purchase request"),
                Margin=new Thickness(0,8,0,0),
                Content=new ScrollViewer { MaxHeight=140,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                    Content=new TextBlock { Name="PurchasePayRequestNote",Text=requestNote,TextWrapping=TextWrapping.Wrap } } });
        }
        root.Children.Add(_error);
        var actions=new StackPanel { Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,14,0,0) };
        root.Children.Add(actions);
        _confirm.Content=T("اعتماد الفاتورة","Post the invoice");
        _confirm.Background=(Brush)System.Windows.Application.Current.FindResource("PrimaryBrush");
        _confirm.Foreground=Brushes.White;
        _confirm.FontWeight=FontWeights.Bold;
        _confirm.Click+=(_,_)=>Confirm();
        actions.Children.Add(_confirm);
        // Only the confirm button is in the panel at this point, so this styles just it; cancel
        // gets its styling inline below.
        foreach(FrameworkElement element in actions.Children) { element.MinHeight=40;((Control)element).Padding=new Thickness(14,6,14,6);element.Margin=new Thickness(0); }
        var cancel=new Button { Content=T("إلغاء","Cancel"),IsCancel=true,MinWidth=100,MinHeight=40,Padding=new Thickness(14,6,14,6),Margin=new Thickness(8,0,0,0) };
        actions.Children.Add(cancel);
        // Starts from the last used method; Credit is preselected only when allowed, Part never,
        // and null or anything else falls back to Cash.
        string startWith=last switch { PaymentMethod.Card=>"Card",PaymentMethod.Transfer=>"Transfer",PaymentMethod.Credit when reason==null=>"Credit",_=>"Cash" };
        Select(startWith);
        // Focuses whichever method ended up selected, which may be Cash if the preferred one was
        // disabled.
        Loaded+=(_,_)=>_methods[_selected].Focus();
    }

    private static TextBlock Label(string text)=>new() { Text=text,Margin=new Thickness(0,6,0,3) };

    private static string Money(decimal value)=>value.ToString("N2")+" ⃁";

    /// <summary>
    /// For "Part" the method comes from the Tag stored on the chosen part combo item.
    /// </summary>
    private PaymentMethod PayingMethod=>_selected switch
    {
        "Cash"     =>PaymentMethod.Cash,
        "Card"     =>PaymentMethod.Card,
        "Transfer" =>PaymentMethod.Transfer,
        "Part"     =>(PaymentMethod)((ComboBoxItem)_partMethod.SelectedItem).Tag,
        _          =>PaymentMethod.Credit
    };

    internal void Select(string code)
    {
        // Disabled buttons are refused here too, so credit stays unreachable when reason is set,
        // even if called directly.
        if(!_methods[code].IsEnabled) return;
        // Must be set before FillAccounts, which reads _selected and PayingMethod.
        _selected=code;
        foreach((string other,ToggleButton button)in _methods)
        {
            button.IsChecked=other==code;
            button.Background=other==code?(Brush)FindResource("PrimaryBrush"):Brushes.White;
            button.Foreground=other==code?Brushes.White:(Brush)FindResource("TextBrush");
            button.BorderBrush=(Brush)FindResource("PrimaryBrush");
            button.FontWeight=other==code?FontWeights.Bold:FontWeights.Normal;
        }
        _partFields.Visibility=code=="Part"?Visibility.Visible:Visibility.Collapsed;
        FillAccounts();
        Update();
    }

    private void FillAccounts()
    {
        // Credit needs no paying account; the list is left as it was.
        if(_selected=="Credit") { _accountField.Visibility=Visibility.Collapsed;return; }
        // Transfer and any other method map to bank accounts.
        var type=PayingMethod switch { PaymentMethod.Cash=>AccountType.Cash,PaymentMethod.Card=>AccountType.Card,_=>AccountType.Bank };
        // The previous account Id is reapplied after filtering, so switching between methods of
        // the same account type keeps the choice; if it is not in the new list, the first account
        // is taken, and with none the index stays -1.
        object remembered=_account.SelectedValue;
        var wanted=_accounts.Where(x=>x.Type==type).ToArray();
        _account.ItemsSource=wanted;
        _account.SelectedValue=remembered;
        if(_account.SelectedIndex<0 && wanted.Length>0) _account.SelectedIndex=0;
        _accountField.Visibility=Visibility.Visible;
    }

    private void Update()
    {
        // Cleared on every run, so a stale Confirm error disappears as soon as the user edits.
        _error.Text="";
        if(_selected=="Part")
        {
            // Example: total 1000 and paid 400 shows a remaining 600.00; 0, 1000 or unparseable
            // text shows the hint instead.
            _rest.Text=TryPaid(out decimal paid)&&paid>0&&paid<_total
                ? T("الباقي للمورد (آجل): "+Money(_total-paid),"Remaining due to supplier (credit): "+Money(_total-paid))
                : T("أدخل مبلغًا أقل من "+Money(_total),"Enter an amount below "+Money(_total));
        }
        // Only a message: the block itself happens in Confirm, where no selection means
        // SelectedValue is not a Guid.
        if(_selected!="Credit" && _account.Items.Count==0)
            _error.Text=T("لا يوجد حساب متاح لهذه الطريقة.","No account is available for this method.");
    }

    /// <summary>
    /// The invariant culture is tried only when the current culture fails to parse the text.
    /// </summary>
    private bool TryPaid(out decimal paid)=>
        decimal.TryParse(_paid.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out paid)
        || decimal.TryParse(_paid.Text,NumberStyles.Number,CultureInfo.InvariantCulture,out paid);

    /// <summary>
    /// Takes optional paid text so it can be driven without typing; returns null and leaves the
    /// dialog open whenever validation fails.
    /// </summary>
    internal PurchaseWindow.PurchasePaymentChoice Confirm(string paidText=null)
    {
        // Setting the text already fires TextChanged and Update; the explicit call below also
        // covers the case with no new text.
        if(paidText!=null) _paid.Text=paidText;
        Update();
        // Credit carries no account and a zero paid amount.
        if(_selected=="Credit")
            return Done(new PurchaseWindow.PurchasePaymentChoice(PaymentMethod.Credit,null,0));
        Guid account;
        if(_account.SelectedValue is Guid chosen) account=chosen;
        else { _error.Text=T("اختر الحساب الذي يُدفع منه.","Choose the account it is paid from.");return null; }
        if(_selected!="Part")
            return Done(new PurchaseWindow.PurchasePaymentChoice(PayingMethod,account,_total));
        // Both bounds are strict: paying the full total through Part is refused and the user is
        // pointed to the plain method.
        if(!TryPaid(out decimal paid) || paid<=0 || paid>=_total)
        {
            _error.Text=T("المبلغ المدفوع يجب أن يكون أكبر من صفر وأقل من "+Money(_total)+"؛ للسداد الكامل اختر طريقة الدفع مباشرة.",
                "The paid amount must be above zero and below "+Money(_total)+"; for full payment choose the method itself.");
            _paid.Focus();
            return null;
        }
        // Rounded to two places away from zero, e.g. 12.345 becomes 12.35; the bounds above were
        // checked on the unrounded value.
        return Done(new PurchaseWindow.PurchasePaymentChoice(PayingMethod,account,decimal.Round(paid,2,MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// The single exit for every successful path, keeping Choice and the returned value the same.
    /// </summary>
    private PurchaseWindow.PurchasePaymentChoice Done(PurchaseWindow.PurchasePaymentChoice choice)
    {
        Choice=choice;
        if(_modal) DialogResult=true;
        return choice;
    }
}
