/*
 * Edits a sale's tax invoice type, export flag, supply date, dine-in or takeaway choice, table
 * label and receipt notes. The constructor fills the controls from the caller's values.
 * Apply_Click copies the control values back into the public properties and returns true. The
 * quotation and loyalty buttons close the dialog and queue the caller's callback instead.
 * Localized captions are placed in window resources that the markup reads as dynamic resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

public partial class InvoiceOptionsDialog : Window
{
    /// <summary>
    /// Index of the invoice type combo box: 0 is simplified, 1 is standard. Like the other public
    /// properties, it is set only by Apply_Click, not by the constructor.
    /// </summary>
    public int SelectedInvoiceType { get; set; }
    public bool IsExportInvoice { get; set; }
    public DateTime? SupplyDate { get; set; }
    public bool IsTakeaway { get; set; }
    public string DiningLabel { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    private readonly Action? _onSaveQuote;
    private readonly Action? _onLoyalty;

    public InvoiceOptionsDialog(int invoiceType, bool isExport, DateTime? supplyDate, bool isTakeaway,
        string diningLabel, string notes, bool supportsStandard, bool orderTypeVisible,
        Action? onSaveQuote = null, Action? onLoyalty = null)
    {
        InitializeComponent();
        // These run after InitializeComponent, which still works because the markup uses
        // DynamicResource and resolves the keys later.
        foreach (var text in new (string Key, string Ar, string En)[]
        {
            ("Title", "خيارات الفاتورة", "Invoice options"), ("Type", "نوع الفاتورة الضريبية", "Tax invoice type"),
            ("Simplified", "مبسطة (B2C) — للأفراد", "Simplified (B2C) — consumers"), ("Standard", "قياسية (B2B) — للشركات", "Standard (B2B) — businesses"),
            ("Export", "تصدير — ضريبة صفرية عند استيفاء الشروط", "Export — zero-rated when eligible"),
            ("ExportHint", "يتطلب استيفاء شروط التصدير وتصنيف الضريبة الصحيح للأصناف.",
                "Requires eligible export evidence and the correct item tax category."),
            ("OrderType", "نوع الطلب ومكان التقديم", "Order type and service"),
            ("DineIn", "محلي", "Dine-in"), ("Takeaway", "سفري", "Takeaway"),
            ("Table", "رقم الطاولة أو الغرفة", "Table or room number"),
            ("Notes", "ملاحظات الفاتورة — تظهر في الإيصال", "Invoice notes — printed on the receipt"),
            ("Quote", "حفظ كعرض سعر", "Save quotation"), ("Loyalty", "استبدال نقاط الولاء", "Redeem loyalty points"),
            ("Apply", "تطبيق الخيارات", "Apply options"), ("Cancel", "إلغاء", "Cancel")})
            Resources["Options." + text.Key] = UiLanguage.T(text.Ar, text.En);
        _onSaveQuote = onSaveQuote; _onLoyalty = onLoyalty;
        LoyaltyBtn.Visibility = onLoyalty is null ? Visibility.Collapsed : Visibility.Visible;
        // Out-of-range types are clamped: 5 becomes 1 (standard), and -1 becomes 0 (simplified).
        InvoiceTypeBox.SelectedIndex = Math.Clamp(invoiceType, 0, 1);
        // Without standard support, the type and export choices show their initial values but
        // cannot be changed.
        InvoiceTypeBox.IsEnabled = supportsStandard;
        ExportInvoiceCheck.IsChecked = isExport;
        ExportInvoiceCheck.IsEnabled = supportsStandard;
        SupplyDateBox.SelectedDate = supplyDate;
        OrderTypeCard.Visibility = orderTypeVisible ? Visibility.Visible : Visibility.Collapsed;
        TakeawayButton.IsChecked = isTakeaway;
        DineInButton.IsChecked = !isTakeaway;
        DiningLabelPanel.Visibility = isTakeaway ? Visibility.Collapsed : Visibility.Visible;
        DiningLabelBox.Text = diningLabel;
        NotesBox.Text = notes;
    }

    /// <summary>
    /// Makes the two toggles act as a radio pair. Clicking an already-checked button leaves it
    /// checked, and choosing takeaway hides and clears the table label, so Apply returns an empty
    /// label.
    /// </summary>
    private void OrderType_Click(object sender, RoutedEventArgs e)
    {
        var takeaway = sender == TakeawayButton;
        TakeawayButton.IsChecked = takeaway;
        DineInButton.IsChecked = !takeaway;
        DiningLabelPanel.Visibility = takeaway ? Visibility.Collapsed : Visibility.Visible;
        if (takeaway) DiningLabelBox.Clear();
    }

    private void SaveQuote_Click(object sender, RoutedEventArgs e)
    {
        Close();
        // The callback is queued so it runs after Close and the modal loop have returned.
        // DialogResult is never set, so the properties stay at their defaults.
        if (_onSaveQuote is not null) Dispatcher.BeginInvoke(_onSaveQuote);
    }

    private void Loyalty_Click(object sender, RoutedEventArgs e)
    {
        Close();
        if (_onLoyalty is not null) Dispatcher.BeginInvoke(_onLoyalty);
    }

    /// <summary>
    /// The texts are trimmed, and the supply date may be null when none is picked.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        SelectedInvoiceType = InvoiceTypeBox.SelectedIndex;
        IsExportInvoice = ExportInvoiceCheck.IsChecked == true;
        SupplyDate = SupplyDateBox.SelectedDate;
        IsTakeaway = TakeawayButton.IsChecked == true;
        DiningLabel = DiningLabelBox.Text.Trim();
        Notes = NotesBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Setting DialogResult to false ends ShowDialog without changing any property.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
