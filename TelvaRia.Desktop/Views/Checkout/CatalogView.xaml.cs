/*
 * Runs a product catalog screen bound to a CatalogViewModel whose Sale property holds the sale
 * being built. On load it gives the view model a callback that asks for a quantity through a modal
 * dialog. Enter in the search box adds either a typed code through the sale or the single product
 * left in the filtered list. Function keys run the same sale commands as the cashier screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.ViewModels.Checkout;

namespace TelvaRia.Desktop.Views.Checkout;

public partial class CatalogView : UserControl
{
    public CatalogView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CatalogViewModel vm) return;

        // Wired only if the DataContext is already a CatalogViewModel when the view loads. The
        // callback returns null when the dialog is cancelled or closed.
        vm.RequestQuantity = (name, current) =>
        {
            var dialog = new QuantityInputDialog(name, current) { Owner = Window.GetWindow(this) };
            return dialog.ShowDialog() == true ? dialog.NewQuantity : null;
        };
    }

    private void OnProductSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not CatalogViewModel vm) return;

        if (e.Key != Key.Enter) return;

        var text = ProductSearch.Text.Trim();
        // A code-like entry goes straight to the sale, even if it also matches product names.
        if (SalesOrderNumber.LooksLikeCode(text))
        {
            vm.Sale.AddByBarcodeCommand.Execute(text);
            ProductSearch.Clear();
            e.Handled = true;
            return;
        }

        // With zero or several matches Enter does nothing, and the search text stays for refining.
        if (vm.Products.Count != 1) return;

        vm.AddToCartCommand.Execute(vm.Products[0]);
        ProductSearch.Clear();
        e.Handled = true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (DataContext is not CatalogViewModel vm)
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        var sale = vm.Sale;
        // F4 clears and refocuses the search box. The other keys behave as on the cashier screen,
        // with F5–F7 running without a CanExecute check.
        switch (e.Key)
        {
            case Key.F1:
                if (sale.CashCheckoutCommand.CanExecute(null)) sale.CashCheckoutCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F2:
                if (sale.MtnMomoCheckoutCommand.CanExecute(null)) sale.MtnMomoCheckoutCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F3:
                if (sale.AirtelCheckoutCommand.CanExecute(null)) sale.AirtelCheckoutCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F4:
                ProductSearch.Clear();
                ProductSearch.Focus();
                e.Handled = true;
                break;
            case Key.F5:
                sale.EditDiscountCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F6:
                sale.EditChargesCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F7:
                sale.EditCustomerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F8:
                if (sale.SaveAsSalesOrderCommand.CanExecute(null)) sale.SaveAsSalesOrderCommand.Execute(null);
                e.Handled = true;
                break;
            // WPF reports F10 as a system key, with the key itself in SystemKey.
            case Key.F10:
            case Key.System when e.SystemKey == Key.F10:
                if (sale.StoreCreditCheckoutCommand.CanExecute(null)) sale.StoreCreditCheckoutCommand.Execute(null);
                e.Handled = true;
                break;
        }

        base.OnPreviewKeyDown(e);
    }
}
