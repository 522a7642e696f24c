using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Contracts.Sync;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Fetches the master's current on-hand balance for specific products at this terminal's branch,
/// instead of trusting this terminal's last synced copy of the stock ledger.
/// </summary>
/// <remarks>
/// Same fail-soft contract as <see cref="LiveShopperBalanceService"/>: every failure path returns null rather than
/// throwing, and any product missing from a successful response just comes back as zero — a product
/// with no stock row anywhere on the master genuinely has none here, not an unknown figure. Callers
/// fall back to the local sync copy on a null (whole-request failure) result.
/// </remarks>
public class LiveStockService
{
    /// <summary>
    /// Deliberately short — this call sits directly in the sale/refund/adjustment path.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    private readonly HttpClient _http;
    private readonly LocalTerminalConfig _config;
    private readonly ConnectivityService _connectivity;
    private readonly ILogger<LiveStockService> _logger;

    public LiveStockService(
        HttpClient http,
        LocalTerminalConfig config,
        ConnectivityService connectivity,
        ILogger<LiveStockService> logger)
    {
        _http = http;
        _config = config;
        _connectivity = connectivity;
        _logger = logger;
    }

    /// <summary>
    /// True when a live check is worth attempting. Callers treat False as "no live figure available"
    /// and fall back to the local sync copy.
    /// </summary>
    public bool IsAvailable =>
        _config.TerminalApiKey != null &&
        _connectivity.CurrentState == ConnectivityState.Online;

    /// <summary>
    /// Returns the master's current balance per requested product, in a single round trip, or null when
    /// the whole call isn't available (offline, timed out, HTTP error). Never throws for ordinary
    /// connectivity failures. Products not mentioned by the response come back as 0.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>?> TryGetAsync(
        IReadOnlyCollection<Guid> productIds, CancellationToken ct = default)
    {
        // An empty product list returns null, not an empty dictionary, so callers cannot tell it
        // apart from an unavailable live check.
        if (!IsAvailable || productIds.Count == 0)
        {
            return null;
        }

        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(Timeout);

            // Distinct keeps duplicate ids from repeating in the query string; each id becomes its
            // own productIds parameter, e.g. two ids give "productIds=a&productIds=b".
            var query = string.Join("&", productIds.Distinct().Select(id => $"productIds={id}"));
            var url = $"{_config.SyncApiUrl.TrimEnd('/')}/api/sync/stock?{query}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.TerminalApiKey);

            var response = await _http.SendAsync(request, linked.Token);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Live stock check returned {StatusCode}; falling back to the local figure.",
                    response.StatusCode);
                return null;
            }

            // Any exception thrown while reading the body, including the timeout firing mid-read,
            // is caught below and turns the whole result into null.
            var snapshots = await response.Content.ReadFromJsonAsync<List<BranchStockSnapshot>>(linked.Token);
            if (snapshots is null)
            {
                return null;
            }

            // ToDictionary throws if the server returns the same product twice; that exception is
            // caught below, so the whole call yields null.
            var result = snapshots.ToDictionary(s => s.ProductId, s => s.QuantityOnHand);
            // Every requested id is guaranteed a key: TryAdd fills 0 only where the response had
            // no row and never overwrites a returned quantity. Ids that were not requested but
            // appear in the response are still kept.
            foreach (var id in productIds)
            {
                result.TryAdd(id, 0m);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Live stock check failed; falling back to the local figure.");
            return null;
        }
    }
}
