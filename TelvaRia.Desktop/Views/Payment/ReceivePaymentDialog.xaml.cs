/*
 * Collects one payment from a shopper and hands it back to the caller. The constructor fills the
 * mode list (cash and the two mobile-money modes) and an order list that starts with a null entry,
 * and it records whether a till session is open. The change handlers clear field errors as the
 * user types and show the mobile-money panel only for the mobile modes. OnConfirm runs Validate
 * and, only if it passes, copies the inputs into the read-only properties and sets DialogResult to
 * true, so the caller should read them only after ShowDialog returns true.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.Views.Payment;

// Owns no database access — the caller hands in what it needs and reads back
// what it returns.

public partial class ReceivePaymentDialog : Window
{
    /// <summary>
    /// N0 drops the decimals and adds the current culture's group separators, so 150000 shows as
    /// "UGX 150,000" under an English culture.
    /// </summary>
    public record OpenOrder(Guid Id, string ReceiptNumber, decimal AmountOwed)
    {
        public string Label => $"{ReceiptNumber} — UGX {AmountOwed:N0}";
    }

    /// <summary>
    /// Only whether a session id was passed is kept, not the id itself; Validate uses it to allow
    /// or block cash.
    /// </summary>
    private readonly bool _hasOpenSession;

    /// <summary>
    /// These properties are set only in OnConfirm, after validation passes.
    /// </summary>
    public decimal Amount { get; private set; }
    public PaymentMode Mode { get; private set; }
    public Guid? SelectedOrderId { get; private set; }
    /// <summary>
    /// MobileReference and CustomerPhone stay null for a cash payment.
    /// </summary>
    public string? MobileReference { get; private set; }
    public string? CustomerPhone { get; private set; }
    public string? Notes { get; private set; }

    public ReceivePaymentDialog(
        string shopperName,
        decimal currentBalance,
        IReadOnlyList<OpenOrder> openOrders,
        Guid? activeSessionId)
    {
        InitializeComponent();

        _hasOpenSession = activeSessionId.HasValue;

        TitleText.Text = "Receive Payment";
        SubtitleText.Text = $"{shopperName} currently owes UGX {currentBalance:N0}.";

        ModeCombo.ItemsSource = new[] { PaymentMode.Cash, PaymentMode.MtnMomo, PaymentMode.AirtelMoney };
        ModeCombo.SelectedIndex = 0;

        // The null entry comes first, so the default selection ties the payment to no order;
        // OnConfirm's "as OpenOrder" turns it into a null SelectedOrderId.
        var choices = new List<OpenOrder?> { null };
        choices.AddRange(openOrders);
        OrderCombo.ItemsSource = choices;
        OrderCombo.SelectedIndex = 0;

        // Focus waits for Loaded, when the window's elements exist and can take focus.
        Loaded += (_, _) => AmountInput.Focus();
    }

    /// <summary>
    /// This blocks any typed text that is not all digits, so a minus sign, separator or decimal
    /// point can't be entered; that matches the NumberStyles.None parsing later.
    /// </summary>
    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

    /// <summary>
    /// Errors clear as soon as a field has content, without a full check; Validate checks
    /// everything again on confirm.
    /// </summary>
    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (AmountInput.Text.Length > 0)
            FormField.ClearError(AmountError, AmountInput);

        if (!string.IsNullOrWhiteSpace(ReferenceInput.Text))
            FormField.ClearError(ReferenceError, ReferenceInput);
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no selection, the mode falls back to Cash and the panel is hidden.
        var mode = ModeCombo.SelectedItem is PaymentMode pm ? pm : PaymentMode.Cash;
        bool isMobile = mode is PaymentMode.MtnMomo or PaymentMode.AirtelMoney;
        MobileMoneyPanel.Visibility = isMobile ? Visibility.Visible : Visibility.Collapsed;

        FormField.ClearError(ModeError, ModeCombo);
    }

    private void OnPhoneChanged(object sender, TextChangedEventArgs e)
    {
        var normalised = UgandaPhoneNumber.Normalise(PhoneInput.Text);
        if (normalised != PhoneInput.Text)
        {
            // Setting Text raises TextChanged again, and that second pass, with already-normalised
            // text, updates the placeholder and error. The caret is moved to the end because
            // replacing Text resets it.
            PhoneInput.Text = normalised;
            PhoneInput.CaretIndex = normalised.Length;
            return;
        }

        PhonePlaceholder.Visibility = normalised.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (UgandaPhoneNumber.IsComplete(normalised))
            FormField.ClearError(PhoneError, PhoneFieldBorder);
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (!Validate()) return;

        // The parse can't fail here, because Validate just accepted the same text with the same
        // styles; for example "25000" becomes 25000.
        Amount = decimal.Parse(AmountInput.Text, NumberStyles.None, CultureInfo.InvariantCulture);
        Mode = (PaymentMode)ModeCombo.SelectedItem;
        SelectedOrderId = (OrderCombo.SelectedItem as OpenOrder)?.Id;

        var notes = NotesInput.Text;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

        bool isMobile = Mode is PaymentMode.MtnMomo or PaymentMode.AirtelMoney;
        if (isMobile)
        {
            CustomerPhone = PhoneInput.Text;
            MobileReference = ReferenceInput.Text.Trim();
        }

        DialogResult = true;
    }

    private bool Validate()
    {
        // An empty box fails the parse, and "0" parses but fails the amount > 0 test.
        var amountOk = decimal.TryParse(AmountInput.Text, NumberStyles.None,
                           CultureInfo.InvariantCulture, out var amount) && amount > 0;

        // With nothing selected, mode is null; null is not Cash, so modeOk is true.
        var mode = ModeCombo.SelectedItem as PaymentMode?;
        // Cash needs an open session; the mobile modes pass this check either way.
        bool modeOk = mode != PaymentMode.Cash || _hasOpenSession;

        if (amountOk) FormField.ClearError(AmountError, AmountInput);
        else FormField.ShowError(AmountError, "Enter an amount greater than zero.", AmountInput);

        if (modeOk)
            FormField.ClearError(ModeError, ModeCombo);
        else
            FormField.ShowError(ModeError,
                "A cash payment requires an open shift on this till — sign in and open a shift first, or choose a different method.",
                ModeCombo);

        bool mobileOk = true;
        // Phone and reference are checked only for the mobile modes; for cash, mobileOk stays
        // true.
        if (mode is PaymentMode.MtnMomo or PaymentMode.AirtelMoney)
        {
            var phoneOk = UgandaPhoneNumber.IsComplete(PhoneInput.Text);
            var refOk = !string.IsNullOrWhiteSpace(ReferenceInput.Text);
            mobileOk = phoneOk && refOk;

            if (phoneOk) FormField.ClearError(PhoneError, PhoneFieldBorder);
            else FormField.ShowError(PhoneError, "Enter the customer's phone number.", PhoneFieldBorder);

            if (refOk) FormField.ClearError(ReferenceError, ReferenceInput);
            else
                FormField.ShowError(ReferenceError,
                    "Enter the reference from the confirmation SMS.", ReferenceInput);
        }

        // Focus moves to the first failing field of amount and mode; a failing mobile field does
        // not move focus.
        if (!amountOk) AmountInput.Focus();
        else if (!modeOk) ModeCombo.Focus();

        return amountOk && modeOk && mobileOk;
    }
}
