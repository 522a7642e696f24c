/*
 * Backs the product editor. LoadAsync fills the fields and the category ticks from the stored
 * product. SaveAsync validates, writes the product and then its category links, announces the
 * change and closes with true. Closing happens only through RequestClose, which does nothing until
 * it is replaced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.ViewModels.Stock;

/// <summary>
/// Creates a product (no id) or edits one, with the categories it belongs to. A barcode another
/// product of the unit already carries is refused.
/// </summary>
public partial class ProductEditDialogViewModel : ObservableObject
{
    private readonly CatalogManagementService _catalog;
    private readonly ProductLookupService _lookup;
    private readonly IMessenger _messenger;
    private readonly Guid? _productId;
    private readonly Guid _businessUnitId;

    /// <summary>The product as loaded, so fields this dialog does not edit are kept on save.</summary>
    private LocalProduct? _product;

    public ProductEditDialogViewModel(
        CatalogManagementService catalog,
        ProductLookupService lookup,
        IMessenger messenger,
        Guid? productId,
        Guid businessUnitId,
        string? initialBarcode)
    {
        _catalog = catalog;
        _lookup = lookup;
        _messenger = messenger;
        _productId = productId;
        _businessUnitId = businessUnitId;
        // The barcode given here prefills a new product; for an existing product, LoadAsync
        // overwrites it with the stored barcode.
        Barcode = initialBarcode ?? string.Empty;
    }

    /// <summary>Called with true after a save, false on cancel.</summary>
    public Action<bool> RequestClose { get; set; } = _ => { };

    public bool IsNew => _productId is null;
    public string Title => IsNew ? "New product" : "Edit product";

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _barcode = string.Empty;
    [ObservableProperty] private decimal _unitPrice;
    [ObservableProperty] private decimal _costPrice;
    [ObservableProperty] private decimal _reorderLevel;
    [ObservableProperty] private bool _isVatExempt;
    [ObservableProperty] private string _unitOfMeasure = "Pcs";
    [ObservableProperty] private string _errorMessage = string.Empty;

    public ObservableCollection<CategoryOption> Categories { get; } = [];

    public async Task LoadAsync()
    {
        var categories = await _catalog.GetCategoriesAsync(_businessUnitId);
        var selected = new HashSet<Guid>();

        if (_productId is { } id)
        {
            // An id that is not found leaves _product null, the fields at their defaults and no
            // category ticked.
            _product = await _lookup.GetByIdAsync(id);
            if (_product is not null)
            {
                Name = _product.Name;
                Barcode = _product.Barcode;
                UnitPrice = _product.UnitPrice;
                CostPrice = _product.CostPrice;
                ReorderLevel = _product.ReorderLevel;
                IsVatExempt = _product.IsVatExempt;
                UnitOfMeasure = _product.UnitOfMeasure;
                selected = await _catalog.GetCategoryIdsForProductAsync(id);
            }
        }

        // The list is cleared first, so a second load does not list the categories twice.
        Categories.Clear();
        foreach (var c in categories)
            Categories.Add(new CategoryOption { Id = c.Id, Name = c.Name, IsSelected = selected.Contains(c.Id) });
    }

    /// <summary>
    /// The command will not start again while a save is running, so a double click does not save
    /// twice.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SaveAsync()
    {
        var name = Name.Trim();
        var barcode = Barcode.Trim();
        // Only a blank name is refused; prices and the reorder level are saved as entered, zero
        // included. The barcode check below passes the edited product's id, or null for a new
        // product.
        if (name.Length == 0)
        {
            ErrorMessage = "Enter the product's name.";
            return;
        }

        // Products sold by name carry no barcode, so only a barcode actually given must be unique.
        if (barcode.Length > 0 && await _catalog.BarcodeExistsAsync(_businessUnitId, barcode, _productId))
        {
            ErrorMessage = $"Another product already has the barcode {barcode}.";
            return;
        }

        // _product is null both for a new product and for an id that LoadAsync did not find.
        // Either way, a new product is created under this dialog's business unit.
        var product = _product ?? new LocalProduct { BusinessUnitId = _businessUnitId };
        product.Name = name;
        product.Barcode = barcode;
        product.UnitPrice = UnitPrice;
        product.CostPrice = CostPrice;
        product.ReorderLevel = ReorderLevel;
        product.IsVatExempt = IsVatExempt;
        // A blank unit falls back to Pcs; any other unit is trimmed, so ' kg ' is stored as kg.
        product.UnitOfMeasure = string.IsNullOrWhiteSpace(UnitOfMeasure) ? "Pcs" : UnitOfMeasure.Trim();

        if (_product is null)
            await _catalog.CreateProductAsync(product);
        else
            await _catalog.UpdateProductAsync(product);
        // The links are written after the product is created or updated, using its Id as it stands
        // after that call. Unticked categories are left out of the set passed.
        await _catalog.SetProductCategoriesAsync(product.Id, Categories.Where(c => c.IsSelected).Select(c => c.Id));

        // The message is sent only after both writes, and then the dialog closes with true.
        _messenger.Send(new CatalogChangedMessage());
        RequestClose(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose(false);

    /// <summary>One category of the unit, ticked when the product belongs to it.</summary>
    public partial class CategoryOption : ObservableObject
    {
        /// <summary>
        /// Id and Name are fixed when the option is built; only the tick can change, and it raises
        /// change notifications for the checkbox binding.
        /// </summary>
        public Guid Id { get; init; }
        public string Name { get; init; } = string.Empty;
        [ObservableProperty] private bool _isSelected;
    }
}
