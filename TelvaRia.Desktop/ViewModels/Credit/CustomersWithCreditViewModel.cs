using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.Views.Payment;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.ViewModels.Credit;

/// <summary>
/// Branch credit screen: shoppers and the balance they owe, their
/// statement at this branch, and receiving a payment against it.
/// The balance is the last synced server balance adjusted by this
/// device's unsynced credit sales and payments.
/// </summary>
public partial class CustomersWithCreditViewModel : ObservableObject
{
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly TerminalContextService _context;
    private readonly ShopperLookupService _shoppers;

    // Every active shopper of the business unit, fetched once, then
    // searched on-device so name search stays instant and works offline.
    private List<ShopperRowViewModel> _allResults = [];

    public CustomersWithCreditViewModel(
        IDbContextFactory<LocalDbContext> dbFactory,
        TerminalContextService context,
        ShopperLookupService shoppers)
    {
        _dbFactory = dbFactory;
        _context = context;
        _shoppers = shoppers;
    }

    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>
    /// Default on: show only shoppers who currently owe money (balance &gt;
    /// 0). Uncheck to show every shopper, settled balances included.
    /// </summary>
    [ObservableProperty] private bool _pendingBalanceOnly = true;

    [ObservableProperty] private ObservableCollection<ShopperRowViewModel> _results = [];

    [ObservableProperty] private ShopperRowViewModel? _selectedShopper;

    /// <summary>Search text / pending filter changed — refilter from the
    /// already-fetched list, no database round-trip.</summary>
    partial void OnSearchTextChanged(string value) => ApplyTextFilter();
    partial void OnPendingBalanceOnlyChanged(bool value) => ApplyTextFilter();

    [ObservableProperty]
    private ObservableCollection<ShopperStatementLineViewModel> _selectedStatementLines = [];

    [ObservableProperty] private string _paymentMessage = string.Empty;

    /// <summary>
    /// Loads the business unit's active shoppers with their balances, then
    /// applies the local filters.
    /// </summary>
    [RelayCommand]
    private async Task LoadShoppersAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // With no business unit this falls back to Guid.Empty, so the query matches only rows
        // stored with that id.
        var businessUnitId = _context.BusinessUnit?.Id ?? Guid.Empty;

        var shoppers = await db.Shoppers.AsNoTracking()
            .Where(s => s.BusinessUnitId == businessUnitId && !s.IsDeleted && s.IsActive)
            .ToListAsync();

        var shopperIds = shoppers.Select(s => s.Id).ToList();

        // Only orders not yet synced are added; synced ones are assumed already inside
        // PulledBalance, so counting them here would charge the shopper twice. Split orders add
        // their whole GrandTotal, not just the credit part.
        var pendingCharged = await db.Orders.AsNoTracking()
            .Where(o => o.ShopperId != null && shopperIds.Contains(o.ShopperId.Value)
                     && o.SyncedAt == null && !o.IsVoided
                     && (o.ModeOfPayment == Core.Enums.PaymentMode.Credit
                         || o.ModeOfPayment == Core.Enums.PaymentMode.Split))
            .GroupBy(o => o.ShopperId!.Value)
            .Select(g => new { ShopperId = g.Key, Total = g.Sum(o => o.GrandTotal) })
            .ToDictionaryAsync(x => x.ShopperId, x => x.Total);

        // Same rule for payments: only unsynced, non-voided ones are subtracted. Example:
        // PulledBalance 50,000, one unsynced credit sale of 20,000 and an unsynced payment of
        // 15,000 give a balance of 55,000.
        var pendingPaid = await db.ShopperPayments.AsNoTracking()
            .Where(p => shopperIds.Contains(p.ShopperId) && p.SyncedAt == null && !p.IsVoided)
            .GroupBy(p => p.ShopperId)
            .Select(g => new { ShopperId = g.Key, Total = g.Sum(p => p.Amount) })
            .ToDictionaryAsync(x => x.ShopperId, x => x.Total);

        // Balance = server balance from the last sync (PulledBalance) +
        // this device's unsynced credit sales − its unsynced payments.
        _allResults = shoppers.Select(s => new ShopperRowViewModel
        {
            Id = s.Id,
            Name = s.Name,
            PhoneDisplay = UgandaPhoneNumber.FormatLocal(s.Phone) ?? s.Phone,
            Balance = (s.PulledBalance ?? 0)
                      + pendingCharged.GetValueOrDefault(s.Id)
                      - pendingPaid.GetValueOrDefault(s.Id),
            CreditLimit = s.CreditLimit
        }).OrderByDescending(s => s.Balance).ToList();

        ApplyTextFilter();
    }

    /// <summary>
    /// Always rebuilds Results from _allResults, so clearing the search or unticking the filter
    /// brings back every fetched shopper without a reload.
    /// </summary>
    private void ApplyTextFilter()
    {
        IEnumerable<ShopperRowViewModel> filtered = _allResults;

        // The selected shopper stays listed, so a payment that settles the balance keeps the
        // statement it was taken against on screen.
        if (PendingBalanceOnly)
            filtered = filtered.Where(s => s.Balance > 0 || s.Id == SelectedShopper?.Id);

        // Matches against the formatted phone, so the search has to be typed the way PhoneDisplay
        // shows the number.
        if (!string.IsNullOrWhiteSpace(SearchText))
            filtered = filtered.Where(s =>
                s.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                s.PhoneDisplay.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        // A new collection is assigned instead of editing the old one, so the bound list is
        // swapped whole and raises one property change.
        Results = new ObservableCollection<ShopperRowViewModel>(filtered);
    }

    /// <summary>Builds the statement of the selected shopper at this
    /// branch: credit sale lines plus payment lines, newest first.</summary>
    partial void OnSelectedShopperChanged(ShopperRowViewModel? value)
    {
        PaymentMessage = string.Empty;
        // Fire-and-forget: the handler cannot be async. If the selection changes quickly, an
        // earlier load can finish last; it then shows nothing, as its shopper is no longer selected.
        _ = LoadStatementAsync(value);
    }

    private async Task LoadStatementAsync(ShopperRowViewModel? shopper)
    {
        if (shopper is null) { SelectedStatementLines = new(); return; }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var branchId = _context.Branch?.Id ?? Guid.Empty;

        // The statement is limited to this branch, while the balance in the row covers every
        // branch of the business unit, so the lines need not add up to the balance.
        var sales = await db.Orders.AsNoTracking()
            .Where(o => o.ShopperId == shopper.Id && o.BranchId == branchId && !o.IsVoided &&
                        (o.ModeOfPayment == Core.Enums.PaymentMode.Credit || o.ModeOfPayment == Core.Enums.PaymentMode.Split))
            .Select(o => new ShopperStatementLineViewModel(
                o.TransactionDate.ToLocalTime(), $"Sale {o.ReceiptNumber}", o.GrandTotal, true))
            .ToListAsync();

        var payments = await db.ShopperPayments.AsNoTracking()
            .Where(p => p.ShopperId == shopper.Id && p.BranchId == branchId && !p.IsVoided)
            .Select(p => new ShopperStatementLineViewModel(
                p.ReceivedAt.ToLocalTime(), $"Payment ({p.Mode})", p.Amount, false))
            .ToListAsync();

        if (!ReferenceEquals(shopper, SelectedShopper)) return;

        // Sales and payments are combined before sorting, so the two kinds interleave strictly by
        // date.
        SelectedStatementLines = new ObservableCollection<ShopperStatementLineViewModel>(
            sales.Concat(payments).OrderByDescending(l => l.Date));
    }

    [RelayCommand]
    private async Task ReceivePaymentAsync()
    {
        if (SelectedShopper is null) return;
        // Runs before the dialog opens, so an unauthorised user never reaches the payment form.
        if (!AuthoriseCredit()) return;

        await using var db = await _dbFactory.CreateDbContextAsync();

        // This lists every credit or mixed order of the shopper from any branch, paid off or not;
        // the dialog receives them newest first.
        var openOrders = await db.Orders.AsNoTracking()
            .Where(o => o.ShopperId == SelectedShopper.Id && !o.IsVoided &&
                        (o.ModeOfPayment == Core.Enums.PaymentMode.Credit || o.ModeOfPayment == Core.Enums.PaymentMode.Split))
            .OrderByDescending(o => o.TransactionDate)
            .Select(o => new ReceivePaymentDialog.OpenOrder(o.Id, o.ReceiptNumber, o.GrandTotal))
            .ToListAsync();

        var dialog = new ReceivePaymentDialog(
            SelectedShopper.Name, SelectedShopper.Balance, openOrders, _context.ActiveSession?.Id)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true) return;

        // A second context is used for the write; the first is still open from the read.
        await using var writeDb = await _dbFactory.CreateDbContextAsync();
        writeDb.ShopperPayments.Add(new Core.Entities.Credit.ShopperPayment
        {
            ShopperId = SelectedShopper.Id,
            BranchId = _context.Branch!.Id,
            OrderId = dialog.SelectedOrderId,
            SessionId = dialog.Mode == Core.Enums.PaymentMode.Cash ? _context.ActiveSession?.Id : null,
            ReceivedByUserId = _context.ActiveUser!.Id,
            Amount = dialog.Amount,
            Mode = dialog.Mode,
            MobileMoneyReference = dialog.MobileReference,
            MobileMoneyPhone = dialog.CustomerPhone,
            Notes = dialog.Notes
        });
        await writeDb.SaveChangesAsync();

        // Saved before the reload, because reloading replaces Results and reselecting raises
        // OnSelectedShopperChanged, which clears PaymentMessage.
        var confirmedName = SelectedShopper.Name;
        var confirmedAmount = dialog.Amount;
        var reselectId = SelectedShopper.Id;
        await LoadShoppersAsync();

        // Reselect the shopper after the reload so the new balance shows
        // on the statement just paid against.
        SelectedShopper = Results.FirstOrDefault(r => r.Id == reselectId);
        // Set after the reselect so the clear done in OnSelectedShopperChanged does not wipe it.
        PaymentMessage = $"Recorded UGX {confirmedAmount:N0} from {confirmedName}.";
    }

    /// <summary>Admins and managers may always handle credit; cashiers when
    /// AllowCashierCredit is on; otherwise a branch manager PIN is
    /// required.</summary>
    private bool AuthoriseCredit()
    {
        // The setting alone returns true for any role, cashiers included, with no PIN.
        if (_context.ActiveUser?.Role is TelvaRia.Core.Enums.UserRole.PlatformAdmin
                                      or TelvaRia.Core.Enums.UserRole.CustomerAdmin
                                      or TelvaRia.Core.Enums.UserRole.BranchManager
            || _context.ResolvedSettings.AllowCashierCredit)
            return true;

        var unit = _context.BusinessUnit;
        // Without a business unit the PIN dialog cannot find a manager, so access is refused.
        if (unit is null) return false;

        var dialog = new BranchManagerPinDialog(_dbFactory, unit.Id)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        return dialog.ShowDialog() == true;
    }
}
