/*
 * Edits one customer or supplier record in a modal window. The caller picks the kind with
 * Configure or ConfigureForEdit before showing the window; the Loaded handler then fetches an
 * existing record through IPartnerService, and Save_Click validates the fields and sends a
 * PartnerInput back to the same service. The customer-type combo box switches between individual
 * and business mode. Business mode opens the structured address section and adds checks on the tax
 * number, identifiers and national address. Load, parse and save errors go to ErrorText instead of
 * being thrown, and a successful save sets SavedPartnerId and closes the window with DialogResult
 * true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Partners;

namespace SELVOBEX.POS.Desktop;

public partial class PartnerDialog : Window
{
    private readonly IPartnerService _partners;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Set only by Configure; until then it is false, so the dialog behaves as a supplier and hides
    /// the customer-only panels.
    /// </summary>
    private bool _isCustomer;
    /// <summary>
    /// Null means a new record; a value makes LoadExisting fetch that record and is passed into
    /// PartnerInput so the service updates it.
    /// </summary>
    private Guid? _partnerId;

    /// <summary>
    /// Holds the id returned by the save call; it stays null when the dialog is cancelled or the
    /// save fails.
    /// </summary>
    public Guid? SavedPartnerId { get; private set; }

    public PartnerDialog(IPartnerService partners, ICurrentUser currentUser)
    {
        InitializeComponent();
        _partners = partners;
        _currentUser = currentUser;
        CreditLimitHint.Text = UiLanguage.T("صفر يعني دون حد ائتماني. لمنع الآجل، ألغِ صلاحية البيع بالآجل للموظف.", "Zero means no credit limit. To prevent credit sales, remove the employee's credit sales permission.");
        // Loading waits for the Loaded event so that ConfigureForEdit, called after construction,
        // has already set _isCustomer and _partnerId.
        Loaded += LoadExisting;
        UpdateCustomerTypeUi();
    }

    public void ConfigureForEdit(bool isCustomer, Guid id)
    {
        // Configure runs first and works out read-only with _partnerId still null, so the next
        // lines replace its new-record heading and force the balance to read-only.
        Configure(isCustomer);
        _partnerId = id;
        Title = Heading.Text = UiLanguage.T("تعديل البيانات", "Edit details");
        BalanceBox.IsReadOnly = true;
    }

    private async void LoadExisting(object sender, RoutedEventArgs e)
    {
        if (_partnerId is null) return;
        try
        {
            // A null result is turned into an exception so the catch below shows a not-found
            // message instead of leaving the form half filled.
            var data = await _partners.GetAsync(_isCustomer, _partnerId.Value) ?? throw new InvalidOperationException("Partner not found");
            NameBox.Text = data.Name;
            MobileBox.Text = data.Mobile;
            TaxNumberBox.Text = data.TaxNumber;
            CrBox.Text = data.CommercialRegistration;
            AddressBox.Text = data.Address;
            BalanceBox.Text = data.OpeningBalance.ToString("0.##");
            CreditBox.Text = data.CreditLimit.ToString("0.##");
            NotesBox.Text = data.Notes;
            ActiveCheck.IsChecked = data.IsActive;
            PartnerStreetBox.Text = data.Street;
            PartnerBuildingBox.Text = data.Building;
            PartnerDistrictBox.Text = data.District;
            PartnerCityBox.Text = data.City;
            PartnerPostalBox.Text = data.PostalCode;
            PartnerCountryBox.Text = data.Country ?? "SA";
            PartnerIdSchemeBox.Text = data.OtherIdType;
            PartnerOtherIdBox.Text = data.OtherId;
            PartnerEnglishBox.Text = data.NameEn;
            // A customer with a tax number, or with both street and city, is taken as a business.
            // Setting index 1 raises SelectionChanged, which runs UpdateCustomerTypeUi again,
            // after the identifier type has already been loaded.
            if (_isCustomer && (!string.IsNullOrWhiteSpace(data.TaxNumber) || (!string.IsNullOrWhiteSpace(data.Street) && !string.IsNullOrWhiteSpace(data.City))))
            {
                CustomerTypeBox.SelectedIndex = 1;
                StructuredExpander.IsExpanded = true;
            }
        }
        catch (Exception exception) { ErrorText.Text = exception.Message; }
    }

    public void Configure(bool isCustomer)
    {
        _isCustomer = isCustomer;
        Title = Heading.Text = isCustomer ? UiLanguage.T("عميل جديد", "New customer") : UiLanguage.T("مورد جديد", "New supplier");
        CreditPanel.Visibility = isCustomer ? Visibility.Visible : Visibility.Collapsed;
        CustomerTypePanel.Visibility = isCustomer ? Visibility.Visible : Visibility.Collapsed;
        // The opening balance can be typed only for a new record and only by a user with the
        // opening-balance permission.
        BalanceBox.IsReadOnly = _partnerId is not null
            || !_currentUser.HasPermission("accounts.opening.manage");
        BalanceBox.ToolTip = UiLanguage.T(
            "الافتتاح المعتمد يظهر هنا؛ تصحيحه من الحسابات ← الأرصدة الافتتاحية. لا يضاف مرة ثانية عند تعديل بيانات الطرف.",
            "The approved opening is shown here. Correct it under Accounts → Opening balances. Editing party details never adds it again.");
        UpdateCustomerTypeUi();
    }

    private void CustomerTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateCustomerTypeUi();

    private void UpdateCustomerTypeUi()
    {
        // SelectionChanged can fire while InitializeComponent is still applying SelectedIndex,
        // before the later named elements are assigned; the guard skips those calls.
        if (CustomerTypeLabel is null || CustomerTypeHint is null || StructuredExpander is null) return;
        CustomerTypeLabel.Text = UiLanguage.T("نوع العميل ونوع الفاتورة الضريبية (حسب متطلبات هيئة الزكاة والضريبة والجمارك)", "Customer type and tax invoice type (per ZATCA requirements)");
        if (B2cOption is not null) B2cOption.Content = UiLanguage.T("عميل فرد — فاتورة ضريبية مبسطة (B2C)", "Individual customer — Simplified tax invoice (B2C)");
        if (B2bOption is not null) B2bOption.Content = UiLanguage.T("عميل منشأة / شركة — فاتورة ضريبية قياسية (B2B)", "Business / Company — Standard tax invoice (B2B)");

        var isB2B = _isCustomer && CustomerTypeBox?.SelectedIndex == 1;
        if (isB2B)
        {
            StructuredExpander.IsExpanded = true;
            // An empty identifier type defaults to CRN in business mode; a loaded or typed value
            // is kept.
            if (string.IsNullOrWhiteSpace(PartnerIdSchemeBox.Text)) PartnerIdSchemeBox.Text = "CRN";
            CustomerTypeHint.Text = UiLanguage.T(
                "عميل المنشأة (B2B) يتطلب: الرقم الضريبي (15 رقمًا يبدأ وينتهي بـ 3) أو السجل التجاري/المعرف البديل، بالإضافة إلى العنوان الوطني المهيكل (الشارع، الحي، المدينة، رقم المبنى 4 أرقام، الرمز البريدي 5 أرقام).",
                "B2B customer requires: 15-digit VAT number (or CRN/alternative ID) and full structured national address (Street, District, City, 4-digit Building, 5-digit Postal Code).");
        }
        else
        {
            CustomerTypeHint.Text = UiLanguage.T(
                "عميل الفرد (B2C) يُكتفى فيه بالاسم ورقم الجوال (للمبيعات الآجلة أو الولاء)، وتصدر له فاتورة ضريبية مبسطة.",
                "Individual customer (B2C) only requires Name and Mobile, and receives a Simplified tax invoice.");
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // Without a signed-in user id nothing is saved and no message is shown.
        if (_currentUser.UserId is not { } currentUserId) return;
        if (!TryDecimal(BalanceBox.Text, out var openingBalance) || !TryDecimal(CreditBox.Text, out var creditLimit))
        {
            ErrorText.Text = "تحقق من الرصيد والحد الائتماني.";
            return;
        }

        var tax = TrimOrEmpty(TaxNumberBox.Text);
        var cr = TrimOrEmpty(CrBox.Text);
        var street = TrimOrEmpty(PartnerStreetBox.Text);
        var building = TrimOrEmpty(PartnerBuildingBox.Text);
        var district = TrimOrEmpty(PartnerDistrictBox.Text);
        var city = TrimOrEmpty(PartnerCityBox.Text);
        var postal = TrimOrEmpty(PartnerPostalBox.Text);
        // A blank country becomes SA and any other value is upper-cased, so "sa" passes the
        // domestic checks below.
        var country = string.IsNullOrWhiteSpace(PartnerCountryBox.Text) ? "SA" : PartnerCountryBox.Text.Trim().ToUpperInvariant();
        var otherIdType = TrimOrEmpty(PartnerIdSchemeBox.Text);
        var otherId = TrimOrEmpty(PartnerOtherIdBox.Text);

        bool isB2B = _isCustomer && CustomerTypeBox.SelectedIndex == 1;
        if (isB2B)
        {
            StructuredExpander.IsExpanded = true;
            // The tax number is optional here but, when given, must be 15 digits starting and
            // ending with 3; for example 300000000000003 matches, while 310000000000002 fails on
            // the last digit.
            if (!string.IsNullOrWhiteSpace(tax) && !Regex.IsMatch(tax, @"^3[0-9]{13}3$"))
            {
                ErrorText.Text = UiLanguage.T(
                    "الرقم الضريبي للمنشأة (B2B) يجب أن يتكون من 15 رقمًا ويبدأ وينتهي بالرقم 3.",
                    "B2B VAT number must be 15 digits starting and ending with 3.");
                return;
            }

            // At least one identifier is needed: a tax number, a commercial registration or an
            // alternative id.
            if (string.IsNullOrWhiteSpace(tax) && string.IsNullOrWhiteSpace(cr) && string.IsNullOrWhiteSpace(otherId))
            {
                ErrorText.Text = UiLanguage.T(
                    "عميل المنشأة (B2B) يتطلب الرقم الضريبي (15 رقمًا) أو السجل التجاري / المعرف البديل.",
                    "B2B customer requires a 15-digit VAT number or Commercial Registration / alternative ID.");
                return;
            }

            if (string.IsNullOrWhiteSpace(street) || string.IsNullOrWhiteSpace(city))
            {
                ErrorText.Text = UiLanguage.T(
                    "عميل المنشأة (B2B) يتطلب إدخال الشارع والمدينة في العنوان الوطني المهيكل.",
                    "B2B customer requires Street and City in the structured national address.");
                return;
            }

            // District, a 4-digit building and a 5-digit postal code are required only for SA;
            // other countries need just street and city.
            if (country == "SA")
            {
                if (string.IsNullOrWhiteSpace(district))
                {
                    ErrorText.Text = UiLanguage.T(
                        "عميل المنشأة (B2B) داخل المملكة يتطلب إدخال الحي في العنوان الوطني.",
                        "Domestic B2B customer requires District in the national address.");
                    return;
                }
                if (!Regex.IsMatch(building, @"^[0-9]{4}$"))
                {
                    ErrorText.Text = UiLanguage.T(
                        "عميل المنشأة (B2B) داخل المملكة يتطلب رقم مبنى مكونًا من 4 أرقام.",
                        "Domestic B2B customer requires a 4-digit Building number.");
                    return;
                }
                if (!Regex.IsMatch(postal, @"^[0-9]{5}$"))
                {
                    ErrorText.Text = UiLanguage.T(
                        "عميل المنشأة (B2B) داخل المملكة يتطلب رمزًا بريديًا مكونًا من 5 أرقام.",
                        "Domestic B2B customer requires a 5-digit Postal code.");
                    return;
                }
            }

            // A commercial registration fills an empty alternative identifier and its type, so it
            // is sent as a CRN-typed id too.
            if (string.IsNullOrWhiteSpace(otherIdType) && !string.IsNullOrWhiteSpace(cr))
                otherIdType = "CRN";
            if (string.IsNullOrWhiteSpace(otherId) && !string.IsNullOrWhiteSpace(cr))
                otherId = cr;
        }

        var address = AddressBox.Text.Trim();
        // A blank free-text address is built from the structured parts for any partner kind;
        // street "A", empty district and city "B" give "A، B".
        if (string.IsNullOrWhiteSpace(address) && !string.IsNullOrWhiteSpace(street))
            address = string.Join("، ", new[] { street, district, city }.Where(x => !string.IsNullOrWhiteSpace(x)));

        var input = new PartnerInput(
            _partnerId,
            null,
            NameBox.Text,
            MobileBox.Text,
            tax,
            cr,
            address,
            openingBalance,
            creditLimit,
            NotesBox.Text,
            ActiveCheck.IsChecked == true,
            street,
            building,
            district,
            city,
            postal,
            country,
            otherIdType,
            otherId,
            PartnerEnglishBox.Text);

        try
        {
            var savedId = _isCustomer
                ? await _partners.SaveCustomerAsync(input, currentUserId)
                : await _partners.SaveSupplierAsync(input, currentUserId);

            SavedPartnerId = savedId;
            DialogResult = true;
        }
        catch (Exception ex) { ErrorText.Text = ex.InnerException?.Message ?? ex.Message; }
    }

    /// <summary>
    /// The current culture is tried first, and the invariant culture is the fallback, so a number
    /// in either format is accepted.
    /// </summary>
    private static bool TryDecimal(string value, out decimal result)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out result)
        || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Null becomes an empty string, so the validation and PartnerInput never get null text from
    /// these boxes.
    /// </summary>
    internal static string TrimOrEmpty(string? text) => text?.Trim() ?? "";
}
