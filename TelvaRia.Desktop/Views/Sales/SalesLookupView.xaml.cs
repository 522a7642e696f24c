/*
 * Shows the sales lookup screen bound to its view model, loads sales when the control loads, and
 * returns to the checkout shell on Back.
 */
using System.Windows;
using System.Windows.Controls;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Sales;

namespace TelvaRia.Desktop.Views.Sales;

public partial class SalesLookupView : UserControl
{
    private readonly NavigationService _navigation;

    public SalesLookupView(SalesLookupViewModel viewModel, NavigationService navigation)
    {
        _navigation = navigation;
        InitializeComponent();
        DataContext = viewModel;
        // The load command is awaited only after the control is in the visual tree.
        Loaded += async (_, _) => await viewModel.LoadSalesCommand.ExecuteAsync(null);
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => _navigation.ShowCheckoutShell();
}
