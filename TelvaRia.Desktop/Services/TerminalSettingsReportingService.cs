/*
 * Sends a snapshot of this till's receipt and layout settings to the portal in an authenticated
 * POST, leaving out every setting the portal manages. ReportAsync first checks IsAvailable, then
 * builds the snapshot with BuildUnmanagedSnapshot and posts it under a 12-second limit added to
 * the caller's token. Every outcome, including timeouts and errors, comes back as a Result rather
 * than an exception.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.Entities.Tenant;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Reports this till's receipt settings to the portal. Only the fields the
/// portal does not manage are sent — a field marked managed stays out of the
/// report.
/// </summary>
public class TerminalSettingsReportingService
{
    private readonly HttpClient _http;
    private readonly LocalTerminalConfig _config;
    private readonly ConnectivityService _connectivity;
    private readonly ILogger<TerminalSettingsReportingService> _logger;

    /// <summary>
    /// Applied on top of the caller's token, so whichever fires first cancels the send.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(12);

    public TerminalSettingsReportingService(HttpClient http, LocalTerminalConfig config,
        ConnectivityService connectivity, ILogger<TerminalSettingsReportingService> logger)
    {
        _http = http;
        _config = config;
        _connectivity = connectivity;
        _logger = logger;
    }

    /// <summary>
    /// A missing key or any state other than Online makes ReportAsync fail at once without sending
    /// anything.
    /// </summary>
    public bool IsAvailable => _config.TerminalApiKey != null && _connectivity.CurrentState == ConnectivityState.Online;

    public async Task<Result> ReportAsync(CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            return new Result(false,
                "This till is offline, so it cannot report its settings to the portal right now. Try again once it's back online.");
        }

        try
        {
            // Linking keeps the caller's cancellation working while CancelAfter adds the timeout;
            // the source is disposed when the method ends.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(Timeout);

            // Trailing slashes are trimmed so a base URL ending in '/' does not produce a double
            // slash before "api".
            var url = _config.SyncApiUrl.TrimEnd('/') + "/api/sync/terminal-settings";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = JsonContent.Create(new ReportObservedSettingsRequest(BuildUnmanagedSnapshot()));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.TerminalApiKey);

            var response = await _http.SendAsync(request, linked.Token);
            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status is logged here, and the cashier gets a generic message
                // instead of the code.
                _logger.LogWarning("Reporting terminal settings returned {StatusCode}.", response.StatusCode);
                return new Result(false, "The portal did not accept the report. Try again in a moment.");
            }

            return new Result(true, null);
        }
        catch (Exception ex)
        {
            // Every exception is caught, including caller cancellation and the timeout, so callers
            // only ever see a Result.
            _logger.LogWarning(ex, "Reporting terminal settings failed.");
            return new Result(false, "The report did not complete. Check the connection and try again.");
        }
    }

    private TerminalSettings BuildUnmanagedSnapshot()
    {
        // A managed field is sent as null whatever its local value; e.g. a managed ShowCashierName
        // set to true locally still goes out as null.
        bool? UnmanagedFlag(string name, bool value)
            => _config.IsManagedByPortal(name) ? null : value;

        return new TerminalSettings
        {
            AutoPrintReceipt = UnmanagedFlag("AutoPrintReceipt", _config.AutoPrintReceipt),
            ReceiptPaperWidth = Unmanaged("ReceiptPaperWidth", _config.ReceiptPaperWidth),
            ReceiptPrinterName = Unmanaged("ReceiptPrinterName", _config.ReceiptPrinterName),
            ReceiptHeaderNote = Unmanaged("ReceiptHeaderNote", _config.ReceiptHeaderNote),
            ReceiptFooterTextOverride = Unmanaged("ReceiptFooterTextOverride", _config.ReceiptFooterTextOverride),
            ReceiptLineStyle = Unmanaged("ReceiptLineStyle", _config.ReceiptLineStyle),
            ShowReceiptBarcode = UnmanagedFlag("ShowReceiptBarcode", _config.ShowReceiptBarcode),
            ShowCashierName = UnmanagedFlag("ShowCashierName", _config.ShowCashierName),
            ShowTaxBreakdown = UnmanagedFlag("ShowTaxBreakdown", _config.ShowTaxBreakdown),
            LayoutOverride = Unmanaged("LayoutOverride", _config.LayoutOverride),
        };
    }

    /// <summary>
    /// String counterpart of UnmanagedFlag, so a local null and a managed field both appear as null
    /// in the snapshot.
    /// </summary>
    private string? Unmanaged(string name, string? value)
        => _config.IsManagedByPortal(name) ? null : value;

    /// <summary>
    /// FailureReason is null on success and holds a message meant for the cashier on failure.
    /// </summary>
    public record Result(bool Succeeded, string? FailureReason);
}
