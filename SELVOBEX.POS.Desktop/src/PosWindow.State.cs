/*
 * The window-wide state the other PosWindow pieces share: the services the constructor stores,
 * the busy flags that keep payment, hold, scan and missing-product paths from overlapping, the
 * layout switches (barcode, hybrid, square tiles), the current table, quote, repair and earlier
 * sale of the cart, the pending cart draft, and the controls built in code (toolbars, popups and
 * the held-orders badge).
 */
using System.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Desktop;

public partial class PosWindow
{
    private readonly IProductService _products;
    private readonly ILookupService _lookups;
    private readonly IPartnerService _partners;
    private readonly ISalesService _sales;
    private readonly IShortcutService _shortcuts;
    private readonly IApplicationSettingsService _settings;
    private readonly ICurrentUser _currentUser;
    private readonly IShiftService _shifts;
    private readonly IDevicePreferencesService _preferences;
    private readonly IServiceProvider _services;

    // Busy flags: each path returns at once while another one runs.
    private bool _paying;
    private bool _holdingSale;
    private bool _scanning;
    private bool _addingMissingProduct;
    private bool _choosingPayment;
    private bool _choosingTouchUnit;
    private bool _selectingEmployee;
    private bool _resolvingCart;
    private bool _refreshingCustomers;
    private bool _loading;

    // Layout.
    private bool _barcodeLayout;
    private bool _hybridLayout;
    private bool _squareDesign;
    private int _hybridColumns;
    private CancellationTokenSource? _hybridReload;
    private (double Target, bool IsBarcode)? _appliedTouchTarget;
    private bool _screenSizingEnabled;
    private bool _layoutSwitchConfirmed;
    private bool _categorySearchLayoutWired;
    private bool _shortcutsFromLists;
    private bool _showNotesAndLoyalty;
    private PosWindow? _previousLayout;
    /// <summary>The zoom step of the tools menu: 0 is 100 %, each step 5 % more or less.</summary>
    private int _padding;
    private bool _reopen;

    // Sale state.
    /// <summary>Window-wide, read by every cart row's Recalculate.</summary>
    private static bool _pricesIncludeTax;
    private bool _billDiscountPercent;
    private bool _canRecordEarlier;
    private bool _cashCalculatorConfirmed;
    private bool _hasFitments;
    private bool _tablePaid;
    private bool _shiftRefusalShown;
    private bool _invoiceAmountCalculationFailed;
    private InvoiceAmountWarning _invoiceAmountWarning = InvoiceAmountWarning.Off;
    private PaymentMethod? _preferredPayment;
    private string? _paymentMenuGesture;
    private Guid? _quoteId;
    private int _redeemPoints;
    private int _loyaltyGeneration;
    private string? _currentTable;
    private int _currentGuests;
    private Guid? _currentTableAreaId;
    private IReadOnlyList<TableArea> _tableAreas = Array.Empty<TableArea>();
    private RepairBilling? _pendingRepair;
    private EarlierSaleChoice? _earlierSale;
    private SalesEmployeeOption? _saleEmployee;
    private string? _customerPhone;
    private string? _legacyInternalMemo;
    private CartRow? _lastAddedRow;
    private Guid? _lastAutomaticSerialPrompt;
    private SaleReceipt? _lastReceipt;
    private SaleReceipt? _recoveredReceipt;
    private Guid? _recoveredActor;
    private Guid _paymentRecoveryActor;

    // Cart draft kept on disk until the sale is confirmed.
    private CartDraftFile? _cartDraftFile;
    private CartDraft? _submittedCart;
    private bool _cartDraftBlocked;
    private DispatcherTimer? _cartSaveTimer;
    private DispatcherTimer? _sessionSaveTimer;

    // Search.
    private CancellationTokenSource? _searchDelay;
    private Popup? _suggestions;
    private ListBox? _suggestionList;
    private string? _suggestionTerm;
    private Popup? _missingProductHint;
    private TextBlock? _missingProductText;
    private string? _missingProductTerm;
    private Button? _addMissingProductButton;

    // Controls built in code.
    private PartnerSearchPicker? _customerPicker;
    private Popup? _customerPopup;
    private Popup? _employeePicker;
    private Popup? _heldOrdersPopup;
    private Popup? _shortcutHelpPopup;
    private Grid? _holdTools;
    private TextBlock? _holdCaption;
    private Border? _heldBadge;
    private TextBlock? _heldCount;
    private Grid? _salesToolbar;
    private ContentControl? _salesSearchHost;
    private Button? _salesToolsButton;
    private Button? _tablesButton;
    private DataGridColumn? _serialCartColumn;
    private DataGridTemplateColumn? _warrantyCartColumn;
    private StackPanel? _barcodeTitle;
    private TextBlock? _barcodeDate;
    private TextBlock? _barcodeTime;
    private TextBlock? _barcodeQuantityCaption;
    private TextBlock? _barcodeFinalCaption;
    private Border? _barcodeFinalCard;
    private readonly PosToast _toast = new();

    /// <summary>
    /// The signed-in cashier's protected cart draft. Load pairs the stored draft with that
    /// cashier, who later resolves a payment the draft records.
    /// </summary>
    private sealed class CartDraftFile(CentralProtectedFile<CartDraft> file, Guid actor)
    {
        internal sealed record Recovery(CartDraft? Draft = null, Guid ActorUserId = default);

        public CartDraft? Read() => file.Read();
        public void Update(Func<CartDraft?, CartDraft?> update) => file.Update(update);
        public Recovery Load() => new(file.Read(), actor);
    }

    /// <summary>A dining area and the table names in it.</summary>
    private sealed record TableArea(Guid Id, string Name, IReadOnlyList<string> Tables);

    /// <summary>Short notices for the sales screen, shown through the shared Toast pill.</summary>
    private sealed class PosToast
    {
        public void Show(string text) => Toast.Show(text);
    }
}
