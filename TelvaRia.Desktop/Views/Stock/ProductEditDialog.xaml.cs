/*
 * Hosts a product edit view model in a window: the view model receives the dialog's services and
 * ids, loads once the window loads, and closes the window through its callback.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Stock;

namespace TelvaRia.Desktop.Views.Stock;

public partial class ProductEditDialog : Window
{
    private readonly ProductEditDialogViewModel _viewModel;

    public ProductEditDialog(
        CatalogManagementService catalogManagement,
        ProductLookupService productLookup,
        IMessenger messenger,
        Guid? productId,
        Guid businessUnitId,
        string? initialBarcode = null)
    {
        _viewModel = new ProductEditDialogViewModel(catalogManagement, productLookup, messenger, productId, businessUnitId, initialBarcode)
        {
            RequestClose = saved =>
            {
                // Setting DialogResult makes ShowDialog return the saved flag to the caller.
                DialogResult = saved;
                Close();
            }
        };
        DataContext = _viewModel;

        InitializeComponent();
        Loaded += async (_, _) => await _viewModel.LoadAsync();
    }
}
