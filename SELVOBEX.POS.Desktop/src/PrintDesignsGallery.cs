/*
 * Builds a settings gallery that renders each receipt template as a thumbnail card and lets the
 * user preview, assign, edit, copy or send it, plus three boxes that pick purchase and return
 * document designs. LoadAsync is the entry point: it refreshes the shared ReceiptDesigns list,
 * fills the document boxes from it, then renders the cards. The invoice choice lives in the
 * PrinterRoutesPanel, and the gallery only reads it to highlight a card and re-highlights whenever
 * that panel raises Changed. Edits, copies and editor saves notify the printer panel through
 * DesignsSaved and then rerun LoadAsync so every list shows the new designs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Visual gallery of the receipt templates: each card holds the rendered form, and A4 ones are
/// marked as such. Clicking a card previews it; «For invoices» assigns the template to the invoice
/// printer, which is only saved when the user presses Save.
/// </summary>
internal sealed class PrintDesignsGallery : StackPanel
{
    /// <summary>
    /// Returns the Arabic or the English text, as UiLanguage decides for the current interface
    /// language.
    /// </summary>
    private static string T(string ar, string en) => UiLanguage.T(ar, en);
    private readonly IApplicationSettingsService _settings;
    private readonly PrinterRoutesPanel _printers;
    /// <summary>
    /// Holds only the Border cards built by Card, each tagged with its template code;
    /// MarkInvoiceTemplate relies on that to find the card to highlight.
    /// </summary>
    private readonly WrapPanel _cards = new() { Name = "DesignGalleryCards" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Supplies the options for the full-size preview; the constructor falls back to loading them
    /// from settings when no delegate is passed.
    /// </summary>
    private readonly Func<Task<ReceiptPrintOptions>> _previewOptions;
    /// <summary>
    /// Bumped by every RenderCardsAsync call so an older render that is still yielding can tell it
    /// has been replaced and stop adding cards.
    /// </summary>
    private int _generation;

    internal PrintDesignsGallery(IApplicationSettingsService settings, PrinterRoutesPanel printers,
        Func<Task<ReceiptPrintOptions>>? previewOptions = null)
    {
        _settings = settings;
        _printers = printers;
        // Loads the preview options on each click, not once here, so a preview reflects settings
        // changed after the gallery was built.
        _previewOptions = previewOptions ?? (() => ReceiptPrintOptions.LoadAsync(settings, false));
        Margin = new Thickness(4, 8, 4, 0);
        var user = AppServices.Get<ICurrentUser>();
        // Edit, copy, send and document-design controls are created only when this is a local
        // install and the user holds settings.manage; otherwise only preview and For invoices
        // remain.
        var canEdit = !CentralClientRuntime.IsRemote && user.HasPermission("settings.manage");
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        Children.Add(actions);
        if (canEdit)
        {
            var editor = new Button
            {
                Name = "DesignEditorButton",
                Content = T("المحرر الحر", "Free editor"),
                MinWidth = 130,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = T("نماذج A4 والحراري: صفحة بمقاسها، وسحب العناصر، والحقول، والصور، والتواقيع", "A4 and thermal designs: real page size, dragging, fields, images and signatures"),
            };
            UiStyle.SetIcon(editor, "palette");
            editor.Click += (_, _) => OpenEditor(null);
            actions.Children.Add(editor);
        }
        Children.Add(new TextBlock
        {
            Text = T("اضغط صورة النموذج لمعاينته. لتعيينه على الطابعة اضغط «للفواتير» ثم احفظ الإعدادات.", "Click a template image to preview it. To assign it to the printer, click For invoices and save the settings."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Thickness(0, 0, 0, 6),
        });
        Children.Add(_status);
        Children.Add(_cards);
        if (canEdit)
        {
            Children.Add(new TextBlock { Text = T("نماذج المشتريات والمرتجعات", "Purchase and return designs"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) });
            var designPanel = new WrapPanel { Name = "DocumentDesignsPanel", Margin = new Thickness(0, 0, 0, 6) };
            // Each entry pairs the settings key that stores the choice with the document kind used
            // to filter the user's own designs in FillDocumentDesignsAsync.
            var kinds = new[]
            {
                ("Print.PurchaseDesign", "PURCHASE", "نموذج فاتورة المشتريات", "Purchase invoice design"),
                ("Print.PurchaseReturnDesign", "PURCHASE_RETURN", "نموذج مرتجع المشتريات", "Purchase return design"),
                ("Print.SalesReturnDesign", "SALE_RETURN", "نموذج مرتجع المبيعات", "Sales return design"),
            };
            foreach (var (key, kind, arDoc, enDoc) in kinds)
            {
                var boxName = kind switch
                {
                    "PURCHASE" => "PurchaseDesignBox",
                    "PURCHASE_RETURN" => "PurchaseReturnDesignBox",
                    _ => "SalesReturnDesignBox",
                };
                // The (key, kind) tuple in Tag is read back by both FillDocumentDesignsAsync and
                // SaveDocumentDesignAsync, so its shape must stay the same in all three places.
                var box = new ComboBox { Name = boxName, MinWidth = 220, Tag = (key, kind) };
                // This handler also fires while the box is being filled; SaveDocumentDesignAsync
                // ignores those calls through _fillingDesigns.
                box.SelectionChanged += async (_, _) => await SaveDocumentDesignAsync(box);
                var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 4) };
                cell.Children.Add(new TextBlock { Text = T(arDoc, enDoc), Margin = new Thickness(0, 0, 0, 3) });
                cell.Children.Add(box);
                designPanel.Children.Add(cell);
                // _documentDesigns is declared below the constructor, but field initializers run
                // before the constructor body, so the list already exists here.
                _documentDesigns.Add(box);
            }
            Children.Add(designPanel);
        }
        // Keeps the highlighted card in step with the printer panel, including changes made there
        // directly rather than through a For invoices button.
        printers.Changed += MarkInvoiceTemplate;
    }

    /// <summary>
    /// Stays empty when the user cannot edit, so FillDocumentDesignsAsync then has nothing to fill.
    /// </summary>
    private readonly List<ComboBox> _documentDesigns = [];
    /// <summary>
    /// True only while FillDocumentDesignsAsync rebuilds the boxes, so selections it makes are not
    /// saved as user choices.
    /// </summary>
    private bool _fillingDesigns;

    internal async Task LoadAsync()
    {
        // Refreshes first because both the document boxes and the cards read ReceiptDesigns'
        // current list.
        await ReceiptDesigns.RefreshAsync(_settings);
        await FillDocumentDesignsAsync();
        await RenderCardsAsync();
    }

    /// <summary>
    /// A null designId opens the editor empty, as the toolbar button does; a card's Edit passes a
    /// design id or a template code.
    /// </summary>
    private async void OpenEditor(string? designId)
    {
        var user = AppServices.Get<ICurrentUser>();
        var editor = new ReceiptDesignerWindow(_settings, user, designId) { Owner = Window.GetWindow(this) };
        // ShowDialog blocks until the editor closes, so the Saved and RoutesChanged flags read
        // below are final.
        editor.ShowDialog();
        try
        {
            if (editor.RoutesChanged)
            {
                // The editor changed printer assignments, so the printer panel reloads them before
                // the gallery refreshes.
                await _printers.ReloadAsync();
                _status.Foreground = ThemeBrushes.Success;
                _status.Text = T("✓ حُدّثت الطابعات بتعيين المحرر.", "✓ Printers updated with the editor's assignment.");
            }
            // Nothing changed in the editor, so the gallery is left as it is and not reloaded.
            if (!editor.Saved && !editor.RoutesChanged) return;
            _printers.DesignsSaved();
            await LoadAsync();
        }
        catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = ex.Message; }
    }

    private async Task RenderCardsAsync()
    {
        // Takes a fresh generation number; a second call made while this one is yielding raises
        // _generation, and this loop then returns at its next check without touching the new
        // cards.
        var generation = ++_generation;
        _cards.Children.Clear();
        var options = await ReceiptPrintOptions.LoadAsync(_settings, false);
        foreach (var (code, label) in ReceiptDesigns.TemplateChoices())
        {
            // Checked after every Background yield, because other UI work, including a new render,
            // can run during each yield.
            if (generation != _generation) return;   // أُعيد الرسم أثناء العمل
            var a4 = ReceiptDesigns.IsA4(code);
            ImageSource? preview = null;
            // A4 templates are drawn on an A4 page and the rest on 80mm, all at 184 pixels wide to
            // match the card width; a failed render still yields a card that shows a text
            // placeholder.
            try { preview = ReceiptThumbnails.Render(options, code, a4 ? "A4" : "80mm", 184, "TAX"); }
            catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = label + ": " + ex.Message; }
            _cards.Children.Add(Card(code, label, a4, preview));
            // Yields to the dispatcher between cards so the window stays responsive and cards
            // appear one by one.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        }
        // Runs only when every card was added, since a superseded run returned earlier and the
        // newer run marks its own cards.
        MarkInvoiceTemplate();
    }

    /// <summary>
    /// Builds one card: a preview button with the thumbnail and label, a size line, a hidden
    /// invoice badge and the action buttons, wrapped in a Border tagged with the code.
    /// </summary>
    private Border Card(string code, string label, bool a4, ImageSource? picture)
    {
        var panel = new StackPanel { Width = 184 };
        var box = new Border { Height = 230, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)), BorderThickness = new Thickness(1), ClipToBounds = true };
        box.Child = picture is not null
            ? new Image { Source = picture, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center }
            : new TextBlock { Text = T("تعذر الرسم", "Cannot draw"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var preview = new Button
        {
            Name = "PreviewDesignButton",
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ToolTip = T("معاينة النموذج", "Preview template"),
            Tag = code,
        };
        AutomationProperties.SetName(preview, T("معاينة ", "Preview ") + label);
        preview.Content = new StackPanel
        {
            Children =
            {
                box,
                new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 4, 4, 3) },
            }
        };
        preview.Click += async (_, _) =>
        {
            // Disabled while the options load so repeated clicks cannot open several preview
            // windows.
            preview.IsEnabled = false;
            try
            {
                var previewOptions = await _previewOptions();
                // The panel may have been unloaded while the options loaded; then no preview
                // window is opened.
                if (!IsLoaded) return;
                // The sample is built with 80mm paper and TAX for every template, whether or not
                // its thumbnail was drawn on A4.
                DocumentOutput.Show(ReceiptThumbnails.CreateSample(previewOptions, code, "80mm", "TAX"), label, Window.GetWindow(this));
            }
            catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = UiLanguage.Pick(ex.Message); }
            finally { preview.IsEnabled = true; }
        };
        panel.Children.Add(preview);
        panel.Children.Add(new TextBlock { Text = a4 ? "A4" : T("حراري 58 / 80 ملم", "Thermal 58 / 80 mm"), Opacity = 0.7 });
        // Found by its name in MarkInvoiceTemplate, which shows it only on the card of the chosen
        // invoice template.
        var badge = new TextBlock { Name = "InvoiceBadge", Text = "✓ " + T("نموذج طابعة الفواتير", "Invoice printer template"), Foreground = ThemeBrushes.Success, Visibility = Visibility.Collapsed };
        panel.Children.Add(badge);
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(actions);
        var use = new Button
        {
            Name = "UseForInvoiceButton",
            Content = T("للفواتير", "For invoices"),
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = T("اختيار هذا النموذج لطابعة الفواتير (يُحفظ مع زر الحفظ)", "Use this template on the invoice printer (saved with the Save button)"),
        };
        use.Click += (_, _) =>
        {
            // UseForInvoice only changes the printer panel; nothing is written until the user
            // saves the settings.
            if (_printers.UseForInvoice(code))
            {
                _status.Foreground = ThemeBrushes.Success;
                _status.Text = T("اختير «", "Selected «") + label + T("» لطابعة الفواتير. اضغط «حفظ جميع الإعدادات».", "» for the invoice printer. Press Save.");
            }
            else
            {
                _status.Foreground = ThemeBrushes.Error;
                _status.Text = T("تعذر اختيار النموذج لطابعة الفواتير.", "Could not select the template for the invoice printer.");
            }
        };
        actions.Children.Add(use);
        if (!CentralClientRuntime.IsRemote && AppServices.Get<ICurrentUser>().HasPermission("settings.manage"))
        {
            var edit = new Button
            {
                Name = "EditDesignButton",
                Content = T("تعديل", "Edit"),
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = T("فتح هذا النموذج مباشرة في المحرر الحر", "Open this form directly in the free editor"),
            };
            // A saved design matching the code opens by its own Id; otherwise the template code
            // itself goes to the editor.
            edit.Click += (_, _) => OpenEditor(ReceiptDesigns.Find(code)?.Id ?? code);
            actions.Children.Add(edit);
            var copy = new Button
            {
                Name = "CopyFormButton",
                Content = T("نسخة باسم جديد…", "Copy with a new name…"),
                Margin = new Thickness(0, 6, 6, 0),
                ToolTip = T("ينشئ نموذجك المستقل من هذا الشكل ويفتحه في المحرر؛ هذا النموذج يبقى كما هو.", "Creates your own design from this form and opens it in the editor; this form stays as it is."),
            };
            copy.Click += async (_, _) => await CopyAsync(code, label);
            actions.Children.Add(copy);
            var send = new Button
            {
                Name = "SendToCompanionButton",
                Content = T("لجهاز مصاحب…", "To a linked cashier…"),
                Margin = new Thickness(0, 6, 0, 0),
                ToolTip = T("اجعل هذا النموذج نموذج فواتير جهاز مصاحب؛ يُطبق على طابعة فواتيره عند فتحه.", "Make this the invoice design of a linked cashier; it is applied to its invoice printer when it opens."),
            };
            send.Click += async (_, _) => await SendMenuAsync(send, code, label);
            actions.Children.Add(send);
        }
        return new Border
        {
            Tag = code,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            Background = Brushes.White,
            Child = panel,
        };
    }

    /// <summary>
    /// Copies the form into a new named design, saves it with the existing designs, reloads the
    /// gallery and opens the copy in the editor.
    /// </summary>
    internal async Task<ReceiptDesign?> CopyAsync(string code, string label, string? name = null)
    {
        // Returns the new design, or null when there is no signed-in user id, the naming dialog is
        // cancelled or saving fails.
        var user = AppServices.Get<ICurrentUser>();
        try
        {
            if (user.UserId is not { } actor) return null;
            // Refreshes before naming so the name check and the Append below work on the latest
            // saved designs.
            await ReceiptDesigns.RefreshAsync(_settings);
            // Suggests the design's own name, or the label up to its first em dash, plus a suffix;
            // for example a label "Classic — 80mm" with no saved design gives "Classic — my copy".
            var suggested = (ReceiptDesigns.Find(code)?.Name ?? label.Split('—')[0].Trim()) + T(" — نسختي", " — my copy");
            // A name passed by the caller skips the dialog; the dialog's validator rejects names
            // ReceiptDesignNaming.Taken finds among the current designs.
            name ??= ReceiptDesignNaming.Ask(Window.GetWindow(this),
                T("اكتب اسم نسختك من «", "Name your copy of «") + label + T("». تُحفظ وتظهر في قائمة نماذج الطابعات هنا وفي الأجهزة المصاحبة.", "». It is saved and listed for the printers here and on the linked cashiers."),
                suggested, value => ReceiptDesignNaming.Taken(ReceiptDesigns.Current, value));
            if (name is null) return null;
            var design = ReceiptDesignNaming.FromForm(code, name);
            // Saves the full list with the copy appended, not only the new design.
            await ReceiptDesigns.SaveAsync(_settings, ReceiptDesigns.Current.Append(design), actor);
            _printers.DesignsSaved();
            await LoadAsync();
            _status.Foreground = ThemeBrushes.Success;
            _status.Text = T("✓ حُفظت «", "✓ Saved «") + design.Name + T("». عدّلها في المحرر، ثم اخترها «للفواتير» أو أرسلها لجهاز مصاحب.", "». Edit it in the editor, then choose it «For invoices» or send it to a linked cashier.");
            // The editor opens only after the gallery has reloaded, and is not opened at all in a
            // visual check run.
            if (!App.IsVisualCheck) OpenEditor(design.Id);
            return design;
        }
        catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = ex.Message; return null; }
    }

    /// <summary>
    /// Opens a menu of the linked cashiers; the one whose suggested design is this form is checked.
    /// </summary>
    private async Task SendMenuAsync(Button button, string code, string label)
    {
        try
        {
            // Lists the linked cashiers; with none, only a message is shown and no menu opens.
            var companions = await TerminalDesigns.CompanionsAsync();
            if (companions.Count == 0)
            {
                _status.Foreground = ThemeBrushes.Error;
                _status.Text = T("لا توجد أجهزة مصاحبة مقترنة بهذا الجهاز الرئيسي.", "No linked cashier is paired with this primary.");
                return;
            }
            var menu = new ContextMenu { PlacementTarget = button, FlowDirection = button.FlowDirection };
            // A disabled first item serves as the menu title and cannot be clicked.
            menu.Items.Add(new MenuItem { Header = T("اجعل هذا النموذج نموذج فواتير:", "Make this the invoice design of:"), IsEnabled = false });
            foreach (var terminal in companions)
            {
                // Asks for each cashier's suggested design in turn; a cashier whose suggestion
                // equals this code gets a tick and a checked item.
                var suggested = await TerminalDesigns.SuggestedAsync(_settings, terminal.Id) == code;
                var item = new MenuItem { Header = terminal.Name + " — " + terminal.BranchName + (suggested ? "  ✓" : ""), IsChecked = suggested };
                // Each item captures its own terminal, so a click sends this code to that cashier
                // only.
                item.Click += async (_, _) => await SendAsync(terminal, code, label);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }
        catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = ex.Message; }
    }

    /// <summary>
    /// Returns true once the design was sent, false when there is no signed-in user id or sending
    /// failed.
    /// </summary>
    internal async Task<bool> SendAsync(TerminalOption terminal, string code, string label)
    {
        try
        {
            var user = AppServices.Get<ICurrentUser>();
            if (user.UserId is not { } actor) return false;
            if (ReceiptDesigns.IsA4(code))
            {
                // For A4 designs this warning is written first and kept as the start of the
                // success message.
                _status.Foreground = ThemeBrushes.Warning;
                _status.Text = T("تنبيه: نموذج A4 يحتاج طابعة بتعريف Windows على الجهاز المصاحب؛ على طابعة مباشرة يبقى نموذجها الحالي. ", "Note: an A4 design needs a Windows-driver printer on the linked cashier; a direct printer keeps its template. ");
            }
            await TerminalDesigns.SendAsync(_settings, terminal.Id, code, actor);
            _status.Foreground = ThemeBrushes.Success;
            // The A4 warning text is kept before the sent message, while for thermal designs the
            // status text is replaced; for example an A4 send shows the note followed by the sent
            // line.
            _status.Text = (ReceiptDesigns.IsA4(code) ? _status.Text : "") + T("✓ أُرسل «", "✓ Sent «") + label + T("» إلى «", "» to «") + terminal.Name + T("»؛ يُطبق على طابعة فواتيره عند فتحه، ويبقى لمستخدمه تغييره محليًا.", "»; it is applied to its invoice printer when it opens, and its user can still change it there.");
            return true;
        }
        catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = ex.Message; return false; }
    }

    /// <summary>إطار التمييز والشارة عند كل تغيير؛ يُزال عن الباقي [BUG-SETTINGS-123].</summary>
    private void MarkInvoiceTemplate()
    {
        // Compares each card's Border tag with the printer panel's invoice template; at most one
        // card matches, and all others get the plain 1-pixel border and a hidden badge.
        var chosen = _printers.InvoiceTemplate;
        foreach (var child in _cards.Children.OfType<Border>())
        {
            var selected = (string?)child.Tag == chosen;
            // An unselected card gets the same border color Card uses, so switching the choice
            // restores earlier cards fully.
            child.BorderBrush = selected ? ThemeBrushes.Success : new SolidColorBrush(Color.FromRgb(226, 232, 240));
            child.BorderThickness = new Thickness(selected ? 2 : 1);
            if (child.Child is StackPanel panel)
                foreach (var badge in panel.Children.OfType<TextBlock>().Where(x => x.Name == "InvoiceBadge"))
                    badge.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Fills the purchase and return design boxes: the current printout, the ready forms and the
    /// user's own designs for that document, and selects the saved choice.
    /// </summary>
    private async Task FillDocumentDesignsAsync()
    {
        // Clearing items and setting SelectedItem both raise SelectionChanged; this flag keeps
        // those events from being saved.
        _fillingDesigns = true;   // الاختيار أثناء الملء ليس اختيار مستخدم [BUG-SETTINGS-220]
        try
        {
            foreach (var box in _documentDesigns)
            {
                var (key, kind) = ((string, string))box.Tag;
                // A missing setting is treated as an empty string, which matches the first item's
                // empty tag.
                var saved = await _settings.GetAsync(key) ?? "";
                box.Items.Clear();
                // The first item, tagged with an empty string, keeps the current printout; for
                // sales returns its caption says it follows the invoice printer.
                box.Items.Add(new ComboBoxItem { Content = kind == "SALE_RETURN" ? T("مثل طابعة الفواتير (كما اليوم)", "As the invoice printer (as today)") : T("النموذج الحالي (كما اليوم)", "Current printout (as today)"), Tag = "" });
                foreach (var template in ReceiptTemplates.All)
                    box.Items.Add(new ComboBoxItem { Content = T("نموذج جاهز: ", "Ready form: ") + template.Label + (ReceiptDesigns.IsA4(template.Code) ? " (A4)" : T(" (حراري)", " (thermal)")), Tag = template.Code });
                // Only the user's designs made for this box's document kind are listed, after all
                // ready forms.
                foreach (var design in ReceiptDesigns.Current.Where(x => x.DocumentKind == kind))
                    box.Items.Add(new ComboBoxItem { Content = ReceiptDesigns.Caption(design), Tag = ReceiptDesigns.Code(design) });
                // Selects the item whose tag equals the saved value; if the saved value no longer
                // matches any item, the first item is selected.
                box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string?)x.Tag == saved) ?? box.Items[0];
                box.ToolTip = T("نموذج جاهز كامل، أو نموذجك من «محرر النماذج» لهذا المستند.", "A complete ready form, or your own design for this document from the Design editor.");
            }
        }
        catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = ex.Message; }
        finally { _fillingDesigns = false; }
    }

    /// <summary>
    /// Saves the design chosen by the user for the document of the box.
    /// </summary>
    private async Task SaveDocumentDesignAsync(ComboBox box)
    {
        // Returns early during filling, when nothing is selected, or when the item has no string
        // tag; an empty tag is still saved, as the first item's choice.
        if (_fillingDesigns || box.SelectedItem is not ComboBoxItem item || item.Tag is not string code) return;
        // Without a signed-in user id nothing is saved and no message is shown.
        if (AppServices.Get<ICurrentUser>().UserId is not { } actor) return;
        try
        {
            // Reads the settings key from the (key, kind) tuple set in the constructor and ignores
            // the kind.
            var (key, _) = (ValueTuple<string, string>)box.Tag;
            await _settings.SetAsync(key, code, actor);
            _status.Foreground = ThemeBrushes.Success;
            _status.Text = T("✓ حُفظ اختيار النموذج.", "✓ Design choice saved.");
        }
        catch (Exception ex) { _status.Foreground = ThemeBrushes.Error; _status.Text = ex.Message; }
    }
}
