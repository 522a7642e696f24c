using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Contracts.Sync;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Fetches the master's current credit balance for a shopper at the moment of a sale, instead of
/// trusting this terminal's last synced copy of the ledger. Used to gate the "Charge to credit"
/// option against the real balance.
/// </summary>
/// <remarks>
/// All failure paths — offline, timed out, or any HTTP error — return null rather than throwing
/// or guessing: the caller decides how to fall back.
/// </remarks>
public class LiveShopperBalanceService
{
    /// <summary>
    /// Deliberately short. This call sits directly in the sale path, so the delay when the
    /// master is unreachable-but-still-accepting-connections must stay tolerable.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    private readonly HttpClient _http;
    private readonly LocalTerminalConfig _config;
    private readonly ConnectivityService _connectivity;
    private readonly ILogger<LiveShopperBalanceService> _logger;

    public LiveShopperBalanceService(
        HttpClient http,
        LocalTerminalConfig config,
        ConnectivityService connectivity,
        ILogger<LiveShopperBalanceService> logger)
    {
        _http = http;
        _config = config;
        _connectivity = connectivity;
        _logger = logger;
    }

    /// <summary>
    /// True when a live check is worth attempting.
    /// </summary>
    public bool IsAvailable =>
        _config.TerminalApiKey != null &&
        _connectivity.CurrentState == ConnectivityState.Online;

    /// <summary>
    /// Returns the master's snapshot of the shopper's balance, or null when it isn't available.
    /// Never throws for ordinary connectivity failures.
    /// </summary>
    public async Task<ShopperBalanceSnapshot?> TryGetAsync(Guid shopperId, CancellationToken ct = default)
    {
        // Checked before building the request, so an offline terminal or one without an API key
        // returns at once instead of waiting out the timeout.
        if (!IsAvailable)
        {
            return null;
        }

        try
        {
            // The linked source ends the request on whichever comes first, the caller's
            // cancellation or the four-second timeout, and is disposed when the method returns.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(Timeout);

            var url = $"{_config.SyncApiUrl.TrimEnd('/')}/api/sync/shopper-balance?shopperId={shopperId}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The terminal's API key goes as a bearer token; IsAvailable has already ruled out a
            // null key.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.TerminalApiKey);

            // A timeout surfaces here as an OperationCanceledException and lands in the catch
            // below, becoming a null result like any other failure.
            var response = await _http.SendAsync(request, linked.Token);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Live shopper balance check returned {StatusCode}; falling back to the local figure.",
                    response.StatusCode);
                return null;
            }

            // A response body that deserializes to null is passed through as null, the same signal
            // as a failed call.
            return await response.Content.ReadFromJsonAsync<ShopperBalanceSnapshot>(linked.Token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Live shopper balance check failed; falling back to the local figure.");
            return null;
        }
    }
}
