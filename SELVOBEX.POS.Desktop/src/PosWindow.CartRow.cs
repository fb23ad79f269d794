/*
 * Holds the till's cart state: a saved cart snapshot, one bindable line per product in the cart,
 * and display sizing. Each cart line is built from a product, an optional sale unit and add-on
 * options, and derives its unit price, tax rate, offer discount, stock and last purchase figures
 * for that unit. Setters and Set methods raise change notifications so bound views refresh. Total
 * and Tax change only when Recalculate runs, so callers must call it after editing quantity,
 * price, discounts or unit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    /// <summary>
    /// Snapshot of a whole sale (input, customer, scale tax flags, table, guests, repair billing,
    /// warranty picks) used to save and resume a cart; Installment is optional and Submitted starts
    /// false.
    /// </summary>
    private sealed record CartDraft(
        CompleteSaleInput Input,
        PartnerListItem Customer,
        bool[] ScaleTax,
        EarlierSaleChoice Earlier,
        string Table,
        int Guests,
        RepairBilling Repair,
        IReadOnlyList<WarrantySaleChoice> Warranties,
        InstallmentTender? Installment = null,
        bool Submitted = false)
    {
        /// <summary>The quotation the cart was opened from, as the sale input carries it.</summary>
        public Guid? QuoteId => Input.QuoteId;

        /// <summary>The ScaleIncludesTax flag of each cart row, in cart order.</summary>
        public bool[] ScaleIncludesTax => ScaleTax;
    }

    /// <summary>
    /// One cart line; derived values are computed on read, while Total and Tax are cached by
    /// Recalculate.
    /// </summary>
    private sealed class CartRow : INotifyPropertyChanged
    {
        private readonly ProductListItem _product;
        private ProductUnitView? _unit;
        private IReadOnlyList<ModifierOption> _options;
        private decimal _discount;
        private decimal _total;
        private decimal _tax;
        private decimal _unitPrice;
        private int _number;
        private string? _lineNote;
        private string? _scaleBarcode;
        private bool _unitLocked;
        private decimal? _lastPurchaseBasePrice;
        private Guid? _warrantyTemplateId;
        private decimal _quantity = 1m;
        private IReadOnlyList<ProductWarrantyChoice> _warrantyOptions = Array.Empty<ProductWarrantyChoice>();

        public CartRow(ProductListItem product, decimal defaultTax, bool taxEnabled, IReadOnlyList<ModifierOption> options, bool hasModifiers = false)
            : this(product, defaultTax, taxEnabled, options, hasModifiers, null)
        {
        }

        /// <summary>
        /// A null unitId lets ProductUnitSelection.ForSale pick the unit; if it gives none, the
        /// product's own sale price and unit name are used.
        /// </summary>
        public CartRow(ProductListItem product, decimal defaultTax, bool taxEnabled, IReadOnlyList<ModifierOption> options, bool hasModifiers, Guid? unitId)
        {
            _product = product;
            _unit = ProductUnitSelection.ForSale(product, unitId);
            _options = options;
            HasModifiers = hasModifiers;
            OptionIds = options.Select(x => x.Id).ToArray();
            // Ids are sorted before joining, so the same options picked in any order give the same
            // key.
            OptionKey = string.Join(",", OptionIds.Order());
            OptionPrice = options.Sum(x => x.Price);
            UnitPrice = (_unit?.SalePrice ?? product.SalePrice) + OptionPrice;
            // Tax applies only when tax is enabled for the sale, the product is taxable and its
            // category is not one of the three listed; otherwise the rate is 0.
            var taxable = taxEnabled && product.IsTaxable && product.TaxCategory is not ("Z" or "E" or "O");
            TaxRate = taxable ? product.TaxRate.GetValueOrDefault(defaultTax) : 0m;
            // Called here so Total and Tax hold valid values from the start.
            Recalculate();
        }

        public bool IsEntryPlaceholder => false;

        public Guid ProductId => _product.Id;

        public bool TracksSerialNumbers => _product.TracksSerialNumbers;

        public IReadOnlyList<string>? SerialNumbers { get; private set; }

        public string SerialSummary => UiLanguage.T("أرقام ", "Serials ") + (SerialNumbers?.Count ?? 0).ToString();

        public string SerialText => string.Join("\n", SerialNumbers ?? Array.Empty<string>());

        public void SetSerialNumbers(IReadOnlyList<string> numbers)
        {
            SerialNumbers = numbers;
            OnChanged(nameof(SerialNumbers));
            OnChanged(nameof(SerialSummary));
            OnChanged(nameof(SerialText));
        }

        public Guid? UnitId => _unit?.UnitId;

        public decimal? ExpectedUnitFactor => _unit?.BaseFactor;

        /// <summary>
        /// Quantity expressed in the product's base unit, e.g. 2 boxes with factor 12 give 24.
        /// </summary>
        public decimal BaseQuantity => Quantity * (_unit?.BaseFactor ?? 1m);

        public string Unit => _unit is { } unit ? UiLanguage.Name(unit.Name, unit.NameEn) : _product.Unit;

        public string Code => _product.ProductNumber;

        /// <summary>
        /// Stock is held in base units and shown in the chosen unit: 24 base units with factor 12
        /// show as 2.
        /// </summary>
        public decimal Stock => _product.CurrentQuantity / (_unit?.BaseFactor ?? 1m);

        /// <summary>
        /// Permission is read from the current user on every access, not cached.
        /// </summary>
        public bool CanViewStock => AppServices.Get<ICurrentUser>().HasPermission("sales.showStock");

        public bool CanViewLastPurchase => AppServices.Get<ICurrentUser>().HasPermission("sales.showLastPurchase");

        public decimal? LastPurchase
        {
            get
            {
                if (!CanViewLastPurchase)
                    return null;
                var factor = _unit?.BaseFactor ?? 1m;
                // The stored price is per base unit, so 0.5 × factor 12 gives 6 for a dozen; a
                // null price stays null and shows as "—".
                return _lastPurchaseBasePrice * factor;
            }
        }

        public string LastPurchaseText => LastPurchase?.ToString("N2") ?? "—";

        public string StockLabel => UiLanguage.T("الرصيد: ", "Stock: ") + Stock.ToString("0.###");

        public string LastPurchaseLabel => UiLanguage.T("آخر شراء: ", "Last purchase: ") + LastPurchaseText;

        public string LastPurchaseHint => UiLanguage.T(
            "سعر آخر شراء قبل الضريبة والخصم، للوحدة المختارة؛ — يعني لا يوجد شراء سابق.",
            "Last purchase price before VAT and discount, for the selected unit; — means no previous purchase.");

        public void SetLastPurchase(decimal? price)
        {
            _lastPurchaseBasePrice = price;
            foreach (var name in new[] { nameof(LastPurchase), nameof(LastPurchaseText), nameof(LastPurchaseLabel) })
                OnChanged(name);
        }

        /// <summary>
        /// A new filtered array is built on each read; only active units count.
        /// </summary>
        public IReadOnlyList<ProductUnitView> Units => _product.UnitChoices.Where(x => x.IsActive).ToArray();

        public bool HasUnitChoice => Units.Count > 1;

        /// <summary>
        /// Scale-label lines and serial-tracked lines keep their unit, as do lines marked
        /// UnitLocked.
        /// </summary>
        public bool CanChangeUnit => HasUnitChoice && !UnitLocked && ScaleBarcode == null && !TracksSerialNumbers;

        public bool UnitLocked
        {
            get => _unitLocked;
            set
            {
                _unitLocked = value;
                OnChanged(nameof(CanChangeUnit));
            }
        }

        public string? ScaleBarcode
        {
            get => _scaleBarcode;
            set
            {
                _scaleBarcode = value;
                OnChanged(nameof(ScaleBarcode));
                OnChanged(nameof(CanChangeUnit));
            }
        }

        public string ProductName => ItemNamePresentation.Display(_product.NameAr, _product.NameEn);

        public string Name => ProductName + (string.IsNullOrEmpty(OptionsText) ? "" : "\n" + OptionsText);

        public bool HasModifiers { get; }

        public bool OfferPercent => _product.OfferPercent;

        public decimal OfferValue => _product.OfferValue;

        public decimal PointDiscount { get; set; }

        public decimal OfferDiscount
        {
            get
            {
                // Offer applies to the base price only, never to the add-on options.
                var basePrice = UnitPrice - OptionPrice;
                // A percent offer of 15 on a base of 10 gives 1.5 per unit; a fixed offer is
                // capped at the base price, so an offer of 15 on 10 gives 10.
                var perUnit = Math.Min(basePrice, OfferPercent ? basePrice * OfferValue / 100m : OfferValue);
                // With 1.5 per unit and quantity 3 the offer is 4.50, rounded to 2 places away
                // from zero.
                return Math.Round(perUnit * Quantity, 2, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// Base value less manual and offer discounts, excluding options and PointDiscount, floored
        /// at 0.
        /// </summary>
        public decimal EligibleNet => Math.Max(0m, Quantity * (UnitPrice - OptionPrice) - Discount - OfferDiscount);

        public string OptionsText => string.Join(" • ", _options.Select(x => UiLanguage.Name(x.NameAr, x.NameEn) + $" +{x.Price:N2} ⃁"));

        public bool IsScaleProduct => _product.IsScaleProduct;

        public string QuantityFormat => IsScaleProduct ? "0.000" : "0.00";

        public string QuantityText => Quantity.ToString(QuantityFormat);

        public string PriceSummary => $"{QuantityText} × {UnitPrice:N2} ⃁";

        public string OptionKey { get; private set; }

        public decimal OptionPrice { get; private set; }

        public IReadOnlyList<Guid> OptionIds { get; private set; }

        public decimal TaxRate { get; }

        public string? LineNote
        {
            get => _lineNote;
            set
            {
                _lineNote = value;
                OnChanged(nameof(LineNote));
            }
        }

        public decimal GrossAmount => Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);

        public decimal UnitPrice
        {
            get => _unitPrice;
            set
            {
                _unitPrice = value;
                OnChanged(nameof(UnitPrice));
                OnChanged(nameof(PriceSummary));
                OnChanged(nameof(GrossAmount));
            }
        }

        public int Number
        {
            get => _number;
            set
            {
                // Skips the notification when the number is unchanged.
                if (_number == value)
                    return;
                _number = value;
                OnChanged(nameof(Number));
            }
        }

        public decimal Quantity
        {
            get => _quantity;
            set
            {
                _quantity = value;
                OnChanged(nameof(Quantity));
                OnChanged(nameof(QuantityText));
                OnChanged(nameof(PriceSummary));
                OnChanged(nameof(BaseQuantity));
                OnChanged(nameof(GrossAmount));
            }
        }

        public decimal Discount
        {
            get => _discount;
            set
            {
                _discount = value;
                OnChanged(nameof(Discount));
            }
        }

        public decimal Total
        {
            get => _total;
            private set
            {
                _total = value;
                OnChanged(nameof(Total));
            }
        }

        public decimal Tax
        {
            get => _tax;
            private set
            {
                _tax = value;
                OnChanged(nameof(Tax));
            }
        }

        /// <summary>
        /// Swaps the sale unit while keeping quantity and options; the caller must call Recalculate
        /// afterwards, as Total and Tax are not updated here.
        /// </summary>
        public void SetUnit(Guid id)
        {
            if (!CanChangeUnit)
                throw new InvalidOperationException(UiLanguage.T(
                    "هذا السطر لا يسمح بتغيير الوحدة؛ الملصق الميزاني والعرض المحفوظ ثابتان.",
                    "This line has a fixed unit (scale label or saved quote)."));
            var unit = ProductUnitSelection.ForSale(_product, id);
            var price = unit.SalePrice + OptionPrice;
            // Quantity 2 at a new price of 3 gives 6, so a discount of 8 is rejected before any
            // state changes.
            if (Discount > Quantity * price)
                throw new InvalidOperationException(UiLanguage.T(
                    "عدّل الخصم قبل تغيير الوحدة؛ يتجاوز قيمة السطر الجديدة.",
                    "Adjust the discount before changing units; it exceeds the new line value."));
            _unit = unit;
            UnitPrice = price;
            foreach (var name in new[] { nameof(UnitId), nameof(ExpectedUnitFactor), nameof(BaseQuantity), nameof(Unit), nameof(Stock), nameof(StockLabel), nameof(LastPurchase), nameof(LastPurchaseText), nameof(LastPurchaseLabel) })
                OnChanged(name);
        }

        public void SetOptions(IReadOnlyList<ModifierOption> options)
        {
            // Recovers the price without old options so a manually changed base price survives:
            // UnitPrice 14 with options 4 gives 10, and new options of 1.5 make it 11.5.
            var basePrice = UnitPrice - OptionPrice;
            _options = options;
            OptionIds = options.Select(x => x.Id).ToArray();
            OptionKey = string.Join(",", OptionIds.Order());
            OptionPrice = options.Sum(x => x.Price);
            UnitPrice = basePrice + OptionPrice;
            foreach (var name in new[] { nameof(Name), nameof(OptionsText), nameof(UnitPrice), nameof(PriceSummary) })
                OnChanged(name);
        }

        public bool ScaleIncludesTax { get; init; }

        /// <summary>
        /// Combines manual, offer and point discounts into one deduction and picks the
        /// tax-inclusive or tax-exclusive calculator.
        /// </summary>
        public InvoiceLineCalculation Recalculate()
        {
            // Scale-label lines follow their own ScaleIncludesTax flag; other lines follow the
            // window-wide _pricesIncludeTax setting shared by all rows.
            var includesTax = ScaleBarcode == null ? _pricesIncludeTax : ScaleIncludesTax;
            var deduction = Discount + OfferDiscount + PointDiscount;
            var line = includesTax
                ? TaxInclusivePricing.CalculateLine(Quantity, UnitPrice, deduction, TaxRate).Item2
                : InvoiceCalculator.CalculateLine(Quantity, UnitPrice, deduction, TaxRate);
            Total = line.Total;
            Tax = line.Tax;
            return line;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Lines without a category map to Guid.Empty.
        /// </summary>
        public Guid KitchenCategoryId => _product.CategoryId ?? Guid.Empty;

        public string KitchenName => _product.NameAr;

        public bool HasWarrantyOptions => _warrantyOptions.Count > 0;

        public IReadOnlyList<ProductWarrantyChoice> WarrantyOptions => _warrantyOptions;

        public Guid? WarrantyTemplateId => _warrantyTemplateId;

        public bool WarrantyChanged { get; private set; }

        public string WarrantyLabel
        {
            get
            {
                if (!HasWarrantyOptions)
                    return "";
                // An id not among the options, or null, shows as no warranty.
                var chosen = _warrantyOptions.FirstOrDefault(x => x.Template.Id == _warrantyTemplateId);
                return chosen is null ? UiLanguage.T("بلا ضمان", "No warranty") : WarrantyText.Short(chosen.Template);
            }
        }

        /// <summary>
        /// Replacing the options resets the choice to the default option, or to none if no option
        /// is default, and clears WarrantyChanged.
        /// </summary>
        public void SetWarrantyOptions(IReadOnlyList<ProductWarrantyChoice> options)
        {
            _warrantyOptions = options;
            _warrantyTemplateId = options.FirstOrDefault(x => x.IsDefault)?.Template.Id;
            WarrantyChanged = false;
            OnChanged(nameof(HasWarrantyOptions));
            OnChanged(nameof(WarrantyLabel));
        }

        public ProductListItem Product => _product;

        /// <summary>
        /// How the line discount was given. An invoice-wide discount is spread over the lines as
        /// amounts; removing it sets None.
        /// </summary>
        public DiscountType DiscountType { get; set; }

        /// <summary>
        /// The discount per unit for Amount, or the percent of the gross for Percentage. Setting it
        /// recomputes the line Discount from the current quantity and price; None clears it.
        /// </summary>
        public decimal DiscountValue
        {
            get => _discountValue;
            set
            {
                _discountValue = value;
                Discount = DiscountType switch
                {
                    DiscountType.Amount => Math.Round(value * Quantity, 2, MidpointRounding.AwayFromZero),
                    DiscountType.Percentage => Math.Round(GrossAmount * value / 100m, 2, MidpointRounding.AwayFromZero),
                    _ => 0m
                };
            }
        }
        private decimal _discountValue;

        public void ChooseWarranty(Guid? templateId)
        {
            _warrantyTemplateId = templateId;
            var defaultId = _warrantyOptions.FirstOrDefault(x => x.IsDefault)?.Template.Id;
            // Marks a change only when the pick differs from the default; choosing null when no
            // default exists leaves it false.
            WarrantyChanged = templateId != defaultId;
            OnChanged(nameof(WarrantyLabel));
        }
    }

#if POS_WINDOW_DISPLAY_SIZE_V1
    // A second declaration of DisplaySize, which PosWindow.NestedTypes.cs declares;
    // kept for reference.
    private sealed partial record DisplaySize(double NameSize, double RowScale);
#endif

    /// <summary>How a cart line's discount was entered.</summary>
    private enum DiscountType { None, Amount, Percentage }
}
