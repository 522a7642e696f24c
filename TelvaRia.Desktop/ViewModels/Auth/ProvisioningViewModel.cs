/*
 * Takes a setup code and an optional label, trims both and passes them to the provisioning
 * service. It then either shows the service's error or opens the lock screen. IsBusy blocks a
 * second activation while a call is pending.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.ViewModels.Auth;

// First-run terminal activation: the setup code registers this machine.
public partial class ProvisioningViewModel : ObservableObject
{
    private readonly TerminalProvisioningService _provisioning;
    private readonly NavigationService _navigation;

    [ObservableProperty]
    private string setupCode = string.Empty;

    // Optional per-terminal label; defaults to the machine name.
    [ObservableProperty]
    private string machineLabel = System.Environment.MachineName;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public ProvisioningViewModel(TerminalProvisioningService provisioning, NavigationService navigation)
    {
        _provisioning = provisioning;
        _navigation = navigation;
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // A second invocation during the awaited call returns here without provisioning again.
        if (IsBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SetupCode))
        {
            ErrorMessage = "Enter the setup code from your administrator.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        // Whitespace-only labels are replaced by the machine name; for example, "  Till 2 " is
        // sent as "Till 2".
        var label = string.IsNullOrWhiteSpace(MachineLabel) ? System.Environment.MachineName : MachineLabel.Trim();
        var result = await _provisioning.ProvisionAsync(SetupCode.Trim(), label);

        IsBusy = false;

        if (!result.Success)
        {
            // A failure with no error text still shows a generic message.
            ErrorMessage = result.ErrorMessage ?? "Activation failed.";
            return;
        }

        _navigation.ShowLockScreen();
    }
}
