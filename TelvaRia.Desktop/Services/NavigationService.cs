/*
 * Routes the terminal between screens by placing one view at a time into a single overlay
 * ContentControl. Each Show method resolves its view from the service provider and hands it to
 * SetOverlay, while ShowCheckoutShell clears the overlay instead. Initialize must run before any
 * navigation, or SetOverlay throws InvalidOperationException.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using TelvaRia.Desktop.Views.Auth;
using TelvaRia.Desktop.Views.Catalog;
using TelvaRia.Desktop.Views.Credit;
using TelvaRia.Desktop.Views.Sales;
using TelvaRia.Desktop.Views.Session;
using TelvaRia.Desktop.Views.Settings;
using TelvaRia.Desktop.Views.Stock;

namespace TelvaRia.Desktop.Services;

public class NavigationService
{
    private readonly IServiceProvider _services;
    private ContentControl? _overlayHost;

    public NavigationService(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// The overlay counts as empty before Initialize too, since a null host makes the expression
    /// null, so this reads true then.
    /// </summary>
    public bool IsCheckoutShellVisible => _overlayHost?.Content is null;

    public event EventHandler? CurrentScreenChanged;

    public void Initialize(ContentControl overlayHost)
    {
        _overlayHost = overlayHost;
    }

    public void ShowLockScreen()
    {
        SetOverlay(_services.GetRequiredService<LoginView>());
    }

    public void ShowProvisioning()
    {
        SetOverlay(_services.GetRequiredService<ProvisioningView>());
    }

    public void ShowCheckoutShell()
    {
        // Clearing the content is what makes IsCheckoutShellVisible become true.
        SetOverlay(null);
    }

    public void ShowEndOfShift()
    {
        SetOverlay(_services.GetRequiredService<EndOfShiftView>());
    }

    public void ShowSalesLookup()
    {
        SetOverlay(_services.GetRequiredService<SalesLookupView>());
    }

    public void ShowCustomersWithCredit()
    {
        SetOverlay(_services.GetRequiredService<CustomersWithCreditView>());
    }

    public void ShowStockIntake()
    {
        SetOverlay(_services.GetRequiredService<StockIntakeView>());
    }

    public void ShowCatalogManagement()
    {
        SetOverlay(_services.GetRequiredService<CatalogManagementView>());
    }

    public void ShowSettings()
    {
        SetOverlay(_services.GetRequiredService<SettingsView>());
    }

    private void SetOverlay(object? content)
    {
        EnsureInitialized();
        // EnsureInitialized has already thrown if the host were null.
        _overlayHost!.Content = content;
        // Raised after the content is set, so handlers reading IsCheckoutShellVisible see the new
        // state; it fires even when the same view is shown again.
        CurrentScreenChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureInitialized()
    {
        if (_overlayHost is null)
            throw new InvalidOperationException("NavigationService.Initialize(overlayHost) must be called before navigation.");
    }
}
