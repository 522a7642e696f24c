using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.Views.Payment;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.ViewModels.Settings;

/// <summary>
/// This till's own settings: receipt printer and layout, the shell layout, the theme and app
/// updates. Every change is written to terminal.json at once. A setting the portal manages is
/// read-only here until a branch manager overrides it.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly LocalTerminalConfig _config;
    private readonly ReceiptService _receiptService;
    private readonly TerminalSettingsReportingService _reporting;
    private readonly UpdateService _updates;
    private readonly TerminalContextService _context;
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;

    /// <summary>
    /// The settings the portal can manage, by the names LocalTerminalConfig.ApplyPortalSettings uses.
    /// </summary>
    private static readonly string[] SettingNames =
    [
        nameof(LocalTerminalConfig.AutoPrintReceipt), nameof(LocalTerminalConfig.ShowReceiptBarcode),
        nameof(LocalTerminalConfig.ShowCashierName), nameof(LocalTerminalConfig.ShowTaxBreakdown),
        nameof(LocalTerminalConfig.ReceiptPaperWidth), nameof(LocalTerminalConfig.ReceiptPrinterName),
        nameof(LocalTerminalConfig.ReceiptHeaderNote), nameof(LocalTerminalConfig.ReceiptFooterTextOverride),
        nameof(LocalTerminalConfig.ReceiptLineStyle), nameof(LocalTerminalConfig.LayoutOverride)
    ];

    /// <summary>
    /// True while values are copied in from the config, so the change hooks do not write them
    /// straight back.
    /// </summary>
    private bool _loading;

    public SettingsViewModel(
        LocalTerminalConfig config,
        ReceiptService receiptService,
        TerminalSettingsReportingService reporting,
        UpdateService updates,
        TerminalContextService context,
        IDbContextFactory<LocalDbContext> dbFactory)
    {
        _config = config;
        _receiptService = receiptService;
        _reporting = reporting;
        _updates = updates;
        _context = context;
        _dbFactory = dbFactory;
    }

    public IReadOnlyList<ReceiptService.PaperWidthOption> PaperWidthOptions => ReceiptService.PaperWidthOptions;
    public IReadOnlyList<string> LineStyles => TerminalSettings.AllowedLineStyles;
    public IReadOnlyList<string> Layouts => TerminalSettings.AllowedLayouts;

    [ObservableProperty] private ObservableCollection<string> _printers = [];
    [ObservableProperty] private string? _defaultPrinterName;

    [ObservableProperty] private string? _receiptPrinterName;
    [ObservableProperty] private string _receiptPaperWidth = "Default";
    [ObservableProperty] private bool _autoPrintReceipt;
    [ObservableProperty] private bool _showReceiptBarcode;
    [ObservableProperty] private bool _showCashierName;
    [ObservableProperty] private bool _showTaxBreakdown;
    [ObservableProperty] private string? _receiptHeaderNote;
    [ObservableProperty] private string? _receiptFooterTextOverride;
    [ObservableProperty] private string _receiptLineStyle = "Dashed";
    [ObservableProperty] private string? _layoutOverride;

    /// <summary>Setting name → whether the portal manages it now (read-only here).</summary>
    [ObservableProperty] private IReadOnlyDictionary<string, bool> _managedSettings = new Dictionary<string, bool>();

    /// <summary>Setting name → whether a manager override holds it against the portal.</summary>
    [ObservableProperty] private IReadOnlyDictionary<string, bool> _overriddenSettings = new Dictionary<string, bool>();

    [ObservableProperty] private string _printMessage = string.Empty;
    [ObservableProperty] private string _reportMessage = string.Empty;

    [ObservableProperty] private string _currentVersion = string.Empty;
    [ObservableProperty] private bool _hasPendingUpdate;
    [ObservableProperty] private string? _pendingVersion;
    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private bool _isUpdateBusy;
    [ObservableProperty] private int _downloadProgress;
    [ObservableProperty] private string _updateMessage = string.Empty;

    public bool IsDarkTheme => ThemeManager.Current == AppTheme.Dark;

    partial void OnReceiptPrinterNameChanged(string? value) => Write(() => _config.ReceiptPrinterName = value);
    partial void OnReceiptPaperWidthChanged(string value) => Write(() => _config.ReceiptPaperWidth = value ?? "Default");
    partial void OnAutoPrintReceiptChanged(bool value) => Write(() => _config.AutoPrintReceipt = value);
    partial void OnShowReceiptBarcodeChanged(bool value) => Write(() => _config.ShowReceiptBarcode = value);
    partial void OnShowCashierNameChanged(bool value) => Write(() => _config.ShowCashierName = value);
    partial void OnShowTaxBreakdownChanged(bool value) => Write(() => _config.ShowTaxBreakdown = value);
    partial void OnReceiptHeaderNoteChanged(string? value) => Write(() => _config.ReceiptHeaderNote = value);
    partial void OnReceiptFooterTextOverrideChanged(string? value) => Write(() => _config.ReceiptFooterTextOverride = value);
    partial void OnReceiptLineStyleChanged(string value) => Write(() => _config.ReceiptLineStyle = value ?? "Dashed");
    partial void OnLayoutOverrideChanged(string? value) => Write(() => _config.LayoutOverride = value);

    private void Write(Action apply)
    {
        if (_loading) return;
        apply();
        _config.Save();
    }

    /// <summary>
    /// Re-reads every setting and its portal lock from the config, which a pull may have changed.
    /// </summary>
    public void RefreshPortalManagedState()
    {
        _loading = true;
        ReceiptPrinterName = _config.ReceiptPrinterName;
        ReceiptPaperWidth = _config.ReceiptPaperWidth;
        AutoPrintReceipt = _config.AutoPrintReceipt;
        ShowReceiptBarcode = _config.ShowReceiptBarcode;
        ShowCashierName = _config.ShowCashierName;
        ShowTaxBreakdown = _config.ShowTaxBreakdown;
        ReceiptHeaderNote = _config.ReceiptHeaderNote;
        ReceiptFooterTextOverride = _config.ReceiptFooterTextOverride;
        ReceiptLineStyle = _config.ReceiptLineStyle;
        LayoutOverride = _config.LayoutOverride;
        _loading = false;

        ManagedSettings = SettingNames.ToDictionary(n => n, _config.IsManagedByPortal);
        OverriddenSettings = SettingNames.ToDictionary(n => n, _config.IsManagerOverridden);
    }

    /// <summary>Printer enumeration can be slow, so it runs off the UI thread.</summary>
    public async Task LoadPrintersAsync()
    {
        var names = await Task.Run(ReceiptService.GetInstalledPrinterNames);
        DefaultPrinterName = await Task.Run(ReceiptService.GetDefaultPrinterName);

        // A new list can clear a bound selection that is not in it yet; the saved choice is put
        // back rather than written over.
        _loading = true;
        Printers = new ObservableCollection<string>(names);
        ReceiptPrinterName = _config.ReceiptPrinterName;
        _loading = false;
    }

    [RelayCommand]
    private async Task PrintTestPageAsync()
    {
        PrintMessage = "Printing…";
        var attempt = await _receiptService.PrintTestPageAsync(ReceiptPaperWidth, ReceiptPrinterName);
        PrintMessage = attempt.Succeeded ? "Test page sent to the printer." : attempt.FailureReason ?? string.Empty;
    }

    /// <summary>
    /// Takes a portal-managed setting under local control; a branch manager approves it with
    /// their PIN.
    /// </summary>
    [RelayCommand]
    private void OverrideManagedSetting(string settingName)
    {
        if (!_config.IsManagedByPortal(settingName)) return;

        var unit = _context.BusinessUnit;
        // Without a business unit the PIN dialog cannot find a manager, so the override is refused.
        if (unit is null) return;

        var approved = new BranchManagerPinDialog(_dbFactory, unit.Id)
        {
            Owner = System.Windows.Application.Current.MainWindow
        }.ShowDialog() == true;
        if (!approved) return;

        // Managed values are the portal's, so the current value is the portal value overridden.
        _config.OverrideManagedSetting(settingName, CurrentValue(settingName));
        RefreshPortalManagedState();
    }

    /// <summary>Hands an overridden setting back to the portal from the next pull.</summary>
    [RelayCommand]
    private void ClearManagerOverride(string settingName)
    {
        _config.ClearManagerOverride(settingName);
        RefreshPortalManagedState();
    }

    /// <summary>The setting's value as ApplyPortalSettings compares it: flags as "true"/"false".</summary>
    private string CurrentValue(string settingName) => settingName switch
    {
        nameof(LocalTerminalConfig.AutoPrintReceipt) => Flag(_config.AutoPrintReceipt),
        nameof(LocalTerminalConfig.ShowReceiptBarcode) => Flag(_config.ShowReceiptBarcode),
        nameof(LocalTerminalConfig.ShowCashierName) => Flag(_config.ShowCashierName),
        nameof(LocalTerminalConfig.ShowTaxBreakdown) => Flag(_config.ShowTaxBreakdown),
        nameof(LocalTerminalConfig.ReceiptPaperWidth) => _config.ReceiptPaperWidth,
        nameof(LocalTerminalConfig.ReceiptPrinterName) => _config.ReceiptPrinterName ?? string.Empty,
        nameof(LocalTerminalConfig.ReceiptHeaderNote) => _config.ReceiptHeaderNote ?? string.Empty,
        nameof(LocalTerminalConfig.ReceiptFooterTextOverride) => _config.ReceiptFooterTextOverride ?? string.Empty,
        nameof(LocalTerminalConfig.ReceiptLineStyle) => _config.ReceiptLineStyle,
        nameof(LocalTerminalConfig.LayoutOverride) => _config.LayoutOverride ?? string.Empty,
        _ => string.Empty
    };

    private static string Flag(bool value) => value ? "true" : "false";

    [RelayCommand]
    private async Task ReportToPortalAsync()
    {
        ReportMessage = "Reporting…";
        var result = await _reporting.ReportAsync();
        ReportMessage = result.Succeeded ? "This till's settings were reported to the portal." : result.FailureReason ?? string.Empty;
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        ThemeManager.Toggle();
        OnPropertyChanged(nameof(IsDarkTheme));
    }

    // ── Updates ──────────────────────────────────────────────────────────────

    public void RefreshUpdateState()
    {
        CurrentVersion = _updates.CurrentVersionLabel;
        HasPendingUpdate = _updates.HasPendingUpdate;
        PendingVersion = _updates.PendingVersion;
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        IsUpdateBusy = true;
        UpdateMessage = "Checking for updates…";
        try
        {
            ShowUpdateResult(await _updates.CheckAsync());
        }
        finally
        {
            IsUpdateBusy = false;
        }
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        IsUpdateBusy = true;
        DownloadProgress = 0;
        UpdateMessage = "Downloading the update…";
        try
        {
            ShowUpdateResult(await _updates.DownloadAsync(new Progress<int>(p => DownloadProgress = p)));
        }
        finally
        {
            IsUpdateBusy = false;
        }
    }

    private void ShowUpdateResult(UpdateCheckResult result)
    {
        IsUpdateAvailable = result.Outcome == UpdateCheckOutcome.UpdateAvailable;
        UpdateMessage = result.Outcome switch
        {
            UpdateCheckOutcome.NotInstalled => "This copy of TelvaRia is not installed, so it cannot update itself.",
            UpdateCheckOutcome.NotProvisioned => "This till is not activated yet, so it cannot look for updates.",
            UpdateCheckOutcome.UpToDate => "TelvaRia is up to date.",
            UpdateCheckOutcome.UpdateAvailable => $"Version {result.Version} is available.",
            UpdateCheckOutcome.ReadyToInstall => $"Version {result.Version} is ready. Restart to install it.",
            _ => result.FailureReason ?? "The update check failed."
        };
        RefreshUpdateState();
    }

    /// <summary>The view asks the cashier to confirm before calling this.</summary>
    public void RestartToApplyUpdate() => _updates.RestartToApplyUpdate();
}
