/*
 * Takes the cash a customer hands over and works out the change. The constructor shows the amount
 * due and fills four quick-tender buttons from BuildQuickTenderAmounts. Pressing a button copies
 * its text into the input, which then runs through the same change handler as typing. Confirm is
 * enabled only while the parsed amount covers what is due, and OnConfirm parses the box again to
 * set AmountTendered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.Views.Payment;

/// <summary>
/// Captures cash tendered. "Amount Tendered" starts empty on every open — nothing is
/// pre-filled — so the clerk must key in the actual cash given, which keeps the change math
/// honest and matches how the clerk counts cash. AmountTendered is the figure to record.
/// </summary>
public partial class CashPaymentDialog : Window
{
    private readonly decimal _amountDue;

    public decimal AmountTendered { get; private set; }

    public CashPaymentDialog(decimal amountDue)
    {
        InitializeComponent();

        _amountDue = amountDue;
        AmountDueText.Text = $"UGX {amountDue:N0}";
        SetupQuickTenderButtons(amountDue);

        Loaded += (_, _) => TenderedInput.Focus();
    }

    private void SetupQuickTenderButtons(decimal due)
    {
        // Show common bank-note denominations or "just give the exact amount".
        // We pick 4 suggestions that are all >= due.
        var quickAmounts = BuildQuickTenderAmounts(due);
        var buttons = new[] { Quick1, Quick2, Quick3, Quick4 };
        for (var i = 0; i < buttons.Length; i++)
        {
            // The array always holds four values, so every button gets one. N0 adds group
            // separators, so 12300 shows as 12,300.
            buttons[i].Content = $"{quickAmounts[i]:N0}";
        }
    }

    private static decimal[] BuildQuickTenderAmounts(decimal due)
    {
        var candidates = new HashSet<decimal>(
            new[] { 1000m, 2000m, 5000m, 10000m, 20000m, 50000m }.Where(n => n >= due));

        // Always include the exact amount (customer hands over precisely what's due).
        candidates.Add(due);

        // Nice rounded suggestions above due (round up to nearest 5k/10k/20k/50k).
        var roundings = new[] { 5000m, 10000m, 20000m, 50000m };
        var prev = due;
        var first = true;
        foreach (var step in roundings)
        {
            // For a due of 12,300, the 5k step gives 15,000 and the 10k step gives 20,000. The 20k
            // step would repeat 20,000, so it becomes 40,000, and the 50k step gives 50,000. With
            // the notes 20,000 and 50,000 and the exact 12,300, the result is 12,300, 15,000,
            // 20,000, 40,000.
            var rounded = step * Math.Ceiling(prev / step);
            // After the first step, each rounding must land above the previous one, so the
            // suggestions keep climbing instead of repeating a value.
            if (!first && rounded <= prev) rounded += step;
            candidates.Add(rounded);
            prev = rounded;
            first = false;
        }

        // If we still don't have 4 suggestions (e.g. very small due), add some safe higher sensible values.
        var maxCandidate = candidates.Max();
        // Zero is never counted or returned. For a due of 0 the exact amount drops out, and the
        // notes 1,000, 2,000, 5,000 and 10,000 fill the buttons.
        while (candidates.Count(s => s > 0m && s >= due) < 4)
        {
            maxCandidate += 50000;
            candidates.Add(maxCandidate);
        }

        return candidates
            .Where(s => s > 0m && s >= due)
            .OrderBy(s => s)
            .Take(4)
            .ToArray();
    }

    private void OnTenderedChanged(object sender, TextChangedEventArgs e)
    {
        var tendered = CurrencyTextBoxFormatter.Reformat(TenderedInput);
        // A null from the formatter means there is no usable figure, so the change shows a dash
        // and Confirm stays off.
        if (tendered is null)
        {
            ChangeText.Text = "—";
            ChangeText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextMutedBrush"];
            ConfirmButton.IsEnabled = false;
            return;
        }

        var change = tendered.Value - _amountDue;
        ChangeText.Text = $"UGX {change:N0}";

        // Exact cash gives zero change and is accepted; a shortfall shows in the danger colour
        // with Confirm disabled.
        if (change >= 0)
        {
            ChangeText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["BrandAccentBrush"];
            ConfirmButton.IsEnabled = true;
        }
        else
        {
            ChangeText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["DangerAccentBrush"];
            ConfirmButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Typed text that is not made up entirely of digits is swallowed before it reaches the box.
    /// </summary>
    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

    private void OnQuickTender(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
            TenderedInput.Text = btn.Content?.ToString() ?? string.Empty;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // A null parse falls back to 0, though Confirm is only enabled after a non-null amount
        // that covers the amount due.
        AmountTendered = CurrencyTextBoxFormatter.Reformat(TenderedInput) ?? 0;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
