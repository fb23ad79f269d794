/*
 * Collects serial numbers in one of two modes: free text with one serial per line when no choices
 * are given, or a checkbox per supplied choice plus a scan box that ticks the matching box on
 * Enter. Every text edit or toggle calls Update to refresh the running count. Confirm checks the
 * selection for duplicates after normalizing, checks the unassigned quantity against its limit,
 * and checks the total against the maximum, exact and empty rules. Only when every check passes
 * are Numbers and Unassigned set and the dialog closed with true; otherwise the failure message
 * shows in the error line.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Domain.Catalog;
namespace SELVOBEX.POS.Desktop;
internal sealed class SerialNumbersWindow : Window
{
    /// <summary>
    /// Set only by a successful confirm, so it stays 0 after a cancel.
    /// </summary>
    internal int Unassigned { get; private set; }
    /// <summary>
    /// Holds the serials exactly as typed or as checkbox tags, not normalized, and stays empty
    /// until a confirm succeeds.
    /// </summary>
    internal IReadOnlyList<string> Numbers { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// The maximum caps serials plus unassigned units together; exact, when set, requires that
    /// total precisely; allowEmpty permits a total of zero.
    /// </summary>
    internal SerialNumbersWindow(string title, int maximum, IReadOnlyList<string>? choices = null, IReadOnlyList<string>? selected = null, int maximumUnassigned = 0, int? exact = null, bool allowEmpty = false, int selectedUnassigned = 0)
    {
        // During visual checks a test work area replaces the real screen area, and the sizes below
        // are capped by whichever is used so the window fits small screens.
        var equipment=App.IsVisualCheck&&WindowBoundsPolicy.TestWorkArea is {} test?test:SystemParameters.WorkArea;
        Maximum=maximum;
        Choices=choices;
        Title=title;Width=Math.Min(540,equipment.Width);MinWidth=Math.Min(430,equipment.Width);MaxWidth=equipment.Width;SizeToContent=SizeToContent.Height;MaxHeight=Math.Min(650,equipment.Height);WindowStartupLocation=WindowStartupLocation.CenterOwner;FlowDirection=UiLanguage.English?System.Windows.FlowDirection.LeftToRight:System.Windows.FlowDirection.RightToLeft;
        Exact=exact;
        MaximumUnassigned=maximumUnassigned;
        AllowEmpty=allowEmpty;
        var platform=new DockPanel{Margin=new Thickness(18)};
        Content=platform;
        var release=new StackPanel();
        DockPanel.SetDock(release,Dock.Bottom);
        platform.Children.Add(release);
        count=new TextBlock{Margin=new Thickness(4,8,4,4)};
        release.Children.Add(count);
        // The starting value is clamped into 0..MaximumUnassigned, so selectedUnassigned 5 with a
        // limit of 3 shows 3. With a limit of 0 the box holds 0 and is never shown, so confirm
        // always reads 0.
        unassigned=new TextBox{Text=Math.Clamp(selectedUnassigned,0,MaximumUnassigned).ToString(),Width=100,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
        NumericTouchInput.Mark(unassigned,true);
        if(maximumUnassigned>0){release.Children.Add(new TextBlock{Text=UiLanguage.T("كمية دون رقم من الرصيد غير المسجل فقط","Quantity without serial, from unregistered stock only")});release.Children.Add(unassigned);}
        error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=ThemeBrushes.Error};
        release.Children.Add(error);
        var actions=new WrapPanel();
        release.Children.Add(actions);
        var ok=new Button{Content=UiLanguage.T("اعتماد الاختيار","Confirm selection")};
        var cancel=new Button{Content=UiLanguage.T("إلغاء","Cancel"),IsCancel=true};
        actions.Children.Add(ok);actions.Children.Add(cancel);
        var stack=new StackPanel();
        platform.Children.Add(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        stack.Children.Add(new TextBlock{Text=Choices is null?UiLanguage.T("رقم واحد لكل سطر. الإدخال لا يزيد كمية المخزون.","One serial per line. Registration does not add stock."):UiLanguage.T("اختر الأجهزة أو امسح أرقامها. الاختيار لا يحجز الجهاز حتى اعتماد البيع.","Select devices or scan serials. Selection does not reserve stock until checkout."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)});
        // In free-text mode this is a multi-line box prefilled with the selected serials; in
        // choice mode it is a single-line scan box that starts empty, because the ticks show the
        // selection.
        input=new TextBox{FlowDirection=System.Windows.FlowDirection.LeftToRight,AcceptsReturn=Choices is null,MinHeight=Choices is null?120:38,VerticalScrollBarVisibility=Choices is null?ScrollBarVisibility.Auto:ScrollBarVisibility.Hidden,Text=Choices is null?string.Join(Environment.NewLine,selected??Array.Empty<string>()):"" };
        stack.Children.Add(input);
        checks=new List<CheckBox>();
        if(Choices is not null)
        {
            foreach(var number in Choices)
            {
                var box=new CheckBox
                {
                    Content=number,
                    Tag=number,
                    IsChecked=selected?.Contains(number)==true,
                    FlowDirection=System.Windows.FlowDirection.LeftToRight,
                    MinHeight=44,
                    VerticalContentAlignment=VerticalAlignment.Center,
                    Margin=new Thickness(4,2,4,2)
                };
                box.Checked+=Toggled;
                box.Unchecked+=Toggled;
                checks.Add(box);
                stack.Children.Add(box);
            }
            // Enter is consumed so it cannot reach the default button. Lookup compares normalized
            // values, and both Normalize and SingleOrDefault can throw, the latter when two tags
            // normalize alike; any exception becomes the error text.
            input.KeyDown += (_,e)=>
            {
                if(e.Key!=System.Windows.Input.Key.Return)return;
                e.Handled=true;
                try
                {
                    var number=SerialNumber.Normalize(input.Text);
                    var item=checks.SingleOrDefault(x=>SerialNumber.Normalize((string?)x.Tag)==number);
                    if(item is null){error.Text=UiLanguage.T("الرقم غير متاح في القائمة","Serial is not available");return;}
                    item.IsChecked=true;input.Clear();error.Text="";Update();
                }catch(Exception exception){error.Text=UiLanguage.Pick(exception.Message);}
            };
        }
        // In choice mode the scan text does not change the count, but recounting on every change
        // keeps both modes on one path.
        input.TextChanged+=(_,_)=>Update();
        // Fills the count before the window first shows.
        Update();
        ok.Click+=(_,_)=>
        {
            try
            {
                var selectedValues=Selected();
                // Duplicates are judged after normalizing, so two entries that Normalize maps to
                // the same value are rejected, and a Normalize failure is reported through the
                // catch.
                var normalized=selectedValues.Select(SerialNumber.Normalize).ToArray();
                if(normalized.Distinct().Count()!=normalized.Length)throw new ArgumentException(UiLanguage.T("يوجد رقم مكرر","Duplicate serial"));
                if(!int.TryParse(unassigned.Text,out var blind)||blind<0||blind>MaximumUnassigned)throw new ArgumentException(UiLanguage.T("الكمية دون رقم تتجاوز الرصيد غير المسجل","Unassigned quantity exceeds available stock"));
                // The total is serials plus unassigned units. For example, with maximum 3, two
                // serials and one unit pass; zero and zero fail unless allowEmpty; and with exact
                // 2, a total of 3 fails.
                if(selectedValues.Count+blind>maximum||(selectedValues.Count+blind==0&&!allowEmpty)||Exact is not null&&selectedValues.Count+blind!=Exact)throw new ArgumentException(UiLanguage.T("عدد الأجهزة لا يطابق الكمية المطلوبة","Device count does not match the required quantity"));
                // Assigning DialogResult closes the modal dialog and makes ShowDialog return true.
                Numbers=selectedValues;Unassigned=blind;DialogResult=true;
            }catch(Exception exception){error.Text=UiLanguage.Pick(exception.Message);}
        };
        Loaded+=(_,_)=>input.Focus();
    }
    /// <summary>
    /// Free text is split on CR and LF, trimmed, and emptied of blanks, so "A1", a blank line and "
    /// B2 " yield A1 and B2. Choice mode returns ticked tags in list order.
    /// </summary>
    private IReadOnlyList<string> Selected()=>Choices is null?input.Text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray():[.. checks.Where(x=>x.IsChecked==true).Select(x=>(string)x.Tag!)];
    private void Update()
    {
        var selectedValues=Selected();
        // Shows "required" when an exact count is set and "maximum" otherwise; unassigned units
        // are not counted here.
        count.Text=UiLanguage.T("الأرقام: ","Serials: ")+selectedValues.Count+(Exact is null?UiLanguage.T(" / الحد الأقصى: "," / maximum: ")+Maximum:UiLanguage.T(" / المطلوب: "," / required: ")+Exact);
    }
    private void Toggled(object sender,RoutedEventArgs e)=>Update();
    private readonly int Maximum;private readonly IReadOnlyList<string>? Choices;private readonly int? Exact;private readonly int MaximumUnassigned;private readonly bool AllowEmpty;
    private readonly System.Windows.Controls.TextBox input;private readonly List<CheckBox> checks;private readonly TextBlock count;private readonly TextBlock error;
    private readonly TextBox unassigned;
}
