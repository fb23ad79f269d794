/*
 * The printer-routes dialog of one device and the editor of a single route. The window hosts a
 * PrinterRoutesPanel, loads it when shown and saves it with the signed-in user; it closes with
 * DialogResult true only after a successful save. RouteEditor edits every field of one
 * PrinterRoute (name, connection, queue or network address, paper, language, design, copies,
 * kitchen categories and ESC/POS options); Value builds the route from the inputs and throws
 * ArgumentException for an invalid entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// The window places a PrinterRoutesPanel in a scroll viewer above Save and Close buttons. Loaded
/// awaits the panel's LoadAsync, and Save passes the signed-in user's id to the panel's SaveAsync,
/// setting DialogResult true only when that returns without throwing. Every failure goes through
/// Fail into the panel's Status text block, so the window and each nested RouteEditor report on one
/// shared line. RouteEditor builds a two-column grid for one PrinterRoute, and Value turns the
/// inputs back into a route as a `with` copy. RefreshTemplates and UseTemplate keep the design list
/// in step with _currentTemplate.
/// </summary>
internal sealed class PrinterRoutesWindow : Window
{
    /// <summary>
    /// Owns loading, saving and change tracking; the window only forwards to it and reads its
    /// Status and HasChanges.
    /// </summary>
    private readonly PrinterRoutesPanel _panel;
    private readonly ICurrentUser _user;

    private static string T(string ar, string en) => UiLanguage.T(ar, en);

    internal PrinterRoutesWindow(IApplicationSettingsService settings, ICurrentUser user)
    {
        _user = user;
        // The settings service goes only to the panel; the window never reads or writes settings
        // itself.
        _panel = new PrinterRoutesPanel(settings);
        Title = T("طابعات هذا الجهاز", "This device's printers");
        Width = 900; Height = 720; MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(14) };
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var save = new Button { Content = T("حفظ", "Save"), IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 6, 0) };
        UiStyle.SetIcon(save, "save");
        // SaveAsync catches every exception and shows it with Fail, so nothing escapes this async
        // handler.
        save.Click += async (_, _) => await SaveAsync();
        // IsCancel lets Escape close the window, which still passes through the Closing check
        // below.
        var close = new Button { Content = T("إغلاق", "Close"), IsCancel = true, MinWidth = 90 };
        buttons.Children.Add(save);
        buttons.Children.Add(close);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Loaded += async (_, _) =>
        {
            // A load failure leaves the window open and shows the message instead of closing it.
            try { await _panel.LoadAsync(); }
            catch (System.Exception ex) { Fail(ex.Message); }
        };
        Closing += (_, e) =>
        {
            // Setting DialogResult to true after a save also raises Closing, so the
            // unsaved-changes prompt is skipped only then; answering No cancels the close and
            // keeps the edits.
            if (DialogResult != true && _panel.HasChanges &&
                MessageBox.Show(this, T("توجد تغييرات غير محفوظة. إغلاق دون حفظ؟", "There are unsaved changes. Close without saving?"), Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
    }

    /// <summary>
    /// Needs a signed-in user; the panel validates every route before writing them.
    /// </summary>
    private async Task SaveAsync()
    {
        // Without a user the panel is never asked to save, so nothing is written and the window
        // stays open.
        if (_user.UserId is not { } userId)
        {
            Fail(T("سجّل الدخول أولًا", "Sign in first"));
            return;
        }
        try
        {
            await _panel.SaveAsync(userId);
            // This is reached only when the panel's save did not throw; on a modal window, setting
            // DialogResult also closes it.
            DialogResult = true;
        }
        catch (System.Exception ex) { Fail(ex.Message); }
    }

    private void Fail(string message)
    {
        // The error brush is applied to the panel's shared status line, the same one route editors
        // are given.
        _panel.Status.Foreground = ThemeBrushes.Error;
        _panel.Status.Text = message;
    }

    /// <summary>
    /// Edits one route. Role, Layout and Id are kept from the route it was made with; the queue
    /// list and categories are shared with the panel, and messages go to the panel's status line.
    /// </summary>
    internal sealed class RouteEditor : StackPanel
    {
        /// <summary>
        /// Value builds its result from this route with `with`, so any property it does not set
        /// keeps the value the editor was created with.
        /// </summary>
        private readonly PrinterRoute _route;
        private readonly TextBlock _status;
        private readonly TextBox _name = new();
        private readonly CheckBox _enabled = new();
        private readonly ComboBox _connection = new();
        private readonly ComboBox _printer = new() { IsEditable = true };
        private readonly TextBox _address = new();
        private readonly TextBox _port = new();
        private readonly ComboBox _paper = new();
        private readonly ComboBox _language = new();
        /// <summary>
        /// Items are anonymous objects with Code and Label, so SelectedValue is the design code
        /// string and the list shows the label.
        /// </summary>
        private readonly ComboBox _template = new() { DisplayMemberPath = "Label", SelectedValuePath = "Code" };
        private readonly TextBox _copies = new();
        private readonly ComboBox _profile = new() { DisplayMemberPath = "Label", SelectedValuePath = "Code" };
        private readonly ComboBox _cut = new();
        private readonly CheckBox _drawer = new();
        private readonly ComboBox _drawerPin = new();
        /// <summary>
        /// Filled only for a kitchen route with categories; otherwise it stays empty and Value
        /// returns an empty category list.
        /// </summary>
        private readonly List<CheckBox> _categories = [];
        private readonly Grid _form = new();
        /// <summary>
        /// Holds the chosen design apart from the combo box, because replacing the combo's
        /// ItemsSource can clear its selection; the SelectionChanged handler ignores a null value,
        /// so the code survives a refresh.
        /// </summary>
        private string _currentTemplate;

        internal string Role => _route.Role;

        internal RouteEditor(PrinterRoute route, IReadOnlyList<string> queues, IReadOnlyList<LookupItem> categories, TextBlock status)
        {
            _route = route;
            _status = status;
            _currentTemplate = route.Template;
            Margin = new Thickness(0, 6, 0, 0);
            // The fixed first column holds captions; the second takes the remaining width for the
            // inputs.
            _form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            _form.ColumnDefinitions.Add(new ColumnDefinition());
            Children.Add(_form);

            _name.Text = route.Name;
            _enabled.Content = T("مفعلة", "Enabled");
            _enabled.IsChecked = route.Enabled;
            _connection.Items.Add(new ComboBoxItem { Content = T("طابعة Windows", "Windows printer"), Tag = "windows" });
            _connection.Items.Add(new ComboBoxItem { Content = T("شبكة (IP)", "Network (IP)"), Tag = "network" });
            // Any stored connection other than "network" is shown as a Windows printer and saved
            // back as "windows".
            _connection.SelectedIndex = route.Connection == "network" ? 1 : 0;
            foreach (var queue in queues) _printer.Items.Add(queue);
            // The box is editable, so a queue name not in the list is kept as typed and saved as
            // is.
            _printer.Text = route.Printer;
            _address.Text = route.Address;
            // Written in invariant culture so the invariant parse in Value reads it back
            // unchanged.
            _port.Text = route.Port.ToString(CultureInfo.InvariantCulture);
            foreach (var paper in new[] { "58mm", "80mm", "A4" }) _paper.Items.Add(paper);
            // A paper size not among the three offered falls back to 80mm, e.g. "A5" shows and
            // saves as "80mm".
            _paper.SelectedItem = _paper.Items.Contains(route.Paper) ? route.Paper : "80mm";
            _language.Items.Add(new ComboBoxItem { Content = T("عربي", "Arabic"), Tag = "ar" });
            _language.Items.Add(new ComboBoxItem { Content = T("إنجليزي", "English"), Tag = "en" });
            _language.Items.Add(new ComboBoxItem { Content = T("عربي وإنجليزي", "Arabic and English"), Tag = "both" });
            // Matching is by Tag; an unknown language code selects the first item, Arabic.
            _language.SelectedItem = _language.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == route.Language) ?? _language.Items[0];
            // Must run after _currentTemplate is set, since it adds that code to the list when no
            // offered design matches it.
            RefreshTemplates();
            _copies.Text = route.Copies.ToString(CultureInfo.InvariantCulture);
            _profile.ItemsSource = PrinterProfile.All.Select(x => new { Code = x.Id, Label = T(x.Ar, x.En) }).ToList();
            _profile.SelectedValue = PrinterProfile.Find(route.Profile).Id;
            foreach (var mode in PrinterProfile.CutModes) _cut.Items.Add(mode);
            // An unknown cut mode is shown as "DEFAULT" and saved that way unless the user picks
            // another.
            _cut.SelectedItem = PrinterProfile.CutModes.Contains(route.CutMode) ? route.CutMode : "DEFAULT";
            _drawer.Content = T("فتح درج النقود بعد البيع", "Open the cash drawer after a sale");
            _drawer.IsChecked = route.OpenDrawer;
            _drawerPin.Items.Add(0);
            _drawerPin.Items.Add(1);
            // Only pins 0 and 1 are offered; any stored pin other than 1, e.g. 2, becomes 0.
            _drawerPin.SelectedItem = route.DrawerPin == 1 ? 1 : 0;

            Row(T("الاسم", "Name"), _name);
            Row("", _enabled);
            Row(T("طريقة الاتصال", "Connection"), _connection);
            // Row returns the caption and the input, so Network can hide or show both halves of a
            // row together.
            var printerRow = Row(T("الطابعة", "Printer"), _printer);
            var addressRow = Row(T("عنوان IP", "IP address"), _address);
            var portRow = Row(T("المنفذ", "Port"), _port);
            Row(T("الورق", "Paper"), _paper);
            Row(T("لغة الطباعة", "Print language"), _language);
            Row(T("النموذج", "Design"), _template);
            Row(T("عدد النسخ", "Copies"), _copies);
            Row(T("نوع الطابعة", "Printer profile"), _profile);
            Row(T("القص", "Cut"), _cut);
            Row("", _drawer);
            Row(T("منفذ الدرج", "Drawer pin"), _drawerPin);
            // Only a kitchen route filters by category; an empty selection prints every category.
            if (route.Role == "kitchen" && categories.Count > 0)
            {
                var list = new WrapPanel();
                foreach (var category in categories)
                {
                    // The Tag carries the category Id as a Guid, which Value casts back when
                    // collecting the checked boxes.
                    var box = new CheckBox { Content = category.Name, Tag = category.Id, Margin = new Thickness(0, 0, 10, 4), IsChecked = route.Categories.Contains(category.Id) };
                    _categories.Add(box);
                    list.Children.Add(box);
                }
                Row(T("أقسام المطبخ", "Kitchen categories"), list);
            }
            // A Windows connection shows the printer row and hides address and port; a network
            // connection does the reverse.
            void Network()
            {
                var network = Connection == "network";
                printerRow.ForEach(x => x.Visibility = network ? Visibility.Collapsed : Visibility.Visible);
                addressRow.ForEach(x => x.Visibility = network ? Visibility.Visible : Visibility.Collapsed);
                portRow.ForEach(x => x.Visibility = network ? Visibility.Visible : Visibility.Collapsed);
            }
            _connection.SelectionChanged += (_, _) => Network();
            _template.SelectionChanged += (_, _) =>
            {
                if (_template.SelectedValue is string code) _currentTemplate = code;
            };
            // Runs once after the handlers are attached so the first display already matches the
            // stored connection.
            Network();
        }

        /// <summary>
        /// With nothing selected the connection counts as "windows", matching the default index
        /// chosen above.
        /// </summary>
        private string Connection => (_connection.SelectedItem as ComboBoxItem)?.Tag as string ?? "windows";

        /// <summary>
        /// Inside the settings panel the editor has no outer margin, so it lines up with the cards.
        /// </summary>
        internal void Embed() => Margin = new Thickness(0);

        /// <summary>
        /// Selects a design code offered by the template list; false when the code is unknown.
        /// </summary>
        internal bool UseTemplate(string code)
        {
            // An unknown code returns false and leaves both the selection and _currentTemplate
            // untouched.
            if (!ReceiptDesigns.TemplateChoices().Any(x => x.Code == code))
                return false;
            _currentTemplate = code;
            RefreshTemplates();
            return true;
        }

        /// <summary>
        /// Re-reads ready templates and saved designs; a code no longer offered stays listed under
        /// its raw name so the route keeps it until the user picks another.
        /// </summary>
        internal void RefreshTemplates()
        {
            var choices = ReceiptDesigns.TemplateChoices().Select(x => new { x.Code, x.Label }).ToList();
            if (!choices.Any(x => x.Code == _currentTemplate))
                choices.Add(new { Code = _currentTemplate, Label = _currentTemplate });
            // Setting ItemsSource can change the selection, so the code is captured first and
            // written back to the combo and the field afterwards; e.g. a deleted design "old"
            // stays listed with the label "old".
            var keep = _currentTemplate;
            _template.ItemsSource = choices;
            _template.SelectedValue = keep;
            _currentTemplate = keep;
        }

        /// <summary>
        /// Numbers must parse in both modes; with validate, an enabled route also needs its queue
        /// or its network address.
        /// </summary>
        internal PrinterRoute Value(bool validate)
        {
            // Copies must be 1 to 9, e.g. "0", "10" or "x" throw; both numbers are checked even
            // when validate is false.
            if (!int.TryParse(_copies.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var copies) || copies is < 1 or > 9)
                throw new System.ArgumentException(T("عدد النسخ من 1 إلى 9", "Copies must be 1 to 9"));
            // The port is checked for Windows routes too, so the hidden port box must still hold a
            // number from 1 to 65535.
            if (!int.TryParse(_port.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
                throw new System.ArgumentException(T("رقم المنفذ غير صالح", "Invalid port number"));
            var connection = Connection;
            var enabled = _enabled.IsChecked == true;
            // Only an enabled route under validation must name its target; a disabled route may
            // leave queue and address blank.
            if (validate && enabled)
            {
                if (connection == "network" && string.IsNullOrWhiteSpace(_address.Text))
                    throw new System.ArgumentException(T("اكتب عنوان الطابعة", "Enter the printer address"));
                if (connection != "network" && string.IsNullOrWhiteSpace(_printer.Text))
                    throw new System.ArgumentException(T("اختر الطابعة", "Choose the printer"));
            }
            return _route with
            {
                Name = _name.Text.Trim(),
                Enabled = enabled,
                Connection = connection,
                Printer = _printer.Text.Trim(),
                Address = _address.Text.Trim(),
                Port = port,
                Paper = _paper.SelectedItem as string ?? "80mm",
                Language = (_language.SelectedItem as ComboBoxItem)?.Tag as string ?? "ar",
                Template = _currentTemplate,
                Copies = copies,
                Categories = _categories.Where(x => x.IsChecked == true).Select(x => (System.Guid)x.Tag).ToList(),
                Profile = _profile.SelectedValue as string ?? "GENERIC",
                CutMode = _cut.SelectedItem as string ?? "DEFAULT",
                OpenDrawer = _drawer.IsChecked == true,
                DrawerPin = _drawerPin.SelectedItem is int pin ? pin : 0
            };
        }

        /// <summary>
        /// Appends an auto-height grid row, puts the caption in column 0 and the input in column 1,
        /// and replaces the input's margin.
        /// </summary>
        private List<FrameworkElement> Row(string label, FrameworkElement input)
        {
            var row = _form.RowDefinitions.Count;
            _form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
            input.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(caption, row);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            _form.Children.Add(caption);
            _form.Children.Add(input);
            return [caption, input];
        }
    }
}
