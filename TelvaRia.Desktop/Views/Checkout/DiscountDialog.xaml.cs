using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.Views.Checkout;

public partial class DiscountDialog : Window
{
    private readonly decimal _subtotal;

    public DiscountDialog(decimal subtotal, decimal currentDiscount)
    {
        InitializeComponent();

        _subtotal = subtotal;
        // N0 shows whole shillings with group separators, for example 125000 as "125,000".
        SubtotalText.Text = $"Goods total UGX {subtotal:N0}";
        // A value of 0 stays blank rather than reading "0" before anything is typed.
        ValueBox.Text = currentDiscount > 0 ? currentDiscount.ToString("N0") : string.Empty;

        Loaded += (_, _) =>
        {
            ValueBox.SelectAll();
            ValueBox.Focus();
        };
    }

    /// <summary>The discount the cashier chose, in whole shillings. Set only when confirmed.</summary>
    public decimal DiscountAmount { get; private set; }

    /// <summary>
    /// Only digits are accepted; separators and decimal points are left to the formatter in
    /// currency mode.
    /// </summary>
    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Mode change events can fire during InitializeComponent before ValueBox exists, hence the
        // null check.
        if (ValueBox == null) return;
        Recalculate();
        ValueBox.SelectAll();
        ValueBox.Focus();
    }

    private void OnValueChanged(object sender, TextChangedEventArgs e) => Recalculate();

    /// <summary>
    /// Refreshes the preview line and works out whether the discount is acceptable. This runs
    /// against the text the cashier is still typing, so its job is to help rather than to
    /// report an error they have not finished making.
    /// </summary>
    private void Recalculate()
    {
        int maxPercent = 100;
        // TextChanged can fire while the window is still loading, before these elements are
        // created.
        if (ResultText == null || SaveButton == null) return;

        var muted = (Brush)Application.Current.Resources["TextSubtleBrush"];
        var danger = (Brush)Application.Current.Resources["DangerAccentBrush"];

        // An empty box reads as "no discount" on both modes, not as an error.
        var raw = PercentMode.IsChecked == true
            ? (decimal.TryParse(ValueBox.Text, out var percent) ? percent : (decimal?)null)
            : CurrencyTextBoxFormatter.Reformat(ValueBox);

        // Zero, negative or unreadable input all mean no discount, and Save remains enabled so the
        // cashier can confirm none.
        if (raw is null or <= 0)
        {
            ResultText.Text = "Enter a discount, or press Remove to clear it.";
            ResultText.Foreground = muted;
            DiscountAmount = 0;
            SaveButton.IsEnabled = true;
            return;
        }

        if (PercentMode.IsChecked == true)
        {
            // Only the percentage mode is capped here; the shilling cap against the goods total is
            // checked in the other branch.
            if (raw > maxPercent)
            {
                ResultText.Text = "A discount cannot be more than 100%.";
                ResultText.Foreground = danger;
                SaveButton.IsEnabled = false;
                return;
            }
            // Rounded to whole shillings with halves away from zero: 15% of 12,345 is 1,851.75,
            // giving 1,852.
            DiscountAmount = Math.Round(_subtotal * raw.Value / 100m, 0, MidpointRounding.AwayFromZero);
            ResultText.Text = $"{raw.Value:N0}% off UGX {_subtotal:N0} = UGX {DiscountAmount:N0}";
        }
        else
        {
            if (raw > _subtotal)
            {
                ResultText.Text = $"A discount cannot exceed the goods total of UGX {_subtotal:N0}.";
                ResultText.Foreground = danger;
                SaveButton.IsEnabled = false;
                return;
            }
            DiscountAmount = raw.Value;
            // A zero subtotal shows 0% to avoid dividing by zero.
            var percentage = _subtotal > 0 ? DiscountAmount / _subtotal : 0m;
            ResultText.Text = $"UGX {DiscountAmount:N0} off ({percentage:P0})";
        }

        ResultText.Foreground = muted;
        SaveButton.IsEnabled = true;
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        DiscountAmount = 0;
        DialogResult = true;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Recomputes before closing so the saved amount matches the final text even if no change
        // event followed the last edit.
        Recalculate();
        if (!SaveButton.IsEnabled) return;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
