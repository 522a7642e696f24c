using System.Net.Http.Headers;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.Sync;
using TelvaRia.Desktop.Messages;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Keeps the till's store in step with the portal: pushes every row recorded here that the portal
/// has not yet accepted, then pulls what the till sells from (catalog, users, shoppers, stock,
/// settings). Runs in the background once provisioned; a failed pass is simply retried on the
/// next tick.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>How often the background loop runs a pass when nothing asks for one sooner.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    /// <summary>Budget for each push or pull request.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly HttpClient _http;
    private readonly LocalTerminalConfig _config;
    private readonly TerminalContextService _context;
    private readonly SyncStateStore _syncState;
    private readonly BranchStockCache _stockCache;
    private readonly ResolvedSettingsCache _settingsCache;
    private readonly ConnectivityService _connectivity;
    private readonly SalesOrderService _salesOrders;
    private readonly IMessenger _messenger;
    private readonly ILogger<SyncEngine> _logger;

    // One pass at a time; a released _expedite wakes the loop before the next tick.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _expedite = new(0, 1);
    private Task? _loop;

    public SyncEngine(
        IDbContextFactory<LocalDbContext> dbFactory,
        HttpClient http,
        LocalTerminalConfig config,
        TerminalContextService context,
        SyncStateStore syncState,
        BranchStockCache stockCache,
        ResolvedSettingsCache settingsCache,
        ConnectivityService connectivity,
        SalesOrderService salesOrders,
        IMessenger messenger,
        ILogger<SyncEngine> logger)
    {
        _dbFactory = dbFactory;
        _http = http;
        _config = config;
        _context = context;
        _syncState = syncState;
        _stockCache = stockCache;
        _settingsCache = settingsCache;
        _connectivity = connectivity;
        _salesOrders = salesOrders;
        _messenger = messenger;
        _logger = logger;
    }

    /// <summary>Starts the background loop; a second call does nothing.</summary>
    public void Start()
    {
        _loop ??= Task.Run(async () =>
        {
            while (true)
            {
                await SyncNowAsync();
                await _expedite.WaitAsync(Interval);
            }
        });
    }

    /// <summary>Asks the background loop to run a pass as soon as possible.</summary>
    public void RequestExpeditedSync()
    {
        // A request already waiting covers this one.
        try { _expedite.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Runs one push-then-pull pass. Returns false when the pass was not attempted (not
    /// provisioned, or the portal is not reachable) or failed; nothing already stored changes then,
    /// except the push outcome the portal has confirmed.
    /// </summary>
    public async Task<bool> SyncNowAsync()
    {
        if (_config.TerminalApiKey == null || _context.Terminal == null
            || _connectivity.CurrentState != ConnectivityState.Online)
        {
            return false;
        }

        await _gate.WaitAsync();
        try
        {
            // Push before pull: the branch stock snapshot the pull brings must already hold this
            // till's movements, since the baseline only adds local movements after PulledAt.
            if (!await PushAsync()) return false;

            var cursor = _syncState.Cursor;
            var pages = new List<SyncPullResponse>();
            SyncPullResponse page;
            do
            {
                var answer = await PostAsync<SyncCursor, SyncPullResponse>("/api/sync/pull", cursor);
                if (answer == null) return false;
                pages.Add(page = answer);
                cursor = page.NextCursor;
            }
            while (page.HasMore);

            await ApplyPulledRowsAsync(pages);

            // The stock, settings and terminal number are whole snapshots: the last page holds the
            // newest.
            _stockCache.Replace(page.BranchStock, page.PulledAt);
            _messenger.Send(new StockBaselineRefreshedMessage());

            if (page.Settings != null)
            {
                var settingsChanged = _settingsCache.Save(page.Settings);
                _context.ResolvedSettings = page.Settings;
                if (settingsChanged) _messenger.Send(new ResolvedSettingsChangedMessage());
            }

            if (_config.TerminalNumber != page.TerminalNumber)
            {
                _config.TerminalNumber = page.TerminalNumber;
                _config.Save();
            }

            if (_config.ApplyPortalSettings(page.TerminalSettings))
                _messenger.Send(new TerminalSettingsChangedMessage());

            _syncState.Save(cursor, DateTime.UtcNow);
            await _salesOrders.PurgeStaleAsync();
            _messenger.Send(new SyncCompletedMessage());
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sync pass failed; it is retried on the next tick.");
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends every row not yet accepted in one request, then stamps the accepted ones and records
    /// the reason on the rejected ones. False when the portal did not answer.
    /// </summary>
    private async Task<bool> PushAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var request = new SyncPushRequest(
            _context.Terminal!.Id,
            DateTime.UtcNow,
            await db.Orders.Include(o => o.Items).Include(o => o.Charges).Where(o => o.SyncedAt == null).ToListAsync(),
            await db.StockMovements.Where(m => m.SyncedAt == null).ToListAsync(),
            await db.Sessions.Where(s => s.SyncedAt == null).ToListAsync(),
            await db.StockTransfers.Include(t => t.Items).Where(t => t.SyncedAt == null).ToListAsync(),
            await db.Products.Where(p => p.SyncedAt == null).ToListAsync(),
            await db.Categories.Where(c => c.SyncedAt == null).ToListAsync(),
            await db.ProductCategories.Where(l => l.SyncedAt == null).ToListAsync(),
            await db.SalesOrders.Include(o => o.Items).Include(o => o.Charges).Where(o => o.SyncedAt == null).ToListAsync(),
            await db.ExpenseCategories.Where(c => c.SyncedAt == null).ToListAsync(),
            await db.Expenses.Where(e => e.SyncedAt == null).ToListAsync(),
            await db.Shoppers.Where(s => s.SyncedAt == null).ToListAsync(),
            await db.ShopperPayments.Where(p => p.SyncedAt == null).ToListAsync());

        // Every row the request carries, as its sync columns.
        var rows = db.ChangeTracker.Entries().Select(e => e.Entity).OfType<IPushSyncable>().ToList();
        if (rows.Count == 0) return true;

        var response = await PostAsync<SyncPushRequest, SyncPushResponse>("/api/sync/push", request);
        if (response == null) return false;

        // Rejections name the entity by its class name (e.g. "LocalOrder") and its Id.
        var rejected = (response.Rejected ?? [])
            .GroupBy(r => (r.EntityType, r.Id))
            .ToDictionary(g => g.Key, g => g.First());
        var now = DateTime.UtcNow;
        foreach (var row in rows)
        {
            if (rejected.TryGetValue((row.GetType().Name, row.Id), out var rejection))
            {
                row.SyncAttempts++;
                row.LastSyncError = rejection.Code == null ? rejection.Reason : $"{rejection.Code}: {rejection.Reason}";
            }
            else
            {
                row.SyncedAt = now;
                row.LastSyncError = null;
            }
        }

        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>Upserts every pulled list by Id, all pages in one save.</summary>
    private async Task ApplyPulledRowsAsync(List<SyncPullResponse> pages)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        foreach (var page in pages)
        {
            await UpsertAsync(db, page.Products, now);
            await UpsertAsync(db, page.Categories, now);
            await UpsertAsync(db, page.ProductCategories, now);
            await UpsertAsync(db, page.Users, now);
            await UpsertAsync(db, page.TransfersInbound, now);
            await UpsertAsync(db, page.ExpenseCategories, now);
            await UpsertAsync(db, page.Expenses, now);
            await UpsertAsync(db, page.Shoppers, now);
            await UpsertAsync(db, page.ShopperPayments, now);
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// A pulled row replaces the local row of the same Id, unless the local one is still waiting
    /// to push (SyncedAt null): the till's own edit goes up first and comes back on a later pull.
    /// A new row is added with its children (a transfer's items).
    /// </summary>
    private static async Task UpsertAsync<T>(LocalDbContext db, IEnumerable<T>? rows, DateTime now) where T : class
    {
        foreach (var row in rows ?? [])
        {
            var local = await db.Set<T>().FindAsync(db.Entry(row).Property<Guid>("Id").CurrentValue);
            if (local is ILocallySynced { SyncedAt: null }) continue;

            if (row is ILocallySynced pulled) pulled.SyncedAt = now;
            if (local == null) db.Add(row);
            else db.Entry(local).CurrentValues.SetValues(row);
        }
    }

    private async Task<TResponse?> PostAsync<TRequest, TResponse>(string path, TRequest body) where TResponse : class
    {
        using var cts = new CancellationTokenSource(Timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, _config.SyncApiUrl.TrimEnd('/') + path)
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.TerminalApiKey);

        var response = await _http.SendAsync(request, cts.Token);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Sync {Path} returned {StatusCode}.", path, response.StatusCode);
            return null;
        }
        return await response.Content.ReadFromJsonAsync<TResponse>(cts.Token);
    }
}
