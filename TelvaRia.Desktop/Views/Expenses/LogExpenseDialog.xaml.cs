using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Expenses;

namespace TelvaRia.Desktop.Views.Expenses;

/// <summary>Hosts LogExpenseViewModel; the view model closes it once the expense is saved.</summary>
public partial class LogExpenseDialog : Window
{
    private readonly LogExpenseViewModel _viewModel;

    public LogExpenseDialog(LogExpenseViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose = () => DialogResult = true;
        Loaded += async (_, _) =>
        {
            AmountInput.Focus();
            await viewModel.InitializeAsync();
        };
    }

    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

    /// <summary>Reformats the amount as currency and hands the parsed value (zero when none) on.</summary>
    private void OnAmountChanged(object sender, TextChangedEventArgs e)
        => _viewModel.Amount = CurrencyTextBoxFormatter.Reformat(AmountInput) ?? 0m;
}
