using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Contracts.Sync;

namespace TelvaRia.Desktop.Services;

/// <summary>Looks up a receipt that the server holds but this till does not.</summary>
public class RemoteReceiptService
{
    // Short enough that a counter waiting on a refund is not left hanging when the link is bad.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(12);

    private readonly HttpClient _http;
    private readonly LocalTerminalConfig _config;
    private readonly ConnectivityService _connectivity;
    private readonly ILogger<RemoteReceiptService> _logger;

    public RemoteReceiptService(
        HttpClient http,
        LocalTerminalConfig config,
        ConnectivityService connectivity,
        ILogger<RemoteReceiptService> logger)
    {
        _http = http;
        _config = config;
        _connectivity = connectivity;
        _logger = logger;
    }

    /// <summary>Whether a lookup is worth offering: terminal credentials and a server to ask.</summary>
    public bool IsAvailable => _config.TerminalApiKey != null
                               && _connectivity.CurrentState == ConnectivityState.Online;

    /// <summary>
    /// The receipt evidence of a sale made elsewhere in the tenant. The server is the single
    /// authority on who may see a name or a tender; offline, the caller falls back to
    /// what the local database holds and says so plainly.
    /// </summary>
    public async Task<Result> FindAsync(string receiptNumber, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(receiptNumber))
            return new Result(false, Array.Empty<RemoteReceipt>(), "Type a receipt number first.");

        // Checked before any network work, so an offline till or one without a key answers at once
        // with a reason instead of waiting for a timeout.
        if (!IsAvailable)
            return new Result(false, Array.Empty<RemoteReceipt>(),
                "This till is offline, so it can only search its own sales. Reconnect to look up other branches.");

        try
        {
            // The linked source ends the request on whichever comes first: the caller's
            // cancellation or the 12-second timeout.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(Timeout);

            // TrimEnd stops a trailing slash in the configured URL from doubling, and escaping
            // keeps characters such as '&' or '#' in the number from breaking the query.
            var url = _config.SyncApiUrl.TrimEnd('/')
                      + "/api/sync/receipts?receiptNumber=" + Uri.EscapeDataString(receiptNumber.Trim());

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.TerminalApiKey);

            var response = await _http.SendAsync(request, linked.Token);
            // A non-success status is logged and turned into a not-reached result; it never throws
            // to the caller.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Receipt lookup for {ReceiptNumber} returned {StatusCode}.",
                    receiptNumber, response.StatusCode);
                return new Result(false, Array.Empty<RemoteReceipt>(),
                    "The server could not be asked just now. Try again in a moment.");
            }

            // A JSON null body becomes an empty list, so Reached true with zero receipts means the
            // server answered and found no match.
            var receipts = await response.Content.ReadFromJsonAsync<List<RemoteReceipt>>(linked.Token)
                           ?? new List<RemoteReceipt>();
            return new Result(true, receipts);
        }
        catch (Exception ex)
        {
            // This covers the timeout, caller cancellation, network faults and malformed JSON;
            // each ends as a not-reached result with the same message.
            _logger.LogWarning(ex, "Receipt lookup for {ReceiptNumber} failed.", receiptNumber);
            return new Result(false, Array.Empty<RemoteReceipt>(),
                "The lookup did not complete. Check the connection and try again.");
        }
    }

    public record Result(bool Reached, IReadOnlyList<RemoteReceipt> Receipts, string? FailureReason = null);
}
