using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.ViewModels.Checkout;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Saves, recalls and retires sales orders (quotations).
///
/// <list type="bullet">
///   <item><b>Save</b> writes the quotation to the till's local database and assigns it a
///   code through <see cref="SalesOrderNumber"/>.</item>
///   <item><b>Recall</b> asks the local database first. If the local row is missing, it asks
///   the server.</item>
///   <item><b>Completion</b> marks the row paid for and clears its sync stamp so it is sent
///   up again.</item>
/// </list>
/// </summary>
public class SalesOrderService
{
    private readonly IDbContextFactory<LocalDbContext> _factory;
    private readonly TerminalContextService            _context;
    private readonly LocalTerminalConfig               _terminalConfig;
    private readonly ConnectivityService               _connectivity;
    private readonly HttpClient                        _http;
    private readonly ILogger<SalesOrderService>        _logger;

    /// <summary>
    /// Total budget for asking the server about a code this till does not hold.
    /// </summary>
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// What a recall came back with when a code is given.
    /// </summary>
    public record RecallResult(SalesOrder? Order, string? FailureReason, bool CodeUnknown = false);

    public SalesOrderService(
        IDbContextFactory<LocalDbContext> factory,
        TerminalContextService context,
        LocalTerminalConfig terminalConfig,
        ConnectivityService connectivity,
        HttpClient http,
        ILogger<SalesOrderService> logger)
    {
        _factory        = factory;
        _context        = context;
        _terminalConfig = terminalConfig;
        _connectivity   = connectivity;
        _http           = http;
        _logger         = logger;
    }

    // ── save ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Saves the open basket as a quotation and assigns its code.
    /// </summary>
    public async Task<SalesOrder> SaveAsync(SaleViewModel sale)
    {
        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        var terminalId = _context.Terminal.Id;

        // Continue the series from whichever is further along — what this till has handed
        // out, or the highest number already stored.
        var last = await db.SalesOrders
            .Where(o => o.TerminalId == terminalId)
            .MaxAsync(o => (int?)o.OrderSequence) ?? 0;

        // Taking the larger of the stored maximum and the saved counter keeps codes from
        // repeating. For example, if the rows reach 41 but the config says 45, the next sequence
        // is 46. If the config says 30 and the rows reach 41, it is 42.
        var sequence = Math.Max(last, _terminalConfig.LastSalesOrderSequence) + 1;

        var now = DateTime.UtcNow;

        var salesOrder = new SalesOrder
        {
            BranchId      = _context.Branch.Id,
            TerminalId    = terminalId,
            SessionId     = _context.ActiveSession.Id,
            ClerkId       = _context.ActiveUser.Id,

            OrderSequence = sequence,
            OrderCode     = SalesOrderNumber.Format(_terminalConfig.TerminalNumber, sequence),
            CreatedAt     = now,
            ExpiresAt     = now.Add(SalesOrderNumber.Lifetime),
            Status        = SalesOrderStatus.Pending,

            SubtotalAmount = sale.SubtotalAmount,
            VatAmount      = sale.VatAmount,
            DiscountAmount = sale.DiscountAmount,
            ChargesAmount  = sale.ChargesAmount,
            GrandTotal     = sale.GrandTotal,

            CustomerName    = NullIfBlank(sale.CustomerName),
            CustomerPhone   = NormalisePhone(sale.CustomerPhone),
        };

        // SalesOrderId is copied from salesOrder.Id before the row is added, so the link only
        // holds if Id is already set by this point.
        salesOrder.Items = sale.CartItems.Select(c => new SalesOrderItem
        {
            SalesOrderId    = salesOrder.Id,
            ProductId       = c.ProductId,
            ProductName     = c.ProductName,
            Quantity        = c.Quantity,
            SalePricePerUnit = c.UnitPrice,
            ListPricePerUnit = c.ListPrice,
            VatRate         = c.VatRate,
            LineTotal       = c.LineTotal,
        }).ToList();

        // Charges with a zero amount or a blank label are dropped, so they never reach the saved
        // quotation.
        salesOrder.Charges =
            sale.Charges.Where(c => c.Amount != 0m && !string.IsNullOrWhiteSpace(c.Label)).Select(c =>
                new SalesOrderCharge
                {
                    Id           = c.Id,
                    SalesOrderId = salesOrder.Id,
                    Label        = c.Label.Trim(),
                    Amount       = c.Amount,
                }).ToList();

        db.SalesOrders.Add(salesOrder);
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // The counter is saved only after the commit succeeds. If the save fails, the counter is
        // not advanced, and the stored maximum still covers any committed row.
        _terminalConfig.LastSalesOrderSequence = sequence;
        _terminalConfig.Save();

        return salesOrder;
    }

    // ── recall ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Looks a quotation up by the code the customer was handed.
    ///
    /// <para><b>Local first, and it wins.</b> Only if the code is not held here does this
    /// ask the server, with a request bounded by <see cref="LookupTimeout"/>.</para>
    /// </summary>
    public async Task<RecallResult> RecallAsync(string code, CancellationToken ct = default)
    {
        var wanted = SalesOrderNumber.Normalise(code);
        // A code that normalises to nothing is turned away without touching the database or the
        // network.
        if (wanted.Length == 0)
            return new RecallResult(null, "Type or scan a sales order code.");

        // With no branch in context, the lookup uses Guid.Empty as the branch, so it matches only
        // rows stored with that id.
        var branchId = _context.Branch?.Id ?? Guid.Empty;

        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            var local = await db.SalesOrders
                .AsNoTracking()
                .Include(o => o.Items)
                .Include(o => o.Charges)
                .FirstOrDefaultAsync(o => o.BranchId == branchId && o.OrderCode == wanted, ct);

            // A local row is vetted and returned as is. The server is never consulted when the
            // code is held here, even if the row is completed or expired.
            if (local is not null)
                return Vet(local, wanted);
        }

        return await FetchAsync(wanted, ct);
    }

    /// <summary>
    /// Refuses a quotation that has already been paid for or has expired.
    /// </summary>
    private static RecallResult Vet(SalesOrder salesOrder, string code)
    {
        if (salesOrder.Status == SalesOrderStatus.Completed)
            return new RecallResult(null, $"Sales order {code} has already been paid for.");

        if (salesOrder.HasExpired(DateTime.UtcNow))
            return new RecallResult(null, $"Sales order {code} has expired. Ring the items up again.");

        return new RecallResult(salesOrder, null);
    }

    private async Task<RecallResult> FetchAsync(string code, CancellationToken ct)
    {
        // With no API key, or when not online, no request is made, and the caller gets a reason
        // instead.
        if (_terminalConfig.TerminalApiKey is null || _connectivity.CurrentState != ConnectivityState.Online)
        {
            return new RecallResult(null,
                $"Sales order {code} was not raised on this till, and the server cannot be reached to look for it.");
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout caps the whole exchange, including reading the body. Cancelling the
            // caller's token still ends it earlier.
            cts.CancelAfter(LookupTimeout);
            var cancel = cts.Token;

            var url = $"{_terminalConfig.SyncApiUrl.TrimEnd('/')}/api/sync/sales-orders/{Uri.EscapeDataString(code)}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", _terminalConfig.TerminalApiKey);

            var response = await _http.SendAsync(request, cancel);

            // A 404 and an empty body both set CodeUnknown, so the caller can tell "no such code"
            // apart from a failed lookup.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new RecallResult(null, $"No sales order in this branch carries the code {code}.", CodeUnknown: true);

            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // For a 409, the response body is passed to the user word for word as the reason.
                var reason = await response.Content.ReadAsStringAsync(cancel);
                return new RecallResult(null, reason);
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Sales order lookup for {Code} returned {StatusCode}.",
                    code, response.StatusCode);
                return new RecallResult(null, "The server could not be asked just now. Try again in a moment.");
            }

            // A server copy is vetted like a local one, so it is refused if completed or expired.
            var fetched = await response.Content.ReadFromJsonAsync<SalesOrder>(cancel);
            return fetched is null
                ? new RecallResult(null, $"No sales order in this branch carries the code {code}.", CodeUnknown: true)
                : Vet(fetched, code);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sales order lookup for {Code} failed.", code);
            return new RecallResult(null, "The lookup did not complete. Check the connection and try again.");
        }
    }

    // ── completion & expiry ────────────────────────────────────────────────

    /// <summary>
    /// Marks a quotation as paid for, pointing at the sale it became.
    ///
    /// <para><b>A quotation this till does not hold is inserted first</b>, so the completion
    /// is recorded locally either way.</para>
    /// </summary>
    public async Task MarkCompletedAsync(SalesOrder salesOrder, Guid completedOrderId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var local = await db.SalesOrders
            .Include(o => o.Items).Include(o => o.Charges)
            .FirstOrDefaultAsync(o => o.Id == salesOrder.Id);

        if (local is null)
        {
            // A quotation recalled from the server has no local row. The passed object is added as
            // new, so it is inserted along with the completion fields set below.
            local = salesOrder;
            db.SalesOrders.Add(local);
        }

        local.Status           = SalesOrderStatus.Completed;
        local.CompletedAt      = DateTime.UtcNow;
        // When no user is active, CompletedByUserId is left null instead of throwing.
        local.CompletedByUserId = _context.ActiveUser?.Id;
        local.CompletedOrderId = completedOrderId;
        local.SyncedAt         = null;       // resend, so the cloud hears it as well

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Removes quotations that are past their date and either still live (so they can no
    /// longer be recalled) or already synced.
    /// </summary>
    public async Task<int> PurgeStaleAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;

        // An expired live row can no longer be recalled, so it is removed. An expired completed
        // row is removed only once SyncedAt shows it has been sent. A completed row still waiting
        // to sync is kept.
        return await db.SalesOrders
            .Where(o => o.ExpiresAt <= now &&
                        (o.Status == SalesOrderStatus.Pending || o.SyncedAt != null))
            .ExecuteDeleteAsync(ct);
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? NormalisePhone(string? value)
    {
        var n = UgandaPhoneNumber.Normalise(value);
        // An empty normalised phone number is stored as null, not as an empty string.
        return n.Length == 0 ? null : n;
    }
}
