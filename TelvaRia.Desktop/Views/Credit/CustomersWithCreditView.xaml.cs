using System.Windows;
using System.Windows.Controls;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Credit;

namespace TelvaRia.Desktop.Views.Credit;

public partial class CustomersWithCreditView : UserControl
{
    private readonly NavigationService _navigation;

    public CustomersWithCreditView(CustomersWithCreditViewModel viewModel, NavigationService navigation)
    {
        _navigation = navigation;
        InitializeComponent();
        DataContext = viewModel;
        // Balances are read again on every visit, so sales and payments since the last one show.
        Loaded += async (_, _) => await viewModel.LoadShoppersCommand.ExecuteAsync(null);
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => _navigation.ShowCheckoutShell();
}
