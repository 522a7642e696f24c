using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Settings;

namespace TelvaRia.Desktop.Views.Settings;

public partial class SettingsView
{
    private readonly NavigationService _navigation;
    private readonly SettingsViewModel _viewModel;

    public SettingsView(SettingsViewModel viewModel, NavigationService navigation)
    {
        _navigation = navigation;
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        // Update and portal state are re-read on each visit since either may have changed while
        // the screen was away.
        Loaded += async (_, _) =>
        {
            _viewModel.RefreshUpdateState();
            _viewModel.RefreshPortalManagedState();
            await viewModel.LoadPrintersAsync();
        };

        // Terminal settings can change while this screen is open — refresh the UI from
        // the message instead of making it re-open the screen.
        WeakReferenceMessenger.Default.Register<SettingsView, TerminalSettingsChangedMessage>(
            this,
            static (recipient, _) => recipient.Dispatcher.InvokeAsync(recipient._viewModel.RefreshPortalManagedState));
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => _navigation.ShowCheckoutShell();

    private void OnRestartToUpdateClick(object sender, RoutedEventArgs e)
    {
        // Restarting drops the in-memory cart and any in-progress dialog work, so this must never be a one-click action.
        var confirmed = MessageBox.Show(
            "This will restart TelvaRia to install the update. Any items in an open cart will be lost — complete or clear the sale first if one is in progress. Continue?",
            "Restart to Update",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
        if (!confirmed)
        {
            return;
        }

        // Reached only after an explicit Yes; any other answer leaves the app running.
        _viewModel.RestartToApplyUpdate();
    }
}
