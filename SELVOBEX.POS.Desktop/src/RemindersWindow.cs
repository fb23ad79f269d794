/*
 * Shows the signed-in user's reminders and notes in a grid and edits one at a time through the
 * form beside it. Reload fetches every item from the reminder service, ShowRows applies the chosen
 * filter and wraps each item in a Row, and selecting a row hands its item to Edit. Every async
 * command goes through Run, which lets only one action run at a time, disables the whole window
 * meanwhile and shows any exception message in the status line. Saving and completing reload the
 * list and then select the same item again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Reminders;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Identity;

namespace SELVOBEX.POS.Desktop;
internal sealed partial class RemindersWindow:Window{
 private readonly IReminderService _service;private readonly DataGrid _list;private readonly TextBox _title,_note,_time;private readonly CheckBox _scheduled;
 private readonly DatePicker _date;private readonly ComboBox _repeat,_filter;private readonly TextBlock _status;private readonly DockPanel _root;
 /// <summary>
 /// _selected is the item being edited, and its Revision is sent with every save, complete or
 /// delete. _busy is set only inside Run.
 /// </summary>
 private readonly Button _complete,_delete;private IReadOnlyList<ReminderItem>_items=[];private ReminderItem?_selected;private bool _busy;
 private sealed record Choice<T>(T Value,string Label);
 private sealed record Row(ReminderItem Item){public string Title=>Item.Title;public string Due=>Item.DueUtc is { } due?
 BusinessPeriod.Local(due).ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture):UiLanguage.T("ملاحظة بلا موعد","Note without reminder");
 /// <summary>
 /// The order of checks matters: a completed item is always Completed. For a null DueUtc, the
 /// lifted comparison DueUtc&lt;=UtcNow is false, so an item with no date falls through to Note.
 /// </summary>
 public string Repeat=>Item.DueUtc is null?"—":RepeatLabel(Item.Repeat);public string State=>Item.Completed?UiLanguage.T("مكتمل","Completed"):Item.DueUtc<=DateTime.UtcNow?UiLanguage.T("مستحق","Due"):Item.DueUtc is not null?UiLanguage.T("قادم","Upcoming"):UiLanguage.T("ملاحظة","Note");}
 private static string RepeatLabel(ReminderRepeat value)=>value switch{
  ReminderRepeat.Daily=>UiLanguage.T("يومي","Daily"),
  ReminderRepeat.Weekly=>UiLanguage.T("أسبوعي","Weekly"),
  ReminderRepeat.Monthly=>UiLanguage.T("شهري","Monthly"),
  _=>UiLanguage.T("مرة واحدة","Once")};
 private void Reset(){
  // The default time is one hour from now in business time. At 14:20 the time box shows 15:20, and
  // at 23:30 the date moves to the next day.
  var due=RiyadhTime.Now.AddHours(1);
  _selected=null; _list.SelectedItem=null; _title.Text=_note.Text=""; _scheduled.IsChecked=false; _date.SelectedDate=due.Date; _time.Text=due.ToString("HH:mm",CultureInfo.InvariantCulture);
  // With nothing selected, there is nothing to complete or delete, and the schedule inputs stay
  // off until the box is ticked.
  _repeat.SelectedValue=ReminderRepeat.None;_time.IsEnabled=_repeat.IsEnabled=_date.IsEnabled=_complete.IsEnabled=_delete.IsEnabled=false;}
 private async Task SaveAsync(){
  DateTime? due=default;
  if(_scheduled.IsChecked==true){
   // Replaces each Unicode digit with its ASCII digit by numeric value, so Arabic-Indic input for
   // 19:30 parses like "19:30". All other characters are left as they are.
   var time=new string(_time.Text.Select(c=>char.IsDigit(c)?(char)('0'+char.GetNumericValue(c)):c).ToArray());
   // The exception is caught by Run and shown in the status line, so nothing is saved.
   if(_date.SelectedDate is not {} date||!TimeSpan.TryParseExact(time,"hh\\:mm",CultureInfo.InvariantCulture,out var clock)||clock.TotalHours>=24)throw new ArgumentException(UiLanguage.T("اختر التاريخ واكتب الوقت بصيغة 19:30.","Choose a date and enter time as 19:30."));
   // The picked local date plus the time of day is turned into UTC before it is stored.
   due=BusinessPeriod.Utc(date.Date+clock);
  }
  // A null Id creates a new item. A repeat value is kept only for scheduled items, and anything
  // else is saved as Once.
  var saved=await _service.SaveAsync(new(_selected?.Id,_title.Text,_note.Text,due,_scheduled.IsChecked==true?_repeat.SelectedValue is ReminderRepeat repeat?repeat:ReminderRepeat.None:ReminderRepeat.None,_selected?.Revision));
  await Reload(saved.Id);}
 private async Task Reload(Guid? selected=null){_items=await _service.ListAsync();ShowRows();
  var row=_list.Items.OfType<Row>().FirstOrDefault(x=>x.Item.Id==selected);
  // If the item is hidden by the current filter or no longer exists, the form is cleared instead.
  if(row is null)Reset();else _list.SelectedItem=row;
 _status.Foreground=ThemeBrushes.Text; _status.Text=UiLanguage.T("التنبيهات خاصة بحسابك. تظهر علامة الجرس عند استحقاق الموعد أثناء تشغيل البرنامج.","Reminders are private to your account. The bell updates when due while the app is running.");}
 private void ShowRows(){
 var filter=_filter.SelectedValue as string;
 var now=DateTime.UtcNow;
 _list.ItemsSource=_items.Where(x=>filter switch{
  "due"=>!x.Completed&&x.DueUtc<=now,
  "upcoming"=>!x.Completed&&x.DueUtc>now,
  "notes"=>x.DueUtc is null&&!x.Completed,
  "done"=>x.Completed,
  _=>true}).Select(x=>new Row(x)).ToList();
 // Replacing ItemsSource removes the old selection, so the edit state is cleared to match.
 _selected=null;_complete.IsEnabled=_delete.IsEnabled=false;}
 private async Task Run(Func<Task>action){if(_busy)return;_busy=true;_root.IsEnabled=false;try{await action();}catch(Exception e){_status.Foreground=ThemeBrushes.Error;_status.Text=UiLanguage.Pick(e.Message);}finally{_busy=false;_root.IsEnabled=true;}}
 private static StackPanel Field(string label,Control control,WrapPanel fields){var panel=new StackPanel{Margin=new(8,0,0,0)};panel.Children.Add(new TextBlock{Text=label,FontSize=12});panel.Children.Add(control);fields.Children.Add(panel);return panel;}
 private void ToggleSchedule(object sender,RoutedEventArgs e)=>RefreshSchedule();
 /// <summary>
 /// Unticking the box forces repeat back to Once, so no repeat value is left on an unscheduled
 /// note.
 /// </summary>
 private void RefreshSchedule(){var enabled=_scheduled.IsChecked==true;_time.IsEnabled=_repeat.IsEnabled=_date.IsEnabled=enabled;if(_scheduled.IsChecked!=true)_repeat.SelectedValue=ReminderRepeat.None;}
 private void RepeatChanged(object sender,RoutedEventArgs e)=>RefreshSchedule();
 private Button Command(string name,string label,string icon,Func<Task>action,WrapPanel actions){var button=new Button{Name=name,Content=label,MinWidth=100};UiStyle.SetIcon(button,icon);actions.Children.Add(button);button.Click+=async(_,_)=>await Run(action);return button;}
 private Task Create(){Reset();return Task.CompletedTask;}
 private async void Complete(object sender,RoutedEventArgs e){if(_selected is {} item)await Run(async()=>{await _service.CompleteAsync(item.Id,item.Revision);await Reload(item.Id);});}
 /// <summary>
 /// Nothing happens unless the user confirms. The reload passes no id, so the form resets
 /// afterwards.
 /// </summary>
 private async void Delete(object sender,RoutedEventArgs e){if(_selected is not {} item||MessageBox.Show(this,UiLanguage.T("حذف التنبيه أو الملاحظة المحددة؟","Delete the selected reminder or note?"),Title,MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;await Run(async()=>{await _service.DeleteAsync(item.Id,item.Revision);await Reload();});}
 private Task Refresh()=>Reload(_selected?.Id);
 private void Close(object sender,RoutedEventArgs e)=>base.Close();
 private void FilterChanged(object sender,SelectionChangedEventArgs e){ShowRows();Reset();}
 private void SelectionChanged(object sender,SelectionChangedEventArgs e){if(_list.SelectedItem is Row row)Edit(row.Item);}
 /// <summary>
 /// Closing is refused while a command is still running.
 /// </summary>
 private void Closing(object sender,CancelEventArgs e){if(_busy)e.Cancel=true;}
 private async void refresh(object sender,RoutedEventArgs e){await Run(()=>Reload());}
}
