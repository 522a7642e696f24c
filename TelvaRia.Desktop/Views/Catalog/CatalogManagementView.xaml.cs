/*
 * Shows the catalog screen, runs its load command each time the view is loaded, and goes back to
 * the checkout shell.
 */
using System.Windows;
using System.Windows.Controls;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Catalog;

namespace TelvaRia.Desktop.Views.Catalog;

public partial class CatalogManagementView : UserControl
{
    private readonly NavigationService _navigation;

    public CatalogManagementView(CatalogManagementViewModel viewModel, NavigationService navigation)
    {
        _navigation = navigation;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.LoadCommand.ExecuteAsync(null);
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => _navigation.ShowCheckoutShell();
}
