/*
 * Lists a business unit's products with their categories, this branch's stock and unsynced
 * movements, and edits products and categories. LoadAsync fills the categories and then the
 * products, while a change to the search text reloads only the products. Category changes and
 * product deletes send CatalogChangedMessage and then reload both lists. A product edit leaves the
 * message to the editor and reloads only the products. Product edits and deletes need a branch
 * manager's PIN first; category changes do not.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Models;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.Views.Payment;
using TelvaRia.Desktop.Views.Stock;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.ViewModels.Catalog;

/// <summary>
/// The business unit's products, with their categories, this branch's stock and the movements
/// not yet synced, and the unit's categories. Product changes need a branch manager's PIN, as on
/// the stock intake screen.
/// </summary>
public partial class CatalogManagementViewModel : ObservableObject
{
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly TerminalContextService _context;
    private readonly CatalogManagementService _catalog;
    private readonly ProductLookupService _lookup;
    private readonly IMessenger _messenger;

    public CatalogManagementViewModel(
        IDbContextFactory<LocalDbContext> dbFactory,
        TerminalContextService context,
        CatalogManagementService catalog,
        ProductLookupService lookup,
        IMessenger messenger)
    {
        _dbFactory = dbFactory;
        _context = context;
        _catalog = catalog;
        _lookup = lookup;
        _messenger = messenger;
    }

    /// <summary>
    /// With no business unit, the lookups below are keyed on Guid.Empty instead of being skipped.
    /// </summary>
    private Guid BusinessUnitId => _context.BusinessUnit?.Id ?? Guid.Empty;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private ObservableCollection<ProductItemViewModel> _products = [];
    [ObservableProperty] private ProductItemViewModel? _selectedProduct;

    [ObservableProperty] private ObservableCollection<Category> _categories = [];
    [ObservableProperty] private Category? _selectedCategory;

    /// <summary>The name typed for a new category, or the new name of the selected one.</summary>
    [ObservableProperty] private string _categoryName = string.Empty;

    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// The reload is started and not awaited, so each keystroke begins its own search.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadProductsAsync();
    /// <summary>
    /// Selecting a category copies its name into the text box, ready for a rename; clearing the
    /// selection empties it.
    /// </summary>
    partial void OnSelectedCategoryChanged(Category? value) => CategoryName = value?.Name ?? string.Empty;

    [RelayCommand]
    private async Task LoadAsync()
    {
        Categories = new ObservableCollection<Category>(await _catalog.GetCategoriesAsync(BusinessUnitId));
        await LoadProductsAsync();
    }

    private async Task LoadProductsAsync()
    {
        var branchId = _context.Branch?.Id ?? Guid.Empty;
        // The four lookups run one after another, and only the unsynced deltas are limited to the
        // products this search returned.
        var products = await _lookup.SearchAsync(SearchText, BusinessUnitId);
        var categoryNames = await _lookup.GetCategoryNamesByProductAsync(BusinessUnitId);
        var stock = await _lookup.GetBranchStockReadingsAsync(branchId);
        var unsynced = await _lookup.GetUnsyncedDeltasAsync(branchId, products.Select(p => p.Id).ToList());

        // A product missing from a lookup gets defaults: no category names, StockReading.Zero, and
        // the default value for the unsynced delta.
        Products = new ObservableCollection<ProductItemViewModel>(products.Select(p => new ProductItemViewModel
        {
            Id = p.Id,
            Name = p.Name,
            Barcode = p.Barcode,
            CategoryNames = categoryNames.GetValueOrDefault(p.Id, []),
            UnitPrice = p.UnitPrice,
            CostPrice = p.CostPrice,
            ReorderLevel = p.ReorderLevel,
            IsVatExempt = p.IsVatExempt,
            UnitOfMeasure = p.UnitOfMeasure,
            ExtendedPropertiesJson = p.ExtendedPropertiesJson,
            Stock = stock.GetValueOrDefault(p.Id, StockReading.Zero),
            UnsyncedDelta = unsynced.GetValueOrDefault(p.Id)
        }));
    }

    // ── Categories ───────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task AddCategoryAsync()
    {
        var name = CategoryName.Trim();
        // A blank name is ignored without a message; a taken name leaves the status message that
        // NameTakenAsync set.
        if (name.Length == 0 || await NameTakenAsync(name, null)) return;

        // A new category goes last.
        var sortOrder = Categories.Count == 0 ? 0 : Categories.Max(c => c.SortOrder) + 1;
        // With categories at sort orders 0, 3 and 5 the new one gets 6; with none it gets 0.
        await _catalog.CreateCategoryAsync(BusinessUnitId, name, sortOrder);
        CategoryName = string.Empty;
        await CatalogChangedAsync();
    }

    [RelayCommand]
    private async Task RenameCategoryAsync()
    {
        var name = CategoryName.Trim();
        // A rename keeps the category's sort order. The name check gets the category's own id
        // here, where adding passes null.
        if (SelectedCategory is not { } category || name.Length == 0 || await NameTakenAsync(name, category.Id)) return;

        await _catalog.UpdateCategoryAsync(category.Id, name, category.SortOrder);
        await CatalogChangedAsync();
    }

    [RelayCommand]
    private async Task DeleteCategoryAsync()
    {
        if (SelectedCategory is not { } category) return;

        // Unlike product changes, deleting a category asks for neither a PIN nor a confirmation.
        await _catalog.DeleteCategoryAsync(category.Id);
        await CatalogChangedAsync();
    }

    private async Task<bool> NameTakenAsync(string name, Guid? categoryId)
    {
        // A free name also clears any earlier status message.
        var taken = await _catalog.CategoryNameExistsAsync(BusinessUnitId, name, categoryId);
        StatusMessage = taken ? $"A category named \"{name}\" already exists." : string.Empty;
        return taken;
    }

    // ── Products ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private Task AddProductAsync() => EditAsync(null);

    /// <summary>
    /// With nothing selected the command finishes at once, without asking for a PIN.
    /// </summary>
    [RelayCommand]
    private Task EditProductAsync() => SelectedProduct is { } product ? EditAsync(product.Id) : Task.CompletedTask;

    /// <summary>The editor itself tells the other screens of a saved change.</summary>
    private async Task EditAsync(Guid? productId)
    {
        // The PIN is asked before the editor opens, so a refusal never shows the editor.
        if (!ManagerApproves()) return;

        var dialog = new ProductEditDialog(_catalog, _lookup, _messenger, productId, BusinessUnitId)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // Only a saved edit reloads, and only the products; that reload also picks up the
        // product's changed category links.
        if (dialog.ShowDialog() == true)
            await LoadProductsAsync();
    }

    [RelayCommand]
    private async Task DeleteProductAsync()
    {
        // The selection is checked first, so with nothing selected no PIN is asked.
        if (SelectedProduct is not { } product || !ManagerApproves()) return;

        await _catalog.DeleteProductAsync(product.Id);
        await CatalogChangedAsync();
    }

    /// <summary>
    /// A cancelled or closed PIN dialog counts as refusal; without a business unit there is no
    /// manager to ask.
    /// </summary>
    private bool ManagerApproves() =>
        _context.BusinessUnit is { } unit
        && new BranchManagerPinDialog(_dbFactory, unit.Id)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog() == true;

    private async Task CatalogChangedAsync()
    {
        // The message goes out before the reload, so other screens hear of the change even if the
        // reload fails.
        _messenger.Send(new CatalogChangedMessage());
        await LoadAsync();
    }
}
