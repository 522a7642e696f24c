/*
 * Drives the connectivity and live-stock services against an in-memory HttpMessageHandler, so
 * every request is answered by a lambda. Connectivity builds a real ConnectivityService with a
 * 24-hour offline limit and back-dates the last sync to place the till before or past that limit.
 * The connectivity test reads the state three ways: from CheckAsync, from CurrentState and from
 * the messenger broadcast. The stock test runs CheckAsync first, so the stock service sees the
 * resulting state before it decides whether to call.
 */
using System.Net;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;
using Xunit;

namespace TelvaRia.Tests.Desktop;

[Collection(nameof(AppDataFiles))] // SyncStateStore.Save writes its file
public class OnlineTests
{
    /// <summary>
    /// Each request is passed to answer synchronously, and an exception thrown there surfaces from
    /// the HttpClient call.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }

    private static ConnectivityService Connectivity(HttpClient http, LocalTerminalConfig config, double hoursSinceSync,
        IMessenger messenger)
    {
        // ResolvedSettings is set directly with a 24-hour offline limit, the figure the
        // connectivity rows are measured against.
        var context = new TerminalContextService(null!, new ResolvedSettingsCache(), new SettingsCascadeService(), messenger)
        {
            ResolvedSettings = new CustomerSettings { OfflineLimitHours = 24 }
        };
        var syncState = new SyncStateStore();
        var connectivity = new ConnectivityService(NullLogger<ConnectivityService>.Instance, http, messenger, context,
            syncState, config);
        // Saved after the constructor's Load, so a file left by an earlier run does not count.
        syncState.Save(new SyncCursor(), DateTime.UtcNow.AddHours(-hoursSinceSync));
        return connectivity;
    }

    // Limit 24 h: lost up to it, a warning past it, locked 2 h past it. 0 = the probe throws.
    [Theory]
    [InlineData(200, 100, ConnectivityState.Online)]
    [InlineData(0, 20, ConnectivityState.ConnectivityLost)]
    [InlineData(503, 25, ConnectivityState.Warning)]
    [InlineData(503, 27, ConnectivityState.Locked)]
    public async Task Connectivity_state_follows_the_probe_and_the_offline_limit(int status, double hours, ConnectivityState expected)
    {
        // Status 0 throws HttpRequestException from the handler instead of returning a response;
        // any other value is returned as that status code.
        var http = new HttpClient(new Server(_ => status == 0
            ? throw new HttpRequestException("unreachable")
            : new HttpResponseMessage((HttpStatusCode)status)));
        var messenger = new StrongReferenceMessenger();
        SyncStatusChangedMessage? sent = null;
        // The handler keeps the last status message, so the test can check that a broadcast
        // carried the same state.
        messenger.Register<SyncStatusChangedMessage>(this, (_, m) => sent = m);
        var connectivity = Connectivity(http, new LocalTerminalConfig { SyncApiUrl = "https://sync.test" }, hours, messenger);

        // CheckAsync returns true only when the state is Online. A 503 is treated like no server,
        // and only the time since the last sync separates the other states: 20 h is under the 24 h
        // limit, 25 h is past it, and 27 h is more than two hours past it.
        Assert.Equal(expected == ConnectivityState.Online, await connectivity.CheckAsync());
        Assert.Equal(expected, connectivity.CurrentState);
        Assert.Equal(expected, sent?.State);
    }

    // The stock call needs the till's key; offline it is not tried at all.
    [Theory]
    [InlineData(HttpStatusCode.OK, HttpStatusCode.OK, true)]
    [InlineData(HttpStatusCode.OK, HttpStatusCode.InternalServerError, false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, HttpStatusCode.OK, false)]
    public async Task Live_stock_fills_unlisted_products_with_zero_and_fails_soft(HttpStatusCode health,
        HttpStatusCode stock, bool answered)
    {
        var (listed, unlisted) = (Guid.NewGuid(), Guid.NewGuid());
        // Routes by path: the health probe answers with the row's status, the stock call answers
        // only when the bearer key matches, and anything else gets 401.
        var http = new HttpClient(new Server(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/health/live" => new HttpResponseMessage(health),
            "/api/sync/stock" when request.Headers.Authorization?.ToString() == "Bearer till-key" =>
                new HttpResponseMessage(stock) { Content = JsonContent.Create(new[] { new BranchStockSnapshot(listed, 5) }) },
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized)
        }));
        var config = new LocalTerminalConfig { SyncApiUrl = "https://sync.test", TerminalApiKey = "till-key" };
        // One hour since the last sync keeps the till inside the offline limit, so only the
        // probe's status decides whether it is online.
        var connectivity = Connectivity(http, config, 1, new StrongReferenceMessenger());
        await connectivity.CheckAsync();

        var live = await new LiveStockService(http, config, connectivity, NullLogger<LiveStockService>.Instance)
            .TryGetAsync([listed, unlisted]);

        // The full answer lists only the first product, at 5, and the second must be filled in as
        // 0. A failed stock call, or an offline till that never makes the call, gives null rather
        // than an exception.
        if (answered) Assert.Equal(new Dictionary<Guid, decimal> { [listed] = 5, [unlisted] = 0 }, live);
        else Assert.Null(live);
    }
}
