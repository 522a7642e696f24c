using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.DTOs.Tenants;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Exchanges the portal's one-time setup code for this terminal's API key, and seeds the local
/// store with the terminal, its branch, business unit and customer so the till knows where it is.
/// Fails soft: every failure comes back as a reason to show, never an exception.
/// </summary>
public class TerminalProvisioningService : ITenantProvisioningService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly LocalTerminalConfig _config;
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly TerminalContextService _context;
    private readonly SyncEngine _syncEngine;
    private readonly ILogger<TerminalProvisioningService> _logger;

    public TerminalProvisioningService(
        HttpClient http,
        LocalTerminalConfig config,
        IDbContextFactory<LocalDbContext> dbFactory,
        TerminalContextService context,
        SyncEngine syncEngine,
        ILogger<TerminalProvisioningService> logger)
    {
        _http = http;
        _config = config;
        _dbFactory = dbFactory;
        _context = context;
        _syncEngine = syncEngine;
        _logger = logger;
    }

    public async Task<ProvisionResult> ProvisionAsync(string setupCode, string machineLabel)
    {
        ProvisionTerminalResponse? answer;
        try
        {
            using var cts = new CancellationTokenSource(Timeout);
            var url = _config.SyncApiUrl.TrimEnd('/') + "/api/terminals/provision";
            // The setup code is the credential here, so no Authorization header is sent.
            var response = await _http.PostAsJsonAsync(url,
                new ProvisionTerminalRequest(setupCode, machineLabel, Environment.MachineName), cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                // A refused code is answered with the reason as plain text, shown word for word.
                var reason = (await response.Content.ReadAsStringAsync(cts.Token)).Trim();
                _logger.LogWarning("Provisioning refused ({StatusCode}): {Reason}", response.StatusCode, reason);
                return new ProvisionResult(false, reason.Length > 0
                    ? reason
                    : $"The portal refused the setup code ({(int)response.StatusCode}).");
            }

            answer = await response.Content.ReadFromJsonAsync<ProvisionTerminalResponse>(cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Provisioning could not reach the portal.");
            return new ProvisionResult(false, "The portal could not be reached. Check the connection and try again.");
        }

        if (answer == null || string.IsNullOrEmpty(answer.ApiKey))
            return new ProvisionResult(false, "The portal's answer could not be read. Try again.");

        try
        {
            await using (var db = await _dbFactory.CreateDbContextAsync())
            {
                // The store holds this till's terminal alone; all of it is saved at once.
                db.Terminals.RemoveRange(await db.Terminals.Where(t => t.Id != answer.Terminal.Id).ToListAsync());
                await UpsertAsync(db, answer.Customer, answer.Customer.Id);
                await UpsertAsync(db, answer.BusinessUnit, answer.BusinessUnit.Id);
                await UpsertAsync(db, answer.Branch, answer.Branch.Id);
                await UpsertAsync(db, answer.Terminal, answer.Terminal.Id);
                await db.SaveChangesAsync();
            }

            _config.TerminalApiKey = answer.ApiKey;
            _config.TerminalNumber = answer.TerminalNumber;
            _config.Save();

            await _context.LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Provisioning succeeded but the terminal could not be stored.");
            return new ProvisionResult(false, "This terminal could not store its activation. Try again.");
        }

        // Users and the catalog arrive by sync; the lock screen needs them at once.
        _syncEngine.RequestExpeditedSync();
        return new ProvisionResult(true, null);
    }

    private static async Task UpsertAsync<T>(LocalDbContext db, T row, Guid id) where T : class
    {
        if (await db.Set<T>().AnyAsync(e => EF.Property<Guid>(e, "Id") == id)) db.Update(row);
        else db.Add(row);
    }
}
