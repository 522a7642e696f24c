using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Models;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.ViewModels.Checkout;

/// <summary>
/// Owns the product grid on the left side of the checkout screen.
///
/// Loads the full local-product snapshot and then filters / searches /
/// categorises client-side from memory, so typing in the search box never
/// re-queries after the load.
///
/// Selecting a card hands off to <see cref="SaleViewModel"/>'s cart — the product
/// selection here only decides WHAT to sell, the cart lives in SaleViewModel.
/// </summary>
public partial class CatalogViewModel : ObservableRecipient
{
    private const string AllCategory = "All";

    private readonly ProductLookupService              _lookup;
    private readonly CatalogManagementService          _catalog;
    private readonly TerminalContextService            _context;
    private readonly ILogger<CatalogViewModel>         _logger;

    /// <summary>The sale this catalog selects products into. Publicly readable so
    /// the checkout view can bind the right-hand pane against it — the catalog
    /// and the cart are two views of the same sale, not two separate sales.</summary>
    public SaleViewModel Sale { get; }

    /// <summary>
    /// Set by the checkout view to a delegate that prompts for a new quantity when
    /// a product is added to the cart a second time. Returns the new qty, or
    /// <c>null</c> if cancelled. The view model stays UI-free.
    /// </summary>
    public Func<string, int, int?>? RequestQuantity { get; set; }

    private List<ProductCardViewModel> _allProducts = [];
    /// <summary>
    /// The dispatcher is captured at construction. Without a running Application, it falls back to
    /// the constructing thread's dispatcher.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _uiDispatcher =
        System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

    [ObservableProperty]
    private ObservableCollection<ProductCardViewModel> _products = new();

    /// <summary>
    /// Category names for the chip cloud, always starting with the "All"
    /// sentinel so the chip cloud has a default option.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _categories = new();

    [ObservableProperty]
    private string _selectedCategory = AllCategory;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>Serialises overlapping reloads triggered by several messages at once.</summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);

    public CatalogViewModel(
        IMessenger                       messenger,
        ProductLookupService             lookup,
        CatalogManagementService         catalog,
        TerminalContextService           context,
        SaleViewModel                    sale,
        ILogger<CatalogViewModel>        logger)
        : base(messenger)
    {
        _lookup  = lookup;
        _catalog = catalog;
        _context = context;
        Sale     = sale;
        _logger  = logger;

        IsActive = true;
    }

    protected override void OnActivated()
    {
        // Cart changes only refresh the badges and never reload products.
        Messenger.Register<CartUpdatedMessage>(this, (_, _) => SyncCartQuantities());
        // A login resets the category and search, while stock and catalog changes keep them.
        Messenger.Register<UserLoggedInMessage>(this, (_, _) => _ = ReloadProductsAsync(resetFilters: true));
        Messenger.Register<StockChangedMessage>(this, (_, _) => _ = ReloadProductsAsync(resetFilters: false));
        Messenger.Register<CatalogChangedMessage>(this, (_, _) => _ = ReloadProductsAsync(resetFilters: false));
        // A completed sync may arrive off the UI thread; the reload replaces bound
        // collections, so it is marshalled onto the UI dispatcher.
        Messenger.Register<SyncCompletedMessage>(this, (_, _) =>
            _uiDispatcher.InvokeAsync(() => ReloadProductsAsync(resetFilters: false)));
    }

    protected override void OnDeactivated()
    {
        Messenger.UnregisterAll(this);
    }

    partial void OnSelectedCategoryChanged(string value) => ApplyFilters();

    partial void OnSearchQueryChanged(string value) => ApplyFilters();

    // ── Load ─────────────────────────────────────────────────────────────────

    [RelayCommand]
    private Task LoadProductsAsync() => ReloadProductsAsync(resetFilters: true);

    /// <summary>
    /// Re-reads the full local snapshot. <paramref name="resetFilters"/> = false
    /// keeps the current category/search so a mid-session reload doesn't snap
    /// the cashier out of whatever they were filtering on.
    /// </summary>
    private async Task ReloadProductsAsync(bool resetFilters)
    {
        // Reloads queue behind each other rather than being dropped, so the last one to run
        // reflects the latest messages. The release in finally keeps a failed load from blocking
        // every later reload.
        await _reloadGate.WaitAsync();
        try
        {
            var buId    = _context.BusinessUnit?.Id ?? Guid.Empty;
            var branchId = _context.Branch?.Id      ?? Guid.Empty;

            var dbProducts   = await _lookup.SearchAsync(string.Empty, buId);
            var stockLevels  = await _lookup.GetBranchStockReadingsAsync(branchId);
            var categoryNamesById = await _lookup.GetCategoryNamesByProductAsync(buId);

            _allProducts = dbProducts
                .Select(p => BuildCard(p, stockLevels, categoryNamesById))
                .ToList();

            // The freshly built cards carry no cart state, so badges are restored from the current
            // cart before the grid shows them.
            SyncCartQuantities();

            // Pull the full category list so categories still appear even
            // if no products are loaded yet.
            var serverCats = await _catalog.GetCategoriesAsync(buId);
            var categories = new[] { AllCategory }
                .Concat(serverCats.Select(c => c.Name));
            Categories = new ObservableCollection<string>(categories);

            if (resetFilters)
            {
                SelectedCategory = AllCategory;
                SearchQuery      = string.Empty;
            }
            else if (!Categories.Contains(SelectedCategory))
            {
                SelectedCategory = AllCategory;
            }

            // Setting the category or query above only triggers ApplyFilters through the change
            // handlers when the value actually changes. This call rebuilds the grid from the new
            // snapshot even when the filters stayed the same.
            ApplyFilters();
        }
        catch (Exception ex)
        {
            // Most reloads are started from message handlers that nothing awaits, so a failure
            // is logged here; the grid keeps its last products.
            _logger.LogError(ex, "Reloading the product grid failed.");
        }
        finally
        {
            _reloadGate.Release();
        }
    }

    // ── Add to cart ──────────────────────────────────────────────────────────

    [RelayCommand]
    private void AddToCart(ProductCardViewModel card)
    {
        _logger.LogInformation(
            "AddToCart requested: {ProductId} ({ProductName}), State={State}, CartQuantity={CartQuantity}",
            card.ProductId, card.Name, card.State, card.CartQuantity);

        // Expired cards are refused even when stock remains. Only a log entry is written, and no
        // stock warning is shown.
        if (card.State == ProductCardState.Expired)
        {
            _logger.LogWarning(
                "AddToCart blocked: {ProductId} ({ProductName}) is expired.",
                card.ProductId, card.Name);
            return;
        }

        // Stock already held on other bills is not available to this one.
        var heldElsewhere = Sale.QuantityHeldOnOtherBills(card.ProductId);
        // Stock held on other bills comes off this card's stock, floored at zero. For example,
        // stock 5 with 2 held elsewhere leaves 3, and stock 5 with 7 held elsewhere leaves 0. The
        // int cast drops any fraction, so 4.5 available becomes 4.
        var available     = (int)Math.Max(0m, card.StockLevel - heldElsewhere);

        // Adding is refused once the cart already holds everything available. With 3 available and
        // 3 in the cart, nothing more goes in.
        if (card.CartQuantity >= available)
        {
            Sale.StockWarningMessage = heldElsewhere > 0
                ? $"{card.Name} — the remaining {heldElsewhere:N0} is held on another bill."
                : $"{card.Name} is out of stock — cannot add more.";
            _logger.LogWarning(
                "AddToCart blocked: {ProductId} ({ProductName}) has stock {StockLevel}, cart already has {CartQuantity}, {HeldElsewhere} held on other bills.",
                card.ProductId, card.Name, card.StockLevel, card.CartQuantity, heldElsewhere);
            return;
        }

        // Clear any warning left over from a previous blocked attempt.
        Sale.StockWarningMessage = null;

        if (card.CartQuantity > 0)
        {
            // Already in cart — prompt for a new quantity, capped at what's left
            // in stock after subtracting whatever else is held on other bills.
            var newQty = RequestQuantity?.Invoke(card.Name, card.CartQuantity);
            _logger.LogInformation(
                "AddToCart: {ProductId} already in cart, quantity dialog returned {NewQty}.",
                card.ProductId, newQty);
            if (newQty.HasValue)
                Sale.SetProductQty(card.ProductId, Math.Min(newQty.Value, available));
        }
        else
        {
            Sale.AddProductDirect(card);
        }
    }

    // ── Filtering ────────────────────────────────────────────────────────────

    /// <summary>
    /// Applies category + search filters client-side over the in-memory snapshot.
    /// An exact barcode match against the query wins regardless of the active
    /// category chip — a cashier scanning a barcode shouldn't have to switch back
    /// to "All" just because they were last reading a category earlier.
    /// </summary>
    private void ApplyFilters()
    {
        var query = SearchQuery?.Trim() ?? string.Empty;

        // An empty query never counts as a barcode match. Barcodes compare without regard to case.
        var exactBarcodeMatch = string.IsNullOrEmpty(query)
            ? new List<ProductCardViewModel>()
            : _allProducts.Where(p => string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase)).ToList();

        IEnumerable<ProductCardViewModel> filtered = exactBarcodeMatch;

        // Category and text filters apply together, and only when no card's barcode equals the
        // query exactly.
        if (exactBarcodeMatch.Count == 0)
        {
            filtered = _allProducts;

            if (SelectedCategory != AllCategory && !string.IsNullOrEmpty(SelectedCategory))
            {
                // The chip name must equal one of the card's category names exactly, including
                // case.
                filtered = filtered.Where(p => p.Categories.Contains(SelectedCategory));
            }

            if (!string.IsNullOrEmpty(query))
            {
                filtered = filtered.Where(p => Matches(p, query));
            }
        }

        // The list is built once, so the logged count and the bound collection come from the same
        // result.
        var filteredList = filtered.ToList();
        _logger.LogDebug(
            "ApplyFilters: SearchQuery={SearchQuery}, SelectedCategory={SelectedCategory}, AllProducts={AllProducts}, Matched={Matched}",
            SearchQuery, SelectedCategory, _allProducts.Count, filteredList.Count);

        // The collection is replaced rather than edited, so the grid rebinds through the property
        // change.
        Products = new ObservableCollection<ProductCardViewModel>(filteredList);
    }

    private static bool Matches(ProductCardViewModel card, string query)
    {
        return Contains(card.Name, query)
            || Contains(card.Barcode, query)
            || Contains(card.PackSize, query)
            || Contains(card.BatchNumber, query)
            || card.Categories.Any(c => Contains(c, query));
    }

    /// <summary>
    /// Null or empty fields never match any query.
    /// </summary>
    private static bool Contains(string? value, string query)
        => !string.IsNullOrEmpty(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);

    // ── Cart sync ────────────────────────────────────────────────────────────

    /// <summary>
    /// Keeps each card's <c>CartQuantity</c> badge in step with the shared cart,
    /// matching cart lines to cards by product id.
    /// </summary>
    private void SyncCartQuantities()
    {
        foreach (var card in _allProducts)
        {
            // Only the first cart line for a product sets its badge. The int cast drops fractions,
            // so a quantity of 2.5 shows as 2.
            var ci    = Sale.CartItems.FirstOrDefault(i => i.ProductId == card.ProductId);
            card.CartQuantity = ci is not null ? (int)ci.Quantity : 0;
        }
    }

    // ── Mapping ──────────────────────────────────────────────────────────────

    private ProductCardViewModel BuildCard(
        TelvaRia.Core.Entities.Products.LocalProduct p,
        Dictionary<Guid, StockReading> stockLevels,
        Dictionary<Guid, List<string>> categoryNamesById)
    {
        // When no business unit is set, GeneralRetail is the type passed to TryParse.
        var extras      = PharmacyExtrasReader.TryParse(p, _context.BusinessUnit?.Type ?? Core.Enums.BusinessType.GeneralRetail);
        string? expWarn = null;
        if (extras?.ExpiryDate is { } exp)
        {
            // Whole calendar days are compared, so an expiry of today gives 0 days and is not yet
            // expired, while yesterday gives -1 and reads "Expired".
            var days = (exp.Date - DateTime.Today).Days;
            expWarn = days < 0
                ? $"Expired: {exp:MMM yyyy}"
                : $"Exp {exp:MMM yyyy} — {days} days";
        }

        // A product with no stock reading for this branch is treated as StockReading.Zero.
        var stock = stockLevels.GetValueOrDefault(p.Id, StockReading.Zero);

        var card = new ProductCardViewModel
        {
            ProductId       = p.Id,
            Name            = p.Name,
            PackSize        = p.UnitOfMeasure,
            Categories      = categoryNamesById.GetValueOrDefault(p.Id, new List<string>()),
            Barcode         = p.Barcode,
            Price           = p.UnitPrice,
            Stock           = stock,
            ReorderLevel    = p.ReorderLevel,
            IsVatExempt     = p.IsVatExempt,
            BatchNumber       = extras?.BatchNumber,
            ExpiryDate        = extras?.ExpiryDate,
            ExpiryWarning     = expWarn,
            RequiresPrescription = extras?.RequiresPrescription ?? false,
        };
        card.State             = card.ComputeState();
        return card;
    }
}
