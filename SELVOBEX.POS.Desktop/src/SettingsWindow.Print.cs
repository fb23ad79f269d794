/*
 * The print page's options and sample: the gallery and the preview button read the receipt
 * options from the page's controls without saving them, and the preview renders the test receipt
 * of the invoice printer route, including unsaved printer edits.
 */
namespace SELVOBEX.POS.Desktop;

public partial class SettingsWindow
{
    private System.Threading.Tasks.Task<ReceiptPrintOptions> CurrentPrintOptionsAsync() => ReceiptOptionsFromControlsAsync();

    internal System.Threading.Tasks.Task<(System.Windows.Documents.FlowDocument Document, PrinterRoute Route)> CreateSettingsPreviewAsync()
        => TestReceiptDocumentAsync();
}
