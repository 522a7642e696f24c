using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Auth;

namespace TelvaRia.Desktop.Views.Auth;

public partial class LoginView : UserControl
{
    private readonly LoginViewModel _viewModel;

    public LoginView(LoginViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // The user list is read each time the lock screen is shown.
        Loaded += async (_, _) =>
        {
            await viewModel.LoadUsersCommand.ExecuteAsync(null);
            PinBox.Focus();
        };
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // A newly activated till has no users until its first pull lands.
        WeakReferenceMessenger.Default.Register<LoginView, SyncCompletedMessage>(
            this,
            static (recipient, _) => recipient.Dispatcher.InvokeAsync(async () =>
            {
                if (recipient._viewModel.Users.Count == 0)
                    await recipient._viewModel.LoadUsersCommand.ExecuteAsync(null);
            }));
    }

    /// <summary>A PasswordBox has no bindable text, so the PIN is handed over here.</summary>
    private void OnPinChanged(object sender, System.Windows.RoutedEventArgs e) => _viewModel.Pin = PinBox.Password;

    /// <summary>The view model clears the PIN after every attempt; the box follows.</summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LoginViewModel.Pin) && _viewModel.Pin.Length == 0 && PinBox.Password.Length > 0)
            PinBox.Clear();
    }

    private void OnNumericOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");

    private void OnFloatChanged(object sender, TextChangedEventArgs e)
        => CurrencyTextBoxFormatter.Reformat(FloatInput);
}
