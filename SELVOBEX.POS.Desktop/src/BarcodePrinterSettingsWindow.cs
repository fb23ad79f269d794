/*
 * Builds, in code, a two-column dialog for editing a barcode label printer profile, with settings
 * in grouped sections on the left and a scaled sample label on the right. The constructor creates
 * the controls, fills them from the initial profile and only then attaches change handlers. Every
 * edit calls Refresh, which rebuilds a profile through Read and redraws the sample, or shows the
 * error text in the status line. Saving uses the same Read path, requires a printer, awaits the
 * supplied callback and closes with a true dialog result only after the callback succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Domain.Catalog;
namespace SELVOBEX.POS.Desktop;
public sealed class BarcodePrinterSettingsWindow:Window{
    /// <summary>
    /// The printer list is filled in the constructor from the names passed in, or from the local
    /// print server when none are given.
    /// </summary>
    private readonly ComboBox printer=new()
    {
        MinWidth=240
    };
    private readonly ComboBox template=new()
    {
        DisplayMemberPath="Name",
        SelectedValuePath="Id"
    };
    private readonly ComboBox size=new()
    {
        DisplayMemberPath="Name"
    };
    private readonly ComboBox align=new()
    {
        DisplayMemberPath="Name",
        SelectedValuePath="Id"
    };
    private readonly ComboBox pricePos=new()
    {
        DisplayMemberPath="Name",
        SelectedValuePath="Id"
    };
    private readonly ComboBox fontScale=new()
    {
        DisplayMemberPath="Name",
        SelectedValuePath="Id"
    };
    private readonly ComboBox borderStyle=new()
    {
        DisplayMemberPath="Name",
        SelectedValuePath="Id"
    };
    private readonly ComboBox expiryPos=new()
    {
        DisplayMemberPath="Name",
        SelectedValuePath="Id"
    };
    /// <summary>
    /// These boxes are parsed by Number, so their text must be numeric in the current or the
    /// invariant culture.
    /// </summary>
    private readonly TextBox width=new(),height=new(),gapX=new(),gapY=new(),
    store=new();
    private readonly CheckBox roll=new(),showStore=new(),showName=new(),showPrice=new(),showCode=new(),showBarcode=new();
    private readonly Border preview=new()
    {
        Background=System.Windows.Media.Brushes.White,Padding=new Thickness(18),Margin=new Thickness(8)
    };
    private readonly TextBlock status=new()
    {
        TextWrapping=TextWrapping.Wrap,Margin=new Thickness(8),Foreground=ThemeBrushes.Error
    };
    /// <summary>
    /// loading stays true until the constructor has set every initial value, so change events
    /// raised during setup do not run Read on half-filled controls.
    /// </summary>
    private readonly Func<BarcodePrinterProfile,Task> save;private bool loading=true;
    private static string T(string ar,string en)=>UiLanguage.T(ar,en);
    /// <summary>
    /// Set only after the save callback finishes without throwing, just before the dialog result is
    /// set.
    /// </summary>
    public BarcodePrinterProfile SavedProfile{get;private set;}
    public BarcodePrinterSettingsWindow(BarcodePrinterProfile initial,
string company,Func<BarcodePrinterProfile,Task> onSave,
System.Collections.Generic.IReadOnlyList<string>? printerNames=null)
    {
        // A window built without XAML has no name scope of its own, so one is attached before the
        // RegisterName calls below. The initial profile is validated before any control is built.
        NameScope.SetNameScope(this,new NameScope());initial.Validate();save=onSave;
        Title=T("إعداد وتخصيص طابعة الباركود","Barcode printer setup and customization");Width=980;Height=740;MinWidth=760;MinHeight=560;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // Right-to-left layout is used unless the interface language is English.
        FlowDirection=UiLanguage.English?FlowDirection.LeftToRight:FlowDirection.RightToLeft;
        DockPanel dock=new(){Margin=new Thickness(16)};Content=dock;
        StackPanel commands=new()
        {
            Orientation=Orientation.Horizontal,
            HorizontalAlignment=System.Windows.HorizontalAlignment.Left
        };
        DockPanel.SetDock(commands,Dock.Bottom);dock.Children.Add(commands);Button saveButton=new()
        {
            Content=T("حفظ الإعدادات والتصميم","Save settings and design"),
            MinWidth=150
        };RegisterName("SaveBarcodeSettingsButton",saveButton);UiStyle.SetIcon(saveButton,"save");
        Button cancel=new(){Content=T("إلغاء","Cancel")};cancel.Click+=(_,_)=>Close();
        // Adds a caption above the control and registers the control under the given name in this
        // window's name scope.
        void Field(System.Windows.Controls.Panel panel,string title,System.Windows.Controls.Control control,string name){
            panel.Children.Add(new TextBlock{Text=title,Margin=new Thickness(4,4,4,2)});
            control.Margin=new Thickness(4);panel.Children.Add(control);RegisterName(name,control);}
        commands.Children.Add(saveButton);commands.Children.Add(cancel);
        // The button stays disabled while the save runs, so a second click cannot start a second
        // save. Any exception from Read, the printer check or the callback is shown in the status
        // line and leaves the dialog open.
        saveButton.Click+=async(_,_)=>
        {
            saveButton.IsEnabled=false;
            try{
                var p=Read();
                if(string.IsNullOrWhiteSpace(p.Printer))throw new ArgumentException(
 T("اختر طابعة الباركود من القائمة.","Choose a barcode printer."));
                // SavedProfile and DialogResult are set only after the callback completes, so a
                // failed save changes neither of them.
                await save(p);SavedProfile=p;DialogResult=true;
            }catch(Exception x){status.Text=UiLanguage.Pick(x.Message);}
            finally{saveButton.IsEnabled=true;}
        };
        DockPanel.SetDock(status,Dock.Bottom);dock.Children.Add(status);
        Grid grid=new();
        // The settings column gets 1.15 parts of the width and the preview column gets 1 part.
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.15,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        dock.Children.Add(grid);StackPanel controls=new(){Margin=new Thickness(4)};
        grid.Children.Add(new ScrollViewer{Content=controls,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        // Each section is a GroupBox stacked in the scrolling settings column, and its inner panel
        // is returned so that fields can be added to it.
        StackPanel Section(string title){
            var panel=new StackPanel{Margin=new Thickness(10)};
            controls.Children.Add(new GroupBox{Header=title,Content=panel,Margin=new Thickness(0,0,0,10)});
            return panel;}
        StackPanel right=new();Grid.SetColumn(right,1);grid.Children.Add(right);
        right.Children.Add(new TextBlock{Text=T("معاينة التصميم والشكل المباشر","Live label preview"),FontSize=20,FontWeight=FontWeights.Bold,Margin=new Thickness(12)});
        right.Children.Add(preview);
        right.Children.Add(new TextBlock{Text=T("المعاينة تتحدث لحظيًا مع أي تغيير في الخط أو المحاذاة أو الإطار. يطبع الملصق بالمقاس الفعلي المحفوظ.","Preview updates live with any font, alignment, or border changes. Labels print at saved physical size."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(12),Foreground=System.Windows.Media.Brushes.DimGray});
        // 1) الطباعة والورق
        var media=Section(T("الطابعة والورق","Printer and media"));
        Field(media,T("طابعة الملصقات (تعريف Windows)","Label printer (Windows driver)"),printer,"BarcodePrinterBox");
        // A saved printer that is not in the installed list is put first, so it can still be
        // selected. When the saved name is empty, nothing is selected.
        var printers=printerNames?.ToList()??Printers();
        if(initial.Printer.Length>0&&!printers.Contains(initial.Printer))printers.Insert(0,initial.Printer);
        printer.ItemsSource=printers;printer.SelectedItem=initial.Printer;
        // The last entry, with width 0, is the custom size; its zero width is how the size handler
        // tells it apart from the fixed sizes.
        size.ItemsSource=new[]
 {new Media("50 × 25",50,25),new Media("30 × 20",30,20),new Media("40 × 25",40,25),
 new Media("50 × 30",50,30),new Media("60 × 30",60,30),new Media("60 × 40",60,40),
 new Media("70 × 40",70,40),new Media("80 × 50",80,50),new Media("100 × 50",100,50),new Media("100 × 100",100,100),
 new Media(T("مخصص (مم)","Custom (mm)"),0,0)};
        Field(media,T("مقاس الملصق","Label size"),size,"BarcodeSizeBox");
        // Index 10 is the custom entry. It is selected before the size handler exists, so the
        // width and height boxes keep the saved values and stay editable.
        size.SelectedIndex=10;
        // The two-column grid places the four dimension boxes as two rows of two.
        var dims=new TwoColumnGrid();media.Children.Add(dims);
        void Compact(string title,TextBox box,string name){
            var p=new StackPanel();p.Children.Add(new TextBlock{Text=title,Margin=new Thickness(4)});
            p.Children.Add(box);box.Margin=new Thickness(4);box.FlowDirection=System.Windows.FlowDirection.LeftToRight;
            NumericTouchInput.SetMode(box,"Decimal");dims.Children.Add(p);RegisterName(name,box);
        }
        Compact(T("العرض مم","Width mm"),width,"BarcodeWidthBox");
        Compact(T("الارتفاع مم","Height mm"),height,"BarcodeHeightBox");
        Compact(T("فاصل أفقي مم","Horizontal gap mm"),gapX,"BarcodeGapXBox");
        Compact(T("فاصل رأسي مم","Vertical gap mm"),gapY,"BarcodeGapYBox");
        roll.Content=T("رول: ملصق واحد لكل صفحة (إلغاءه لورق ملصقات متعدد)","Roll: one label per page (uncheck for multi-label sheets)");
        roll.Margin=new Thickness(4,8,4,4);media.Children.Add(roll);RegisterName("BarcodeRollCheck",roll);
        // 2) التصميم والمحتوى
        var design=Section(T("التصميم ومحتوى الملصق","Design and label fields"));
        // Each template id is paired with its display name from the label renderer; SelectedValue
        // holds the id.
        template.ItemsSource=BarcodePrinterProfile.Templates.Select(x=>new Choice(x,BarcodeLabelRenderer.TemplateName(x))).ToList();
        Field(design,T("نموذج الملصق","Label template"),template,"BarcodeTemplateBox");
        align.ItemsSource=new[]{new Choice("Center",T("توسيط في المنتصف","Center")),new Choice("Right",T("محاذاة لليمين","Right")),new Choice("Left",T("محاذاة لليسار","Left"))};
        Field(design,T("محاذاة النصوص","Text alignment"),align,"BarcodeAlignmentBox");
        pricePos.ItemsSource=new[]
 {new Choice("Bottom",T("في الأسفل (تحت الباركود)","Bottom (below barcode)")),
 new Choice("Top",T("في الأعلى (أول الملصق)","Top (header)")),
 new Choice("Inline",T("بجانب اسم المحل (سطر واحد)","Inline with store"))};
        Field(design,T("موضع السعر","Price position"),pricePos,"BarcodePricePosBox");
        expiryPos.ItemsSource=new[]
 {new Choice("Code",T("بجانب كود الصنف","Beside the item code")),
 new Choice("Top",T("في الأعلى (أول الملصق)","Top (header)")),
 new Choice("Bottom",T("في الأسفل (آخر الملصق)","Bottom"))};
        Field(design,T("موضع تاريخ الصلاحية (يُكتب من شاشة طباعة الباركود)","Expiry date position (entered in barcode printing)"),expiryPos,"BarcodeExpiryPosBox");
        fontScale.ItemsSource=new[]
 {new Choice("100",T("عادي 100%","Normal 100%")),new Choice("115",T("كبير 115%","Large 115%")),
 new Choice("130",T("كبير جدًا 130%","Extra large 130%")),new Choice("85",T("ناعم / مدمج 85%","Compact 85%")),new Choice("75",T("صغير 75%","Small 75%"))};
        Field(design,T("حجم الخط","Font scale"),fontScale,"BarcodeFontScaleBox");
        borderStyle.ItemsSource=new[]
 {new Choice("Single",T("إطار عادي","Single border")),new Choice("None",T("بدون إطار","No border")),
 new Choice("Bold",T("إطار عريض وبارز","Bold border")),new Choice("Rounded",T("إطار دائري الزوايا","Rounded border"))};
        Field(design,T("شكل وحدود الإطار","Border style"),borderStyle,"BarcodeBorderBox");
        Field(design,T("اسم المحل على الملصق","Store name on label"),store,"BarcodeStoreBox");store.MaxLength=200;
        // Each check box gets its caption, margin and registered name, and redraws the preview
        // whether it is checked or unchecked.
        foreach(var(box,ar,en,name)in new(CheckBox,string,string,string)[]
{(showStore,"اسم المحل","Store name","ShowStoreCheck"),(showName,"اسم الصنف","Product name","ShowNameCheck"),
 (showPrice,"السعر","Price","ShowPriceCheck"),(showCode,"كود الصنف","Product code","ShowCodeCheck"),
 (showBarcode,"رقم الباركود","Barcode number","ShowBarcodeNumberCheck")})
        {box.Content=T(ar,en);box.Margin=new Thickness(4,6,4,6);design.Children.Add(box);RegisterName(name,box);box.Checked+=(_,_)=>Refresh();box.Unchecked+=(_,_)=>Refresh();}
        // Numbers are written with the invariant culture; Number accepts that form even when the
        // current culture parses it differently.
        width.Text=initial.WidthMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        height.Text=initial.HeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        gapX.Text=initial.HorizontalGapMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        gapY.Text=initial.VerticalGapMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        roll.IsChecked=initial.Roll;template.SelectedValue=initial.Template;
        // An empty saved store name falls back to the company name passed in.
        store.Text=initial.StoreName.Length>0?initial.StoreName:company;
        showStore.IsChecked=initial.ShowStore;showName.IsChecked=initial.ShowName;showPrice.IsChecked=initial.ShowPrice;showCode.IsChecked=initial.ShowCode;showBarcode.IsChecked=initial.ShowBarcodeNumber;
        align.SelectedValue=initial.Alignment;pricePos.SelectedValue=initial.PricePosition;
        // The Choice ids are strings, so the integer scale is turned into text to match them. A
        // value not in the list leaves the combo empty, and Read then uses 100.
        fontScale.SelectedValue=initial.FontScale.ToString();borderStyle.SelectedValue=initial.BorderStyle;expiryPos.SelectedValue=initial.ExpiryPosition;
        // These handlers are attached only after the initial values are set, so filling the boxes
        // above does not trigger redraws.
        foreach(var box in new[]{width,height,gapX,gapY,store})box.TextChanged+=(_,_)=>Refresh();
        foreach(var combo in new[]{template,align,pricePos,fontScale,borderStyle,expiryPos})combo.SelectionChanged+=(_,_)=>Refresh();
        // A fixed size writes its millimetres into the width and height boxes and makes them
        // read-only; the custom entry makes them editable. Writing the boxes fires their own
        // redraws before the final Refresh here.
        size.SelectionChanged+=(_,_)=>{if(size.SelectedItem is Media m&&m.Width>0){width.Text=m.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);height.Text=m.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);}
 bool mm=size.SelectedItem is Media m2&&m2.Width==0;width.IsReadOnly=height.IsReadOnly=!mm;Refresh();};
        // The first preview is drawn once all values are in place.
        loading=false;Refresh();
    }
    private static List<string> Printers(){
        // Queue names are made distinct and sorted. If the print system throws, an empty list is
        // returned, and saving is then refused until a printer name is chosen.
        try{using var server=new System.Printing.LocalPrintServer();
            return server.GetPrintQueues().Select(x=>x.FullName).Distinct().Order().ToList();}
        catch(System.Printing.PrintSystemException){return[];}}
    /// <summary>
    /// Parsing is tried with the current culture first, then with the invariant culture. Text that
    /// fails both, for example "abc" or an empty box, raises an ArgumentException whose message
    /// reaches the status line.
    /// </summary>
    private static double Number(TextBox box)
    {if(double.TryParse(box.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out var v)||double.TryParse(box.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out v))return v;
     throw new ArgumentException(T("أدخل مقاسات صحيحة بالأرقام.","Enter valid numeric dimensions."));}
    private BarcodePrinterProfile Read()
    {
        // A missing or non-numeric scale selection falls back to 100.
        int font=int.TryParse(fontScale.SelectedValue as string,out var parsedFont)?parsedFont:100;
        // Empty combo selections fall back to fixed defaults, and the store name is trimmed.
        var p=new BarcodePrinterProfile(printer.SelectedItem as string??"",Number(width),
            Number(height),Number(gapX),Number(gapY),roll.IsChecked==true,
            showStore.IsChecked==true,showName.IsChecked==true,showPrice.IsChecked==true,
            showCode.IsChecked==true,showBarcode.IsChecked==true,
            template.SelectedValue as string??"CLASSIC",
            store.Text.Trim(),font,
            align.SelectedValue as string??"Center",
            pricePos.SelectedValue as string??"Bottom",
            borderStyle.SelectedValue as string??"Single",
            expiryPos.SelectedValue as string??"Code");
        // Validation runs on every read, so both the preview and the save reject the same
        // profiles.
        p.Validate();return p;
    }
    private void Refresh()
    {
        // Skipped during construction; see the loading field.
        if(loading)return;
        try
        {
            var profile=Read();
            // Millimetres are converted to device-independent pixels at 96 per inch: a 50 mm label
            // is 50 × 96 / 25.4 ≈ 189 units wide. The Viewbox then scales the rendered label
            // uniformly to a height of 240.
            preview.Child=new Viewbox
 {Child=BarcodeLabelRenderer.Create("100001","1001",T("منتج تجريبي","Sample product"),12.5m,profile.StoreName,profile,
 profile.WidthMm*96d/25.4,profile.HeightMm*96d/25.4,"31/12/2026"),
 Stretch=System.Windows.Media.Stretch.Uniform,Height=240};
            // A successful redraw clears any earlier error.
            status.Text="";
        }
        catch(Exception x){preview.Child=null;status.Text=UiLanguage.Pick(x.Message);}
    }
    /// <summary>
    /// Id is the value stored in the profile and Name is the text shown in the combo.
    /// </summary>
    private sealed record Choice(string Id,string Name);
    /// <summary>
    /// Width and Height are in millimetres; zero marks the custom entry.
    /// </summary>
    private sealed record Media(string Name,double Width,double Height);
    private sealed class TwoColumnGrid : System.Windows.Controls.Primitives.UniformGrid
    {
        /// <summary>
        /// Fixes the grid at two columns.
        /// </summary>
        public TwoColumnGrid(){Columns=2;}
    }
}
