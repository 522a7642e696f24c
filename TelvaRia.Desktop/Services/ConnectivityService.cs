/*
 * Probes the sync server's health endpoint and turns the result into a connectivity state. That
 * state is stored in CurrentState and broadcast through the messenger, together with the time
 * since the last sync. When the probe fails, the state is graded by how long the terminal has gone
 * without syncing, measured against the configured offline limit. The sync state is loaded once in
 * the constructor, and each check then reads LastSyncedAt from it.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Models;

namespace TelvaRia.Desktop.Services;

public class ConnectivityService
{
    private readonly ILogger<ConnectivityService> _logger;
    private readonly HttpClient _http;
    private readonly IMessenger _messenger;
    private readonly TerminalContextService _context;
    private readonly SyncStateStore _syncState;
    private readonly LocalTerminalConfig _config;

    private string HealthUrl => _config.SyncApiUrl.TrimEnd('/') + "/api/health/live";

    /// <summary>
    /// Offline is only the value before the first check, because CheckAsync never assigns it.
    /// </summary>
    public ConnectivityState CurrentState { get; private set; } = ConnectivityState.Offline;

    public ConnectivityService(ILogger<ConnectivityService> logger, HttpClient http,
        IMessenger messenger, TerminalContextService context, SyncStateStore syncState,
        LocalTerminalConfig config)
    {
        _logger = logger;
        _http = http;
        _messenger = messenger;
        _context = context;
        _syncState = syncState;
        _config = config;
        syncState.Load();
    }

    public async Task<bool> CheckAsync(CancellationToken ct = default)
    {
        bool online;
        try
        {
            // The linked source ends the probe after five seconds or on the caller's cancellation,
            // whichever comes first. Either way the cancellation lands in the catch and counts as
            // offline.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            var resp = await _http.GetAsync(HealthUrl, cts.Token);
            online = resp.IsSuccessStatusCode;
            if (!online)
                _logger.LogWarning("Connectivity health probe returned unsuccessful status: {StatusCode}",
                    resp.StatusCode);
        }
        catch (Exception ex)
        {
            online = false;
            _logger.LogWarning(ex, "Connectivity health probe failed to reach {HealthUrl}", HealthUrl);
        }

        ConnectivityState state;
        TimeSpan age;
        if (online)
        {
            state = ConnectivityState.Online;
            age = TimeSpan.Zero;
        }
        else
        {
            // A terminal that has never synced is treated as 999 days behind, which gives Locked
            // for any limit under 23,974 hours.
            age = _syncState.LastSyncedAt.HasValue
                ? DateTime.UtcNow - _syncState.LastSyncedAt.Value
                : TimeSpan.FromDays(999);
            var limit = _context.ResolvedSettings.OfflineLimitHours;
            // Example with a 24-hour limit: 10 hours since the last sync gives ConnectivityLost,
            // 25 hours gives Warning and 27 hours gives Locked. Both bounds are strict, so exactly
            // 26 hours is still Warning.
            state = age.TotalHours > limit + 2 ? ConnectivityState.Locked
                  : age.TotalHours > limit      ? ConnectivityState.Warning
                  :                               ConnectivityState.ConnectivityLost;
        }

        CurrentState = state;
        // The message is sent on every check, even when the state has not changed, and the age is
        // zero whenever the probe succeeds.
        _messenger.Send(new SyncStatusChangedMessage(state, age));
        return online;
    }
}
