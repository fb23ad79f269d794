/*
 * Builds a receipt print options record from the settings window's controls without saving it. The
 * stored options are loaded first and then overridden field by field from text boxes, check boxes
 * and two combo boxes.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using SELVOBEX.POS.Application;
namespace SELVOBEX.POS.Desktop;
public partial class SettingsWindow
{
    private async Task<ReceiptPrintOptions> ReceiptOptionsFromControlsAsync()
    {
        // Loading the saved options first means any option not named in the initializer below
        // keeps its stored value.
        var settings = await ReceiptPrintOptions.LoadAsync(_appSettings, false);
        // The with-expression copies the loaded record and leaves it unchanged. IsChecked is a
        // nullable bool, so an unset box counts as false. The font scale uses the selected item's
        // Tag: a Tag of "120" gives 120, while no selection or a non-numeric Tag gives 100. Branch
        // fields are trimmed, but company fields are kept as typed. Serial numbers stay off when
        // the user lacks products.serial.view, even if the box is checked.
        return settings with
        {
            CompanyName = CompanyNameBox.Text,
            Address = AddressBox.Text,
            Phone = PhoneBox.Text,
            TaxNumber = TaxNumberBox.Text,
            CommercialRegistration = CommercialRegistrationBox.Text,
            LogoPath = LogoPathBox.Text,
            Footer = PrintFooterBox.Text,
            ReturnPolicy = _receiptReturnPolicy.Text,
            FooterLogoPath = _footerLogoPath.Text,
            ShowFooterLogoWhenNoQr = _showFooterLogo.IsChecked == true,
            ShowLogo = ShowLogoCheck.IsChecked == true,
            ShowAddress = ShowAddressCheck.IsChecked == true,
            ShowTaxNumber = ShowTaxNumberCheck.IsChecked == true,
            ShowCustomer = ShowCustomerCheck.IsChecked == true,
            ShowCashier = ShowCashierCheck.IsChecked == true,
            ShowDiscount = ShowDiscountCheck.IsChecked == true,
            ShowTax = ShowTaxCheck.IsChecked == true,
            ShowItemDiscount = _showItemDiscountCheck.IsChecked == true,
            ShowPayments = ShowPaymentsCheck.IsChecked == true,
            ShowNotes = ShowNotesCheck.IsChecked == true,
            ShowItemNotes = ShowItemNotesCheck.IsChecked == true,
            ShowFooter = ShowFooterCheck.IsChecked == true,
            ShowProductCode = ShowProductCodeCheck.IsChecked == true,
            ShowUnit = ShowUnitCheck.IsChecked == true,
            ShowSerialNumbers = ShowSerialNumbersCheck.IsChecked == true && _currentUser.HasPermission("products.serial.view"),
            ShowOrderNumber = ShowOrderNumberCheck.IsChecked == true,
            ItemSeparators = ItemSeparatorsCheck.IsChecked == true,
            FontScalePercent = int.TryParse((FontScaleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var s)
                ? s
                : 100,
            ThermalClarity = ThermalClarity.Normalize(
                (ThermalClarityBox.SelectedItem as ComboBoxItem)?.Tag as string),
            Branch = BranchNameBox.Text.Trim(),
            ShowBranch = ShowBranchCheck.IsChecked == true,
            BranchAddress = BranchAddressBox.Text.Trim(),
            ShowBranchAddress = ShowBranchAddressCheck.IsChecked == true,
            BranchPhone = BranchPhoneBox.Text.Trim(),
            ShowBranchPhone = ShowBranchPhoneCheck.IsChecked == true,
            BranchCommercialRegistration = BranchRegistrationBox.Text.Trim(),
            ShowBranchCommercialRegistration = ShowBranchRegistrationCheck.IsChecked == true,
        };
    }
}
