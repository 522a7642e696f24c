/*
 * Shows the provisioning screen bound to its view model and puts the cursor in the setup code box
 * once loaded.
 */
using System.Windows.Controls;
using TelvaRia.Desktop.ViewModels.Auth;

namespace TelvaRia.Desktop.Views.Auth;

public partial class ProvisioningView : UserControl
{
    public ProvisioningView(ProvisioningViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => SetupCodeInput.Focus();
    }
}
