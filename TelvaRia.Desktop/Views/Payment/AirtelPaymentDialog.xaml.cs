using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.Views.Payment;

public partial class AirtelPaymentDialog : Window
{
    public string MobileReference { get; private set; }

    public string CustomerPhone { get; private set; }

    public AirtelPaymentDialog(decimal amountDue)
    {
        InitializeComponent();
        // N0 shows whole shillings with group separators, e.g. 25000 as "25,000".
        AmountText.Text = $"Amount: UGX {amountDue:N0}";
        Loaded += (_, _) => PhoneInput.Focus();
    }

    /// <summary>
    /// Reshapes the number as it's typed through the phone-number normaliser, and
    /// clears a standing error once the number is complete.
    /// </summary>
    private void OnPhoneChanged(object sender, TextChangedEventArgs e)
    {
        // Setting Text below re-enters this handler; the early return lets that second pass, where
        // text already equals its normalised form, do the placeholder and error work.
        var normalised = UgandaPhoneNumber.Normalise(PhoneInput.Text);
        if (normalised != PhoneInput.Text)
        {
            PhoneInput.Text = normalised;
            // Replacing Text resets the caret to the start, so it is moved back to the end to keep
            // typing in order.
            PhoneInput.CaretIndex = normalised.Length;
            return;
        }

        PhonePlaceholder.Visibility = normalised.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Clear the error as soon as the typed number becomes complete.
        if (UgandaPhoneNumber.IsComplete(normalised))
        {
            FormField.ClearError(PhoneError, PhoneFieldBorder);
        }
    }

    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(ReferenceInput.Text))
        {
            FormField.ClearError(ReferenceError, ReferenceInput);
        }
    }

    /// <summary>A reference or phone number only ever takes digits — anything else is refused at the keypress.</summary>
    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
    {
        // The keypress filter does not cover paste, so Validate still checks both fields.
        e.Handled = !Regex.IsMatch(e.Text, "^\\d+$");
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (!Validate())
        {
            return;
        }

        // The phone is stored as shown, already normalised by OnPhoneChanged; only the reference
        // is trimmed.
        CustomerPhone = PhoneInput.Text;
        MobileReference = ReferenceInput.Text.Trim();
        // Setting DialogResult closes the dialog; MobileReference and CustomerPhone are set only
        // on this path.
        DialogResult = true;
    }

    /// <summary>
    /// Checks both fields and shows every problem at once, marking which are still
    /// wrong. Returns whether they all pass.
    /// </summary>
    private bool Validate()
    {
        var phonePresent = UgandaPhoneNumber.IsComplete(PhoneInput.Text);
        var referencePresent = !string.IsNullOrWhiteSpace(ReferenceInput.Text);

        if (phonePresent)
        {
            FormField.ClearError(PhoneError, PhoneFieldBorder);
        }
        else
        {
            FormField.ShowError(
                PhoneError,
                PhoneInput.Text.Length == 0
                    ? "Enter the customer's phone number."
                    : $"That is {PhoneInput.Text.Length} digits — a number needs 9.",
                PhoneFieldBorder);
        }

        if (referencePresent)
        {
            FormField.ClearError(ReferenceError, ReferenceInput);
        }
        else
        {
            FormField.ShowError(ReferenceError, "Enter the reference from the confirmation SMS.", ReferenceInput);
        }

        // Focus goes to the first failing field in screen order, phone before reference.
        if (!phonePresent)
        {
            PhoneInput.Focus();
        }
        else if (!referencePresent)
        {
            ReferenceInput.Focus();
        }

        return phonePresent && referencePresent;
    }
}
