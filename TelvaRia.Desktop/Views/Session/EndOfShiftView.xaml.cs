using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Session;

namespace TelvaRia.Desktop.Views.Session;

public partial class EndOfShiftView : UserControl
{
    private readonly NavigationService _navigation;

    public EndOfShiftView(EndOfShiftViewModel viewModel, NavigationService navigation)
    {
        _navigation = navigation;
        DataContext = viewModel;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Every visit reloads the shift figures.
        if (DataContext is EndOfShiftViewModel viewModel)
        {
            // Each visit gets a new view and view model, so no count, note or hand-over carries over.
            await viewModel.LoadShiftDataAsync();
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => _navigation.ShowCheckoutShell();

    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
    {
        // Refuses any input containing a non-digit, so the separators come only from the
        // formatter.
        e.Handled = !Regex.IsMatch(e.Text, "^\\d+$");
    }

    /// <summary>
    /// Reformats the counted cash as a currency amount and hands the parsed value
    /// (zero when nothing parses) to the view model.
    /// </summary>
    private void OnActualCashChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is EndOfShiftViewModel viewModel)
        {
            // Reformat rewrites the box text, which re-raises TextChanged; a failed parse records
            // zero, not the previous amount.
            viewModel.ActualCashCounted = CurrencyTextBoxFormatter.Reformat(ActualCashInput) ?? 0m;
        }
    }

    /// <summary>
    /// Focusing the field marks the cash as counted.
    /// </summary>
    private void OnActualCashFocused(object sender, RoutedEventArgs e)
    {
        if (DataContext is EndOfShiftViewModel viewModel)
        {
            // Set on focus, not on typing, so a counter who tabs in and leaves the box empty still
            // registers as counted with zero.
            viewModel.HasCountedCash = true;
        }
    }
}
