/*
 * Lets the user pick an existing shopper or quickly register a new one, through two delegates
 * supplied by the caller. On Loaded, the search box takes focus and an empty query fills the list,
 * and each later text change runs the search again. Choosing a result, or a successful quick
 * registration, sets SelectedShopper and closes the dialog with DialogResult true.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.Views.Payment;

public partial class ShopperPickerDialog : Window
{
    private record ShopperOption(Shopper Shopper, string DisplayLabel);

    private readonly Func<string, Task<IReadOnlyList<Shopper>>> _search;
    /// <summary>
    /// The quick-register delegate gets the trimmed name first, then the phone text.
    /// </summary>
    private readonly Func<string, string, Task<Shopper>> _quickRegister;

    public Shopper? SelectedShopper { get; private set; }

    public ShopperPickerDialog(
        Func<string, Task<IReadOnlyList<Shopper>>> search,
        Func<string, string, Task<Shopper>> quickRegister)
    {
        InitializeComponent();
        _search = search;
        _quickRegister = quickRegister;

        Loaded += async (_, _) =>
        {
            SearchInput.Focus();
            // The empty query fills the list at first; NoResultsText stays hidden for an empty
            // query.
            await RunSearchAsync(string.Empty);
        };
    }

    /// <summary>
    /// Errors from the search are caught inside RunSearchAsync, so none escape this async void
    /// handler.
    /// </summary>
    private async void OnSearchChanged(object sender, TextChangedEventArgs e)
        => await RunSearchAsync(SearchInput.Text);

    // Every keystroke runs the query, but only a result whose text still
    // matches the box is shown.
    private async Task RunSearchAsync(string query)
    {
        // This snapshot lets a late reply be dropped: if "Ka" returns while the box already reads
        // "Kat", the "Ka" results are discarded.
        var typedAt = SearchInput.Text;

        IReadOnlyList<Shopper> results;
        // A failed search keeps the current list on screen.
        try { results = await _search(query); }
        catch { return; }

        if (SearchInput.Text != typedAt) return;

        // The label puts a 0 before the stored phone.
        ResultsList.ItemsSource = results
            .Select(s => new ShopperOption(s, $"{s.Name}  ·  0{s.Phone}"))
            .ToList();

        NoResultsText.Visibility = results.Count == 0 && query.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnResultSelected(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as when the list is refilled, does nothing.
        if (ResultsList.SelectedItem is not ShopperOption option) return;
        SelectedShopper = option.Shopper;
        DialogResult = true;
    }

    private void OnPhoneChanged(object sender, TextChangedEventArgs e)
    {
        var normalised = UgandaPhoneNumber.Normalise(PhoneInput.Text);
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

    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(NameInput.Text))
            FormField.ClearError(NameError, NameInput);
    }

    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

    private async void OnQuickRegister(object sender, RoutedEventArgs e)
    {
        if (!Validate()) return;

        // The button is off while awaiting, to prevent a second registration, and finally turns it
        // back on even if the delegate throws.
        RegisterButton.IsEnabled = false;
        try
        {
            SelectedShopper = await _quickRegister(NameInput.Text.Trim(), PhoneInput.Text);
            // DialogResult is set only after the delegate returns a shopper.
            DialogResult = true;
        }
        finally
        {
            RegisterButton.IsEnabled = true;
        }
    }

    private bool Validate()
    {
        var nameOk = !string.IsNullOrWhiteSpace(NameInput.Text);
        var phoneOk = UgandaPhoneNumber.IsComplete(PhoneInput.Text);

        if (nameOk) FormField.ClearError(NameError, NameInput);
        else FormField.ShowError(NameError, "Enter the customer's name.", NameInput);

        if (phoneOk) FormField.ClearError(PhoneError, PhoneFieldBorder);
        else
            FormField.ShowError(PhoneError,
                PhoneInput.Text.Length == 0
                    ? "Enter the customer's phone number."
                    : $"That is {PhoneInput.Text.Length} digits — a number needs 9.",
                PhoneFieldBorder);

        // Focus moves to the name if it failed, otherwise to the phone.
        if (!nameOk) NameInput.Focus();
        else if (!phoneOk) PhoneInput.Focus();

        return nameOk && phoneOk;
    }
}
