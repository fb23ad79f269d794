/*
 * Opens the keyboard-shortcut editor for this device on a till that works against a central
 * server. The shortcuts themselves stay on the server; the editor stores only this device's
 * overrides (DeviceShortcuts), so the window is a thin entry point with the owner kept for
 * placement and for error messages.
 */
namespace SELVOBEX.POS.Desktop;

internal sealed class ClientShortcutsWindow
{
    private readonly Window _owner;

    internal ClientShortcutsWindow(Window owner) => _owner = owner;

    /// <summary>Shows the editor modal to the owner; a failure to load is shown, not thrown.</summary>
    internal async void ShowDialog()
    {
        try { await DeviceShortcuts.ShowEditorAsync(_owner); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(_owner, UiLanguage.Pick(ex.Message), UiLanguage.T("اختصارات الجهاز", "Device shortcuts"));
        }
    }
}
