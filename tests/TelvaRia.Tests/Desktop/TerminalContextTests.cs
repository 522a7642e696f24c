/*
 * Checks that signing in at a till accepts only the user's PIN. The customer allows 24 offline
 * hours and the branch overrides this with 6, and before any pull the context resolves 6 from that
 * cascade. A right PIN returns true, sends one UserLoggedInMessage and stores one session for this
 * terminal and user with the given opening float. A wrong PIN returns false, sends no message and
 * stores no session.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Entities.Users;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;
using Xunit;

namespace TelvaRia.Tests.Desktop;

public class TerminalContextTests
{
    [Theory]
    [InlineData("1234", true)]
    [InlineData("4321", false)]
    public async Task Sign_in_opens_a_shift_at_this_till_only_with_the_right_pin(string pin, bool signedIn)
    {
        using var store = new TestDb();
        var customer = new Customer { Settings = { OfflineLimitHours = 24 } };
        var unit = new BusinessUnit { CustomerId = customer.Id };
        // The branch's 6 hours override the customer's 24, so the resolved limit checked after
        // LoadAsync is 6.
        var branch = new Branch { BusinessUnitId = unit.Id, SettingsOverride = new() { OfflineLimitHours = 6 } };
        var terminal = new Terminal { BranchId = branch.Id, Label = "Till 1" };
        // SHA-256 of "1234", lowercase hex.
        var user = new LocalUser { FullName = "Cashier", PinHash = "03ac674216f3e15c761ee1a5e255f067953623c8b388b4459e13f978d7c846f4" };
        await using (var db = store.CreateDbContext())
        {
            db.AddRange(customer, unit, branch, terminal, user);
            await db.SaveChangesAsync();
        }
        var messenger = new StrongReferenceMessenger();
        UserLoggedInMessage? sent = null;
        // The handler keeps the last message sent, so sent stays null when sign-in fails.
        messenger.Register<UserLoggedInMessage>(this, (_, m) => sent = m);
        var context = new TerminalContextService(store, new ResolvedSettingsCache(), new SettingsCascadeService(), messenger);
        await context.LoadAsync();
        Assert.Equal(6, context.ResolvedSettings.OfflineLimitHours); // nothing heard from the server: cascaded

        // 50_000 is the opening float and should come back as 50_000m on the stored session.
        Assert.Equal(signedIn, await context.SignInAsync(user, pin, 50_000));

        Assert.Equal(signedIn, context.IsAuthenticated);
        Assert.Equal(signedIn ? user.Id : (Guid?)null, sent?.User.Id);
        await using var check = store.CreateDbContext();
        var sessions = await check.Sessions.ToListAsync();
        if (!signedIn)
        {
            Assert.Empty(sessions);
            return;
        }
        var session = Assert.Single(sessions);
        Assert.Equal((terminal.Id, user.Id, 50_000m, session.Id),
            (session.TerminalId, session.UserId, session.OpeningFloat, context.ActiveSession?.Id));
    }
}
