/*
 * Shows a modal grid editor for one product's add-on options, loading them through
 * IModifierService when the window opens and saving the whole list back when Save is clicked. Each
 * grid row is a mutable OptionRow copied from a ModifierOption, edited in place through column
 * bindings, and turned back into a ModifierOption only at save time. Add and Remove change just
 * the in-memory collection, so nothing is stored until Save succeeds. On a successful save,
 * DialogResult is set to true, which closes the window. Load and save errors are shown in the text
 * beside the buttons.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;

namespace SELVOBEX.POS.Desktop;

internal sealed class ModifierEditorWindow : Window
{
    /// <summary>
    /// Editable copy of a ModifierOption that the grid columns bind to by property name.
    /// </summary>
    private sealed class OptionRow
    {
        public Guid Id { get; set; } public string NameAr { get; set; } = ""; public string NameEn { get; set; } = "";
        public string GroupNameAr { get; set; } = ""; public string GroupNameEn { get; set; } = "";
        public decimal Price { get; set; } public int SortOrder { get; set; } public bool Required { get; set; }
        public bool SingleChoice { get; set; } public bool IsActive { get; set; } = true;
        /// <summary>
        /// Used by the Add button, so a new row starts with an empty Guid, empty names, zero price
        /// and IsActive true.
        /// </summary>
        public OptionRow() { }
        public OptionRow(ModifierOption x) { Id=x.Id; NameAr=x.NameAr; NameEn=x.NameEn; GroupNameAr=x.GroupNameAr; GroupNameEn=x.GroupNameEn; Price=x.Price; SortOrder=x.SortOrder; Required=x.Required; SingleChoice=x.SingleChoice; IsActive=x.IsActive; }
        /// <summary>
        /// The constructor takes SingleChoice and Required before Price, unlike the property order
        /// here, so keep this argument order in step with ModifierOption.
        /// </summary>
        public ModifierOption ToOption() => new(Id,NameAr,NameEn,GroupNameAr,GroupNameEn,SingleChoice,Required,Price,IsActive,SortOrder);
    }
    private readonly ObservableCollection<OptionRow> _rows=new();
    private readonly DataGrid _grid=new(){AutoGenerateColumns=false,CanUserAddRows=false,IsReadOnly=false};
    private readonly TextBlock _error=new(){TextWrapping=TextWrapping.Wrap};
    internal ModifierEditorWindow(Guid productId)
    {
        Title=UiLanguage.T("إضافات الصنف","Product options"); Width=1100; Height=600; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var root=new DockPanel{Margin=new Thickness(20)}; Content=root;
        var hint=new TextBlock{Text=UiLanguage.T("اجمع الخيارات المتعارضة (مع سكر","Group mutually exclusive choices and enable single choice."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(hint,Dock.Top);root.Children.Add(hint);
        var actions=new WrapPanel(); DockPanel.SetDock(actions,Dock.Bottom); root.Children.Add(actions);
        // Appends a blank row that is stored only when Save runs.
        var add=new Button{Content=UiLanguage.T("+ إضافة","Add")}; add.Click+=(_,_)=>_rows.Add(new()); actions.Children.Add(add);
        // Removes only the selected row, and only from the collection.
        var del=new Button{Content=UiLanguage.T("حذف","Remove")}; del.Click+=(_,_)=>{ if(_grid.SelectedItem is OptionRow r)_rows.Remove(r); }; actions.Children.Add(del);
        var save=new Button{Content=UiLanguage.T("حفظ","Save")}; actions.Children.Add(save); actions.Children.Add(_error);
        Col(UiLanguage.T("العربي","Arabic"),nameof(OptionRow.NameAr),150);Col("English",nameof(OptionRow.NameEn),150);
        Col("المجموعة",nameof(OptionRow.GroupNameAr),130);Col("Group EN",nameof(OptionRow.GroupNameEn),130);
        Col(UiLanguage.T("السعر","Price"),nameof(OptionRow.Price),80);Col("الترتيب",nameof(OptionRow.SortOrder),65);
        Bool(UiLanguage.T("واحد","Single"),nameof(OptionRow.SingleChoice));Bool(UiLanguage.T("إلزام","Required"),nameof(OptionRow.Required));Bool(UiLanguage.T("فعال","Active"),nameof(OptionRow.IsActive));
        _grid.ItemsSource=_rows;root.Children.Add(_grid);
        var service=AppServices.Get<IModifierService>();
        // Rows are filled once per load. A failed fetch leaves the grid empty and shows the
        // exception message.
        Loaded+=async(_,_)=>{try{foreach(var x in await service.GetAsync(productId)) _rows.Add(new OptionRow(x));}catch(Exception ex){_error.Text=ex.Message;}};
        // Committing the cell and then the row pushes any edit still open into its OptionRow, so
        // ToOption sees it. With no current user id, the method returns without saving and the
        // window stays open. The finally block turns Save back on in every case.
        save.Click+=async(_,_)=>{try{save.IsEnabled=false;_grid.CommitEdit(DataGridEditingUnit.Cell,true);_grid.CommitEdit(DataGridEditingUnit.Row,true);var user=AppServices.Get<ICurrentUser>().UserId; if(user is not {} userId) return; await service.SaveAsync(productId,_rows.Select(x=>x.ToOption()).ToList(),userId);DialogResult=true;}catch(Exception ex){_error.Text=ex.Message;}finally{save.IsEnabled=true;}};
    }
    /// <summary>
    /// PropertyChanged updates the row on each keystroke. Text that can't convert for the Price or
    /// SortOrder columns leaves the row's value unchanged.
    /// </summary>
    private void Col(string title,string prop,int width)=>_grid.Columns.Add(new DataGridTextColumn{Header=title,Binding=new System.Windows.Data.Binding(prop){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},Width=width});
    private void Bool(string title,string prop)=>_grid.Columns.Add(new DataGridCheckBoxColumn{Header=title,Binding=new System.Windows.Data.Binding(prop),Width=80});
}
