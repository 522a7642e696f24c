using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.Views.Checkout;
using TelvaRia.Desktop.Views.Payment;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.ViewModels.Checkout;

public partial class SaleViewModel : ObservableRecipient
{
    private readonly ProductLookupService _lookup;
    private readonly TerminalContextService _context;
    private readonly OrderService _orderService;
    private readonly ReceiptService _receiptService;
    private readonly LocalTerminalConfig _terminalConfig;
    private readonly LiveStockService _liveStock;
    private readonly SalesOrderService _salesOrders;
    private readonly BranchStockCache _stockCache;
    private readonly IDbContextFactory<LocalDbContext> _factory;
    private readonly ILogger<SaleViewModel> _logger;
    private readonly ShopperLookupService _shoppers;
    private readonly LiveShopperBalanceService _liveShopperBalance;
    /// <summary>
    /// While true, a line's quantity callback does nothing. Every path that changes a quantity
    /// itself sets this around the write, and then recalculates totals on its own. Otherwise the
    /// change would be checked and totalled twice.
    /// </summary>
    private bool _suppressCallbacks;
    private bool _isOfflineLocked;

    public SaleViewModel(IMessenger messenger,
                         ProductLookupService lookup,
                         TerminalContextService context,
                         OrderService orderService,
                         ReceiptService receiptService,
                         LocalTerminalConfig terminalConfig,
                         LiveStockService liveStock,
                         SalesOrderService salesOrders,
                         BranchStockCache stockCache,
                         IDbContextFactory<LocalDbContext> factory,
                         ILogger<SaleViewModel> logger,
                         ShopperLookupService shoppers,
                         LiveShopperBalanceService liveShopperBalance) : base(messenger)
    {
        _lookup = lookup;
        _context = context;
        _orderService = orderService;
        _receiptService = receiptService;
        _terminalConfig = terminalConfig;
        _liveStock = liveStock;
        _salesOrders = salesOrders;
        _stockCache = stockCache;
        _factory = factory;
        _logger = logger;
        _shoppers = shoppers;
        _liveShopperBalance = liveShopperBalance;
        // Assigned to the field, not the generated property. OnAutoPrintReceiptChanged therefore
        // does not run, and the config is not re-saved on start-up.
        _autoPrintReceipt = terminalConfig.AutoPrintReceipt;

        Tabs.Add(ActiveTab);
        ActiveTab.IsActive = true;

        // The open bills belong to the signed-in user: a different user
        // signing in, or a logout, starts over with a single empty bill.
        messenger.Register<UserLoggedInMessage>(this, (_, msg) =>
        {
            // _uiDispatcher and _activeTab are field initializers, so they already hold values
            // when this constructor body runs. That is true even though they are declared further
            // down.
            Guid? previousOwnerId = _tabsOwnerUserId;
            _tabsOwnerUserId = msg.User.Id;

            // The same user signing in again keeps their open bills. The first sign-in always
            // resets, because the owner starts as null.
            if (previousOwnerId != msg.User.Id)
                _uiDispatcher.InvokeAsync(ResetTabs);

            _ = LoadProductSuggestionsAsync();
        });
        messenger.Register<UserLoggedOutMessage>(this, (_, _) => _uiDispatcher.InvokeAsync(() =>
        {
            _tabsOwnerUserId = null;
            ResetTabs();
        }));
        messenger.Register<StockChangedMessage>(this, (_, _) => _ = LoadProductSuggestionsAsync());
        messenger.Register<CatalogChangedMessage>(this, (_, _) => _ = LoadProductSuggestionsAsync());
        messenger.Register<SyncCompletedMessage>(this,
            (_, _) => _uiDispatcher.InvokeAsync(() => LoadProductSuggestionsAsync()));

        messenger.Register<SyncStatusChangedMessage>(this, (_, msg) =>
        {
            // The till is locked only when the sync state is offline-locked and no manager bypass
            // is in force.
            _isOfflineLocked = msg.State == ConnectivityState.Locked
                            && !_context.IsOfflineLockBypassed;
            _uiDispatcher.InvokeAsync(NotifyCheckoutCanExecute);
        });
        messenger.Register<ManagerBypassMessage>(this, (_, msg) =>
        {
            // An active bypass clears the lock at once. An ending bypass leaves the flag alone
            // until the next sync status message sets it again.
            if (msg.Active) _isOfflineLocked = false;
            _uiDispatcher.InvokeAsync(NotifyCheckoutCanExecute);
        });

        messenger.Register<StockBaselineRefreshedMessage>(this,
            (_, _) => _uiDispatcher.InvokeAsync(RefreshStockFreshness));

        // An Online Payments / Credit Sales switch takes effect on this
        // terminal immediately, without waiting for the next session event.
        messenger.Register<ResolvedSettingsChangedMessage>(this,
            (_, _) => _uiDispatcher.InvokeAsync(RefreshPaymentMethodAvailability));

        // Re-evaluate even when no refresh arrives — a terminal might be
        // left open all day over a flaky connection.
        //
        // The timer ticks on the same dispatcher the message handlers
        // marshal to.
        _freshnessTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, _uiDispatcher)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _freshnessTimer.Tick += (_, _) => RefreshStockFreshness();
        _freshnessTimer.Start();
    }

    /// <summary>The user the open bills belong to, so a different user signing in starts afresh.</summary>
    private Guid? _tabsOwnerUserId;

    /// <summary>
    /// The dispatcher every message handler marshals to: the application's
    /// dispatcher, or the current one when there is no application.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _uiDispatcher =
        System.Windows.Application.Current?.Dispatcher
        ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

    /// <summary>
    /// Open bills, in display order. The active one is kept distinct so the
    /// cart projection and the commands have a single, unambiguous source.
    /// </summary>
    public ObservableCollection<SaleTabViewModel> Tabs { get; } = [];

    public const int MaxTabs = 5;

    [ObservableProperty]
    private SaleTabViewModel _activeTab = new();

    [ObservableProperty]

    private decimal _subtotalAmount;

    [ObservableProperty]
    private decimal _vatAmount;

    [ObservableProperty]
    private decimal _grandTotal;

    [ObservableProperty]
    private int _totalItemCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLineDiscounts))]
    private decimal _lineDiscountTotal;

    [ObservableProperty]
    private string _barcodeInput = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ProductSuggestionItem> _productNameSuggestions = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStockWarning))]
    private string? _stockWarningMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStockFreshnessMessage))]
    private string? _stockFreshnessMessage;

    [ObservableProperty]
    private string _numpadBuffer = string.Empty;

    [ObservableProperty]
    private string _numpadDisplay = "—";

    [ObservableProperty]
    private bool _autoPrintReceipt;

    partial void OnAutoPrintReceiptChanged(bool value)
    {
        _terminalConfig.AutoPrintReceipt = value;
        _terminalConfig.Save();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSalesOrderMessage))]
    private string? _salesOrderMessage;

    /// <summary>How many open bills hold at least one item.</summary>
    public int OpenBillCount => Tabs.Count(t => t.ItemCount > 0);

    // ---------------------------------------------------------------
    // Active bill projection
    // ---------------------------------------------------------------

    public ObservableCollection<CartItemViewModel> CartItems => ActiveTab.Items;

    public decimal DiscountAmount
    {
        get => ActiveTab.DiscountAmount;
        set
        {
            // The setter only stores the value and raises change notices. Callers must recalculate
            // totals themselves.
            if (ActiveTab.DiscountAmount == value) return;
            ActiveTab.DiscountAmount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasOrderDiscount));
        }
    }

    public CartItemViewModel? LastScannedItem
    {
        get => ActiveTab.LastScannedItem;
        set
        {
            if (ReferenceEquals(ActiveTab.LastScannedItem, value)) return;
            ActiveTab.LastScannedItem = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<SaleChargeViewModel> Charges => ActiveTab.Charges;

    public decimal ChargesAmount => ActiveTab.Charges.Sum(c => c.Amount);

    public bool HasCharges => ActiveTab.Charges.Count > 0;

    public string? CustomerName => ActiveTab.CustomerName;

    public string? CustomerPhone => ActiveTab.CustomerPhone;

    public string? CustomerDisplay => ActiveTab.CustomerDisplay;

    public bool HasCustomer => ActiveTab.HasCustomer;

    public string CustomerButtonText => HasCustomer
        ? "👤  " + ActiveTab.CustomerDisplay + "  [F7]"
        : "👤  Add Customer  [F7]";

    public bool HasLineDiscounts => LineDiscountTotal > 0;

    public bool HasOrderDiscount => DiscountAmount > 0;

    public bool HasStockWarning => !string.IsNullOrEmpty(StockWarningMessage);

    /// <summary>
    /// Every product of the business unit with its categories and stock
    /// reading; the suggestions shown are filtered from this list.
    /// </summary>
    private IReadOnlyList<ProductSuggestionItem> _allSuggestions = [];

    /// <summary>
    /// The text behind the current suggestions, so they can be re-filtered
    /// when a reload lands without losing what the cashier was typing.
    /// </summary>
    private string _suggestionQuery = string.Empty;

    /// <summary>
    /// One suggestion load at a time, so overlapping reloads cannot finish
    /// out of order and leave an older list on screen.
    /// </summary>
    private readonly SemaphoreSlim _suggestionGate = new(1, 1);

    public async Task LoadProductSuggestionsAsync()
    {
        Guid buId = _context.BusinessUnit?.Id ?? Guid.Empty;
        // Returns before taking the gate, so a missing business unit never holds up other loads.
        if (buId == Guid.Empty) return;

        await _suggestionGate.WaitAsync();
        try
        {
        // With no branch, every product shows StockReading.Zero.
        _allSuggestions = await ProductSuggestionItem.LoadAllAsync(_lookup, buId, _context.Branch?.Id ?? Guid.Empty);

        // The stock figures were just read, so re-check how fresh they are.
        RefreshStockFreshness();

        UpdateProductSuggestions(_suggestionQuery);
        }
        finally
        {
            _suggestionGate.Release();
        }
    }

    /// <summary>
    /// How long the local stock figures are trusted after they were last
    /// confirmed with the server. Older figures may miss sales rung on
    /// other terminals, so the cashier is told so.
    /// </summary>
    private static readonly TimeSpan StockStaleAfter = TimeSpan.FromMinutes(10);

    private void RefreshStockFreshness()
    {
        DateTime? pulledAt = _stockCache.PulledAt;
        if (pulledAt is null)
        {
            StockFreshnessMessage =
                "Stock figures have never been confirmed with the server — they reflect this terminal only.";
            return;
        }

        // PulledAt is compared against UtcNow, so it must be recorded in UTC.
        var age = DateTime.UtcNow - pulledAt.Value;
        if (age < StockStaleAfter)
        {
            StockFreshnessMessage = null;
            return;
        }

        // The figure is truncated: 75 minutes reads "1h ago" and 25 minutes reads "25 min ago".
        // Anything under ten minutes shows no message.
        string ago = age.TotalHours >= 1
            ? $"{(int)age.TotalHours}h ago"
            : $"{(int)age.TotalMinutes} min ago";
        StockFreshnessMessage =
            $"Stock last confirmed {ago} — sales on other terminals since then are not included.";
    }

    /// <summary>Re-checks the stock freshness message periodically.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _freshnessTimer;

    public bool HasStockFreshnessMessage => !string.IsNullOrEmpty(StockFreshnessMessage);

    /// <summary>
    /// Re-filters the loaded products by the given text and remembers it,
    /// so the next reload applies the same filter.
    /// </summary>
    public void UpdateProductSuggestions(string query)
    {
        _suggestionQuery = query?.Trim() ?? string.Empty;
        // A new collection is assigned each time, so the generated setter raises the change notice
        // for the suggestion list.
        ProductNameSuggestions = new ObservableCollection<ProductSuggestionItem>(
            ProductSuggestionFilter.Apply(_allSuggestions, _suggestionQuery));
    }

    /// <summary>
    /// The selected line of the active bill. A change of selection resets
    /// the numpad to the new line's quantity.
    /// </summary>
    public CartItemViewModel? SelectedCartItem
    {
        get => ActiveTab.SelectedItem;
        set
        {
            if (ReferenceEquals(ActiveTab.SelectedItem, value)) return;
            ActiveTab.SelectedItem = value;
            OnPropertyChanged();
            OnSelectedCartItemChanged(value);
        }
    }

    private void OnSelectedCartItemChanged(CartItemViewModel? value)
    {
        // Qty is entered after selection, so each selection starts fresh.
        NumpadBuffer = string.Empty;
        // The display shows the whole number of the quantity; any fraction is dropped.
        NumpadDisplay = value is null ? "—" : ((int)value.Quantity).ToString();
    }

    // ---------------------------------------------------------------
    // Bills
    // ---------------------------------------------------------------

    [RelayCommand]
    private void SwitchTab(SaleTabViewModel? tab)
    {
        if (tab is null || ReferenceEquals(tab, ActiveTab) || !Tabs.Contains(tab)) return;
        ActiveTab.IsActive = false;
        ActiveTab = tab;
        ActiveTab.IsActive = true;
        RefreshActiveTabProjection();
    }

    private bool CanOpenNewTab() => Tabs.Count < MaxTabs;

    [RelayCommand(CanExecute = nameof(CanOpenNewTab))]
    private void NewTab()
    {
        // Repeated here because the sales order recall calls this method directly, without going
        // through the command's CanExecute.
        if (!CanOpenNewTab()) return;

        var tab = new SaleTabViewModel();
        Tabs.Add(tab);
        RelabelAutoNamedTabs();
        NewTabCommand.NotifyCanExecuteChanged();
        SwitchTab(tab);
    }

    [RelayCommand]
    private void CloseTab(SaleTabViewModel? tab)
    {
        tab ??= ActiveTab;
        if (!Tabs.Contains(tab)) return;

        // Closing a bill on a live till can throw away someone's sale, so an
        // occupied tab asks first. The last bill is never truly closed —
        // clearing it is the sensible interpretation of closing the only one.
        if (tab.ItemCount > 0)
        {
            var confirm = System.Windows.MessageBox.Show(
                $"{tab.Label} still has {tab.ItemCount} item(s) totalling UGX {tab.GrandTotal:N0}.\n\n" +
                "Discard this bill?",
                "Discard Bill", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;
        }

        DiscardTab(tab);
    }

    [RelayCommand]
    private void RenameTab(SaleTabViewModel? tab)
    {
        tab ??= ActiveTab;
        if (!Tabs.Contains(tab)) return;

        var dialog = new RenameBillDialog(tab.IsRenamed ? tab.Label : string.Empty)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        // A null name from the dialog removes the custom name and returns the bill to its
        // positional label.
        tab.IsRenamed = dialog.BillName is not null;
        tab.Label = dialog.BillName ?? AutoLabelFor(tab);
    }

    /// <summary>
    /// Back to a single empty bill. Called when the user signs out or a
    /// different user signs in, because one cashier's half-finished bills
    /// have no business on the next one's till.
    /// </summary>
    public void ResetTabs()
    {
        while (Tabs.Count > 1) Tabs.RemoveAt(Tabs.Count - 1);
        // The first bill object is kept and reset, so the view's binding to it is never left
        // pointing at a removed tab.
        ActiveTab = Tabs[0];
        ActiveTab.Reset(SaleTabViewModel.DefaultLabel);
        ActiveTab.IsActive = true;
        NewTabCommand.NotifyCanExecuteChanged();
        RefreshActiveTabProjection();
    }

    /// <summary>Closes a tab that is known to be expendable.</summary>
    private void DiscardTab(SaleTabViewModel tab)
    {
        if (Tabs.Count == 1)
        {
            // The last bill cannot disappear — clear it instead.
            tab.Reset(SaleTabViewModel.DefaultLabel);
            RefreshActiveTabProjection();
            return;
        }

        int closed = Tabs.IndexOf(tab);
        bool wasActive = ReferenceEquals(tab, ActiveTab);
        Tabs.Remove(tab);
        RelabelAutoNamedTabs();
        NewTabCommand.NotifyCanExecuteChanged();

        if (!wasActive) return;

        // Land on the bill that slid into the closed position, or the last one.
        ActiveTab = Tabs[Math.Min(closed, Tabs.Count - 1)];
        ActiveTab.IsActive = true;
        RefreshActiveTabProjection();
    }

    /// <summary>
    /// Re-raises every binding that reads the active tab. Those properties
    /// carry no property-changed plumbing of their own — they delegate to the
    /// tab — so a switch has to be projected onto the view explicitly.
    /// </summary>
    private void RefreshActiveTabProjection()
    {
        OnPropertyChanged(nameof(ActiveSalesOrderCode));
        // Cleared on the tab directly, which bypasses the SelectedCartItem setter and its numpad
        // reset. The numpad is reset explicitly below.
        ActiveTab.SelectedItem = null;
        OnPropertyChanged(nameof(CartItems));
        OnPropertyChanged(nameof(DiscountAmount));
        OnPropertyChanged(nameof(HasOrderDiscount));
        OnPropertyChanged(nameof(SelectedCartItem));
        OnPropertyChanged(nameof(LastScannedItem));
        RaiseChargesChanged();
        RaiseCustomerChanged();
        NumpadBuffer = string.Empty;
        NumpadDisplay = "—";
        StockWarningMessage = null;
        RecalculateTotals();
    }

    /// <summary>Keeps untouched bills numbered in display order; a named bill keeps its name.</summary>
    private void RelabelAutoNamedTabs()
    {
        for (int i = 0; i < Tabs.Count; i++)
        {
            // Closing Bill 2 of three makes the old Bill 3 into Bill 2. A renamed bill keeps its
            // own name but still takes up a position.
            if (!Tabs[i].IsRenamed) Tabs[i].Label = $"Bill {i + 1}";
        }
    }

    private string AutoLabelFor(SaleTabViewModel tab) => $"Bill {Tabs.IndexOf(tab) + 1}";

    /// <summary>
    /// How many of a product are held on bills other than the active one.
    ///
    /// Each bill is sized against the full branch stock, so open bills
    /// together could claim more than is there; the quantity held elsewhere
    /// is taken off what this bill may use.
    /// </summary>
    public decimal QuantityHeldOnOtherBills(Guid productId) =>
        Tabs.Where(t => !ReferenceEquals(t, ActiveTab))
            .SelectMany(t => t.Items)
            .Where(i => i.ProductId == productId)
            .Sum(i => i.Quantity);

    /// <summary>
    /// The most of a product this bill may take — the branch stock less
    /// whatever another open bill has already claimed, never below zero.
    /// </summary>
    private int CeilingFor(CartItemViewModel item)
    {
        // Worked example: the line shows 8 in stock and other bills hold 5, so this bill may take
        // 3. If the others hold 10, the result clamps to 0. The cast truncates, so 2.5 becomes 2.
        decimal available = item.AvailableStock - QuantityHeldOnOtherBills(item.ProductId);
        return (int)Math.Max(0, available);
    }

    private string OutOfStockMessage(string productName, Guid productId)
    {
        decimal heldElsewhere = QuantityHeldOnOtherBills(productId);
        return heldElsewhere > 0
            ? $"{productName} — the remaining {heldElsewhere:N0} is held on another bill."
            : $"{productName} is out of stock — cannot add more.";
    }

    private string StockLimitMessage(string productName, Guid productId, int ceiling)
    {
        decimal heldElsewhere = QuantityHeldOnOtherBills(productId);
        return heldElsewhere > 0
            ? $"{productName} — only {ceiling} available on this bill, {heldElsewhere:N0} is held on another."
            : $"{productName} only has {ceiling} in stock.";
    }

    // ---------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddByBarcodeAsync(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode)) return;

        // A sales order number typed into this box is a recall, not a scan.
        // When the code is not a known order, it is read as a scan instead.
        if (SalesOrderNumber.LooksLikeCode(barcode) && await TryRecallSalesOrderAsync(barcode))
        {
            BarcodeInput = string.Empty;
            return;
        }

        // Reached only when the text is read as a scan, so a leftover order message is cleared.
        SalesOrderMessage = null;

        Guid buId = _context.BusinessUnit?.Id ?? Guid.Empty;

        // Exact barcode match first (scanner use case).
        LocalProduct? product = await _lookup.FindByBarcodeAsync(barcode.Trim(), buId);

        // Fall back to a name match, so picking a suggestion (which fills this
        // box with the product name) adds that product.
        if (product is null)
        {
            var matches = await _lookup.FindByNameOrBarcodeAsync(barcode.Trim(), buId);

            // An exact name match wins outright when there is exactly one.
            var exact = matches
                .Where(p => string.Equals(p.Name, barcode.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // An exact name match is compared case-insensitively. It takes priority over partial
            // matches even when there are several of those.
            if (exact.Count == 1) product = exact[0];
            else if (exact.Count > 1)
            {
                StockWarningMessage =
                    $"More than one product is named \"{barcode.Trim()}\" — select one from the suggestions, or scan its barcode.";
                return;
            }
            else if (matches.Count == 1) product = matches[0];
            else if (matches.Count > 1)
            {
                StockWarningMessage =
                    $"Multiple products match \"{barcode.Trim()}\" — select one from the suggestions.";
                return;
            }
        }

        if (product is null)
        {
            StockWarningMessage = $"No product matches \"{barcode.Trim()}\" — pick one from the suggestions.";
            _logger.LogWarning(
                "AddByBarcodeAsync: no product matched barcode/name {Barcode}.", barcode.Trim());
            return;
        }

        Guid branchId = _context.Branch?.Id ?? Guid.Empty;
        int stockLevel = branchId == Guid.Empty
            ? 0
            : await _lookup.GetStockLevelAsync(product.Id, branchId);

        CartItemViewModel? existing = CartItems.FirstOrDefault(i => i.ProductId == product.Id);

        decimal alreadyInCart = existing?.Quantity ?? 0;
        decimal heldElsewhere = QuantityHeldOnOtherBills(product.Id);
        // This uses the stock level just read, not the line's stored figure. With 10 in stock, 4
        // held on other bills and 6 already here, the scan is refused. With no branch, stock reads
        // 0, so every scan is refused.
        if (alreadyInCart >= stockLevel - heldElsewhere)
        {
            StockWarningMessage = OutOfStockMessage(product.Name, product.Id);
            _logger.LogWarning(
                "AddByBarcodeAsync blocked: {ProductId} ({ProductName}) has stock {StockLevel}, cart already has {QuantityInCart}, {HeldElsewhere} held on other bills.",
                product.Id, product.Name, stockLevel, alreadyInCart, heldElsewhere);
            BarcodeInput = string.Empty;
            return;
        }

        StockWarningMessage = null;

        if (existing is not null)
        {
            // Refreshed with the level just read, so later ceiling checks use the current figure.
            existing.AvailableStock = stockLevel;
            _suppressCallbacks = true;
            existing.Quantity += 1;
            _suppressCallbacks = false;
            SetLastScanned(existing);
            _logger.LogInformation(
                "AddByBarcodeAsync: incremented existing cart item {ProductId} ({ProductName}) to qty {Quantity}. CartCount={CartCount}",
                existing.ProductId, existing.ProductName, existing.Quantity, CartItems.Count);
        }
        else
        {
            // A VAT-exempt product carries no VAT; every other product is
            // charged at the default rate.
            decimal vatRate = product.IsVatExempt
                ? 0m
                : _context.ResolvedSettings.DefaultVatRate;

            // A pharmacy product's batch and expiry ride along with the new
            // line. Other business types, and a malformed payload, read as
            // none.
            var pharmacyExtras = PharmacyExtrasReader.TryParse(product, _context.BusinessUnit?.Type ?? BusinessType.GeneralRetail);

            var item = new CartItemViewModel
            {
                ProductId = product.Id,
                ProductName = product.Name,
                Barcode = product.Barcode,
                ListPrice = product.UnitPrice,
                UnitPrice = product.UnitPrice,
                VatRate = vatRate,
                Quantity = 1,
                AvailableStock = stockLevel,
                BatchNumber = pharmacyExtras?.BatchNumber,
                ExpiryDate = pharmacyExtras?.ExpiryDate
            };

            HookItem(item);
            CartItems.Add(item);
            SetLastScanned(item);
            _logger.LogInformation(
                "AddByBarcodeAsync: added new cart item {ProductId} ({ProductName}). CartCount={CartCount}",
                item.ProductId, item.ProductName, CartItems.Count);
        }

        BarcodeInput = string.Empty;
        RecalculateTotals();

        // Runs after the totals are recalculated. Selecting a different line resets the numpad to
        // that line's quantity.
        SelectedCartItem = CartItems.FirstOrDefault(i => i.ProductId == product.Id);
    }

    [RelayCommand]
    private void IncrementQty(CartItemViewModel item)
    {
        // The branch stock is shared by every open bill, so a bill is held
        // back from claiming stock another bill has already taken.
        if (item.Quantity >= CeilingFor(item))
        {
            StockWarningMessage = OutOfStockMessage(item.ProductName, item.ProductId);
            return;
        }

        StockWarningMessage = null;
        _suppressCallbacks = true;
        item.Quantity += 1;
        _suppressCallbacks = false;
        RecalculateTotals();

        if (ReferenceEquals(SelectedCartItem, item) && NumpadBuffer.Length == 0)
            NumpadDisplay = ((int)item.Quantity).ToString();
    }

    [RelayCommand]
    private void DecrementQty(CartItemViewModel item)
    {
        _suppressCallbacks = true;
        if (item.Quantity <= 1)
        {
            // Decrementing an item from one removes the line.
            CartItems.Remove(item);
            if (ReferenceEquals(LastScannedItem, item))
                LastScannedItem = null;
            if (ReferenceEquals(SelectedCartItem, item))
                SelectedCartItem = null;
        }
        else
        {
            item.Quantity -= 1;
        }
        _suppressCallbacks = false;
        RecalculateTotals();

        if (ReferenceEquals(SelectedCartItem, item) && NumpadBuffer.Length == 0)
            NumpadDisplay = ((int)item.Quantity).ToString();
    }

    [RelayCommand]
    private void RemoveItem(CartItemViewModel item)
    {
        CartItems.Remove(item);
        if (ReferenceEquals(LastScannedItem, item))
            LastScannedItem = null;
        if (ReferenceEquals(SelectedCartItem, item))
            SelectedCartItem = null;
        RecalculateTotals();
    }

    [RelayCommand]
    private void VoidCart()
    {
        CartItems.Clear();
        LastScannedItem = null;
        SelectedCartItem = null;
        DiscountAmount = 0;
        RecalculateTotals();
    }

    [RelayCommand]
    private void ApplyDiscount(decimal amount)
    {
        DiscountAmount = amount;
        RecalculateTotals();
    }

    /// <summary>
    /// May give a discount without a manager's approval? True for a manager
    /// or above, and for a cashier on a business whose settings allow it.
    /// </summary>
    public bool CanDiscountUnprompted
    {
        get
        {
            // With no signed-in user the comparison is false, so the business setting decides.
            if (_context.ActiveUser?.Role <= UserRole.BranchManager) return true;
            return _context.ResolvedSettings.AllowCashierDiscounts;
        }
    }

    /// <summary>
    /// True when a discount may be given: either without a prompt, or once a
    /// branch manager has entered their PIN.
    /// </summary>
    private bool AuthoriseDiscount()
    {
        if (CanDiscountUnprompted) return true;

        BusinessUnit? bu = _context.BusinessUnit;
        if (bu is null) return false;

        return new BranchManagerPinDialog(_factory, bu.Id)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog() == true;
    }

    /// <summary>
    /// May take credit without a manager's approval? True for a manager or
    /// above, and for a cashier on a business whose settings allow it.
    /// </summary>
    public bool CanCreditUnprompted
    {
        get
        {
            // With no signed-in user the comparison is false, so the business setting decides.
            if (_context.ActiveUser?.Role <= UserRole.BranchManager) return true;
            return _context.ResolvedSettings.AllowCashierCredit;
        }
    }

    /// <summary>
    /// True when a credit sale may be taken: either without a prompt, or once
    /// a branch manager has entered their PIN.
    /// </summary>
    public bool AuthoriseCredit()
    {
        if (CanCreditUnprompted) return true;

        BusinessUnit? bu = _context.BusinessUnit;
        if (bu is null) return false;

        return new BranchManagerPinDialog(_factory, bu.Id)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog() == true;
    }

    /// <summary>
    /// Opens the discount pad with the subtotal and the current discount.
    /// </summary>
    [RelayCommand]
    private void EditDiscount()
    {
        // Opening the pad is the gate: a cashier whose account cannot
        // discount is stopped here, before they see a figure they cannot set.
        if (!AuthoriseDiscount()) return;

        var dialog = new DiscountDialog(SubtotalAmount, DiscountAmount)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        DiscountAmount = dialog.DiscountAmount;
        RecalculateTotals();
    }

    [RelayCommand]
    private void EditLinePrice(CartItemViewModel? item)
    {
        // The command source is the clicked tile; without one, fall back to
        // the selected line.
        item ??= SelectedCartItem;
        if (item is null || !CartItems.Contains(item)) return;

        // A manual line price is a discount in disguise, so it is gated the
        // same way as the order discount.
        if (!AuthoriseDiscount()) return;

        var dialog = new LinePriceDialog(item.ProductName, item.ListPrice, item.UnitPrice)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        item.UnitPrice = dialog.NewPrice;
        StockWarningMessage = null;
    }

    [RelayCommand]
    private void EditCharges()
    {
        var dialog = new AdditionalChargesDialog(Charges)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        // Charges is the tab's own collection and has no setter. It is refilled in place rather
        // than replaced.
        Charges.Clear();
        foreach (var c in dialog.Charges) Charges.Add(c);

        RaiseChargesChanged();
        RecalculateTotals();
    }

    [RelayCommand]
    private void EditCustomer()
    {
        var dialog = new CustomerDetailsDialog(
            ActiveTab.CustomerName, ActiveTab.CustomerPhone, RecallCustomerNameAsync)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        ActiveTab.CustomerName = dialog.CustomerName;
        ActiveTab.CustomerPhone = dialog.CustomerPhone;
        RaiseCustomerChanged();
    }

    /// <summary>
    /// The customer name most recently recorded at this branch for a phone
    /// number, for the customer dialog. Null when there is none, or when the
    /// lookup fails.
    /// </summary>
    private async Task<string?> RecallCustomerNameAsync(string phoneDigits)
    {
        var branchId = _context.Branch?.Id ?? Guid.Empty;
        if (branchId == Guid.Empty || string.IsNullOrWhiteSpace(phoneDigits)) return null;
        try
        {
            await using var db = await _factory.CreateDbContextAsync();
            // Takes the newest order at this branch with this exact phone string and a recorded
            // name.
            return await db.Orders
                .Where(o => o.BranchId == branchId
                         && o.CustomerPhone == phoneDigits
                         && o.CustomerName != null)
                .OrderByDescending(o => o.TransactionDate)
                .Select(o => o.CustomerName)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            // Only an in-cart convenience — never block entry over it.
            _logger.LogWarning(ex, "Customer name recall failed for {Phone}.", phoneDigits);
            return null;
        }
    }

    private void RaiseChargesChanged()
    {
        OnPropertyChanged(nameof(Charges));
        OnPropertyChanged(nameof(ChargesAmount));
        OnPropertyChanged(nameof(HasCharges));
    }

    private void RaiseCustomerChanged()
    {
        OnPropertyChanged(nameof(CustomerName));
        OnPropertyChanged(nameof(CustomerPhone));
        OnPropertyChanged(nameof(CustomerDisplay));
        OnPropertyChanged(nameof(HasCustomer));
        OnPropertyChanged(nameof(CustomerButtonText));
    }

    [RelayCommand]
    private void NumpadDigit(string digit)
    {
        if (SelectedCartItem is null) return;

        // A quantity starts at 1, and leading "0"/"00" would leave it empty
        // and unparseable — the line would silently keep its old qty while
        // the cart still looked edited. Refuse the digit instead.
        if (NumpadBuffer.Length == 0 && digit is "0" or "00") return;

        string newBuffer = NumpadBuffer + digit;
        // At most four digits, so a quantity from the pad never exceeds 9999.
        if (newBuffer.Length > 4)
            return;

        if (!int.TryParse(newBuffer, out int newQty) || newQty <= 0)
            return;

        // The pad enforces the same ceiling as +/-: claiming more would let
        // this bill reserve stock another bill already holds. The digit is
        // refused and the buffer left as it was.
        int ceiling = CeilingFor(SelectedCartItem);
        // For example, with a ceiling of 10 and "1" in the buffer, pressing "2" asks for 12. The
        // digit is refused, and the line stays at 1.
        if (newQty > ceiling)
        {
            StockWarningMessage = StockLimitMessage(
                SelectedCartItem.ProductName, SelectedCartItem.ProductId, ceiling);
            return;
        }

        StockWarningMessage = null;
        NumpadBuffer = newBuffer;
        NumpadDisplay = newQty.ToString();
        SetProductQty(SelectedCartItem.ProductId, newQty);
    }

    [RelayCommand]
    private void NumpadBackspace()
    {
        if (NumpadBuffer.Length == 0) return;

        // Each backspace applies the shortened number straight away: "12" becomes "1" and sets the
        // quantity to 1. Emptying the buffer only redisplays the current quantity and does not
        // change it.
        NumpadBuffer = NumpadBuffer[..^1];

        if (NumpadBuffer.Length == 0)
        {
            NumpadDisplay = SelectedCartItem is null
                ? "—"
                : ((int)SelectedCartItem.Quantity).ToString();
        }
        else if (int.TryParse(NumpadBuffer, out int qty) && qty > 0 && SelectedCartItem is not null)
        {
            NumpadDisplay = qty.ToString();
            SetProductQty(SelectedCartItem.ProductId, qty);
        }
    }

    public void AddProductDirect(ProductCardViewModel card)
    {
        _logger.LogInformation(
            "AddProductDirect: requested add for {ProductId} ({ProductName}). CartCountBefore={CartCountBefore}",
            card.ProductId, card.Name, CartItems.Count);

        // A VAT-exempt product carries no VAT; every other product is
        // charged at the default rate.
        decimal lineVatRate = card.IsVatExempt ? 0m : _context.ResolvedSettings.DefaultVatRate;

        var existing = CartItems.FirstOrDefault(i => i.ProductId == card.ProductId);
        if (existing is not null)
        {
            // The stock figure comes from the product card, not from a fresh read.
            existing.AvailableStock = card.StockLevel;
            _suppressCallbacks = true;
            existing.Quantity += 1;
            _suppressCallbacks = false;
            SetLastScanned(existing);
        }
        else
        {
            var item = new CartItemViewModel
            {
                ProductId = card.ProductId,
                ProductName = card.Name,
                Barcode = card.Barcode,
                ListPrice = card.Price,
                UnitPrice = card.Price,
                VatRate = lineVatRate,
                Quantity = 1,
                AvailableStock = card.StockLevel,
                // Carried over from the product card.
                BatchNumber = card.BatchNumber,
                ExpiryDate = card.ExpiryDate
            };
            HookItem(item);
            CartItems.Add(item);
            SetLastScanned(item);
        }

        _logger.LogInformation(
            "AddProductDirect: completed add for {ProductId} ({ProductName}). CartCountAfter={CartCountAfter}, InCartCheck={InCartCheck}",
            card.ProductId, card.Name, CartItems.Count, CartItems.Any(i => i.ProductId == card.ProductId));

        RecalculateTotals();
    }

    public void SetProductQty(Guid productId, int qty)
    {
        var item = CartItems.FirstOrDefault(i => i.ProductId == productId);
        if (item is null)
        {
            _logger.LogWarning(
                "SetProductQty: no cart item found for {ProductId} (requested qty {Qty}).", productId, qty);
            return;
        }

        // Any quantity entry can request more than the bill may take; it is
        // capped at the ceiling.
        int ceiling = CeilingFor(item);
        if (qty > ceiling)
        {
            StockWarningMessage = StockLimitMessage(item.ProductName, item.ProductId, ceiling);
            qty = ceiling;
        }

        _suppressCallbacks = true;
        // qty = 0 deliberately removes the line rather than leaving a
        // zero-quantity line behind.
        if (qty <= 0)
        {
            CartItems.Remove(item);
            if (ReferenceEquals(LastScannedItem, item))
                LastScannedItem = null;
            if (ReferenceEquals(SelectedCartItem, item))
                SelectedCartItem = null;
        }
        else
        {
            item.Quantity = qty;
        }
        _suppressCallbacks = false;

        _logger.LogInformation(
            "SetProductQty: {ProductId} ({ProductName}) set to qty {Qty}.", productId, item.ProductName, qty);

        RecalculateTotals();
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    private void HookItem(CartItemViewModel item)
    {
        item.QuantityChangedCallback = qty =>
        {
            // Set by every code path that writes a quantity itself; only edits made through the
            // line's own binding get past here.
            if (_suppressCallbacks) return;

            if (qty <= 0)
            {
                // Removal is queued on the dispatcher rather than done inline. The line leaves the
                // collection after the quantity setter that raised this callback has returned.
                // Totals are recalculated inside the queued action, once the line is gone.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CartItems.Remove(item);
                    if (ReferenceEquals(LastScannedItem, item))
                        LastScannedItem = null;
                    if (ReferenceEquals(SelectedCartItem, item))
                        SelectedCartItem = null;
                    RecalculateTotals();
                });
            }
            else
            {
                // A quantity edited directly never passes through
                // IncrementQty — so the ceiling that the +/- buttons
                // enforce has to be enforced here too.
                int ceiling = CeilingFor(item);
                if (qty > ceiling)
                {
                    StockWarningMessage = StockLimitMessage(item.ProductName, item.ProductId, ceiling);
                    // Writing the ceiling back would re-enter this callback. Suppressing it stops
                    // a second ceiling check and a second recalculation. Totals are recalculated
                    // here, before the early return.
                    _suppressCallbacks = true;
                    item.Quantity = ceiling;
                    _suppressCallbacks = false;
                    RecalculateTotals();
                    return;
                }

                RecalculateTotals();
            }
        };
    }

    private void SetLastScanned(CartItemViewModel item)
    {
        if (LastScannedItem is not null)
            LastScannedItem.IsLastScanned = false;
        item.IsLastScanned = true;
        LastScannedItem = item;
    }

    private void RecalculateTotals()
    {
        // Every checkout path — cash, MoMo, Airtel, store credit — takes its total
        // from here, so this is the single place a wrong figure could enter.
        var totals = SaleTotals.Compute(
            CartItems.Select(i => new SaleLine(i.LineTotal, i.VatRate)),
            ActiveTab.DiscountAmount, ChargesAmount);

        SubtotalAmount = totals.Subtotal;
        VatAmount = totals.Vat;
        GrandTotal = totals.GrandTotal;
        // Quantities are summed as decimals and then truncated to an int for display.
        TotalItemCount = (int)CartItems.Sum(i => i.Quantity);
        LineDiscountTotal = CartItems.Sum(i => i.LineDiscount);

        // The tab bar badges each bill with its own count and total, so the
        // owning tab is kept current as the shared cart totals move.
        ActiveTab.ItemCount = TotalItemCount;
        ActiveTab.GrandTotal = GrandTotal;

        _logger.LogDebug(
            "RecalculateTotals: CartLines={CartLines}, TotalItemCount={TotalItemCount}, Subtotal={Subtotal}, Vat={Vat}, Discount={Discount}, GrandTotal={GrandTotal}",
            CartItems.Count, TotalItemCount, SubtotalAmount, VatAmount, DiscountAmount, GrandTotal);

        // Sent on every recalculation, including when the cart has just been emptied.
        Messenger.Send(new CartUpdatedMessage(TotalItemCount, GrandTotal));

        // Checkout availability changes with the cart (empty/non-empty),
        // so refresh the buttons' enabled state after each recalculation.
        NotifyCheckoutCanExecute();
    }

    /// <summary>
    /// Checkout buttons are bound one-way to the commands' CanExecute.
    /// Push a fresh evaluation to every button — RelayCommand does not
    /// notify the UI when its backing predicate flips.
    /// </summary>
    private void NotifyCheckoutCanExecute()
    {
        CashCheckoutCommand.NotifyCanExecuteChanged();
        MtnMomoCheckoutCommand.NotifyCanExecuteChanged();
        AirtelCheckoutCommand.NotifyCanExecuteChanged();
        StoreCreditCheckoutCommand.NotifyCanExecuteChanged();
        SaveAsSalesOrderCommand.NotifyCanExecuteChanged();
    }

    private bool CanCheckout() =>
        CartItems.Any() && _context.IsAuthenticated && !_isOfflineLocked;

    private bool CanCheckoutMtnMomo() => CanCheckout() && IsMtnMomoEnabled;
    private bool CanCheckoutAirtel() => CanCheckout() && IsAirtelMoneyEnabled;
    private bool CanCheckoutStoreCredit() => CanCheckout() && IsCreditSalesEnabled;

    public bool IsMtnMomoEnabled => _context.ResolvedSettings.MtnMomoEnabled;
    public bool IsAirtelMoneyEnabled => _context.ResolvedSettings.AirtelMoneyEnabled;
    public bool IsCreditSalesEnabled => _context.ResolvedSettings.CreditSalesEnabled;

    /// <summary>
    /// Pushes a settings change out to whatever is bound to the resolved
    /// toggles. These properties read the terminal's settings snapshot, so
    /// when the snapshot changes the bindings have to be told.
    /// </summary>
    private void RefreshPaymentMethodAvailability()
    {
        OnPropertyChanged(nameof(IsMtnMomoEnabled));
        OnPropertyChanged(nameof(IsAirtelMoneyEnabled));
        OnPropertyChanged(nameof(IsCreditSalesEnabled));
        OnPropertyChanged(nameof(CanDiscountUnprompted));
        OnPropertyChanged(nameof(CanCreditUnprompted));
        NotifyCheckoutCanExecute();
    }

    private async Task FinishSaleAsync(LocalOrder order)
    {
        // What this bill sold, per product, so the stock shown on the other
        // open bills can be reduced by it. Keyed by product so split lines
        // of the same product are summed.
        var sold = ActiveTab.Items
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Quantity));

        // Set when this bill was recalled from a sales order.
        SalesOrder? settledSlip = ActiveTab.SourceSalesOrder;

        // Auto-print, remembering whether it worked for the completion message.
        bool? autoPrintOk = null;
        // autoPrintOk stays null when auto-print is off. It is false only when a print was
        // attempted and failed.
        if (AutoPrintReceipt)
        {
            var printed = await _receiptService.PrintSilentAsync(order.Id);
            autoPrintOk = printed.Succeeded;
        }

        if (settledSlip is not null)
        {
            // Runs after the sale is saved and printed. A failure here is logged only, and the
            // bill is still closed below.
            try
            {
                await _salesOrders.MarkCompletedAsync(settledSlip, order.Id);
                SalesOrderMessage =
                    $"Sales order {settledSlip.OrderCode} settled by receipt {order.ReceiptNumber}.";
            }
            catch (Exception ex)
            {
                // The sale itself is already banked — a failed status update
                // must not present as a failed sale and invite a double-ring.
                _logger.LogError(ex, "Failed to mark sales order {OrderCode} completed.", settledSlip.OrderCode);
            }
        }

        // Take what was just sold off the stock figures of every other open
        // bill, so they cannot go on to sell the same units again.
        foreach (CartItemViewModel item in Tabs
                     .Where(t => !ReferenceEquals(t, ActiveTab))
                     .SelectMany(t => t.Items))
        {
            if (sold.TryGetValue(item.ProductId, out decimal qtySold))
            {
                // For example, another bill showing 10 in stock, after 3 were sold here, now shows
                // 7. The figure never drops below 0.
                item.AvailableStock = (int)Math.Max(0, item.AvailableStock - qtySold);
            }
        }

        DiscardTab(ActiveTab);

        Messenger.Send(new SaleCompletedMessage(order, autoPrintOk));
        Messenger.Send(new StockChangedMessage());
    }

    [RelayCommand(CanExecute = nameof(CanCheckout), AllowConcurrentExecutions = false)]
    private async Task CashCheckoutAsync()
    {
        // The stock check runs before any payment dialog, so the cashier is never asked for money
        // on a bill that would be refused.
        if (!await ConfirmStockBeforePaymentAsync()) return;

        var dialog = new CashPaymentDialog(GrandTotal)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        var order = await _orderService.CompleteSaleAsync(this, PaymentMode.Cash);
        await FinishSaleAsync(order);
    }

    [RelayCommand(CanExecute = nameof(CanCheckoutMtnMomo), AllowConcurrentExecutions = false)]
    private async Task MtnMomoCheckoutAsync()
    {
        if (!await ConfirmStockBeforePaymentAsync()) return;

        var dialog = new MoMoPaymentDialog(GrandTotal)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        LocalOrder order = await _orderService.CompleteSaleAsync(
            this, PaymentMode.MtnMomo, dialog.MobileReference, dialog.CustomerPhone);
        await FinishSaleAsync(order);
    }

    [RelayCommand(CanExecute = nameof(CanCheckoutAirtel), AllowConcurrentExecutions = false)]
    private async Task AirtelCheckoutAsync()
    {
        if (!await ConfirmStockBeforePaymentAsync()) return;

        var dialog = new AirtelPaymentDialog(GrandTotal)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        LocalOrder order = await _orderService.CompleteSaleAsync(
            this, PaymentMode.AirtelMoney, dialog.MobileReference, dialog.CustomerPhone);
        await FinishSaleAsync(order);
    }

    [RelayCommand(CanExecute = nameof(CanCheckoutStoreCredit), AllowConcurrentExecutions = false)]
    private async Task StoreCreditCheckoutAsync()
    {
        // For store credit, the stock check runs even before the credit authorisation and the
        // shopper picker.
        if (!await ConfirmStockBeforePaymentAsync()) return;

        // The credit-sale privilege is checked before a shopper is picked.
        if (!AuthoriseCredit()) return;

        BusinessUnit? businessUnit = _context.BusinessUnit;
        if (businessUnit is null) return;

        Shopper? shopper = ActiveTab.AttachedShopper;
        if (shopper is null)
        {
            var picker = new ShopperPickerDialog(
                query => _shoppers.SearchAsync(query, businessUnit.Id),
                (name, phone) => _shoppers.QuickRegisterAsync(name, phone, businessUnit.Id))
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            if (picker.ShowDialog() != true) return;

            // Only reached when the picker returned true, which is taken to mean a shopper was
            // selected.
            shopper = picker.SelectedShopper!;
            // Kept on the bill so a later attempt on the same bill skips the picker.
            ActiveTab.AttachedShopper = shopper;
        }

        // Read the account balance now, from the server when it can be
        // reached. The local sum is the fallback when it cannot.
        ShopperBalanceSnapshot? liveBalance =
            await _liveShopperBalance.TryGetAsync(shopper.Id);
        // The server balance is used when it is available. Otherwise the balance recorded locally
        // is used.
        decimal accountBalance = liveBalance?.Balance
            ?? (await _shoppers.GetBalanceReadingAsync(shopper.Id)).Total;

        var dialog = new StoreCreditPaymentDialog(GrandTotal, shopper, accountBalance)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        LocalOrder order = await _orderService.CompleteSaleAsync(
            this,
            dialog.AmountPaidNow > 0 ? PaymentMode.Split : PaymentMode.Credit,
            dialog.MobileReference,
            dialog.CustomerPhone,
            shopper,
            dialog.AmountPaidNow,
            dialog.SplitTenderMode);

        await FinishSaleAsync(order);
    }

    /// <summary>
    /// Checks every line against the live branch stock before payment is
    /// taken. When the server cannot be reached the sale is allowed. When a
    /// line asks for more than the branch holds, a warning is shown, the
    /// line's stock figure is corrected and false is returned.
    /// </summary>
    private async Task<bool> ConfirmStockBeforePaymentAsync()
    {
        // NULL means the authoritative source could not be reached — no
        // readings available at all — so there is nothing to compare against.
        // Permitting the sale is the considered fallback: blocking on a
        // network error would leave a till unable to ring anything.
        var ids = CartItems.Select(i => i.ProductId).ToList();
        IReadOnlyDictionary<Guid, decimal>? live = await _liveStock.TryGetAsync(ids);
        if (live is null) return true;

        // Local stock changes not yet synced, which the server reading above
        // does not yet include.
        Guid branchId = _context.Branch?.Id ?? Guid.Empty;
        var unsynced = branchId == Guid.Empty
            ? new Dictionary<Guid, decimal>()
            : await _lookup.GetUnsyncedDeltasAsync(branchId, ids);

        // Server reading plus this terminal's unsynced change. For example, a live 5 with an
        // unsynced delta of −2 gives 3. A product absent from either dictionary counts as 0 there.
        decimal Available(Guid productId) =>
            live.GetValueOrDefault(productId) + unsynced.GetValueOrDefault(productId);

        // A product the server returned no reading for is available as 0 plus its unsynced delta.
        // It is therefore a shortfall unless local changes cover the quantity.
        var shortfalls = CartItems
            .Select(item => new { Item = item, OnHand = Available(item.ProductId) })
            .Where(x => x.Item.Quantity > x.OnHand)
            .ToList();

        if (shortfalls.Count == 0)
        {
            // The counts may legitimately have risen — read every line, not
            // only the ones under threat — so nothing on this bill goes into
            // a payment carrying a figure that is already out of date.
            foreach (var item in CartItems)
                item.AvailableStock = (int)Available(item.ProductId);

            StockWarningMessage = null;
            return true;
        }

        // Only the first shortfall is named. The rest are counted, and all of them are logged
        // below.
        var first = shortfalls[0];
        StockWarningMessage = shortfalls.Count == 1
            ? $"{first.Item.ProductName} only has {first.OnHand} in stock at this branch" +
              $" — another terminal may have sold some. Adjust the cart to continue."
            : $"{shortfalls.Count} items are no longer in stock at this branch" +
              $" (including {first.Item.ProductName}). Adjust the cart to continue.";

        foreach (var shortfall in shortfalls)
        {
            // Correcting the stored figure lets the ceiling checks hold the cashier to the stock
            // level read from the server.
            shortfall.Item.AvailableStock = (int)shortfall.OnHand;
            _logger.LogWarning(
                "Checkout blocked by live stock check: {ProductId} ({ProductName}) cart qty {Quantity} exceeds branch stock {OnHand}.",
                shortfall.Item.ProductId, shortfall.Item.ProductName,
                shortfall.Item.Quantity, shortfall.OnHand);
        }
        return false;
    }

    // ---------------------------------------------------------------
    // Sales orders
    // ---------------------------------------------------------------

    public bool HasSalesOrderMessage => !string.IsNullOrEmpty(SalesOrderMessage);

    /// <summary>
    /// The code of the order this bill was recalled from, for the header —
    /// non-null shows it, which is when the header is wanted.
    /// </summary>
    public string? ActiveSalesOrderCode => ActiveTab.SourceSalesOrder?.OrderCode;

    /// <summary>
    /// Unlike checkout, saving a sales order is not held back by the offline lock.
    /// </summary>
    private bool CanSaveAsSalesOrder() =>
        CartItems.Any() && _context.IsAuthenticated;

    /// <summary>
    /// Saves the bill as a sales order without taking payment. The bill is
    /// closed on success: the order now carries it, and leaving it open would
    /// invite ringing the same sale up twice.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveAsSalesOrder), AllowConcurrentExecutions = false)]
    private async Task SaveAsSalesOrderAsync()
    {
        // A recalled order is already a document — saving it again would
        // create a second order for the same bill.
        if (ActiveTab.SourceSalesOrder is { } existing)
        {
            SalesOrderMessage = $"This bill is already sales order {existing.OrderCode}. " +
                                "Take payment, or start a new bill.";
            return;
        }

        try
        {
            SalesOrder order = await _salesOrders.SaveAsync(this);

            SalesOrderMessage = $"Sales order {order.OrderCode} saved. Printing the slip is optional.";
            _logger.LogInformation(
                "Saved sales order {OrderCode} with {LineCount} line(s), total {GrandTotal}.",
                order.OrderCode, order.Items.Count, order.GrandTotal);

            // Close only this bill — any other open tab is still in progress.
            DiscardTab(ActiveTab);
            // SalesOrderMessage was set before the discard. DiscardTab does not clear it, so the
            // saved order code stays on screen.
            Messenger.Send(new SalesOrderRaisedMessage(order));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save the cart as a sales order.");
            SalesOrderMessage = "The sales order could not be saved. Try again, or ring the sale up normally.";
        }
    }

    /// <summary>
    /// True when the scanned text was handled as a sales order — loaded, or
    /// refused with a reason shown — and false only when the code is unknown,
    /// so the caller falls through to an ordinary barcode or name search.
    /// </summary>
    private async Task<bool> TryRecallSalesOrderAsync(string code)
    {
        // The service decides whether the order may be recalled and hands it
        // back; this class owns the tabs, so the bill is built here.
        var recall = await _salesOrders.RecallAsync(code);
        if (recall.Order is null)
        {
            // Not a known order — stand down and read it as a scan.
            if (recall.CodeUnknown) return false;

            SalesOrderMessage = recall.FailureReason;
            StockWarningMessage = null;
            return true;
        }

        SalesOrder salesOrder = recall.Order;

        // A non-empty bill is never silently replaced — the recall opens its
        // own bill.
        if (CartItems.Any())
        {
            // This must be checked before calling NewTab. NewTab simply returns when five bills
            // are open, and the order would then be loaded on top of the non-empty bill.
            if (Tabs.Count >= MaxTabs)
            {
                SalesOrderMessage =
                    $"Sales order {salesOrder.OrderCode} needs an empty bill, and all {MaxTabs} are in use. " +
                    "Finish or close one first.";
                return true;
            }

            NewTab();
        }

        // Rebuild the bill from the slip.
        Guid branchId = _context.Branch?.Id ?? Guid.Empty;
        foreach (SalesOrderItem line in salesOrder.Items)
        {
            // Each line's stock is read separately. With no branch, every line gets a stock of 0.
            int stockLevel = branchId == Guid.Empty
                ? 0
                : await _lookup.GetStockLevelAsync(line.ProductId, branchId);

            var item = new CartItemViewModel
            {
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                Barcode = string.Empty, // not stored on the slip, not needed now
                ListPrice = line.ListPricePerUnit,
                UnitPrice = line.SalePricePerUnit,
                VatRate = line.VatRate,
                AvailableStock = stockLevel
            };
            // Set before hooking so the callback sees the final quantity.
            _suppressCallbacks = true;
            item.Quantity = line.Quantity;
            _suppressCallbacks = false;
            HookItem(item);
            CartItems.Add(item);
        }

        DiscountAmount = salesOrder.DiscountAmount;
        ActiveTab.CustomerName = salesOrder.CustomerName;
        ActiveTab.CustomerPhone = salesOrder.CustomerPhone;

        ActiveTab.Charges.Clear();
        foreach (SalesOrderCharge charge in salesOrder.Charges)
            ActiveTab.Charges.Add(new SaleChargeViewModel
            {
                Id = charge.Id,
                Label = charge.Label,
                Amount = charge.Amount
            });

        ActiveTab.SourceSalesOrder = salesOrder;
        ActiveTab.Label = salesOrder.OrderCode;
        // Marked as renamed so RelabelAutoNamedTabs keeps the order code as the label instead of
        // renumbering it.
        ActiveTab.IsRenamed = true;

        RaiseChargesChanged();
        RaiseCustomerChanged();
        RecalculateTotals();

        // The header badge keys off this, which no cart mutation raises.
        OnPropertyChanged(nameof(ActiveSalesOrderCode));

        BarcodeInput = string.Empty;
        StockWarningMessage = null;
        SalesOrderMessage = $"Sales order {salesOrder.OrderCode} loaded — {salesOrder.Items.Count} line(s), UGX {salesOrder.GrandTotal:N0}. Take payment.";
        _logger.LogInformation("Recalled sales order {OrderCode} into the cart.", salesOrder.OrderCode);
        return true;
    }
}
