using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Enums;
using TelvaRia.Infrastructure.Persistance;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.ViewModels.Sales;

/// <summary>
/// Past-receipt lookup: shows this branch's recent sales, lets a cashier
/// search by receipt number and reprint any of them on demand.
/// </summary>
public partial class SalesLookupViewModel : ObservableObject
{
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly TerminalContextService _context;
    private readonly ReceiptService _receiptService;
    private readonly RemoteReceiptService _remoteReceipts;

    private List<SalesLookupRowViewModel> _allResults = new();

    /// <summary>The business unit's own answer to the across-branches search, replaced on each search.</summary>
    private List<SalesLookupRowViewModel> _remoteResults = new();

    public SalesLookupViewModel(
        IDbContextFactory<LocalDbContext> dbFactory,
        TerminalContextService context,
        ReceiptService receiptService,
        RemoteReceiptService remoteReceipts)
    {
        _dbFactory = dbFactory;
        _context = context;
        _receiptService = receiptService;
        _remoteReceipts = remoteReceipts;
    }

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private DateTime _fromDate = DateTime.Today;
    [ObservableProperty] private DateTime _toDate = DateTime.Today;
    [ObservableProperty] private string _selectedPaymentModeFilter = "All";
    [ObservableProperty] private ObservableCollection<SalesLookupRowViewModel> _results = new();
    [ObservableProperty] private SalesLookupRowViewModel? _selectedRow;
    [ObservableProperty] private ObservableCollection<SalesLookupLineViewModel> _selectedOrderLines = new();
    [ObservableProperty] private string _selectedCashierName = string.Empty;
    [ObservableProperty] private string _reprintMessage = string.Empty;
    [ObservableProperty] private string _lookupMessage = string.Empty;
    [ObservableProperty] private bool _isSearchingAllBranches;

    public ObservableCollection<string> PaymentModeFilters { get; } = new()
    {
        "All",
        nameof(PaymentMode.Cash),
        nameof(PaymentMode.MtnMomo),
        nameof(PaymentMode.AirtelMoney),
        nameof(PaymentMode.Credit),
        nameof(PaymentMode.Split)
    };

    [RelayCommand]
    private async Task LoadSalesAsync()
    {
        // With no branch set, Guid.Empty is used as the branch id, so this query matches only
        // orders stored under that id.
        var branchId = _context.Branch?.Id ?? Guid.Empty;
        var branchName = _context.Branch?.Name ?? string.Empty;

        await using var db = await _dbFactory.CreateDbContextAsync();

        // The dates are the till's local days; TransactionDate is stored in UTC.
        var from = FromDate.Date.ToUniversalTime();
        // Adding one day and comparing with "<" makes the range run to the end of ToDate, so
        // FromDate and ToDate both set to 3 March cover 3 March 00:00 up to, but not including, 4
        // March 00:00.
        var to = ToDate.Date.AddDays(1).ToUniversalTime();

        var query = db.Orders
            .AsNoTracking()
            .Where(o => o.BranchId == branchId && !o.IsVoided && o.TransactionDate >= from && o.TransactionDate < to);

        // "All", or any text that does not parse as a PaymentMode, leaves the query unfiltered by
        // payment type.
        if (SelectedPaymentModeFilter != "All" &&
            Enum.TryParse<PaymentMode>(SelectedPaymentModeFilter, out var mode))
        {
            query = query.Where(o => o.ModeOfPayment == mode);
        }

        var orders = await query
            .OrderByDescending(o => o.TransactionDate)
            .Take(300)
            .ToListAsync();

        // Resolve cashier names in one batch.
        var cashierIds = orders.Select(o => o.CashierId).Distinct().ToList();
        // One query fetches every cashier name needed. Ids with no matching user show as "—".
        var cashiers = await db.Users.AsNoTracking()
            .Where(u => cashierIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName);

        _allResults = orders.Select(o => new SalesLookupRowViewModel
        {
            OrderId = o.Id,
            ReceiptNumber = o.ReceiptNumber,
            TransactionDate = o.TransactionDate.ToLocalTime(),
            CashierName = cashiers.TryGetValue(o.CashierId, out var name) ? name : "—",
            GrandTotal = o.GrandTotal,
            ModeOfPayment = o.ModeOfPayment,
            BranchName = branchName
        }).ToList();

        ApplyTextFilter();
        // Clearing the selection after a reload also clears the detail panel through
        // OnSelectedRowChanged.
        SelectedRow = null;
    }

    /// <summary>
    /// Searches every branch of the business unit for the typed receipt number. When the
    /// unit cannot be reached, the matches this till already holds stay on screen.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearchAllBranches))]
    private async Task SearchAllBranchesAsync()
    {
        IsSearchingAllBranches = true;
        LookupMessage = "Searching every branch…";

        try
        {
            var searched = SearchText;
            var result = await _remoteReceipts.FindAsync(searched);
            // The text changed while the search ran: this answer is for the old text, which
            // OnSearchTextChanged has already let go of.
            if (searched != SearchText) return;

            if (!result.Reached)
            {
                // Clearing the remote rows here means that when the unit cannot be reached, only
                // the local matches stay on screen once the finally block re-applies the filter.
                _remoteResults = new();
                LookupMessage = result.FailureReason ?? string.Empty;
                return;
            }

            // A sale this till already holds is the sale, not a second copy of it.
            var known = _allResults.Select(r => r.OrderId).ToHashSet();

            // A sale that is already in the local results is dropped from the remote answer, so
            // the same OrderId never shows up twice in Results.
            _remoteResults = result.Receipts
                .Where(r => !known.Contains(r.OrderId))
                .Select(r => new SalesLookupRowViewModel
                {
                    OrderId = r.OrderId,
                    ReceiptNumber = r.ReceiptNumber,
                    TransactionDate = r.TransactionDate.ToLocalTime(),
                    CashierName = string.IsNullOrWhiteSpace(r.CashierName) ? "—" : r.CashierName,
                    GrandTotal = r.GrandTotal,
                    ModeOfPayment = r.ModeOfPayment,
                    BranchName = r.BranchName,
                    Remote = r
                })
                .ToList();

            // The count covers every receipt the business unit returned, including ones dropped
            // above as already held locally, so the message can report more sales than the remote
            // rows added.
            var found = result.Receipts.Count;
            LookupMessage = found == 0
                ? $"No sale anywhere in this business unit carries receipt {SearchText.Trim()}."
                : $"Found {found} matching {(found == 1 ? "sale" : "sales")} across the business unit.";
        }
        finally
        {
            // This runs on every exit, including a failed reach or an exception, so the search
            // command is re-enabled and the list reflects whatever _remoteResults now holds.
            IsSearchingAllBranches = false;
            ApplyTextFilter();
        }
    }

    /// <summary>
    /// An across-branches search needs a receipt number and no other search still running.
    /// </summary>
    private bool CanSearchAllBranches() => !IsSearchingAllBranches && !string.IsNullOrWhiteSpace(SearchText);

    private void ApplyTextFilter()
    {
        IEnumerable<SalesLookupRowViewModel> filtered = _allResults;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(r => r.ReceiptNumber.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // Local rows are narrowed by receipt text, while remote rows are appended without that
        // filter because they are already the answer to this exact SearchText. Local rows always
        // come first.
        Results = new(filtered.Concat(_remoteResults));
    }

    partial void OnSearchTextChanged(string value)
    {
        // A new search is a new question: the last one's answer no longer speaks to it.
        _remoteResults = new();
        LookupMessage = string.Empty;

        ApplyTextFilter();
        // Whether the across-branches search is allowed depends on SearchText, so the command must
        // re-query CanExecute after every change.
        SearchAllBranchesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// These reloads are started without being awaited, so each change of date or payment filter
    /// starts its own query, and the last one to finish sets the list.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => LoadSalesAsync();
    partial void OnToDateChanged(DateTime value) => LoadSalesAsync();
    partial void OnSelectedPaymentModeFilterChanged(string value) => LoadSalesAsync();

    partial void OnSelectedRowChanged(SalesLookupRowViewModel? value)
    {
        ReprintMessage = string.Empty;
        // This is started without being awaited. If the selection changes quickly, an earlier,
        // slower load finishes last; it then shows nothing, as its row is no longer selected.
        LoadDetailAsync(value);
    }

    partial void OnIsSearchingAllBranchesChanged(bool value) => SearchAllBranchesCommand.NotifyCanExecuteChanged();

    private async Task LoadDetailAsync(SalesLookupRowViewModel? row)
    {
        if (row is null)
        {
            SelectedOrderLines = new();
            SelectedCashierName = string.Empty;
            return;
        }

        SelectedCashierName = row.IsRemote
            ? $"{row.CashierName} · {row.BranchName}"
            : row.CashierName;

        // A remote sale's lines came with it from the business unit, not from the local database.
        if (row.Remote is { } remote)
        {
            SelectedOrderLines = new(remote.Lines.Select(l => new SalesLookupLineViewModel
            {
                ProductName = l.ProductName,
                Quantity = l.Quantity,
                UnitPrice = l.SalePricePerUnit,
                LineTotal = l.LineTotal
            }));
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        var items = await db.OrderItems.AsNoTracking()
            .Where(i => i.OrderId == row.OrderId)
            .ToListAsync();

        // Product names are resolved in one query. A product that no longer exists shows as
        // "Unknown item".
        var productIds = items.Select(i => i.ProductId).ToList();
        var names = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        if (!ReferenceEquals(row, SelectedRow)) return;

        SelectedOrderLines = new(items.Select(i => new SalesLookupLineViewModel
        {
            ProductName = names.TryGetValue(i.ProductId, out var name) ? name : "Unknown item",
            Quantity = i.QuantitySold,
            UnitPrice = i.SalePricePerUnit,
            LineTotal = i.ItemLineTotal
        }));
    }

    [RelayCommand]
    private async Task ReprintAsync()
    {
        // The row is held for the whole print, as the selection may change while it runs.
        if (SelectedRow is not { } row) return;

        ReprintMessage = "Printing…";

        // A remote sale is printed from the data the business unit sent, because its OrderId is
        // not in the local database.
        var attempt = row.Remote is { } remote
            ? await _receiptService.PrintRemoteReceiptAsync(remote, System.Windows.Application.Current.MainWindow)
            : await _receiptService.PrintReceiptAsync(row.OrderId, System.Windows.Application.Current.MainWindow);

        // A failed attempt with no reason given leaves the message empty instead of "Printing…".
        ReprintMessage = attempt.Succeeded
            ? $"Receipt {row.ReceiptNumber} sent to the printer."
            : attempt.FailureReason ?? string.Empty;
    }
}
