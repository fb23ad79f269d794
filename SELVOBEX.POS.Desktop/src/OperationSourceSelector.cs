/*
 * Shows branch and terminal pickers and turns the current picks into an OperationSourceFilter for
 * the host view. On first load it reads the current user's workstation directory and fills the
 * branch list behind an "all" entry. It keeps the terminal list and shows itself only when at
 * least one terminal exists. A read failure is shown as text. User picks raise Changed, while the
 * shared loading flag silences changes made by the code itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Desktop;

internal sealed class OperationSourceSelector : WrapPanel {
    private readonly ComboBox branches = new(){DisplayMemberPath="Name",SelectedValuePath="Id",MinWidth=155};
    private readonly ComboBox terminals = new(){DisplayMemberPath="Name",SelectedValuePath="Id",MinWidth=175};
    private bool loaded;private bool loading;private IReadOnlyList<TerminalOption> devices=[];
    internal Action? Changed;
    /// <summary>
    /// An unattributed pick wins and ignores any branch. When both boxes sit on their null-Id "all"
    /// entries, the result is null rather than an empty filter.
    /// </summary>
    internal OperationSourceFilter? Filter { get {
        var branch=(branches.SelectedItem as Choice)?.Id;var terminal=terminals.SelectedItem as Choice;
        if(terminal?.Unattributed==true)return new(null,null,true);
        if(!branch.HasValue&&!(terminal?.Id).HasValue)return null;
        return new(branch,terminal?.Id,false); } }
    internal string Description => string.Join(" • ",new[]{(branches.SelectedItem as Choice)?.Name,(terminals.SelectedItem as Choice)?.Name}.Where(x=>!string.IsNullOrWhiteSpace(x)));
    internal OperationSourceSelector(){
        Visibility=Visibility.Collapsed;
        void Field(string label,ComboBox box){var p=new StackPanel{Margin=new Thickness(4),MaxWidth=220};p.Children.Add(new TextBlock{Text=label});p.Children.Add(box);Children.Add(p);}
        Field(UiLanguage.T("الفرع","Branch"),branches);Field(UiLanguage.T("الكاشير / الجهاز","Cashier / terminal"),terminals);
        branches.ToolTip=UiLanguage.T("الفرع موقع يضم جهازًا أو أكثر؛ اختيار الجهاز يحدد كاشيرًا واحدًا. لا يتغير ارتباط السجلات باختيار الفلتر.","A branch is a location containing one or more devices; a device selects one cashier. Filters do not change saved record associations.");
        branches.SelectionChanged+=(_,_)=>{if(loading)return;FillTerminals();Changed?.Invoke();};
        // The branch resets to "All" under loading so the branch handler skips FillTerminals.
        // Rebuilding the list here would find no previous Id and drop the unattributed pick for
        // choices[0].
        terminals.SelectionChanged+=(_,_)=>{if(loading)return;if((terminals.SelectedItem as Choice)?.Unattributed==true){loading=true;branches.SelectedIndex=0;loading=false;}Changed?.Invoke();};
        // The loaded guard stops a second directory read when WPF raises Loaded again. With zero
        // terminals the panel stays collapsed.
        Loaded+=async(_,_)=>{if(loaded)return;loaded=true;loading=true;try{var value=await AppServices.Get<IWorkstationDirectory>().ReadAsync(AppServices.Get<ICurrentUser>().UserId!.Value);if(value.Terminals.Count==0)return;branches.ItemsSource=value.Branches.Select(x=>new Choice(x.Id,x.Name)).Prepend(new(null,UiLanguage.T("كل الفروع","All branches"))).ToArray();branches.SelectedIndex=0;devices=value.Terminals;FillTerminals();Visibility=Visibility.Visible;}catch(Exception ex){Children.Add(new TextBlock{Text=UiLanguage.Pick(ex.Message),TextWrapping=TextWrapping.Wrap,MaxWidth=340});Visibility=Visibility.Visible;}finally{loading=false;}};
    }
    private void FillTerminals(){
        // The caller's loading value is saved and restored, so a refill during the initial load
        // leaves the flag set.
        var previous=(terminals.SelectedItem as Choice)?.Id;var branch=(branches.SelectedItem as Choice)?.Id;var old=loading;loading=true;
        // With no branch chosen, each label also names its branch, as in "Till 2 · Companion /
        // North".
        try{var choices=devices.Where(t=>!branch.HasValue||t.BranchId==branch).Select(t=>new Choice(t.Id,t.Name+" · "+(t.IsPrimary?UiLanguage.T("رئيسي","Primary"):UiLanguage.T("مصاحب","Companion"))+(!branch.HasValue?" / "+t.BranchName:""))).Prepend(new(null,UiLanguage.T("كل الأجهزة","All devices"))).ToList();
        if(!branch.HasValue)choices.Add(new(null,UiLanguage.T("عمليات دون تحديد جهاز","Operations without device attribution"),true));
        // The previous terminal stays selected only if the new branch still lists it; otherwise
        // the "All devices" entry is selected.
        terminals.ItemsSource=choices;terminals.SelectedItem=choices.FirstOrDefault(v=>previous.HasValue&&v.Id==previous)??choices[0];}finally{loading=old;}
    }
    private sealed record Choice(Guid? Id,string Name,bool Unattributed=false);
}
