/*
 * Runs the purchase-entry window. On load it reads the tax and layout settings and fills the
 * supplier list, adding a default supplier when none exist and the user may manage suppliers. It
 * then narrows the payment accounts to the employee's assigned ones and hooks scanner focus before
 * the first search. Changing the payment method filters those accounts by type and resets the
 * suggested paid amount. Each purchase row is a Line that keeps a cost per base unit and derives
 * its shown price from the unit factor and, for tax-inclusive entry, a tax multiplier.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Persistence;
using Microsoft.EntityFrameworkCore;
namespace SELVOBEX.POS.Desktop;
public partial class PurchaseWindow : Window
{
#if PURCHASE_TABLE_OPTIONS_V1
    // A second declaration of PurchaseTableOptions, which PurchaseWindow.xaml.cs declares;
    // kept for reference.
    private sealed record PurchaseTableOptions(bool Code = true, bool Barcode = true);
#endif

    private void PaymentChanged(object s, SelectionChangedEventArgs e)
    {
        // Debt means nothing is paid now, so the paid box and account picker are disabled, the
        // account list is emptied and the suggestion becomes 0.
        var debt = _paymentMethod.SelectedValue is PaymentMethod m && m == PaymentMethod.Credit;
        PaidBox.IsEnabled = PaymentAccountBox.IsEnabled = !debt;
        // Cash maps to Cash accounts and Card to Card accounts; any other value, including no
        // selection, falls through to Bank.
        var type = _paymentMethod.SelectedValue is PaymentMethod method && method == PaymentMethod.Cash ? AccountType.Cash : _paymentMethod.SelectedValue is PaymentMethod card && card == PaymentMethod.Card ? AccountType.Card : AccountType.Bank;
        var accounts = debt ? [] : _paymentAccounts.Where(x => x.Type == type).ToArray();
        PaymentAccountBox.ItemsSource = accounts;
        // The first matching account is preselected; with no match, -1 clears any stale selection.
        if (accounts.Length > 0) PaymentAccountBox.SelectedIndex = 0;
        else PaymentAccountBox.SelectedIndex = -1;
        // The suggestion is the sum of all line totals, so lines of 10.00 and 5.50 give 15.50.
        _suggestedPaid = debt ? 0m : _lines.Sum(x => x.Total);
        PaidBox.Text = _suggestedPaid.ToString("0.00");
    }
    private async void PurchaseWindow_Loaded(object s, RoutedEventArgs e)
    {
        var settings = AppServices.Get<SELVOBEX.POS.Application.Settings.IApplicationSettingsService>();
        // A missing or unparseable setting leaves the current tax flag and default rate untouched.
        if (bool.TryParse(await settings.GetAsync("Tax.Enabled"), out var tax)) _taxEnabled = tax;
        if (decimal.TryParse(await settings.GetAsync("Tax.DefaultRate"), out var rate)) _defaultTax = rate;
        await LoadPurchaseEntryOptionsAsync(settings);
        var layout = await settings.GetAsync("Purchases.ScreenLayout");
        // Only the exact value "Barcode" picks the barcode layout; null or any other text gives
        // the standard one.
        ApplyLayout(layout == "Barcode");
        // The warehouse is locked once any line exists, and every change reruns the product
        // search.
        _purchaseWarehouse.CanChange = () => _lines.Count == 0;
        _purchaseWarehouse.Changed = () => Search();
        (_barcode ? BarcodeSearchTools : TopBar).Children.Add(_purchaseWarehouse);
        // Only the first page of up to 200 suppliers is read.
        var items = await _partners.SearchSuppliersAsync(null, 1, 200);
        var suppliers = items.ToList();
        // A default supplier is created only with an empty list, a known user id and the
        // suppliers.manage permission; the list is then re-read so the new supplier arrives with
        // its id.
        if (suppliers.Count == 0 && _user.UserId is Guid actor && _user.HasPermission("suppliers.manage"))
        {
            try
            {
                await _partners.SaveSupplierAsync(new PartnerInput(null, null, "مورد نقدي", null, null, null, null, 0m, 0m, null, true, null, null, null, null, null, "SA", null, null, null), actor);
                items = await _partners.SearchSuppliersAsync(null, 1, 200);
                suppliers = items.ToList();
            }
            catch
            {
            }
        }
        SupplierBox.ItemsSource = suppliers;
        // The system cash supplier is preferred, then the first one; an empty list leaves no
        // selection.
        var selectedSupplier = suppliers.FirstOrDefault(x => x.IsSystemCash) ?? suppliers.FirstOrDefault();
        if (selectedSupplier is not null) SupplierBox.SelectedValue = selectedSupplier.Id;
        var allAccounts = await _finance.GetAccountsAsync(false);
        _paymentAccounts = allAccounts;
        var employeeAccounts = await EmployeeAccountUiState.ReadAsync();
        // The limit applies when employee accounts are enabled and the client is remote or lacks
        // accounts.manage; it keeps only the assigned cash, card and bank ids.
        if (employeeAccounts.Enabled && (CentralClientRuntime.IsRemote || !_user.HasPermission("accounts.manage")))
            _paymentAccounts = _paymentAccounts.Where(g => g.Id == employeeAccounts.Cash || g.Id == employeeAccounts.Card || g.Id == employeeAccounts.Bank).ToArray();
        // Clearing to -1 first makes the Cash assignment a real selection change even if Cash was
        // already selected, after _paymentAccounts is filled.
        _paymentMethod.SelectedIndex = -1;
        _paymentMethod.SelectedValue = PaymentMethod.Cash;
        // Focus returns to the search box only while the window is enabled and not in entry mode
        // or busy; the callback commits a pending grid edit and returns false when that commit is
        // refused.
        ScannerFocusBehavior.Attach(this, SearchBox, () => IsEnabled && !_purchaseEntryMode && !_purchaseEntryBusy, () =>
        {
            try
            {
                CommitLineEdit();
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }, LinesGrid);
        await Search();
        Refresh();
        InstallCompactPurchaseLayout();
        WindowReveal.Reveal(this);
        if (_barcode) FocusPurchaseEntryRow(); else SearchBox.Focus();
    }

    internal sealed record PurchasePaymentChoice(PaymentMethod Method, Guid? AccountId, decimal Paid);
    // Last editable row in purchase-entry mode. Not a real Line.
    private sealed class PurchaseEntryPlaceholder : INotifyPropertyChanged
    {
        /// <summary>
        /// Lets row templates tell this row from a real Line, which returns false.
        /// </summary>
        public bool IsEntryPlaceholder => true;
        public string SearchText { get => _searchText; set { _searchText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchText))); } }
        public string Name => "";
        public string Number => "";
        public string Unit => "";
        public string Code => "";
        public string Barcode => "";
        public decimal? Quantity => null;
        public decimal? Price => null;
        public decimal? Discount => null;
        public decimal? Tax => null;
        public decimal? Total => null;
        /// <summary>
        /// Writes are ignored, so editing the total on the entry row changes nothing.
        /// </summary>
        public decimal? EnteredTotal { get => null; set { } }
        public decimal? Stock => null;
        public decimal? LastPurchasePrice => null;
        public bool CanChangeUnit => false;
        public bool TracksSerialNumbers => false;
        public string SerialSummary => "";
        public event PropertyChangedEventHandler? PropertyChanged;
        private string _searchText = "";
    }
    private sealed record PaymentOption(PaymentMethod Value, string Name);
    private sealed class Line : INotifyPropertyChanged
    {
        private int _number; private decimal _quantity, _price, _discount, _tax, _total;
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// PropertyChanged is raised only when the value actually differs.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null) { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; PropertyChanged?.Invoke(this, new(name)); }
        public string SearchText { get; set; } = "";
        public Line() { }
        public bool IsEntryPlaceholder => false;
        /// <summary>
        /// Price is base cost times the unit factor, so a cost of 2.50 with factor 12 gives 30.00.
        /// Stock is divided by the factor, so 120 base units show as 10.
        /// </summary>
        public Line(ProductListItem product, decimal baseCost, ProductUnitView? selected, decimal? lastPurchaseBasePrice = null)
        {
            Product = product; BaseCost = baseCost; LastPurchaseBasePrice = lastPurchaseBasePrice;
            Selected = selected; ProductId = product.Id;
            Name = UiLanguage.Name(product.NameAr, product.NameEn);
            Unit = selected is null ? product.Unit : UiLanguage.Name(selected.Name, selected.NameEn); Stock = product.CurrentQuantity / (selected?.BaseFactor ?? 1m);
            Price = baseCost * (selected?.BaseFactor ?? 1m);
        }
        private decimal? LastPurchaseBasePrice { get; }
        public bool EntryIncludesTax { get; private set; }
        /// <summary>
        /// For example, a 15 percent rate with tax-inclusive entry gives 1.15, and exclusive entry
        /// gives 1.
        /// </summary>
        private decimal EntryFactor => EntryIncludesTax ? 1m + TaxRate / 100m : 1m;
        private ProductListItem? Product { get; }private decimal BaseCost { get; }private ProductUnitView? Selected { get; set; }
        public Guid? UnitId => Selected?.UnitId;
        public decimal? ExpectedUnitFactor => Selected?.BaseFactor;
        public string Code => Product?.ProductNumber ?? "";
        /// <summary>
        /// Uses the unit barcode when it is not blank, otherwise the product barcode, otherwise "".
        /// </summary>
        public string Barcode => string.IsNullOrWhiteSpace(Selected?.Barcode) ? Product?.Barcode ?? "" : Selected.Barcode!;
        public int? RequestLineIndex { get; init; }
        /// <summary>
        /// For example, 3 units of factor 12 give 36 base units.
        /// </summary>
        public decimal BaseQuantity => Quantity * (ExpectedUnitFactor ?? 1m);
        /// <summary>
        /// Only active units are offered; a line without a product has none, so CanChangeUnit is
        /// false.
        /// </summary>
        public IReadOnlyList<ProductUnitView> Units => Product?.UnitChoices.Where(x => x.IsActive).ToArray() ?? [];
        public bool CanChangeUnit => !UnitLocked && Units.Count > 1;
        public bool UnitLocked { get; set; }
        public bool TracksSerialNumbers => Product?.TracksSerialNumbers == true;
        public IReadOnlyList<string>? SerialNumbers { get; set; }
        public string SerialSummary => UiLanguage.T("أرقام: ", "Serials: ") + (SerialNumbers?.Count ?? 0);
        public void SetSerialNumbers(IReadOnlyList<string> numbers)
        {
            SerialNumbers = numbers;
            PropertyChanged?.Invoke(this, new(nameof(SerialSummary)));
        }
        public void SelectUnit(Guid id)
        {
            // Throws for a line built with the parameterless constructor, which has no product.
            var selected = ProductUnitSelection.ForPurchase(Product ?? throw new InvalidOperationException("Missing product"), id);
            var basePrice=BaseCost*selected.BaseFactor*EntryFactor;
            // The discount is checked against quantity times the new unit price before anything is
            // assigned, so a rejected unit leaves the line as it was. For example, quantity 2 at
            // 5.00 rejects a discount of 12.
            if(Discount>Quantity*basePrice) throw new InvalidOperationException(UiLanguage.T("الخصم أكبر من قيمة الصنف بالوحدة المختارة.","Discount exceeds the selected unit amount.")); Selected = selected; Unit = UiLanguage.Name(selected.Name, selected.NameEn);
            Stock = Product.CurrentQuantity / selected.BaseFactor; Price = basePrice;
            // Unit, Stock and the computed properties raise no events of their own, so they are
            // announced here.
            foreach (var n in new[]{nameof(Unit),nameof(Stock),nameof(LastPurchasePrice),nameof(UnitId),nameof(ExpectedUnitFactor),nameof(Barcode)}) PropertyChanged?.Invoke(this,new(n));
        }
        /// <summary>
        /// The price is rebuilt from base cost under the new basis, so 30.00 at 15 percent becomes
        /// 34.50 when tax is included.
        /// </summary>
        public void SetEntryBasis(bool include) { EntryIncludesTax = include; Price = BaseCost * (Selected?.BaseFactor ?? 1m) * EntryFactor; PropertyChanged?.Invoke(this, new(nameof(LastPurchasePrice))); }
        /// <summary>
        /// Scaled the same way as Price, so it stays comparable with the entered price.
        /// </summary>
        public decimal? LastPurchasePrice => LastPurchaseBasePrice is { } price
            ? price * (Selected?.BaseFactor ?? 1m) * EntryFactor
            : null;
        public int Number { get => _number; set => Set(ref _number, value); }
        public Guid ProductId { get; set; }public string Name { get; set; } = "";
        public string Unit { get; set; } = ""; public decimal Stock{get;set;} public decimal TaxRate { get; set; }
        public decimal Quantity { get => _quantity; set => Set(ref _quantity, value); }
        public decimal Price { get => _price; set => Set(ref _price, value); }
        public decimal Discount { get => _discount; set => Set(ref _discount, value); }
        public decimal Tax { get => _tax; set => Set(ref _tax, value); }
        /// <summary>
        /// EnteredTotal mirrors Total, so its binding is refreshed too.
        /// </summary>
        public decimal Total { get => _total; set { Set(ref _total, value); PropertyChanged?.Invoke(this, new(nameof(EnteredTotal))); } }
        public decimal EnteredTotal { get => Total; set
        {
            decimal price;
            // Solves the unit price back from the typed total and turns ArgumentException into a
            // localized message.
            try { price = PurchasePricing.PriceFromTotal(Quantity, value, Discount, TaxRate, EntryIncludesTax); }
            catch (ArgumentException) { throw new ArgumentException(UiLanguage.T("أدخل مجموعًا صحيحًا بمنزلتين عشريتين يتوافق مع الضريبة والخصم، وكمية أكبر من صفر.", "Enter a valid two-decimal total compatible with VAT and discount, and a positive quantity.")); }
            Price = price;
            // Tax and total are recalculated from the solved price, so the stored values follow
            // PurchasePricing rather than the raw typed total.
            var calc = PurchasePricing.Calculate(Quantity, Price, Discount, TaxRate, EntryIncludesTax, 100m).Calculation;
            Tax = calc.Tax; Total = calc.Total;
        } }
    }
}
