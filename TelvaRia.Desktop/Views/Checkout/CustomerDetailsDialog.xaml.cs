using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Core.Sales;

namespace TelvaRia.Desktop.Views.Checkout;

public partial class CustomerDetailsDialog : Window
{
    /// <summary>
    /// Optional callback that returns the last-known name for a normalised phone number,
    /// or null if the number is unknown.
    /// </summary>
    private readonly Func<string, Task<string?>>? _recallName;

    public CustomerDetailsDialog(string? currentName, string? currentPhone,
        Func<string, Task<string?>>? recallName = null)
    {
        InitializeComponent();
        _recallName = recallName;
        // The phone is shown in local format; a number that cannot be formatted leaves the box
        // blank.
        PhoneBox.Text = UgandaPhoneNumber.FormatLocal(currentPhone) ?? string.Empty;
        NameBox.Text = currentName ?? string.Empty;

        Loaded += (_, _) =>
        {
            PhoneBox.SelectAll();
            PhoneBox.Focus();
        };
    }

    public string? CustomerName { get; private set; }
    public string? CustomerPhone { get; private set; }

    /// <summary>
    /// Filters typed characters only; pasted text still passes and is left to Normalise.
    /// </summary>
    private void OnPhoneInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^[\d+\-\s()]+$");

    /// <summary>
    /// Holds the last number sent to the recall callback, so repeated change events for the same
    /// number make no second lookup.
    /// </summary>
    private string _lastLookedUp = string.Empty;

    /// <summary>
    /// Fires on every keystroke in the phone box. When the number is a complete Uganda number,
    /// asks the recall callback whether we have seen it before. If so, pre-fills the name box
    /// (only when the cashier has not already typed something) and shows the recognised caption,
    /// so a repeat customer is effectively a one-keystroke job.
    /// </summary>
    private async void OnPhoneChanged(object sender, TextChangedEventArgs e)
    {
        var normalised = UgandaPhoneNumber.Normalise(PhoneBox.Text);
        // The caption is hidden on every edit and shown again only after a lookup for the current
        // number returns a name.
        RecognisedText.Visibility = Visibility.Collapsed;

        if (_recallName is null || !UgandaPhoneNumber.IsComplete(normalised) || normalised == _lastLookedUp)
            return;

        // Set before the await, so keystrokes that arrive while the lookup is running do not query
        // the same number again.
        _lastLookedUp = normalised;
        var name = await _recallName(normalised);
        // The number may have been edited while the lookup ran; its answer is then for another one.
        if (string.IsNullOrWhiteSpace(name) || UgandaPhoneNumber.Normalise(PhoneBox.Text) != normalised) return;

        RecognisedText.Text = "Seen before — " + name;
        RecognisedText.Visibility = Visibility.Visible;

        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            NameBox.Text = name;
            NameBox.SelectAll();
        }
    }

    private void OnSelectAllOnFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb) tb.SelectAll();
    }

    private void OnClickSelectsAll(object sender, MouseButtonEventArgs e)
    {
        // Once the box already has focus a click behaves normally, so the cashier can still place
        // the caret.
        if (sender is not TextBox tb || tb.IsKeyboardFocusWithin) return;
        tb.Focus();
        tb.SelectAll();
        e.Handled = true;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var phone = UgandaPhoneNumber.Normalise(PhoneBox.Text);

        // Blank entries become null so the sale records no customer rather than an empty name or
        // phone.
        CustomerName = string.IsNullOrEmpty(name) ? null : name;
        CustomerPhone = string.IsNullOrEmpty(phone) ? null : phone;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
