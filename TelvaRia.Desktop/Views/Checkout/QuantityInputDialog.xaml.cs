/*
 * Modal window that asks for a new line quantity, where zero means remove the line. Typing is
 * limited to digits, and confirm parses the text before closing.
 */
using System.Windows;

namespace TelvaRia.Desktop.Views.Checkout;

public partial class QuantityInputDialog : Window
{
    public int NewQuantity { get; private set; }

    public QuantityInputDialog(string productName, int currentQty)
    {
        InitializeComponent();
        ProductNameText.Text = productName;
        QtyBox.Text = currentQty.ToString();
        HintText.Text = $"Enter 0 to remove from cart  ·  current: {currentQty}";

        // Select the existing value on open so the first keypad tap replaces it
        Loaded += (_, _) => { QtyBox.SelectAll(); QtyBox.Focus(); };
    }

    private void OnPreviewTextInput(object sender,
        System.Windows.Input.TextCompositionEventArgs e)
    {
        // This filters typed text only, not pasted text, so OnConfirm still has to parse.
        e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^\d+$");
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Parsing fails on empty text or on a number above int.MaxValue; a red border marks the
        // box and the dialog stays open.
        if (!int.TryParse(QtyBox.Text, out var qty) || qty < 0)
        {
            QtyBox.BorderBrush = System.Windows.Media.Brushes.Red;
            return;
        }
        NewQuantity = qty;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
