using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Auth;
using TelvaRia.Desktop.ViewModels.Catalog;
using TelvaRia.Desktop.ViewModels.Checkout;
using TelvaRia.Desktop.ViewModels.Credit;
using TelvaRia.Desktop.ViewModels.Expenses;
using TelvaRia.Desktop.ViewModels.Sales;
using TelvaRia.Desktop.ViewModels.Session;
using TelvaRia.Desktop.ViewModels.Settings;
using TelvaRia.Desktop.ViewModels.Stock;
using TelvaRia.Desktop.Views.Auth;
using TelvaRia.Desktop.Views.Catalog;
using TelvaRia.Desktop.Views.Credit;
using TelvaRia.Desktop.Views.Sales;
using TelvaRia.Desktop.Views.Session;
using TelvaRia.Desktop.Views.Settings;
using TelvaRia.Desktop.Views.Stock;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop;

/// <summary>
/// The composition root: builds the container, prepares the local store and the terminal's
/// context, shows the main window with its first screen and starts the background work.
/// </summary>
public partial class App : Application
{
    /// <summary>How often the portal's health is probed; the update check rides on the same tick.</summary>
    private static readonly TimeSpan ConnectivityInterval = TimeSpan.FromSeconds(30);

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = BuildServices();

        using (var db = services.GetRequiredService<IDbContextFactory<LocalDbContext>>().CreateDbContext())
        {
            db.Database.Migrate();
        }

        var context = services.GetRequiredService<TerminalContextService>();
        await context.LoadAsync();

        ThemeManager.Apply(AppTheme.Light);
        if (context.BusinessUnit is { } unit) ThemeManager.SetAccentColor(unit.Type);

        // Every dialog takes the main window as its owner, so it is set explicitly.
        var window = services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();

        var navigation = services.GetRequiredService<NavigationService>();
        if (services.GetRequiredService<LocalTerminalConfig>().TerminalApiKey is null)
            navigation.ShowProvisioning();
        else
            navigation.ShowLockScreen();

        // The first probe runs before the sync loop starts, so its first pass already knows
        // whether the portal can be reached.
        var connectivity = services.GetRequiredService<ConnectivityService>();
        await connectivity.CheckAsync();
        services.GetRequiredService<SyncEngine>().Start();

        // At most once a day (the service keeps the time of its last check); a downloaded
        // release is announced by UpdateReadyMessage.
        var updates = services.GetRequiredService<UpdateService>();
        void CheckForUpdate()
        {
            if (updates.IsDueForCheck()) _ = updates.CheckAndDownloadAsync();
        }
        CheckForUpdate();

        var timer = new DispatcherTimer { Interval = ConnectivityInterval };
        timer.Tick += async (_, _) =>
        {
            await connectivity.CheckAsync();
            CheckForUpdate();
        };
        timer.Start();
    }

    private static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddLogging();

        // SettingsView registers on WeakReferenceMessenger.Default itself, so every other class
        // must be handed that same messenger.
        services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
        services.AddSingleton(_ => new HttpClient());
        services.AddDbContextFactory<LocalDbContext>(o =>
            o.UseSqlite("Data Source=" + AppDataPaths.Combine("telvaria.db")));

        services.AddSingleton(_ => LocalTerminalConfig.Load());
        services.AddSingleton(_ => BranchStockCache.Load());
        services.AddSingleton(_ => ResolvedSettingsCache.Load());
        services.AddSingleton<SyncStateStore>();
        services.AddSingleton<SettingsCascadeService>();
        services.AddSingleton<TerminalContextService>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<ConnectivityService>();
        services.AddSingleton<LiveStockService>();
        services.AddSingleton<LiveShopperBalanceService>();
        services.AddSingleton<RemoteReceiptService>();
        services.AddSingleton<TerminalSettingsReportingService>();
        // UpdateService sets headers on its client's defaults, so it gets a client of its own.
        services.AddSingleton(sp => new UpdateService(
            new HttpClient(), sp.GetRequiredService<LocalTerminalConfig>(), sp.GetRequiredService<IMessenger>()));
        services.AddSingleton<SalesOrderService>();
        services.AddSingleton<OrderService>();
        services.AddSingleton<ReceiptService>();
        services.AddSingleton<ProductLookupService>();
        services.AddSingleton<CatalogManagementService>();
        services.AddSingleton<ShopperLookupService>();
        services.AddSingleton<SyncEngine>();
        services.AddSingleton<TerminalProvisioningService>();

        // The cart is one sale shown by either layout, and these view models register for
        // messages (or outlive their view), so each exists once.
        services.AddSingleton<SaleViewModel>();
        services.AddSingleton<CatalogViewModel>();
        services.AddSingleton<StockIntakeViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<ProvisioningViewModel>();
        services.AddTransient<EndOfShiftViewModel>();
        services.AddTransient<SalesLookupViewModel>();
        services.AddTransient<CustomersWithCreditViewModel>();
        services.AddTransient<CatalogManagementViewModel>();
        services.AddTransient<LogExpenseViewModel>();

        services.AddSingleton<MainWindow>();
        services.AddSingleton<SettingsView>();
        services.AddTransient<LoginView>();
        services.AddTransient<ProvisioningView>();
        services.AddTransient<EndOfShiftView>();
        services.AddTransient<SalesLookupView>();
        services.AddTransient<CustomersWithCreditView>();
        services.AddTransient<StockIntakeView>();
        services.AddTransient<CatalogManagementView>();

        return services.BuildServiceProvider();
    }
}
