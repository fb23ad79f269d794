/*
 * Builds a search overlay inside a window's host grid and opens or closes it with a configurable
 * key gesture handled for every window. Each instance stores itself in its window's resources,
 * which is how later key presses find it. A window without one gets it created on first use from
 * the shared command list. Opening takes a snapshot of the commands. Each change to the text
 * filters that snapshot at once, then waits briefly before running a cancellable remote search
 * whose results are listed after the commands, grouped under headers. Choosing a row closes the
 * overlay, puts focus back where it was and runs the item.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace SELVOBEX.POS.Desktop;
internal sealed class CommandPalette
{
    private const string HostName="CommandPaletteHost";
    /// <summary>
    /// _commands is called once on each opening, and _openCommands holds that snapshot so typing
    /// never calls it again.
    /// </summary>
    private readonly Window _owner;private readonly Func<IReadOnlyList<PaletteItem>> _commands;
    private readonly Grid _layer;private readonly TextBox _search;private readonly TextBlock _placeholder;
    private readonly ListBox _list;private readonly TextBlock _status;
    /// <summary>
    /// Holds the source for the newest search only; each refresh cancels the previous one, so an
    /// older search that finishes late cannot overwrite newer results.
    /// </summary>
    private CancellationTokenSource? _searching;
    /// <summary>
    /// _shownCommands keeps the filtered commands so remote results can be added under them without
    /// matching again.
    /// </summary>
    private IInputElement?_returnFocus;private List<PaletteItem>_shownCommands=new();
    private IReadOnlyList<PaletteItem>_openCommands=Array.Empty<PaletteItem>();
    /// <summary>
    /// Shared by all windows: _homeCommands lets windows that were never installed get a palette,
    /// and _everywhere makes sure the class key handler is registered only once.
    /// </summary>
    private static Func<IReadOnlyList<PaletteItem>>? _homeCommands;private static bool _everywhere;
    internal const string ShortcutCode="App.CommandPalette";internal static KeyGesture?Gesture{get;private set;}=new(Key.K,ModifierKeys.Control);
    internal static CommandPalette?Current(Window owner)=>owner.Resources[HostName] as CommandPalette;
    internal static void Install(Window owner,Func<IReadOnlyList<PaletteItem>> commands)
    {
        // The early return keeps a window from getting a second overlay; the constructor registers
        // itself, so the new instance needs no variable.
        if(Current(owner)is not null)return;new CommandPalette(owner,commands);
        _homeCommands=commands;InstallEverywhere();LoadGestureAsync();
    }
    private static void InstallEverywhere()
    {
        if(_everywhere)return;_everywhere=true;
        // A class handler on Window sees PreviewKeyDown in every window, including windows opened
        // later. A gesture of null means the shortcut is disabled, and the key then passes
        // through.
        EventManager.RegisterClassHandler(typeof(Window),UIElement.PreviewKeyDownEvent,new KeyEventHandler((sender,e)=>
        {
            if(e.Handled||sender is not Window window||Gesture is null||!Gesture.Matches(null,e))return;
            if(Toggle(window))e.Handled=true;
        })
    );
    }
    internal static bool Toggle(Window window)
    {
        CommandPalette?palette=Current(window)??Attach(window);if(palette is null)return false;
        if(palette.IsOpen)palette.Close();else palette.Open();return true;
    }
    /// <summary>
    /// Windows are turned down if no user is signed in, if it is the login window, if it is smaller
    /// than 560×420 or if its content is not a UIElement; the shortcut then goes unhandled.
    /// </summary>
    private static CommandPalette?Attach(Window window)
    {
        if(_homeCommands is null
            ||AppServices.Get<Application.Abstractions.ICurrentUser>().UserId is null||window is LoginWindow
            ||window.ActualWidth<560||window.ActualHeight<420||window.Content is not UIElement)return null;
        return new CommandPalette(window,_homeCommands);
    }
    internal static event Action?GestureChanged;
    internal static string GestureText=>Gesture?.GetDisplayStringForCulture(System.Globalization.CultureInfo.InvariantCulture)??"";
    /// <summary>The key gestures that open the palette; empty when the shortcut is turned off.</summary>
    internal static IReadOnlyList<KeyGesture> Bindings=>Gesture is null?[]:[Gesture];
    /// <summary>Opens the palette over the active window, or the main window when none is active.</summary>
    internal static void ShowPalette(){var app=System.Windows.Application.Current;var owner=app?.Windows.OfType<Window>().FirstOrDefault(x=>x.IsActive)??app?.MainWindow;if(owner is not null)Open(owner);}
    /// <summary>
    /// If no setting exists, the gesture is left unchanged. A disabled setting sets null. A setting
    /// that cannot be parsed falls back to Ctrl+K. Any other failure is ignored, which keeps
    /// whatever gesture was there before.
    /// </summary>
    internal static async Task LoadGestureAsync()
    {
        try
        {
            var item=DeviceShortcuts.Apply(await AppServices.Get<Application.Settings.IShortcutService>().GetAllAsync()).FirstOrDefault(x=>x.ActionCode==ShortcutCode);
            if(item is null)return;
            KeyGesture?gesture=null;
            if(item.IsEnabled)
            {
                try{gesture=new KeyGestureConverter().ConvertFromInvariantString(item.Gesture)as KeyGesture;}
                catch(Exception ex)when(ex is not OutOfMemoryException){gesture=new(Key.K,ModifierKeys.Control);}
            }
            // Listeners are told even when the gesture becomes null, so anything that shows
            // GestureText can clear it.
            Gesture=gesture;GestureChanged?.Invoke();
        }
        catch(Exception clue)when(clue is not OutOfMemoryException){}
    }
    internal static void Open(Window owner,string? text=null){CommandPalette?palette=Current(owner)??Attach(owner);palette?.Open(text);}
    private CommandPalette(Window owner,Func<IReadOnlyList<PaletteItem>>commands)
    {
        _search=new TextBox{Name="CommandPaletteSearch",FontSize=16,BorderThickness=new Thickness(0),Background=Brushes.Transparent,VerticalContentAlignment=VerticalAlignment.Center,Padding=new Thickness(6,4,6,4)};
        _placeholder=new TextBlock{IsHitTestVisible=false,FontSize=15,Foreground=new SolidColorBrush(Color.FromRgb(138,149,146)),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(10,0,10,0)};
        _list=new ListBox{Name="CommandPaletteResults",BorderThickness=new Thickness(0),Background=Brushes.Transparent,HorizontalContentAlignment=HorizontalAlignment.Stretch};
        _status=new TextBlock{Name="CommandPaletteStatus",FontSize=12,Foreground=new SolidColorBrush(Color.FromRgb(91,103,100)),Margin=new Thickness(14,6,14,8)};
        _owner=owner;_commands=commands;
        Grid host=DetailDrawer.HostGrid(owner);
        Border scrim=new Border{Background=new SolidColorBrush(Color.FromArgb(102,16,24,32))};scrim.MouseLeftButtonDown+=(_,e)=>{Close();e.Handled=true;};
        Border panel=new Border{Name="CommandPalettePanel",Background=Brushes.White,CornerRadius=new CornerRadius(12),VerticalAlignment=VerticalAlignment.Top,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(16,70,16,16),BorderBrush=new SolidColorBrush(Color.FromRgb(184,192,188)),BorderThickness=new Thickness(1.5)};
        VisualIcon magnifier=new VisualIcon{Kind="search",Width=20,Height=20,Margin=new Thickness(14,0,6,0),VerticalAlignment=VerticalAlignment.Center};
        Border esc=new Border{Background=new SolidColorBrush(Color.FromRgb(240,243,241)),CornerRadius=new CornerRadius(4),Padding=new Thickness(6,2,6,2),Margin=new Thickness(6,0,12,0),VerticalAlignment=VerticalAlignment.Center,Child=new TextBlock{Text="Esc",FontSize=11,Foreground=new SolidColorBrush(Color.FromRgb(91,103,100))}};
        Grid field=new Grid{Children={_placeholder,_search}};
        DockPanel row=new DockPanel{Height=54};DockPanel.SetDock(magnifier,Dock.Left);row.Children.Add(magnifier);DockPanel.SetDock(esc,Dock.Right);row.Children.Add(esc);row.Children.Add(field);
        Border separator=new Border{Height=1,Background=new SolidColorBrush(Color.FromRgb(227,232,229))};
        ScrollViewer scroll=new ScrollViewer{Content=_list,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Name="CommandPaletteScroll"};ScrollViewer.SetCanContentScroll(_list,false);
        DockPanel inner=new DockPanel();DockPanel.SetDock(row,Dock.Top);inner.Children.Add(row);DockPanel.SetDock(separator,Dock.Top);inner.Children.Add(separator);
        DockPanel.SetDock(_status,Dock.Bottom);inner.Children.Add(_status);inner.Children.Add(scroll);
        panel.Child=inner;
        _layer=new Grid{Name="CommandPaletteLayer",Visibility=Visibility.Collapsed,Children={scrim,panel}};
        // The layer spans every row and column of the host grid, and z-index 950 puts it above the
        // rest of the content, so the scrim covers the whole window.
        Grid.SetRowSpan(_layer,Math.Max(1,host.RowDefinitions.Count));Grid.SetColumnSpan(_layer,Math.Max(1,host.ColumnDefinitions.Count));Panel.SetZIndex(_layer,950);
        #pragma warning disable WPF0060
        host.Children.Add(_layer);
    #pragma warning restore WPF0060
        // The panel keeps a 16 px margin on each side and is capped at 720 wide; for example, a
        // 600 px window gives 568. MaxHeight never goes below 240, so a 300 px tall window still
        // gets 240 rather than 180.
        void Size(){panel.Width=Math.Max(0,Math.Min(720,owner.ActualWidth-32));panel.MaxHeight=Math.Max(240,owner.ActualHeight-120);}
        owner.SizeChanged+=(_,_)=>Size();Size();
        _search.TextChanged+=(_,_)=>{_placeholder.Visibility=_search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;Refresh();};
        _search.PreviewKeyDown+=SearchKeys;
        _list.PreviewMouseLeftButtonUp+=(_,e)=>
        {
            // A click may land on a TextBlock or run deep inside a row, so the code walks up to
            // the ListBoxItem. Group headers have no PaletteItem tag, so clicking them does
            // nothing.
            var listItem=Ancestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if(listItem is null)return;PaletteItem?item=listItem.Tag as PaletteItem;if(item!=null)Run(item);
        };
        _list.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter&&_list.SelectedItem is ListBoxItem selected&&selected.Tag is PaletteItem item){Run(item);e.Handled=true;return;}if(e.Key==Key.Escape){Close();e.Handled=true;}};
        _layer.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape){Close();e.Handled=true;}};
        owner.Resources[HostName]=this;
    }
    internal bool IsOpen=>_layer.Visibility==Visibility.Visible;
    internal void Open(string?text=null)
    {
        // The focus target is saved only when the overlay is closed, so opening it again while
        // open keeps the element that had focus first.
        if(!IsOpen)_returnFocus=Keyboard.FocusedElement;
        DetailDrawer.Current(_owner)?.Close();
        _placeholder.Text=UiLanguage.T("ابحث عن صفحة أو إجراء، صنف أو باركود، عميل أو مورد، فاتورة أو حساب…","Search a page or action, item or barcode, customer or supplier, invoice or account…");
        _layer.Visibility=Visibility.Visible;
        try{_openCommands=_commands();}
        catch(Exception ex)when(ex is not OutOfMemoryException){App.Log(ex);_openCommands=Array.Empty<PaletteItem>();}
        // Setting the text fires TextChanged only when the text differs, so the explicit Refresh
        // below makes sure the new snapshot is shown either way.
        _search.Text=text??"";
        Refresh();
        // Focus is queued at Input priority so the layer that was just made visible can take
        // keyboard focus, and the caret goes to the end of any prefilled text.
        _owner.Dispatcher.BeginInvoke(()=>{_search.Focus();Keyboard.Focus(_search);_search.CaretIndex=_search.Text.Length;},System.Windows.Threading.DispatcherPriority.Input);
    }
    internal void Close()
    {
        // Cancelling here keeps a search still running from filling a hidden list.
        if(!IsOpen)return;_searching?.Cancel();_layer.Visibility=Visibility.Collapsed;
        if(_returnFocus is UIElement element&&element.IsVisible)element.Focus();
        _returnFocus=null;
    }
    private void Run(PaletteItem item)
    {
        // The palette closes before the item runs, so the action starts with focus already
        // returned to the window. A failure is logged and shown as a warning titled with the item.
        Close();
        try{item.Run();}
        catch(Exception ex)when(ex is not OutOfMemoryException){App.Log(ex);MessageBox.Show(_owner,UiLanguage.Pick(ex.Message),item.Title,MessageBoxButton.OK,MessageBoxImage.Warning);}
    }
    private void SearchKeys(object sender,KeyEventArgs e)
    {
        var rows=_list.Items.OfType<ListBoxItem>().Where(x=>x.Tag is PaletteItem).ToList();
        if((e.Key==Key.Down||e.Key==Key.Up)&&rows.Count>0)
        {
            // With nothing selected, IndexOf gives -1, so Down picks row 0 and Up stays at row 0.
            // The index is clamped at both ends and never wraps.
            int index=rows.IndexOf(_list.SelectedItem as ListBoxItem);
            index=e.Key==Key.Down?Math.Min(rows.Count-1,index+1):Math.Max(0,index-1);
            _list.SelectedItem=rows[index];rows[index].BringIntoView();e.Handled=true;
        }
        else if(e.Key==Key.Return)
        {
            // Enter with no selection runs the first real row. The key is marked handled even when
            // there are no rows.
            var selected=_list.SelectedItem as ListBoxItem??rows.FirstOrDefault();if(selected?.Tag is PaletteItem success)Run(success);e.Handled=true;
        }
    }
    private async void Refresh()
    {
        _searching?.Cancel();var cancel=new CancellationTokenSource();_searching=cancel;
        string text=_search.Text.Trim();
        // An empty query lists up to 14 commands; typed text lists up to 8 of the best matches.
        _shownCommands=Match(_openCommands,text).Take(text.Length==0?14:8).ToList();
        Show(_shownCommands,Array.Empty<PaletteItem>());
        // A remote search needs at least two characters or one digit; for example, "5" searches
        // and "a" does not.
        if(text.Length<2&&!(text.Length==1&&char.IsDigit(text[0]))){_status.Text=UiLanguage.T("↑ ↓ للتنقل • Enter للفتح • Esc للإغلاق","↑ ↓ to move • Enter to open • Esc to close");return;}
        _status.Text=UiLanguage.T("جارٍ البحث…","Searching…");
        try
        {
            // The 220 ms delay acts as a debounce: a keystroke in that time cancels this call
            // before any remote search starts.
            await Task.Delay(220,cancel.Token);
            var found=await PaletteSources.SearchAsync(_owner,text,cancel.Token);
            // The check after the await drops results when a newer refresh or Close has cancelled
            // this one.
            if(cancel.IsCancellationRequested)return;
            Show(_shownCommands,found);
            _status.Text=_shownCommands.Count+found.Count==0?UiLanguage.T("لا نتائج مطابقة.","No matching results."):UiLanguage.T("↑ ↓ للتنقل • Enter للفتح • Esc للإغلاق","↑ ↓ to move • Enter to open • Esc to close");
        }
        catch(OperationCanceledException){}
        catch(Exception ex)when(ex is not OutOfMemoryException){if(!cancel.IsCancellationRequested){App.Log(ex);_status.Text=UiLanguage.Pick(ex.Message);}}
    }
    private void Show(IReadOnlyList<PaletteItem>commands,IReadOnlyList<PaletteItem>found)
    {
        _list.Items.Clear();
        // Commands come before remote results, and GroupBy keeps the order in which each group
        // first appears, so headers follow that order.
        foreach(var group in commands.Concat(found).GroupBy(x=>x.Group))
        {
            _list.Items.Add(new ListBoxItem{Content=new TextBlock{Text=group.Key,FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(91,103,100))},IsEnabled=false,Focusable=false,Padding=new Thickness(14,8,14,2)});
            foreach(var item in group)_list.Items.Add(Row(item));
        }
        // The first selectable row is preselected so Enter works without using the arrow keys.
        _list.SelectedItem=_list.Items.OfType<ListBoxItem>().FirstOrDefault(x=>x.Tag is PaletteItem);
    }
    private static ListBoxItem Row(PaletteItem item)
    {
        TextBlock title=new TextBlock{Text=item.Title,FontSize=14,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis};
        StackPanel text=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Children={title}};
        if(!string.IsNullOrWhiteSpace(item.Detail))text.Children.Add(new TextBlock{Text=item.Detail,FontSize=12,Foreground=new SolidColorBrush(Color.FromRgb(91,103,100)),TextTrimming=TextTrimming.CharacterEllipsis});
        Border badge=new Border{Width=32,Height=32,CornerRadius=new CornerRadius(8),Background=new SolidColorBrush(Color.FromRgb(238,244,242)),Margin=new Thickness(0,0,10,0),Child=new VisualIcon{Kind=string.IsNullOrWhiteSpace(item.Icon)?"action":item.Icon,Width=17,Height=17}};
        DockPanel panel=new DockPanel{MinHeight=40};DockPanel.SetDock(badge,Dock.Left);panel.Children.Add(badge);panel.Children.Add(text);
        // Tag holds the item; the mouse, Enter and arrow handlers all read it from there.
        ListBoxItem row=new ListBoxItem{Content=panel,Tag=item,Padding=new Thickness(12,5,12,5),Cursor=Cursors.Hand};
        System.Windows.Automation.AutomationProperties.SetName(row,item.Title+(string.IsNullOrWhiteSpace(item.Detail)?"":" — "+item.Detail));
        return row;
    }
    /// <summary>
    /// Every word of the query must appear in the normalized title, keywords and detail. Ranking
    /// uses only the first word against the title. For "sa", "Sales report" ranks 0 (starts with
    /// it), "New sale" ranks 1 (a word starts with it), and a match found only in keywords ranks 2.
    /// OrderBy is stable, so equal ranks keep the input order.
    /// </summary>
    internal static IEnumerable<PaletteItem> Match(IEnumerable<PaletteItem> items,string text)
    {
        string[]words=Normalize(text).Split(' ',StringSplitOptions.RemoveEmptyEntries);
        if(words.Length==0)return items;
        return items.Select(x=>(x,name:Normalize(x.Title),haystack:Normalize($"{x.Title} {x.Keywords} {x.Detail}"))).Where(x=>words.All(w=>x.haystack.Contains(w,StringComparison.Ordinal))).OrderBy(x=>x.name.StartsWith(words[0],StringComparison.Ordinal)?0:x.name.Contains(" "+words[0],StringComparison.Ordinal)?1:2).Select(x=>x.x);
    }
    internal static string Normalize(string? value)
    {
        if(string.IsNullOrWhiteSpace(value))return "";
        // After FormD decomposition, nonspacing marks and the tatweel are dropped. Alef, teh
        // marbuta, alef maksura, hamza-carrier variants and Arabic-Indic digits are mapped to one
        // form, and everything else is lowercased, so "٥" matches "5". The result is composed
        // again with FormC.
        StringBuilder builder=new StringBuilder(value.Length);string form=value.Normalize(NormalizationForm.FormD);
        for(int i=0;i<form.Length;i++){char c=form[i];if(CharUnicodeInfo.GetUnicodeCategory(c)==UnicodeCategory.NonSpacingMark||c=='\u0640')continue;builder.Append(c switch{'آ'or'أ'or'إ'or'ٱ'=>'ا','ة'=>'ه','ى'=>'ي','ؤ'=>'و','ئ'=>'ي','٠'=>'0','١'=>'1','٢'=>'2','٣'=>'3','٤'=>'4','٥'=>'5','٦'=>'6','٧'=>'7','٨'=>'8','٩'=>'9',_=>char.ToLowerInvariant(c)});}
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
    /// <summary>
    /// Content elements such as a run inside a TextBlock are not Visuals, so the walk uses the
    /// logical parent for them and the visual parent otherwise.
    /// </summary>
    private static T?Ancestor<T>(DependencyObject? node)where T:DependencyObject
    {for(DependencyObject?cursor=node;cursor is not null;cursor=cursor is Visual?VisualTreeHelper.GetParent(cursor):LogicalTreeHelper.GetParent(cursor))if(cursor is T found)return found;return null;}
}
