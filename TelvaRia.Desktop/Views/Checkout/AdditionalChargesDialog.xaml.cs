using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Desktop.ViewModels.Checkout;

namespace TelvaRia.Desktop.Views.Checkout;

/// <summary>
/// Edits the bill's other charges on copies of its rows: the caller clears its own list before
/// reading Charges back, and a cancel leaves the bill as it was.
/// </summary>
public partial class AdditionalChargesDialog : Window
{
    public ObservableCollection<SaleChargeViewModel> Charges { get; }

    public AdditionalChargesDialog(ObservableCollection<SaleChargeViewModel> charges)
    {
        InitializeComponent();
        // Each row keeps its Id, so a charge stays the same charge across edits.
        Charges = new ObservableCollection<SaleChargeViewModel>(charges.Select(c =>
            new SaleChargeViewModel { Id = c.Id, Label = c.Label, Amount = c.Amount }));
        if (Charges.Count == 0) Charges.Add(new SaleChargeViewModel());
        ChargeRows.ItemsSource = Charges;
    }

    private void OnAdd(object sender, RoutedEventArgs e) => Charges.Add(new SaleChargeViewModel());

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is SaleChargeViewModel charge) Charges.Remove(charge);
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Save by Enter leaves focus in an amount box whose value is written only on losing focus.
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // The sale keeps no charge without a label or an amount, so the bill does not show one.
        foreach (var empty in Charges.Where(c => c.Amount == 0m || string.IsNullOrWhiteSpace(c.Label)).ToList())
            Charges.Remove(empty);
        DialogResult = true;
    }
}
