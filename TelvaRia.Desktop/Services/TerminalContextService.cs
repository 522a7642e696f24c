using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Entities.Users;
using TelvaRia.Desktop.Messages;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// The till's context: the terminal, branch, business unit and customer it belongs to, the settings
/// in force, and the signed-in user with their open shift.
/// </summary>
public class TerminalContextService
{
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly ResolvedSettingsCache _settingsCache;
    private readonly SettingsCascadeService _cascade;
    private readonly IMessenger _messenger;

    public TerminalContextService(IDbContextFactory<LocalDbContext> dbFactory, ResolvedSettingsCache settingsCache,
        SettingsCascadeService cascade, IMessenger messenger)
    {
        _dbFactory = dbFactory;
        _settingsCache = settingsCache;
        _cascade = cascade;
        _messenger = messenger;
    }

    public Customer? Customer { get; private set; }
    public BusinessUnit? BusinessUnit { get; private set; }
    public Branch? Branch { get; private set; }
    public Terminal? Terminal { get; private set; }

    /// <summary>Never null: defaults apply until the till has been provisioned.</summary>
    public CustomerSettings ResolvedSettings { get; set; } = new();

    public LocalUser? ActiveUser { get; private set; }
    public TerminalSession? ActiveSession { get; private set; }
    public bool IsAuthenticated => ActiveUser is not null && ActiveSession is not null;

    /// <summary>The cashier the last shift was handed over to; preselected at the next sign-in.</summary>
    public Guid? PendingHandoverUserId { get; set; }

    /// <summary>A manager let this shift sell past the offline limit; ends with the shift.</summary>
    public bool IsOfflineLockBypassed { get; private set; }

    /// <summary>
    /// (Re)loads the till's own Terminal row and the Branch, BusinessUnit and Customer above it.
    /// The settings last heard from the server win; without them the stored rows are cascaded.
    /// </summary>
    public async Task LoadAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        Terminal = await db.Terminals.AsNoTracking().FirstOrDefaultAsync();
        Branch = Terminal is null ? null
            : await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == Terminal.BranchId);
        BusinessUnit = Branch is null ? null
            : await db.BusinessUnits.AsNoTracking().FirstOrDefaultAsync(u => u.Id == Branch.BusinessUnitId);
        Customer = BusinessUnit is null ? null
            : await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == BusinessUnit.CustomerId);

        ResolvedSettings = _settingsCache.Settings
            ?? (Customer is not null && BusinessUnit is not null && Branch is not null
                ? _cascade.Resolve(Customer, BusinessUnit, Branch)
                : new CustomerSettings());
    }

    /// <summary>
    /// Checks the PIN against the user's stored hash and opens a shift with the opening float.
    /// Returns false, with nothing written, when the PIN is wrong or the user may no longer sign in.
    /// </summary>
    public async Task<bool> SignInAsync(LocalUser user, string pin, decimal openingFloat)
    {
        // Same scheme as the manager PIN: lowercase hex SHA-256 of the UTF-8 PIN.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pin))).ToLowerInvariant();

        await using var db = await _dbFactory.CreateDbContextAsync();
        var signedIn = await db.Users.AsNoTracking().FirstOrDefaultAsync(u =>
            u.Id == user.Id && u.PinHash == hash && u.IsActive && !u.IsDeleted);
        if (signedIn is null) return false;

        var session = new TerminalSession
        {
            TerminalId = Terminal?.Id ?? Guid.Empty,
            UserId = signedIn.Id,
            OpeningFloat = openingFloat
        };
        db.Sessions.Add(session);
        await db.SaveChangesAsync();

        ActiveUser = signedIn;
        ActiveSession = session;
        _messenger.Send(new UserLoggedInMessage(signedIn));
        return true;
    }

    /// <summary>Forgets the signed-in user and shift; the caller has already closed the shift row.</summary>
    public void EndSession()
    {
        ActiveUser = null;
        ActiveSession = null;
        IsOfflineLockBypassed = false;
    }

    public void BypassOfflineLock()
    {
        IsOfflineLockBypassed = true;
        _messenger.Send(new ManagerBypassMessage(true));
    }
}
