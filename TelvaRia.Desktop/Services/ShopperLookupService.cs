using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.Models;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Fast name/phone search over the locally replicated shopper list, plus
/// quick registration of a walk-in who isn't in that list yet — the shopper
/// side of selling on credit. Quick registration writes locally and flows up
/// on the next sync, exactly like an offline sale.
/// </summary>
public class ShopperLookupService
{
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;

    public ShopperLookupService(IDbContextFactory<LocalDbContext> factory)
    {
        _dbFactory = factory;
    }

    /// <summary>
    /// Live, debounce-friendly search over the replicated shopper list.
    /// <paramref name="query"/> is free text matched against both Name and
    /// Phone; a blank query returns the first active shoppers by name.
    /// </summary>
    public async Task<IReadOnlyList<Shopper>> SearchAsync(string query, Guid businessUnitId)
    {
        // Each call uses its own short-lived context, disposed on return.
        await using var db = await _dbFactory.CreateDbContextAsync();

        var source = db.Shoppers.Where(s => s.BusinessUnitId == businessUnitId && !s.IsDeleted && s.IsActive);

        if (!string.IsNullOrWhiteSpace(query))
        {
            // The query is trimmed so stray spaces don't stop a substring match on Name or Phone.
            var pattern = $"%{query.Trim()}%";
            source = source.Where(s =>
                EF.Functions.Like(s.Name, pattern) ||
                EF.Functions.Like(s.Phone, pattern));
        }

        // Sorting before Take keeps the 50 returned rows alphabetical, which is what a blank query
        // shows.
        return await source
            .OrderBy(s => s.Name)
            .Take(50)
            .ToListAsync();
    }

    /// <summary>
    /// Registers a walk-in who isn't in the list yet. Matches on exact phone
    /// first and returns the existing row instead of creating a duplicate
    /// when the phone is already known.
    /// </summary>
    public async Task<Shopper> QuickRegisterAsync(string name, string phone, Guid businessUnitId)
    {
        // Always store the canonical form.
        var normalisedPhone = UgandaPhoneNumber.Normalise(phone);

        await using var db = await _dbFactory.CreateDbContextAsync();

        // The match ignores IsActive, so an inactive shopper that search hides is returned here.
        // The name passed in is not applied to an existing row.
        var existing = await db.Shoppers.FirstOrDefaultAsync(s =>
            s.BusinessUnitId == businessUnitId && s.Phone == normalisedPhone && !s.IsDeleted);

        if (existing is not null)
            return existing;

        var shopper = new Shopper { BusinessUnitId = businessUnitId, Name = name.Trim(), Phone = normalisedPhone };
        db.Shoppers.Add(shopper);
        await db.SaveChangesAsync();

        return shopper;
    }

    /// <summary>
    /// Recomputes a shopper's balance reading on demand rather than trusting
    /// a stored value: the confirmed figure alone is stale the instant a
    /// credit sale is made offline, and the pending amount is what makes the
    /// limit check bite while the terminal is disconnected.
    /// </summary>
    public async Task<ShopperBalanceReading> GetBalanceReadingAsync(Guid shopperId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // An unknown shopper ID or a null pulled balance both read as 0.
        var confirmed = await db.Shoppers
            .Where(s => s.Id == shopperId)
            .Select(s => s.PulledBalance)
            .FirstOrDefaultAsync() ?? 0;

        // Split + Credit orders for this shopper that haven't synced yet.
        var pendingCharged = await db.Orders
            .Where(o => o.ShopperId == shopperId && o.SyncedAt == null && !o.IsVoided
                        && (o.ModeOfPayment == PaymentMode.Split || o.ModeOfPayment == PaymentMode.Credit))
            .SumAsync(o => (decimal?)o.GrandTotal) ?? 0;

        // Payments toward the account that haven't synced yet.
        var pendingPayments = await db.ShopperPayments
            .Where(p => p.ShopperId == shopperId && p.SyncedAt == null && !p.IsVoided)
            .SumAsync(p => (decimal?)p.Amount) ?? 0;

        // Pending is unsynced charges minus unsynced payments and can go negative: charges 50,000
        // with payments 80,000 give -30,000, reducing the confirmed figure.
        return new ShopperBalanceReading(confirmed, pendingCharged - pendingPayments);
    }
}
