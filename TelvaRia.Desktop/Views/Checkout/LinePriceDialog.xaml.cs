/*
 * Modal WPF window for overriding a cart line's unit price, which may not exceed the catalog
 * price. Each edit passes the box through CurrencyTextBoxFormatter.Reformat, shows the resulting
 * discount or an error, and enables Save only for a usable price. Confirm repeats that check
 * before setting NewPrice and closing.
 */
using System.Windows;

namespace TelvaRia.Desktop.Views.Checkout;

public partial class LinePriceDialog : Window
{
    /// <summary>
    /// Holds a value only after the dialog closes with DialogResult true; otherwise it stays 0.
    /// </summary>
    public decimal NewPrice { get; private set; }
    private readonly decimal _listPrice;

    public LinePriceDialog(string productName, decimal listPrice, decimal currentPrice)
    {
        InitializeComponent();

        _listPrice = listPrice;
        ProductNameText.Text = productName;
        ListPriceText.Text = $"Catalog price UGX {listPrice:N0}";
        PriceBox.Text = currentPrice.ToString("N0");

        // Select the current price on open so the first keypad tap replaces it
        Loaded += (_, _) => { PriceBox.SelectAll(); PriceBox.Focus(); };
    }

    // Reject non-numeric characters before they reach the field.
    private void OnNumericOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        => e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^\d+$");

    private void OnPriceChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var price = Services.CurrencyTextBoxFormatter.Reformat(PriceBox);

        // A null price leaves nothing to compare, so the hint is cleared and Save is disabled.
        if (price is null)
        {
            DiscountText.Text = string.Empty;
            SaveButton.IsEnabled = false;
            return;
        }

        if (price > _listPrice)
        {
            DiscountText.Text = $"Cannot sell above the catalog price of UGX {_listPrice:N0}.";
            DiscountText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["DangerAccentBrush"];
            SaveButton.IsEnabled = false;
            return;
        }

        // For example, list 10,000 and price 7,500 give a discount of 2,500, and 2,500 / 10,000
        // shows as 25% with P0.
        var discount = _listPrice - price.Value;
        // The discount is never negative here because prices above list returned earlier; zero
        // means the catalog price.
        DiscountText.Text = discount > 0
            ? $"Discount of UGX {discount:N0} per unit ({discount / _listPrice:P0} off)"
            : "No discount — selling at the catalog price.";
        DiscountText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextSubtleBrush"];
        SaveButton.IsEnabled = true;
    }

    private void OnResetToList(object sender, System.Windows.RoutedEventArgs e)
    {
        PriceBox.Text = _listPrice.ToString("N0");
        PriceBox.SelectAll();
        PriceBox.Focus();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var price = Services.CurrencyTextBoxFormatter.Reformat(PriceBox);
        // Repeats the validation so that NewPrice is only set for a price at or below list;
        // otherwise the dialog stays open.
        if (price is null || price > _listPrice)
            return;

        NewPrice = price.Value;
        // Setting DialogResult closes a window that was shown with ShowDialog.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
