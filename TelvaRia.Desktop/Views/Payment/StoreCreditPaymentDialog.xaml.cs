using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.Views.Payment;

/// <summary>
/// Puts the sale on the shopper's account, with an optional part paid now in cash or mobile
/// money. A sale that takes the balance past the shopper's credit limit is refused; a limit of
/// 0 or less means none.
/// </summary>
public partial class StoreCreditPaymentDialog : Window
{
    private readonly decimal _amountDue;
    private readonly Shopper _shopper;
    private readonly decimal _accountBalance;
    private decimal _paidNow;

    /// <summary>Zero when nothing is paid now; the result properties are set only on confirm.</summary>
    public decimal AmountPaidNow { get; private set; }
    /// <summary>The tender of the part paid now; null when nothing is paid now.</summary>
    public PaymentMode? SplitTenderMode { get; private set; }
    public string? MobileReference { get; private set; }
    public string? CustomerPhone { get; private set; }

    public StoreCreditPaymentDialog(decimal amountDue, Shopper shopper, decimal accountBalance)
    {
        InitializeComponent();
        _amountDue = amountDue;
        _shopper = shopper;
        _accountBalance = accountBalance;

        AmountText.Text = $"Amount: UGX {amountDue:N0}";
        ShopperText.Text = $"{shopper.Name}  {UgandaPhoneNumber.FormatLocal(shopper.Phone)}";
        BalanceText.Text = $"Owes UGX {accountBalance:N0} · credit limit " +
                           (shopper.CreditLimit > 0 ? $"UGX {shopper.CreditLimit:N0}" : "none");

        ModeCombo.ItemsSource = new[] { PaymentMode.Cash, PaymentMode.MtnMomo, PaymentMode.AirtelMoney };
        ModeCombo.SelectedIndex = 0;
        // The shopper most often pays from their own phone.
        PhoneInput.Text = shopper.Phone;

        UpdateOnAccount();
        Loaded += (_, _) => PaidNowInput.Focus();
    }

    private PaymentMode Mode => ModeCombo.SelectedItem is PaymentMode pm ? pm : PaymentMode.Cash;

    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

    private void OnPaidNowChanged(object sender, TextChangedEventArgs e)
    {
        // Reformat rewrites the box, which raises this handler again with the same amount.
        _paidNow = CurrencyTextBoxFormatter.Reformat(PaidNowInput) ?? 0m;
        TenderPanel.Visibility = _paidNow > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_paidNow <= _amountDue) FormField.ClearError(PaidNowError, PaidNowInput);
        UpdateOnAccount();
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        MobileMoneyPanel.Visibility = Mode is PaymentMode.MtnMomo or PaymentMode.AirtelMoney
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnPhoneChanged(object sender, TextChangedEventArgs e)
    {
        var normalised = UgandaPhoneNumber.Normalise(PhoneInput.Text);
        // Writing the normalised text back raises TextChanged again; that second pass updates the
        // placeholder and error.
        if (normalised != PhoneInput.Text)
        {
            PhoneInput.Text = normalised;
            PhoneInput.CaretIndex = normalised.Length;
            return;
        }

        PhonePlaceholder.Visibility = normalised.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (UgandaPhoneNumber.IsComplete(normalised))
            FormField.ClearError(PhoneError, PhoneFieldBorder);
    }

    private void OnReferenceChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(ReferenceInput.Text))
            FormField.ClearError(ReferenceError, ReferenceInput);
    }

    /// <summary>What goes on the account, the balance it leaves, and whether the limit allows it.</summary>
    private bool UpdateOnAccount()
    {
        var onAccount = Math.Max(0m, _amountDue - _paidNow);
        var newBalance = _accountBalance + onAccount;
        OnAccountText.Text = $"On account: UGX {onAccount:N0} · new balance UGX {newBalance:N0}";

        var withinLimit = _shopper.CreditLimit <= 0 || newBalance <= _shopper.CreditLimit;
        if (withinLimit)
            FormField.ClearError(LimitError);
        else
            FormField.ShowError(LimitError,
                $"This takes {_shopper.Name}'s balance past the credit limit of UGX {_shopper.CreditLimit:N0}. " +
                $"Take at least UGX {newBalance - _shopper.CreditLimit:N0} more now, or receive a payment first.");
        return withinLimit;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var paid = _paidNow;
        var paidOk = paid <= _amountDue;
        if (paidOk) FormField.ClearError(PaidNowError, PaidNowInput);
        else FormField.ShowError(PaidNowError, $"No more than the UGX {_amountDue:N0} due can be paid now.", PaidNowInput);

        var limitOk = UpdateOnAccount();

        var mobile = paid > 0 && Mode is PaymentMode.MtnMomo or PaymentMode.AirtelMoney;
        var mobileOk = true;
        if (mobile)
        {
            var phoneOk = UgandaPhoneNumber.IsComplete(PhoneInput.Text);
            var referenceOk = !string.IsNullOrWhiteSpace(ReferenceInput.Text);
            mobileOk = phoneOk && referenceOk;

            if (phoneOk) FormField.ClearError(PhoneError, PhoneFieldBorder);
            else FormField.ShowError(PhoneError, "Enter the customer's phone number.", PhoneFieldBorder);

            if (referenceOk) FormField.ClearError(ReferenceError, ReferenceInput);
            else FormField.ShowError(ReferenceError, "Enter the reference from the confirmation SMS.", ReferenceInput);
        }

        if (!paidOk) PaidNowInput.Focus();
        if (!(paidOk && limitOk && mobileOk)) return;

        AmountPaidNow = paid;
        SplitTenderMode = paid > 0 ? Mode : null;
        if (mobile)
        {
            CustomerPhone = PhoneInput.Text;
            MobileReference = ReferenceInput.Text.Trim();
        }
        DialogResult = true;
    }
}
