/*
 * Tests terminal provisioning and the sync pass against an HttpMessageHandler whose answers each
 * test supplies. TillAsync builds the desktop services in dependency order, all sharing one store,
 * HttpClient, messenger, config and sync state, and runs a connectivity check so the till starts
 * online. Each test seeds tenant rows through TestDb, acts through Provisioning or Engine, then
 * reads the store, stock cache, config and sync state back to see what the pass kept or changed.
 */
using System.Net;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.DTOs.Tenants;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Products;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Entities.Users;
using TelvaRia.Desktop.Services;
using Xunit;

namespace TelvaRia.Tests.Desktop;

/// <summary>
/// Sharing this collection makes xUnit run these tests one at a time with the others that touch the
/// same app-data files.
/// </summary>
[Collection(nameof(AppDataFiles))] // the caches and the sync state write their files
public class SyncTests
{
    /// <summary>
    /// Every request to /api/health/live gets 200 OK whatever the test's function says, so the
    /// connectivity check always passes and the answer function only sees the other paths. An
    /// exception thrown by the answer escapes SendAsync, which is how a test makes the connection
    /// fail.
    /// </summary>
    private sealed class Portal(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath == "/api/health/live"
                ? new HttpResponseMessage(HttpStatusCode.OK)
                : answer(request));
    }

    /// <summary>
    /// The fields expose the shared config, context, sync state and stock cache so a test can
    /// assert what a pass or provisioning left behind.
    /// </summary>
    private sealed record Till(LocalTerminalConfig Config, TerminalContextService Context, SyncStateStore SyncState,
        BranchStockCache Stock, SyncEngine Engine, TerminalProvisioningService Provisioning);

    /// <summary>The services as the app joins them, online, against a portal answered by the test.</summary>
    private static async Task<Till> TillAsync(TestDb store, Func<HttpRequestMessage, HttpResponseMessage> portal,
        string? apiKey = "till-key")
    {
        // Connectivity, sales orders, the engine and provisioning all get this one client, so
        // every call they make reaches the test's answer; Portal matches only on the path, so the
        // host in SyncApiUrl never matters.
        var http = new HttpClient(new Portal(portal));
        // Provisioning tests pass a null apiKey so the till starts with no key.
        var config = new LocalTerminalConfig { SyncApiUrl = "https://portal.test", TerminalApiKey = apiKey };
        var messenger = new StrongReferenceMessenger();
        var settings = new ResolvedSettingsCache();
        var context = new TerminalContextService(store, settings, new SettingsCascadeService(), messenger);
        await context.LoadAsync();
        var syncState = new SyncStateStore();
        var connectivity = new ConnectivityService(NullLogger<ConnectivityService>.Instance, http, messenger, context,
            syncState, config);
        // This goes through the health path, which Portal always answers with 200, so the services
        // that take connectivity see the till as online.
        await connectivity.CheckAsync();
        var stock = new BranchStockCache();
        var salesOrders = new SalesOrderService(store, context, config, connectivity, http,
            NullLogger<SalesOrderService>.Instance);
        // The engine shares the store, sync state, stock cache and settings cache with the
        // context, so a pass shows up in the Till fields the tests read.
        var engine = new SyncEngine(store, http, config, context, syncState, stock, settings, connectivity, salesOrders,
            messenger, NullLogger<SyncEngine>.Instance);
        return new Till(config, context, syncState, stock, engine,
            new TerminalProvisioningService(http, config, store, context, engine,
                NullLogger<TerminalProvisioningService>.Instance));
    }

    /// <summary>
    /// Each child takes its parent's Id when it is built, so the four rows already link up before
    /// anything is saved.
    /// </summary>
    private static (Customer, BusinessUnit, Branch, Terminal) Tenant()
    {
        var customer = new Customer { Name = "Acme" };
        var unit = new BusinessUnit { CustomerId = customer.Id, Name = "Acme Grocery" };
        var branch = new Branch { BusinessUnitId = unit.Id, Name = "Kampala" };
        return (customer, unit, branch, new Terminal { BranchId = branch.Id, Label = "Till 7", TerminalNumber = 7 });
    }

    /// <summary>
    /// The pull kinds these tests don't use are empty arrays. The fixed server time is what the
    /// multi-page test expects as the stock cache's PulledAt, and next and hasMore tell the engine
    /// where to resume and whether to ask for another page.
    /// </summary>
    private static SyncPullResponse Page(SyncCursor next, bool hasMore, LocalProduct[]? products = null,
        LocalUser[]? users = null, BranchStockSnapshot[]? stock = null, TerminalSettings? terminalSettings = null) =>
        new(products ?? [], [], [], users ?? [], stock ?? [], new CustomerSettings { OfflineLimitHours = 24 }, [], 7,
            terminalSettings ?? new TerminalSettings(), new DateTime(2030, 1, 1, 8, 0, 0, DateTimeKind.Utc), next, hasMore);

    [Fact]
    public async Task Provisioning_stores_the_key_the_terminal_number_and_the_tenant_rows()
    {
        using var store = new TestDb();
        var (customer, unit, branch, terminal) = Tenant();
        // Only the provision path succeeds, returning the new key, terminal number 7 and the four
        // tenant rows; any other path gets 404.
        var till = await TillAsync(store, request => request.RequestUri!.AbsolutePath == "/api/terminals/provision"
            ? new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new ProvisionTerminalResponse("new-key", 7, terminal, branch, unit, customer))
            }
            : new HttpResponseMessage(HttpStatusCode.NotFound), apiKey: null);

        var result = await till.Provisioning.ProvisionAsync("ABCD-1234", "Till 7");

        Assert.True(result.Success);
        Assert.Equal(("new-key", 7), (till.Config.TerminalApiKey, till.Config.TerminalNumber));
        // The context reloads from the stored rows: terminal, branch, unit and customer.
        Assert.Equal((terminal.Id, branch.Id, unit.Id, customer.Id),
            (till.Context.Terminal?.Id, till.Context.Branch?.Id, till.Context.BusinessUnit?.Id, till.Context.Customer?.Id));
    }

    [Fact]
    public async Task A_refused_setup_code_returns_the_portals_reason_and_stores_nothing()
    {
        using var store = new TestDb();
        // Every non-health request gets 400 with a plain-text body, and the test expects that text
        // back word for word as ErrorMessage.
        var till = await TillAsync(store, _ => new HttpResponseMessage(HttpStatusCode.BadRequest)
        {
            Content = new StringContent("This setup code has expired.")
        }, apiKey: null);

        var result = await till.Provisioning.ProvisionAsync("ABCD-1234", "Till 7");

        Assert.Equal((false, "This setup code has expired."), (result.Success, result.ErrorMessage));
        // After a refusal the key stays null and the context has no terminal, because no tenant
        // rows were stored.
        Assert.Null(till.Config.TerminalApiKey);
        Assert.Null(till.Context.Terminal);
    }

    [Fact]
    public async Task A_pass_marks_only_accepted_rows_synced_and_upserts_the_pull_without_losing_a_local_edit()
    {
        using var store = new TestDb();
        var (customer, unit, branch, terminal) = Tenant();
        // The order and the edited product are saved with no SyncedAt, so the pass has both to
        // push.
        var order = new LocalOrder { BranchId = branch.Id, TerminalId = terminal.Id, ReceiptNumber = "KAM-07-000001" };
        var edited = new LocalProduct { BusinessUnitId = unit.Id, Name = "Sugar 1kg (till's edit)" };
        await using (var db = store.CreateDbContext())
        {
            db.AddRange(customer, unit, branch, terminal, order, edited);
            await db.SaveChangesAsync();
        }

        var newProduct = new LocalProduct { BusinessUnitId = unit.Id, Name = "Salt 500g" };
        // This shares the edited product's Id but carries another name, so the first page offers
        // to overwrite the row the push just had rejected.
        var portalEdit = new LocalProduct { Id = edited.Id, BusinessUnitId = unit.Id, Name = "Sugar 1kg (portal)" };
        var user = new LocalUser { FullName = "Amina" };
        // It differs from the first page's cursor by its Users value, so the last assertion proves
        // the cursor kept is the final page's.
        var lastCursor = new SyncCursor(Products: 2, Users: 1);
        // Every request that is not a push counts as a pull, so the first pull gets page one with
        // hasMore true and every later pull gets the final page.
        var pulls = 0;
        var till = await TillAsync(store, request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = request.RequestUri!.AbsolutePath == "/api/sync/push"
                ? JsonContent.Create(new SyncPushResponse(1,
                    [new SyncRejectedItem(nameof(LocalProduct), edited.Id, "Price below cost")]))
                : JsonContent.Create(++pulls == 1
                    ? Page(new SyncCursor(Products: 2), true, products: [newProduct, portalEdit], users: [user])
                    : Page(lastCursor, false, stock: [new BranchStockSnapshot(newProduct.Id, 12)]))
        });

        // hasMore on the first page makes the engine pull a second time before the pass reports
        // success.
        Assert.True(await till.Engine.SyncNowAsync());

        await using (var db = store.CreateDbContext())
        {
            Assert.NotNull((await db.Orders.SingleAsync()).SyncedAt);
            var kept = await db.Products.SingleAsync(p => p.Id == edited.Id);
            // The rejected row stays unsynced with one attempt counted, and the portal's name from
            // the pull did not replace the till's pending edit.
            Assert.Equal((null, 1, "Sugar 1kg (till's edit)"), (kept.SyncedAt, kept.SyncAttempts, kept.Name));
            Assert.Contains("Price below cost", kept.LastSyncError);
            Assert.NotNull((await db.Products.SingleAsync(p => p.Id == newProduct.Id)).SyncedAt);
            Assert.True(await db.Users.AnyAsync(u => u.Id == user.Id));
        }
        // Baseline 12 comes only from the second page, so the engine must have applied both pages.
        Assert.Equal(12, till.Stock.GetBaseline(newProduct.Id));
        Assert.Equal(new DateTime(2030, 1, 1, 8, 0, 0, DateTimeKind.Utc), till.Stock.PulledAt);
        Assert.Equal(lastCursor, till.SyncState.Cursor);
    }

    // 0 = the portal drops the connection mid-pass.
    [Theory]
    [InlineData(500)]
    [InlineData(200)]
    [InlineData(0)]
    public async Task A_failed_pull_leaves_the_portal_managed_settings_and_the_sync_state_as_they_were(int status)
    {
        using var store = new TestDb();
        var (customer, unit, branch, terminal) = Tenant();
        await using (var db = store.CreateDbContext())
        {
            db.AddRange(customer, unit, branch, terminal);
            await db.SaveChangesAsync();
        }
        // Every non-health request, the push included, gets the same answer. A 200 with an HTML
        // body still fails because the body is not the expected JSON, and status 0 throws as if
        // the connection were reset.
        var till = await TillAsync(store, _ => status == 0
            ? throw new HttpRequestException("connection reset")
            : new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent("<html>gateway</html>") });
        // This marks AutoPrintReceipt as set by the portal, which the first assertion after the
        // pass checks is still true.
        till.Config.ApplyPortalSettings(new TerminalSettings { AutoPrintReceipt = true, LayoutOverride = "Catalog" });
        // Taken before the pass, so the values can be compared whatever the sync state held
        // beforehand.
        var (cursor, lastSyncedAt) = (till.SyncState.Cursor, till.SyncState.LastSyncedAt);

        Assert.False(await till.Engine.SyncNowAsync());

        Assert.True(till.Config.IsManagedByPortal(nameof(LocalTerminalConfig.AutoPrintReceipt)));
        Assert.Equal((true, "Catalog"), (till.Config.AutoPrintReceipt, till.Config.LayoutOverride));
        Assert.Equal((cursor, lastSyncedAt), (till.SyncState.Cursor, till.SyncState.LastSyncedAt));
    }
}
