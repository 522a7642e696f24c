/*
 * Runs a checkout screen whose DataContext must be a SaleViewModel. Text typed or scanned into the
 * barcode ComboBox feeds live product suggestions. Enter or the Add button sends it through
 * SubmitBarcodeInput to the sale's AddByBarcodeCommand. Function keys are caught before any child
 * control sees them and run the sale's checkout and edit commands. Enter inside a cart cell
 * commits that cell's edit.
 */
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Checkout;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelvaRia.Desktop.Views.Checkout;

public partial class CashierView : UserControl
{
    /// <summary>
    /// The cast throws unless DataContext is a SaleViewModel; only OnPreviewKeyDown checks the type
    /// first.
    /// </summary>
    private SaleViewModel Vm => (SaleViewModel)DataContext;

    public CashierView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // The tunnelling event runs before the grid handles Enter itself.
        CartGrid.PreviewKeyDown += OnCartGridKeyDown;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The scan router takes only a TextBox, so the ComboBox's own text box is the scan target.
        if (BarcodeInput.Template.FindName("PART_EditableTextBox", BarcodeInput) is TextBox box)
            BarcodeScanRouter.SetIsScanTarget(box, true);
        BarcodeInput.Focus();
    }

    private void OnBarcodeTextChanged(object sender, TextChangedEventArgs e)
        => Vm.UpdateProductSuggestions(BarcodeInput.Text);

    private void OnBarcodeKeyDown(object sender, KeyEventArgs e)
    {
        // Key.Return and Key.Enter are the same enum value, so this covers the main Enter key.
        if (e.Key != Key.Return) return;
        SubmitBarcodeInput();
        e.Handled = true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (DataContext is not SaleViewModel)
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        // F1–F3, F8 and F10 run only when CanExecute allows. F5–F7 always execute. A handled key
        // never reaches the focused control.
        switch (e.Key)
        {
            case Key.F1:
                if (Vm.CashCheckoutCommand.CanExecute(null)) Vm.CashCheckoutCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F2:
                if (Vm.MtnMomoCheckoutCommand.CanExecute(null)) Vm.MtnMomoCheckoutCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F3:
                if (Vm.AirtelCheckoutCommand.CanExecute(null)) Vm.AirtelCheckoutCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F4:
                BarcodeInput.Text = string.Empty;
                BarcodeInput.SelectedItem = null;
                BarcodeInput.Focus();
                e.Handled = true;
                break;
            case Key.F5:
                Vm.EditDiscountCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F6:
                Vm.EditChargesCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F7:
                Vm.EditCustomerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F8:
                if (Vm.SaveAsSalesOrderCommand.CanExecute(null)) Vm.SaveAsSalesOrderCommand.Execute(null);
                e.Handled = true;
                break;
            // WPF reports F10 as a system key, with the key itself in SystemKey.
            case Key.F10:
            case Key.System when e.SystemKey == Key.F10:
                if (Vm.StoreCreditCheckoutCommand.CanExecute(null)) Vm.StoreCreditCheckoutCommand.Execute(null);
                e.Handled = true;
                break;
        }

        base.OnPreviewKeyDown(e);
    }

    private void OnAddButtonClick(object sender, RoutedEventArgs e)
        => SubmitBarcodeInput();

    private void SubmitBarcodeInput()
    {
        // Resolve first, because clearing Text and SelectedItem below would discard the inputs the
        // lookup needs.
        var text       = BarcodeInput.Text.Trim();
        var lookupValue = ScanBoxResolver.ResolveLookupValue(text, BarcodeInput.SelectedItem);
        BarcodeInput.Text = string.Empty;
        BarcodeInput.SelectedItem = null;
        Vm.AddByBarcodeCommand.Execute(lookupValue);
        // Focus returns to the box so the next scan can follow straight away.
        BarcodeInput.Focus();
    }

    /// <summary>
    /// Static because it works from Keyboard.FocusedElement, the cell's editing TextBox, rather
    /// than from the grid that raised the event.
    /// </summary>
    private static void OnCartGridKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (Keyboard.FocusedElement is not TextBox tb) return;
        // Pushes the typed text to its source at once instead of waiting for focus to leave the
        // cell. Marking the key handled then keeps the grid from acting on this Enter.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }
}
