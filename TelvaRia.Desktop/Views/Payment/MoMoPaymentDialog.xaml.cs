/*
 * Collects the payer's phone number and the mobile-money reference for a payment of the given
 * amount. Each phone edit is normalised through UgandaPhoneNumber, and a shown error clears once
 * the number is complete. The reference error clears as soon as that field holds text. Errors are
 * raised only by Validate on Confirm, and both properties are set only after it passes, just
 * before DialogResult becomes true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.Views.Payment;

/// <summary>
/// Captures the customer's phone number and the MoMo transaction reference.
/// We record who paid and which mobile-money transaction backs it.
/// </summary>
public partial class MoMoPaymentDialog : Window
{
    public string MobileReference { get; private set; }
    public string CustomerPhone { get; private set; }

    public MoMoPaymentDialog(decimal amountDue)
    {
        InitializeComponent();
        AmountText.Text = $"Amount: UGX {amountDue:N0}";

        Loaded += (_, _) => PhoneInput.Focus();
    }

    private void OnPhoneChanged(object sender, TextChangedEventArgs e)
    {
        // Rewriting the box moves the caret back to the start, and the
        // recursive TextChanged it raises is what keeps the format tracking
        // every paste, autofill and correction that passes through here.
        var normalised = UgandaPhoneNumber.Normalise(PhoneInput.Text);
        // Only text that changes triggers a rewrite. The second pass sees text that is already
        // normalised and falls through to the placeholder and error updates, so this check also
        // stops the handler from looping.
        if (normalised != PhoneInput.Text)
        {
            PhoneInput.Text = normalised;
            PhoneInput.CaretIndex = normalised.Length;
            return;
        }

        // The placeholder shows only while the box is empty.
        PhonePlaceholder.Visibility = normalised.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (UgandaPhoneNumber.IsComplete(normalised))
            FormField.ClearError(PhoneError, PhoneFieldBorder);
    }

    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(ReferenceInput.Text))
            FormField.ClearError(ReferenceError, ReferenceInput);
    }

    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (!Validate())
            return;

        // The box already holds the normalised form, so that is what gets stored. The reference is
        // trimmed, and whitespace-only input never reaches this point.
        CustomerPhone = PhoneInput.Text;
        MobileReference = ReferenceInput.Text.Trim();
        DialogResult = true;
    }

    /// <summary>
    /// Judged by what the fields actually hold.
    ///
    /// Every mistake the cashier has to fix is laid out at once, and focus moves
    /// to the first field that still needs attention.
    /// </summary>
    private bool Validate()
    {
        // Both checks run before either result is used, so the errors for both fields show
        // together.
        var phoneOk = UgandaPhoneNumber.IsComplete(PhoneInput.Text);
        var referenceOk = !string.IsNullOrWhiteSpace(ReferenceInput.Text);

        // The phone message tells an empty box apart from a partial number, and for a partial
        // number it gives the digit count the box holds.
        if (phoneOk)
            FormField.ClearError(PhoneError, PhoneFieldBorder);
        else
            FormField.ShowError(
                PhoneError,
                PhoneInput.Text.Length == 0
                    ? "Enter the customer's phone number."
                    : $"That is {PhoneInput.Text.Length} digits — a number needs 9.",
                PhoneFieldBorder);

        if (referenceOk)
            FormField.ClearError(ReferenceError, ReferenceInput);
        else
            FormField.ShowError(
                ReferenceError,
                "Enter the reference from the confirmation SMS.",
                ReferenceInput);

        // When both fields fail, focus goes to the phone field rather than the reference.
        if (!phoneOk)
            PhoneInput.Focus();
        else if (!referenceOk)
            ReferenceInput.Focus();

        return phoneOk && referenceOk;
    }
}
