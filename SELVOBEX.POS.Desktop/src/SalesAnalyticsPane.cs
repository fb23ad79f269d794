/*
 * Builds a sales analytics screen. Filter controls feed RunAsync, which calls the analytics
 * service and fills a read-only grid plus a totals summary, and the same grid is then reused for
 * Excel export and the print preview. Every filter change calls Invalidate, which bumps a version
 * counter and clears the result. Each async path captures that version before awaiting and drops
 * its work if the version has changed since, so stale results never show or get exported. Cost,
 * profit and margin are shown only with the "reports.profit" permission, and export and print are
 * refused when the held result still carries that data for a user without it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Exports;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Settings;
using SelvobexTextBox = System.Windows.Controls.TextBox;
namespace SELVOBEX.POS.Desktop;
public sealed class SalesAnalyticsPane : UserControl
{
    /// <summary>
    /// Text describing the filters used for the current result, written by RunAsync and shown as
    /// the filter line in both export and print.
    /// </summary>
    private string _outputContext = "";
    /// <summary>
    /// Builds a sheet from what the grid shows: a header row, then one row per ViewRow with only
    /// the visible text columns, in their on-screen order. Each cell is read by reflection using
    /// the column's binding path, so ViewRow property names must match those paths. Quantity and
    /// Margin decimals become number cells, other decimals money cells, ints number cells and
    /// anything else text. A null Cost, Profit or Margin becomes empty text.
    /// </summary>
    internal ExcelWorkbook.Sheet OutputSheet()
    {
        if (!Authorized()) throw new UnauthorizedAccessException();
        var columns = _grid.Columns.OfType<DataGridTextColumn>().Where(x => x.Visibility == Visibility.Visible).OrderBy(x => x.DisplayIndex).ToArray();
        var rows = new List<IReadOnlyList<ExcelWorkbook.Cell>> { columns.Select(x => ExcelWorkbook.T(x.Header?.ToString() ?? "")).ToArray() };
        foreach (ViewRow row in _grid.Items.OfType<ViewRow>()) rows.Add(columns.Select(x =>
        {
            string field = ((Binding)x.Binding!).Path.Path;
            object? value = typeof(ViewRow).GetProperty(field)!.GetValue(row);
            return value is decimal d ? (field is "Quantity" or "Margin" ? ExcelWorkbook.N(d) : ExcelWorkbook.M(d))
                : value is int i ? ExcelWorkbook.N(i) : ExcelWorkbook.T(value?.ToString() ?? "");
        }).ToArray());
        // Column width is the on-screen width divided by 6, clamped to 14–35; for example 180 px
        // gives 30, 95 px gives about 15.8, and 60 px gives 10, which is raised to 14.
        return new(T("التحليلات", "Analytics"), rows, columns.Select(x => Math.Clamp(x.ActualWidth / 6, 14, 35)).ToArray());
    }
    /// <summary>
    /// async void because it is fired directly from a button click; every failure is caught and
    /// shown in the notice text rather than thrown.
    /// </summary>
    private async void Export()
    {
        if (!Authorized()) return;
        var dialog = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "SELVOBEX-analytics.xlsx" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Captured before the await so a filter change made while settings load cancels the write
        // instead of exporting a cleared or different result.
        int version = _version;
        try
        {
            var settings = AppServices.Get<IApplicationSettingsService>();
            var print = await ReceiptPrintOptions.LoadAsync(settings); if (version != _version || !Authorized()) return;
            // Writes two sheets: the grid data and a two-column information sheet with company,
            // filters, summary and notes. The last argument is true whenever the UI language is
            // not English.
            ExcelWorkbook.Write(dialog.FileName, [OutputSheet(), new(T("بيانات التقرير", "Report information"), [
                new[] { ExcelWorkbook.T(T("البند", "Field")), ExcelWorkbook.T(T("القيمة", "Value")) },
                new[] { ExcelWorkbook.T(T("المنشأة", "Company")), ExcelWorkbook.T(print.CompanyName) },
                new[] { ExcelWorkbook.T(T("الفلاتر", "Filters")), ExcelWorkbook.T(_outputContext) },
                new[] { ExcelWorkbook.T(T("المجاميع", "Totals")), ExcelWorkbook.T(_summary.Text) },
                new[] { ExcelWorkbook.T(T("ملاحظات", "Notes")), ExcelWorkbook.T(_notice.Text) }],
            [25, 110])], !UiLanguage.English);
        }
        catch (Exception ex) { _notice.Text = UiLanguage.Pick(ex.Message); }
    }
    private async void Print()
    {
        // Needs both "sales.print" and "sales.reprint", matching the combined permission set on
        // the print button in the constructor.
        var user = AppServices.Get<ICurrentUser>(); if (!Authorized() || !user.HasPermission("sales.print") || !user.HasPermission("sales.reprint")) return;
        int version = _version;
        try
        {
            var print = await ReceiptPrintOptions.LoadAsync(AppServices.Get<IApplicationSettingsService>()); if (version != _version || !Authorized()) return;
            DocumentOutput.Show(ReportTableOutput.Document(print.CompanyName, T("التقارير التحليلية", "Sales analytics"), _outputContext, OutputSheet(), _summary.Text, _notice.Text), "SELVOBEX analytics", Window.GetWindow(this), null, true);
        }
        catch (Exception ex) { _notice.Text = UiLanguage.Pick(ex.Message); }
    }
    private static string T(string ar,string en)=>UiLanguage.T(ar,en);
    /// <summary>
    /// Combo item whose Id is the selected value and whose Name is displayed; int ids are list
    /// positions, Guid ids are entity ids with Guid.Empty meaning "all".
    /// </summary>
    private sealed record Choice<T>(T Id,string Name);
    /// <summary>
    /// Grid row shape; property names are the binding paths used by Column, by the permission and
    /// visibility checks, and by OutputSheet's reflection.
    /// </summary>
    private sealed record ViewRow(string Name, string Code, string Barcode, string Employee, int Invoices, decimal Quantity,
        decimal Sales,decimal Discounts,decimal Returns,decimal Net,decimal Vat,decimal GrossTotal,decimal? Cost,decimal? Profit,decimal? Margin);
    private readonly DatePicker _from=new(), _to=new();
    private readonly ComboBox _group=new(), _sort=new(), _employee=new(), _attribution=new(), _category=new(), _product=new();
    private readonly SelvobexTextBox _search=new();
    private readonly DataGrid _grid=new(){AutoGenerateColumns=false,IsReadOnly=true};
    private readonly TextBlock _summary=new(){TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.Bold,Margin=new(6)};
    private readonly TextBlock _notice=new(){TextWrapping=TextWrapping.Wrap,Foreground=ThemeBrushes.Warning,Margin=new(6)};
    private readonly Button _run=new();
    private readonly OperationSourceSelector _source=new();
    private readonly CheckBox _compare=new(){Content=UiLanguage.T("مقارنة بالفترة السابقة المساوية","Compare previous equal period"),Margin=new(8)};
    private SalesAnalyticsResult? _result;
    /// <summary>
    /// _version is incremented by Invalidate and compared after each await; _busy stops overlapping
    /// runs; _loaded makes the Loaded setup run once even if the pane is loaded again.
    /// </summary>
    private bool _loaded,_busy;int _version;
    public SalesAnalyticsPane()
    {
        _grid.SetResourceReference(FontSizeProperty,"Ui.TableSize");
        // A private name scope lets RegisterName work inside this control.
        NameScope.SetNameScope(this,new NameScope());
        var host=new Grid();host.RowDefinitions.Add(new(){Height=GridLength.Auto});host.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});host.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var filters=new WrapPanel();
        filters.Children.Add(_source); _source.Changed=Invalidate;
        // Wraps a control in a labelled stack and registers it by name; date pickers always get
        // width 184, whatever width is passed.
        void Register(string ar,string en,FrameworkElement control,string name,double width=170){control.Name=name;RegisterName(name,control);control.Margin=new(2,3,2,5);var host=new StackPanel{Width=control is DatePicker?184:width,Margin=new(4)};host.Children.Add(new TextBlock{Text=T(ar,en)});host.Children.Add(control);filters.Children.Add(host);}
        // Item order matters: RunAsync casts the selected index straight to AnalyticsGroup,
        // AnalyticsSort and EmployeeAttribution, so these lists must stay in the same order as
        // those enums.
        Fill(_group,[("أرباح الموظفين","Employee profit"),("أرباح الأصناف","Product profit"),("صنف حسب الموظفين","Product by employee"),("الأقسام","Categories"),("يومي","Daily"),("أسبوعي","Weekly"),("شهري","Monthly")]);
        Fill(_sort,[("الأعلى ربحًا","Highest profit"),("الأقل ربحًا","Lowest profit"),("الأعلى مبيعات","Highest sales"),("الأقل مبيعات","Lowest sales"),("أكثر فواتير","Most invoices"),("الأكثر كمية","Most quantity"),("الأقل كمية","Least quantity")]);
        Fill(_attribution,[("موظف البيع","Sales employee"),("الكاشير المنفذ","Executing cashier")]);
        Register("التقرير","Report",_group,"AnalyticsGroup");Register("من","From",_from,"AnalyticsFrom",150);Register("إلى","To",_to,"AnalyticsTo",150);Register("الموظف","Employee",_employee,"AnalyticsEmployee");
        Register("الترتيب","Order",_sort,"AnalyticsSort");Register("نسبة المبيعات","Attribution",_attribution,"AnalyticsAttribution");Register("القسم","Category",_category,"AnalyticsCategory");Register("بحث اسم أو كود أو باركود","Name, code or barcode",_search,"AnalyticsSearch",220);Register("الصنف (اختياري)","Product (optional)",_product,"AnalyticsProduct",220);
        var find=new Button{Content=T("بحث الأصناف","Find products")};find.Click+=async(_,_)=>await FindProductsAsync();filters.Children.Add(find);
        _run.Content=T("عرض التقرير","Show report");_run.VerticalAlignment=VerticalAlignment.Bottom;_run.Height=44;
        _run.Click+=async(_,_)=>await RunAsync();filters.Children.Add(_run);
        filters.Children.Add(_compare); _compare.Checked+=(_,_)=>Invalidate(); _compare.Unchecked+=(_,_)=>Invalidate();
        void Column(string ar,string t,string property,double width)
        {
            var template=new FrameworkElementFactory(typeof(TextBlock));
            // The empty binding shows the header content. Font size is bound to the grid so
            // headers follow the "Ui.TableSize" resource.
            template.SetBinding(TextBlock.TextProperty,new Binding()); template.SetBinding(TextBlock.FontSizeProperty,new Binding("FontSize"){Source=_grid});
            template.SetValue(TextBlock.FontWeightProperty,FontWeights.Bold); template.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);
            // Text columns have no format, Invoices uses N0, Quantity shows up to six decimals
            // without padding, and every other numeric column uses N2.
            _grid.Columns.Add(new DataGridTextColumn{Header=T(ar,t),HeaderTemplate=new DataTemplate{VisualTree=template},Binding=new Binding(property){StringFormat=property is "Name" or "Code" or "Barcode" or "Employee"?null:property=="Invoices"?"N0":property=="Quantity"?"0.######":"N2"},Width=width});
        }
        var mainFilters=new WrapPanel();var advancedFilters=new WrapPanel();
        // Moves the run button and the hosts of report, from, to and search into the
        // always-visible row. Everything else, including source, find, compare and the remaining
        // filters, goes into the expander. This must run after all filters have been added.
        foreach(FrameworkElement child in filters.Children.Cast<FrameworkElement>().ToArray()){filters.Children.Remove(child);(child==_run||(child is Panel panel&&panel.Children.Cast<UIElement>().Any(x=>x==_group||x==_from||x==_to||x==_search))?mainFilters:advancedFilters).Children.Add(child);}
        var filterStack=new StackPanel();filterStack.Children.Add(mainFilters);var comparison=new Expander{Header=T("تفاصيل الفلترة والمقارنة","Detailed filters and comparison"),Content=advancedFilters,Margin=new(6)};filterStack.Children.Add(comparison);
        var filterScroll=new ScrollViewer{Content=filterStack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,MaxHeight=225};
        // The filter area takes 34% of the pane height, kept between 110 and 245; for example a
        // 600 px pane gives 204.
        host.Children.Add(filterScroll);SizeChanged+=(_,_)=>filterScroll.MaxHeight=Math.Clamp(ActualHeight*.34,110,245);
        Column("الاسم/الفترة","Name/period","Name",180);Column("كود الصنف","Item code","Code",95);Column("الباركود","Barcode","Barcode",120);Column("الموظف","Employee","Employee",150);Column("الفواتير","Invoices","Invoices",85);Column("الكمية","Quantity","Quantity",90);Column("المبيعات قبل الخصم","Sales before discount","Sales",125);Column("صافي الخصومات","Net discounts","Discounts",115);Column("المرتجعات شاملة الضريبة","Returns incl. VAT","Returns",140);Column("الصافي بدون الضريبة","Net ex. VAT","Net",130);Column("الضريبة","VAT","Vat",100);Column("الإجمالي شامل الضريبة","Total incl. VAT","GrossTotal",135);Column("التكلفة","Cost","Cost",110);Column("الربح بدون الضريبة","Profit ex. VAT","Profit",120);Column("هامش %","Margin %","Margin",90);
        var columnOrder=new ReportColumnOrder(_grid);
        // Tags the profit columns with "reports.profit" for UiAccess; RunAsync also sets their
        // visibility directly on each run.
        foreach(var column in _grid.Columns.OfType<DataGridTextColumn>().Where(x=>x.Binding is Binding { Path.Path: "Cost" or "Profit" or "Margin" })) UiAccess.SetPermission(column,"reports.profit");
        // Column order is stored per report type under "analytics." plus the AnalyticsGroup name.
        // A missing selection (index −1) is treated as the first group.
        void UseOrder()=>columnOrder.Use("analytics."+((AnalyticsGroup)Math.Max(0,_group.SelectedIndex)));_group.SelectionChanged+=(_,_)=>UseOrder();UseOrder();
        Grid.SetRow(_grid,1);host.Children.Add(_grid);RegisterName("AnalyticsResults",_grid); var output=new StackPanel();output.Children.Add(_summary);output.Children.Add(_notice);
        var actions=new WrapPanel();var excel=new Button { Content = T("تصدير Excel", "Export Excel") }; excel.Click += (_, _) => Export();
        actions.Children.Add(excel);var print=new Button { Content = T("معاينة وطباعة التقرير", "Preview and print") };
        UiAccess.SetPermission(print,"sales.print&sales.reprint");print.Click += (_, _) => Print();actions.Children.Add(print);
        output.Children.Add(actions);Grid.SetRow(output,2);
        // Children[^1] is the output ScrollViewer just added, placed in the bottom row.
        host.Children.Add(new ScrollViewer{Content=output,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=150});Grid.SetRow(host.Children[^1],2);
        Content=host;
        // Any change to a filter clears the shown result, so export and print can only use a
        // result that matches the visible filters.
        foreach(var box in new[]{_group,_sort,_employee,_attribution,_category,_product})box.SelectionChanged+=(_,_)=>Invalidate();
        _from.SelectedDateChanged+=(_,_)=>Invalidate();_to.SelectedDateChanged+=(_,_)=>Invalidate();_search.TextChanged+=(_,_)=>Invalidate();
        Loaded+=async(_,_)=>{if(_loaded)return;_loaded=true;
            try
            {
                // The default period is the last seven days including today (today − 6 to today).
                // Setting these dates also triggers Invalidate.
                var today = BusinessPeriod.Local(DateTime.UtcNow).Date;
                _from.SelectedDate = today.AddDays(-6); _to.SelectedDate = today;
                var employees=await AppServices.Get<IReportService>().GetEmployeesAsync();
                SetChoices(_employee,employees.Select(x=>new Choice<System.Guid>(x.Id,x.Name)).Prepend(new(Guid.Empty,T("كل الموظفين", "All employees"))));
                var categories=await AppServices.Get<ILookupService>().GetCategoriesAsync();
                SetChoices(_category,categories.Select(x=>new Choice<System.Guid>(x.Id,UiLanguage.Name(x.Name,x.NameEn))).Prepend(new(Guid.Empty,T("كل الأقسام", "All categories"))));
                await FindProductsAsync();
            }catch(Exception ex){_notice.Text=UiLanguage.Pick(ex.Message);}};
    }
    private static void Fill(ComboBox box,(string Ar,string En)[] values) { SetChoices(box, values.Select((x,i)=>new Choice<int>(i,T(x.Ar,x.En)))); }
    private static void SetChoices<T>(ComboBox box,IEnumerable<Choice<T>> values){box.DisplayMemberPath="Name";box.SelectedValuePath="Id";box.ItemsSource=values.ToList();box.SelectedIndex=0;}
    private void Invalidate(){_version++;_result=null;_grid.ItemsSource=null;_summary.Text=T("اختر الفلاتر ثم عرض التقرير.","Select filters then show report.");_notice.Text="";}
    private async Task FindProductsAsync()
    {
        // Loads at most the first 100 matches for the search text. Replacing the list resets the
        // product back to "All products", which invalidates the result.
        try{IReadOnlyList<ProductListItem>rows=await AppServices.Get<IProductService>().SearchAsync(_search.Text,1,100);
            SetChoices(_product,rows.Select(x=>new Choice<System.Guid>(x.Id,x.ProductNumber+" — "+UiLanguage.Name(x.NameAr,x.NameEn))).Prepend(new(Guid.Empty,T("كل الأصناف", "All products"))));
        }catch(Exception ex){_notice.Text=UiLanguage.Pick(ex.Message);}
    }
    /// <summary>
    /// Guid.Empty (the "all" entry) or a missing selection becomes null, meaning no filter on that
    /// field.
    /// </summary>
    private static Guid? Selected(ComboBox box)=>box.SelectedValue is Guid id && id!=Guid.Empty?id:null;
    internal async Task RunAsync()
    {
        // The version is captured before any await. If filters change while the service runs, the
        // result is discarded at the version check below; finally still re-enables the button.
        if(_busy)return;_busy=true;_run.IsEnabled=false;int version=_version;
        try
        {
            var user=AppServices.Get<ICurrentUser>();
            if(!user.HasPermission("reports.view"))throw new UnauthorizedAccessException(T("ليست لديك صلاحية التقارير.", "Reports permission required."));
            var sort=(AnalyticsSort)Math.Max(0,_sort.SelectedIndex);
            // Without profit permission, a profit-based sort falls back to highest sales, so the
            // ordering cannot reveal profit.
            if(!user.HasPermission("reports.profit")&& sort is AnalyticsSort.HighestProfit or AnalyticsSort.LowestProfit)sort=AnalyticsSort.HighestSales;
            // A missing date falls back to today. The group, sort and attribution indexes are cast
            // to enums, and Math.Max keeps an empty selection at 0.
            var result=await AppServices.Get<ISalesAnalyticsService>().RunAsync(new(
                _from.SelectedDate??RiyadhTime.Today,_to.SelectedDate??RiyadhTime.Today,(AnalyticsGroup)Math.Max(0,_group.SelectedIndex),
                sort,Selected(_employee),Selected(_product),Selected(_category),
                (EmployeeAttribution)Math.Max(0,_attribution.SelectedIndex),_search.Text,null,
                _compare.IsChecked==true,
                _source.Filter));
            // Profit data is removed before the version check and before storing, so _result never
            // holds it for a user without permission, which Authorized relies on.
            if(!user.HasPermission("reports.profit"))result=AnalyticsVisibility.WithoutProfit(result);
            if(version!=_version)return;
            _result=result;
            foreach(var column in _grid.Columns.OfType<DataGridTextColumn>().Where(x=>x.Binding is Binding { Path.Path: "Cost" or "Profit" or "Margin" }))
                column.Visibility=user.HasPermission("reports.profit")?Visibility.Visible:Visibility.Collapsed;
            var group=(AnalyticsGroup)Math.Max(0,_group.SelectedIndex);
            foreach(var column in _grid.Columns.OfType<DataGridTextColumn>()) {
                var b=column.Binding as Binding;var p=b?.Path;
                // Item code and barcode are shown only for product-based groupings; Employee only
                // for product-by-employee.
                if((p?.Path=="Code"||p?.Path=="Barcode")){column.Visibility=group is AnalyticsGroup.Products or AnalyticsGroup.ProductEmployees?Visibility.Visible:Visibility.Collapsed;}
                if(p?.Path=="Employee"){column.Visibility=group==AnalyticsGroup.ProductEmployees?Visibility.Visible:Visibility.Collapsed;}
            }
            // GrossTotal is derived here as net plus VAT, for example 100.00 net and 15.00 VAT
            // give 115.00.
            _grid.ItemsSource=result.Rows.Select(x=>new ViewRow(x.Name,x.ProductNumber ?? "",x.Barcode ?? "",x.Employee,x.Metrics.InvoiceCount,x.Metrics.Quantity,x.Metrics.SalesBeforeDiscount,x.Metrics.Discounts,x.Metrics.Returns,x.Metrics.NetSales,x.Metrics.Tax,x.Metrics.NetSales+x.Metrics.Tax,x.Metrics.Cost,x.Metrics.GrossProfit,x.Metrics.Margin)).ToList();
            // Built from the combo boxes' displayed text, so it records the filters in the current
            // UI language.
            _outputContext=$"{_from.SelectedDate:yyyy-MM-dd} — {_to.SelectedDate:yyyy-MM-dd} • {_group.Text} • {_employee.Text} • {_sort.Text} • {_attribution.Text} • {_category.Text} • {_product.Text} • {_source.Description}";
            if(!string.IsNullOrWhiteSpace(_search.Text))_outputContext+=" • "+_search.Text;
            var t=result.Totals;var gross=t.NetSales+t.Tax;
            _summary.Text=T($"الفواتير: {t.InvoiceCount} · الصافي بدون الضريبة: {t.NetSales:N2} · الضريبة: {t.Tax:N2} · الإجمالي شامل الضريبة: {gross:N2} · المرتجعات: {t.Returns:N2}",$"Invoices: {t.InvoiceCount} · Net ex. VAT: {t.NetSales:N2} · VAT: {t.Tax:N2} · Total incl. VAT: {gross:N2} · Returns: {t.Returns:N2}")
                +(user.HasPermission("reports.profit")?T(" · الربح بدون الضريبة: "," · Profit ex. VAT: ")+(t.GrossProfit?.ToString("N2")??T("غير متاح","Unavailable")):"");
            // Warnings replace any earlier notice; an empty list clears it.
            _notice.Text=string.Join("\n",result.Warnings.Select(UiLanguage.Pick));
            // Previous holds the totals of the earlier equal period and is added as a second
            // summary line.
            if(result.Previous is{} previous)
            {
                var previousGross=previous.NetSales+previous.Tax;
                _summary.Text += T($"\nالفترة السابقة — الصافي بدون الضريبة: {previous.NetSales:N2} · الضريبة: {previous.Tax:N2} · الإجمالي شامل الضريبة: {previousGross:N2}", $"\nPrevious period — net ex. VAT: {previous.NetSales:N2} · VAT: {previous.Tax:N2} · Total incl. VAT: {previousGross:N2}")
                    + (user.HasPermission("reports.profit")
                        ? T(" · الربح بدون الضريبة: ", " · Profit ex. VAT: ") + (previous.GrossProfit?.ToString("N2") ?? T("غير متاح", "Unavailable"))
                        : "");
            }
        }
        catch(Exception ex){_notice.Text=UiLanguage.Pick(ex.Message);}
        finally{_busy=false;_run.IsEnabled=true;}
    }
    /// <summary>
    /// True only when a result exists and the user has "reports.view". A user without
    /// "reports.profit" also needs a result whose total cost and every row's cost, profit and
    /// margin are null.
    /// </summary>
    private bool Authorized()=>_result is not null&&AppServices.Get<ICurrentUser>().HasPermission("reports.view")
        &&(AppServices.Get<ICurrentUser>().HasPermission("reports.profit")||(
            _result.Totals.Cost is null&&_result.Rows.All(x=>x.Metrics.Cost is null&&x.Metrics.GrossProfit is null&&x.Metrics.Margin is null)));
}
