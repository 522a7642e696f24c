using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Entities.Stock;
using TelvaRia.Core.Enums;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Checkout;
using TelvaRia.Desktop.Views.Payment;
using TelvaRia.Desktop.Views.Stock;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.ViewModels.Stock;

/// <summary>
/// Goods received: products are scanned into lines with the quantity delivered, and posting the
/// intake records one Restock movement per line at this branch.
/// </summary>
public partial class StockIntakeViewModel : ObservableRecipient
{
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly TerminalContextService _context;
    private readonly ProductLookupService _lookup;
    private readonly CatalogManagementService _catalog;

    private readonly System.Windows.Threading.Dispatcher _uiDispatcher =
        System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

    public StockIntakeViewModel(
        IMessenger messenger,
        IDbContextFactory<LocalDbContext> dbFactory,
        TerminalContextService context,
        ProductLookupService lookup,
        CatalogManagementService catalog) : base(messenger)
    {
        _dbFactory = dbFactory;
        _context = context;
        _lookup = lookup;
        _catalog = catalog;
    }

    public ObservableCollection<StockIntakeLineViewModel> Lines { get; } = [];

    [ObservableProperty] private ObservableCollection<ProductSuggestionItem> _productSuggestions = [];

    [ObservableProperty] private string _statusMessage = string.Empty;

    protected override void OnActivated()
    {
        Messenger.Register<StockChangedMessage>(this, (_, _) => _ = LoadProductSuggestionsAsync());
        Messenger.Register<CatalogChangedMessage>(this, (_, _) => _ = LoadProductSuggestionsAsync());
        // A completed sync may arrive off the UI thread, and the load replaces a bound collection.
        Messenger.Register<SyncCompletedMessage>(this, (_, _) => _uiDispatcher.InvokeAsync(LoadProductSuggestionsAsync));
    }

    /// <summary>Stops the messages when the view unloads; the next visit's load subscribes again.</summary>
    public void Unsubscribe() => IsActive = false;

    private IReadOnlyList<ProductSuggestionItem> _allSuggestions = [];
    private string _suggestionQuery = string.Empty;
    private readonly SemaphoreSlim _suggestionGate = new(1, 1);

    /// <summary>Every product of the business unit with its categories and stock, as the checkout lists them.</summary>
    public async Task LoadProductSuggestionsAsync()
    {
        IsActive = true;
        Guid buId = _context.BusinessUnit?.Id ?? Guid.Empty;
        if (buId == Guid.Empty) return;

        await _suggestionGate.WaitAsync();
        try
        {
            _allSuggestions = await ProductSuggestionItem.LoadAllAsync(_lookup, buId, _context.Branch?.Id ?? Guid.Empty);
            UpdateProductSuggestions(_suggestionQuery);
        }
        finally
        {
            _suggestionGate.Release();
        }
    }

    public void UpdateProductSuggestions(string query)
    {
        _suggestionQuery = query?.Trim() ?? string.Empty;
        ProductSuggestions = new ObservableCollection<ProductSuggestionItem>(
            ProductSuggestionFilter.Apply(_allSuggestions, _suggestionQuery));
    }

    /// <summary>
    /// A scanned barcode, or a name that picks out one product, adds a line or one more of a line
    /// already scanned.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddByBarcodeAsync(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode)) return;

        var text = barcode.Trim();
        Guid buId = _context.BusinessUnit?.Id ?? Guid.Empty;
        var product = await _lookup.FindByBarcodeAsync(text, buId);
        if (product is null)
        {
            var matches = await _lookup.FindByNameOrBarcodeAsync(text, buId);
            var exact = matches.Where(p => string.Equals(p.Name, text, StringComparison.OrdinalIgnoreCase)).ToList();
            product = exact.Count == 1 ? exact[0] : exact.Count == 0 && matches.Count == 1 ? matches[0] : null;

            if (product is null && matches.Count > 0)
            {
                StatusMessage = $"More than one product matches \"{text}\". Pick one from the suggestions.";
                return;
            }

            product ??= await CreateProductAsync(text);
            if (product is null)
            {
                StatusMessage = $"No product matches \"{text}\".";
                return;
            }
        }

        StatusMessage = string.Empty;
        var existing = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing is not null)
        {
            existing.Quantity += 1;
            return;
        }

        Guid branchId = _context.Branch?.Id ?? Guid.Empty;
        Lines.Add(new StockIntakeLineViewModel
        {
            ProductId = product.Id,
            StockAtScanTime = branchId == Guid.Empty ? 0 : await _lookup.GetStockLevelAsync(product.Id, branchId),
            ProductName = product.Name,
            Barcode = product.Barcode,
            UnitOfMeasure = product.UnitOfMeasure
        });
    }

    /// <summary>
    /// A barcode no product carries is a new product arriving: with a branch manager's PIN it is
    /// created on the spot, its barcode filled in from the scan.
    /// </summary>
    private async Task<LocalProduct?> CreateProductAsync(string barcode)
    {
        if (_context.BusinessUnit is not { } unit) return null;

        var owner = System.Windows.Application.Current.MainWindow;
        if (new BranchManagerPinDialog(_dbFactory, unit.Id) { Owner = owner }.ShowDialog() != true) return null;

        var dialog = new ProductEditDialog(_catalog, _lookup, Messenger, null, unit.Id, barcode) { Owner = owner };
        return dialog.ShowDialog() == true ? await _lookup.FindByBarcodeAsync(barcode, unit.Id) : null;
    }

    /// <summary>Re-reads a line's product after it was edited.</summary>
    public async Task RefreshLineAsync(StockIntakeLineViewModel line)
    {
        var product = await _lookup.GetByIdAsync(line.ProductId);
        if (product is null) return;

        line.ProductName = product.Name;
        line.Barcode = product.Barcode;
        line.UnitOfMeasure = product.UnitOfMeasure;
    }

    [RelayCommand]
    private void RemoveLine(StockIntakeLineViewModel line) => Lines.Remove(line);

    /// <summary>
    /// Posts the intake: one Restock movement of +Quantity per line at this branch, saved together,
    /// then the lines are cleared.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CommitAsync()
    {
        if (Lines.Count == 0) return;

        if (_context.Branch is not { } branch || _context.Terminal is not { } terminal
            || _context.ActiveUser is not { } user)
        {
            StatusMessage = "Sign in on a set-up till to receive stock.";
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        db.StockMovements.AddRange(Lines.Select(l => new StockMovement
        {
            ProductId = l.ProductId,
            BranchId = branch.Id,
            TerminalId = terminal.Id,
            UserId = user.Id,
            QuantityDelta = l.Quantity,
            MovementType = StockMovementType.Restock
        }));
        await db.SaveChangesAsync();

        var count = Lines.Count;
        Lines.Clear();
        StatusMessage = $"Stock received for {count} {(count == 1 ? "product" : "products")}.";
        Messenger.Send(new StockChangedMessage());
    }
}
