/*
 * Hosts the checkout layout and the overlay every other screen appears in, and turns app-wide
 * messages into status text, toolbar buttons and print prompts. The constructor hands OverlayHost
 * to the navigation service, and its screen-change event drives OnScreenChanged, which swaps the
 * shell in or out and reapplies the terminal's settings. Each messenger callback is queued through
 * the Dispatcher, so it runs on the UI thread after the sender's current work. Both print prompts
 * report failures through one shared helper.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Checkout;
using TelvaRia.Desktop.ViewModels.Expenses;
using TelvaRia.Desktop.Views.Auth;
using TelvaRia.Desktop.Views.Checkout;
using TelvaRia.Desktop.Views.Expenses;
using TelvaRia.Desktop.Views.Payment;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop;

/// <summary>
/// The checkout shell (the cashier or catalog layout of the one sale), the overlay every other
/// screen is shown in, and the toolbar that reaches those screens.
/// </summary>
public partial class MainWindow : Window
{
    private readonly SaleViewModel _sale;
    private readonly CatalogViewModel _catalog;
    private readonly NavigationService _navigation;
    private readonly TerminalContextService _context;
    private readonly LocalTerminalConfig _config;
    private readonly ReceiptService _receipts;
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Each layout view is built on first use and then kept, so switching back reuses the same
    /// instance and whatever state it holds.
    /// </summary>
    private CashierView? _cashierView;
    private CatalogView? _catalogView;

    public MainWindow(
        SaleViewModel sale,
        CatalogViewModel catalog,
        NavigationService navigation,
        TerminalContextService context,
        LocalTerminalConfig config,
        ReceiptService receipts,
        IDbContextFactory<LocalDbContext> dbFactory,
        IMessenger messenger,
        IServiceProvider services)
    {
        _sale = sale;
        _catalog = catalog;
        _navigation = navigation;
        _context = context;
        _config = config;
        _receipts = receipts;
        _dbFactory = dbFactory;
        _services = services;
        InitializeComponent();

        navigation.Initialize(OverlayHost);
        // No suspension predicate: the lock and activation screens hold no scan target, and
        // dialogs are windows of their own, so nothing there is ever diverted.
        BarcodeScanRouter.Attach(this, OverlayHost);
        navigation.CurrentScreenChanged += (_, _) => OnScreenChanged();

        messenger.Register<SyncStatusChangedMessage>(this,
            (_, m) => Dispatcher.InvokeAsync(() => ShowConnectivity(m)));
        messenger.Register<TerminalSettingsChangedMessage>(this,
            (_, _) => Dispatcher.InvokeAsync(OnScreenChanged));
        // Deferred, so the sale or sales order is finished before anything is asked.
        messenger.Register<SaleCompletedMessage>(this, (_, m) =>
        {
            // Only an AutoPrintOk of exactly true skips the offer; false and null both fall
            // through to it.
            if (m.AutoPrintOk != true) Dispatcher.InvokeAsync(() => OfferReceiptAsync(m));
        });
        messenger.Register<SalesOrderRaisedMessage>(this,
            (_, m) => Dispatcher.InvokeAsync(() => OfferSlipAsync(m)));
        messenger.Register<UpdateReadyMessage>(this,
            (_, m) => Dispatcher.InvokeAsync(() => ShowUpdateReady(m)));
    }

    /// <summary>
    /// The shell is only in the window while no overlay is up; the layout and the checkout's
    /// auto-print follow the terminal's settings (no layout means the cashier layout) each time it
    /// comes back.
    /// </summary>
    private void OnScreenChanged()
    {
        var overlay = OverlayHost.Content;
        // While an overlay is up the shell host is emptied, so the layout view leaves the visual
        // tree. With no overlay, the configured layout is put back.
        ShellHost.Content = overlay is null ? PickLayout() : null;
        // This is reread on every screen change and on every settings message, so a changed
        // setting takes effect without a restart.
        _sale.AutoPrintReceipt = _config.AutoPrintReceipt;
        // The login and provisioning screens hide the toolbar, so no other screen can be opened
        // from them.
        ScreenButtons.Visibility = overlay is LoginView or ProvisioningView
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Only the exact, case-sensitive string Catalog picks the catalog layout. Null or any other
    /// value, catalog in lower case for example, gives the cashier layout.
    /// </summary>
    private FrameworkElement PickLayout() => _config.LayoutOverride == "Catalog"
        ? _catalogView ??= new CatalogView { DataContext = _catalog }
        : _cashierView ??= new CashierView { DataContext = _sale };

    private void ShowConnectivity(SyncStatusChangedMessage m)
    {
        // A span of 999 days or more reads as never synced. Anything shorter is shown in whole
        // hours: 100 minutes is 1.67 h and prints as 2 h, and spans past 999 h get the culture's
        // group separator.
        var lastSync = m.SinceLastSync >= TimeSpan.FromDays(999)
            ? "never synced"
            : $"last synced {m.SinceLastSync.TotalHours:N0} h ago";
        ConnectivityText.Text = m.State switch
        {
            ConnectivityState.Online => "Online",
            ConnectivityState.ConnectivityLost => $"Offline, {lastSync}",
            ConnectivityState.Warning => $"Offline too long, {lastSync}: connect to sync",
            ConnectivityState.Locked => $"Offline limit passed, {lastSync}: checkout locked",
            _ => "Offline",
        };
        // The brush is set as a resource reference, so it follows any later change to that
        // resource key rather than being fixed at its current value.
        ConnectivityText.SetResourceReference(TextBlock.ForegroundProperty,
            m.State is ConnectivityState.Warning or ConnectivityState.Locked ? "DangerAccentBrush" : "TextMutedBrush");
        // The override button shows only while checkout is locked and the context reports no
        // bypass in force.
        ManagerOverrideButton.Visibility = m.State == ConnectivityState.Locked && !_context.IsOfflineLockBypassed
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnManagerOverrideClick(object sender, RoutedEventArgs e)
    {
        if (_context.BusinessUnit is not { } unit) return;
        var dialog = new BranchManagerPinDialog(_dbFactory, unit.Id) { Owner = this };
        // Anything but an explicit true from the PIN dialog, including closing it, leaves the lock
        // in place.
        if (dialog.ShowDialog() != true) return;

        _context.BypassOfflineLock();
        // The button is hidden at once instead of waiting for the next status message.
        ManagerOverrideButton.Visibility = Visibility.Collapsed;
    }

    private async Task OfferReceiptAsync(SaleCompletedMessage m)
    {
        // False gets the wording for a failed print; null gets the plain question.
        var question = m.AutoPrintOk == false
            ? $"The receipt {m.Order.ReceiptNumber} did not print. Print it now?"
            : $"Print the receipt {m.Order.ReceiptNumber}?";
        if (MessageBox.Show(this, question, "Receipt", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        // The print runs only after Yes, and its outcome goes to ShowPrintFailure, which says
        // nothing on success.
        ShowPrintFailure(await _receipts.PrintReceiptAsync(m.Order.Id, this));
    }

    private async Task OfferSlipAsync(SalesOrderRaisedMessage m)
    {
        if (MessageBox.Show(this, $"Print the slip for sales order {m.Order.OrderCode}?", "Sales order",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // A sales order always gets the slip offer; there is no auto-print flag to check, as there
        // is for receipts.
        ShowPrintFailure(await _receipts.PrintSalesOrderAsync(m.Order, this));
    }

    /// <summary>A cancelled print dialog has no reason and says nothing.</summary>
    private void ShowPrintFailure(ReceiptService.PrintAttempt attempt)
    {
        if (!attempt.Succeeded && attempt.FailureReason is { } reason)
            MessageBox.Show(this, reason, "Printing", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ShowUpdateReady(UpdateReadyMessage m)
    {
        // A critical update only changes the wording. The version is appended as given, or left
        // empty when absent.
        UpdateReadyButton.Content = (m.IsCritical ? "Critical update " : "Update ") + (m.Version ?? "") + " ready";
        UpdateReadyButton.ToolTip = m.ReleaseMessage;
        UpdateReadyButton.Visibility = Visibility.Visible;
    }

    private void OnSalesLookupClick(object sender, RoutedEventArgs e) => _navigation.ShowSalesLookup();

    private void OnCustomersWithCreditClick(object sender, RoutedEventArgs e) => _navigation.ShowCustomersWithCredit();

    private void OnStockIntakeClick(object sender, RoutedEventArgs e) => _navigation.ShowStockIntake();

    private void OnCatalogManagementClick(object sender, RoutedEventArgs e) => _navigation.ShowCatalogManagement();

    private void OnSettingsClick(object sender, RoutedEventArgs e) => _navigation.ShowSettings();

    private void OnEndOfShiftClick(object sender, RoutedEventArgs e) => _navigation.ShowEndOfShift();

    private void OnLogExpenseClick(object sender, RoutedEventArgs e)
    {
        // The expense dialog is modal over this window and takes its view model from the container
        // on each click.
        new LogExpenseDialog(_services.GetRequiredService<LogExpenseViewModel>()) { Owner = this }.ShowDialog();
    }
}
