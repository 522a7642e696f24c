/*
 * Backs the end-of-shift screen. LoadShiftDataAsync reads the active session's non-voided orders,
 * expenses and cash shopper payments from a fresh database context, then fills the sales totals,
 * the per-mode breakdown, the percentages and the cash the drawer should hold. When the cashier
 * enters the counted cash, the discrepancy against that expected figure is recomputed and the
 * close command can become available. PrintReport prints the current property values as a
 * FlowDocument. CloseShiftAsync saves the closing figures onto the stored session, ends it in the
 * shared TerminalContextService, announces the logout and shows the lock screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Users;
using TelvaRia.Desktop.Messages;
using TelvaRia.Desktop.Services;
using TelvaRia.Infrastructure.Persistance;
using System.Collections.ObjectModel;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TelvaRia.Desktop.ViewModels.Session;

public partial class EndOfShiftViewModel : ObservableObject
{
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    /// <summary>
    /// Shared terminal state: it supplies the active session, user, terminal, branch and business
    /// unit, and CloseShiftAsync ends the session through it.
    /// </summary>
    private readonly TerminalContextService _context;
    private readonly NavigationService _navigation;
    private readonly LocalTerminalConfig _terminalConfig;
    private readonly IMessenger _messenger;

    // ── Populated by LoadShiftDataAsync ───────────────────────────────────────

    [ObservableProperty] private decimal totalSales;
    /// <summary>
    /// Set to TotalSales divided by TransactionCount, or zero with no orders. For example, 400,000
    /// over 3 orders gives 133,333.33, which prints as 133,333.
    /// </summary>
    [ObservableProperty] private decimal avgSaleValue;
    [ObservableProperty] private int transactionCount;

    [ObservableProperty] private decimal cashAmount;
    [ObservableProperty] private decimal mtnMomoAmount;
    [ObservableProperty] private decimal airtelAmount;
    [ObservableProperty] private decimal creditAmount;
    /// <summary>
    /// Each share is a whole percent of TotalSales, rounded separately, so the four shares can add
    /// up to 99 or 101.
    /// </summary>
    [ObservableProperty] private int cashPct;
    [ObservableProperty] private int mtnPct;
    [ObservableProperty] private int airtelPct;
    [ObservableProperty] private int creditPct;

    [ObservableProperty] private decimal openingFloat;
    /// <summary>Sum of Cash-method expenses for the session — paid out of the physical drawer.</summary>
    [ObservableProperty] private decimal cashPayouts;
    [ObservableProperty] private int expenseCount;

    // ── User-driven inputs ────────────────────────────────────────────────────

    [ObservableProperty] private decimal expectedCash;
    /// <summary>
    /// Changing this recomputes Discrepancy and marks the cash as counted, through
    /// OnActualCashCountedChanged.
    /// </summary>
    [ObservableProperty] private decimal actualCashCounted;
    /// <summary>
    /// Counted minus expected, so a positive value means the drawer holds more than expected.
    /// </summary>
    [ObservableProperty] private decimal discrepancy;
    [ObservableProperty] private bool hasCountedCash;

    /// <summary>
    /// Saved trimmed and cut to 500 characters; blank text is saved as null.
    /// </summary>
    [ObservableProperty] private string shiftNote = string.Empty;
    [ObservableProperty] private ObservableCollection<LocalUser> availableCashiers = new();
    /// <summary>
    /// Optional; when null, no handover user is stored and none is passed on to the context.
    /// </summary>
    [ObservableProperty] private LocalUser? handOverToUser;
    [ObservableProperty] private bool isClosing;
    [ObservableProperty] private string closeError = string.Empty;

    // ── Display helpers ───────────────────────────────────────────────────────

    public string CashierName => _context.ActiveUser?.FullName ?? string.Empty;
    public string TerminalLabel => _context.Terminal?.Label ?? string.Empty;
    /// <summary>
    /// Gives "Name · Location" when a branch is set, otherwise an empty string.
    /// </summary>
    public string BranchDisplay => _context.Branch is { } b ? $"{b.Name} · {b.Location}" : string.Empty;

    /// <summary>Shows session time window, e.g. "08:00 — 17:32".</summary>
    public string SessionWindowDisplay => _context.ActiveSession is { } s
        ? $"{s.LoginAt.ToLocalTime():HH:mm} — {DateTime.Now:HH:mm}"
        : string.Empty;

    public bool IsDiscrepancyPositive => Discrepancy > 0;
    public bool IsDiscrepancyNegative => Discrepancy < 0;

    /// <summary>
    /// Puts the sign before the currency. For example, -5,000 shows as "-UGX 5,000" and zero shows
    /// as "UGX 0".
    /// </summary>
    public string DiscrepancyDisplay => Discrepancy > 0
        ? $"+UGX {Discrepancy:N0}"
        : Discrepancy < 0
            ? $"-UGX {Math.Abs(Discrepancy):N0}"
            : $"UGX {Discrepancy:N0}";

    public EndOfShiftViewModel(
        IDbContextFactory<LocalDbContext> dbFactory,
        TerminalContextService context,
        NavigationService navigation,
        LocalTerminalConfig terminalConfig,
        IMessenger messenger)
    {
        _dbFactory = dbFactory;
        _context = context;
        _navigation = navigation;
        _terminalConfig = terminalConfig;
        _messenger = messenger;
    }

    // ── Initialisation ────────────────────────────────────────────────────────

    public async Task LoadShiftDataAsync()
    {
        var session = _context.ActiveSession;
        // With no active session, nothing is loaded and every figure keeps its previous value.
        if (session is null) return;

        OpeningFloat = session.OpeningFloat;

        // A short-lived context from the factory, disposed when the method returns; the reads use
        // AsNoTracking because nothing here is changed.
        await using var db = await _dbFactory.CreateDbContextAsync();

        var orders = await db.Orders.AsNoTracking()
            .Where(o => o.SessionId == session.Id && !o.IsVoided)
            .ToListAsync();

        var expenses = await db.Expenses.AsNoTracking()
            .Where(e => e.SessionId == session.Id && !e.IsVoided)
            .ToListAsync();

        // Only cash, non-voided shopper payments from this session count toward expected cash.
        var creditPayments = await db.ShopperPayments.AsNoTracking()
            .Where(p => p.SessionId == session.Id
                     && p.Mode == Core.Enums.PaymentMode.Cash
                     && !p.IsVoided)
            .SumAsync(p => p.Amount);

        TransactionCount = orders.Count;
        TotalSales = orders.Sum(o => o.GrandTotal);
        AvgSaleValue = TransactionCount > 0 ? TotalSales / TransactionCount : 0;

        // A split order adds only its AmountPaidNow to the mode it was split with. The rest of
        // that order's total is added to CreditAmount.
        CashAmount = SumFor(orders, Core.Enums.PaymentMode.Cash) + SumForSplit(orders, Core.Enums.PaymentMode.Cash);
        MtnMomoAmount = SumFor(orders, Core.Enums.PaymentMode.MtnMomo) + SumForSplit(orders, Core.Enums.PaymentMode.MtnMomo);
        AirtelAmount = SumFor(orders, Core.Enums.PaymentMode.AirtelMoney) + SumForSplit(orders, Core.Enums.PaymentMode.AirtelMoney);
        // For example, a split order of 100,000 with 60,000 paid now by MTN MoMo adds 60,000 to
        // MtnMomoAmount and 40,000 here.
        CreditAmount = SumFor(orders, Core.Enums.PaymentMode.Credit)
            + orders.Where(o => o.ModeOfPayment == Core.Enums.PaymentMode.Split)
                    .Sum(o => o.GrandTotal - o.AmountPaidNow);

        // Only expenses paid from the cash drawer are subtracted from expected cash. ExpenseCount
        // still counts every non-voided expense.
        CashPayouts = expenses
            .Where(e => e.PaymentMethod == Core.Enums.ExpensePaymentMethod.CashDrawer)
            .Sum(e => e.Amount);
        ExpenseCount = expenses.Count;

        CashPct = PctOf(CashAmount);
        MtnPct = PctOf(MtnMomoAmount);
        AirtelPct = PctOf(AirtelAmount);
        CreditPct = PctOf(CreditAmount);

        // Cash the drawer should hold: float plus cash sales plus credit repayments minus cash
        // payouts. For example, 50,000 + 200,000 + 30,000 - 20,000 = 260,000. Only cash repayments
        // reach the drawer.
        ExpectedCash = OpeningFloat + CashAmount + creditPayments - CashPayouts;

        // When no business unit is set, buId is null and EF Core matches only users with no
        // business unit.
        var buId = _context.BusinessUnit?.Id;

        // The handover list leaves out the session's own user and lists the others by full name.
        var cashiers = await db.Users.AsNoTracking()
            .Where(u => u.IsActive
                     && !u.IsDeleted
                     && u.Id != session.UserId
                     && (u.BusinessUnitId == buId || u.BusinessUnitId == null))
            .OrderBy(u => u.FullName)
            .ToListAsync();

        AvailableCashiers = new ObservableCollection<LocalUser>(cashiers);

        // These properties read straight from _context and raise no change events of their own, so
        // they are refreshed here once the screen's data is in place.
        OnPropertyChanged(nameof(CashierName));
        OnPropertyChanged(nameof(TerminalLabel));
        OnPropertyChanged(nameof(BranchDisplay));
        OnPropertyChanged(nameof(SessionWindowDisplay));
    }

    private static decimal SumFor(
        List<Core.Entities.Orders.LocalOrder> orders,
        Core.Enums.PaymentMode mode)
        => orders.Where(o => o.ModeOfPayment == mode).Sum(o => o.GrandTotal);

    private static decimal SumForSplit(
        List<Core.Entities.Orders.LocalOrder> orders,
        Core.Enums.PaymentMode tenderMode)
        => orders
            .Where(o => o.ModeOfPayment == Core.Enums.PaymentMode.Split
                     && o.SplitTenderMode == tenderMode)
            .Sum(o => o.AmountPaidNow);

    /// <summary>
    /// Uses the TotalSales set just before. For example, 150,000 of 400,000 is 37.5, which rounds
    /// away from zero to 38.
    /// </summary>
    private int PctOf(decimal amount)
        => TotalSales > 0
            ? (int)Math.Round(amount / TotalSales * 100, MidpointRounding.AwayFromZero)
            : 0;

    // ── Cash count ────────────────────────────────────────────────────────────

    partial void OnActualCashCountedChanged(decimal value)
    {
        // The toolkit calls this only when the value really changes. It uses the ExpectedCash
        // already computed by LoadShiftDataAsync.
        HasCountedCash = true;
        Discrepancy = value - ExpectedCash;
        OnPropertyChanged(nameof(IsDiscrepancyPositive));
        OnPropertyChanged(nameof(IsDiscrepancyNegative));
        OnPropertyChanged(nameof(DiscrepancyDisplay));
        // Counting the cash is what first makes the close command executable, so the command is
        // told to check CanCloseShift again.
        CloseShiftCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasCountedCashChanged(bool value) => CloseShiftCommand.NotifyCanExecuteChanged();

    partial void OnIsClosingChanged(bool value) => CloseShiftCommand.NotifyCanExecuteChanged();

    // ── Print report ─────────────────────────────────────────────────────────

    [RelayCommand]
    private void PrintReport()
    {
        var dialog = new PrintDialog();

        // If the configured receipt printer can't be found, the exception is swallowed and the
        // dialog keeps its default queue.
        if (!string.IsNullOrWhiteSpace(_terminalConfig.ReceiptPrinterName))
            try { using var server = new LocalPrintServer(); dialog.PrintQueue = server.GetPrintQueue(_terminalConfig.ReceiptPrinterName); }
            catch { /* printer not found — user can select manually */ }

        // Restore focus to the main window after the modal print dialog closes.
        var shown = dialog.ShowDialog();
        Application.Current.MainWindow?.Activate();
        if (shown != true) return;

        var paperWidth = _terminalConfig.ReceiptPaperWidth;
        // Any value other than blank or "Default" counts as receipt paper. It gets 0.75-scaled
        // fonts, an 8-unit padding and a width from ReceiptService.ResolvePageWidth.
        var isReceiptPaper = !string.IsNullOrWhiteSpace(paperWidth) && paperWidth != "Default";

        // The scale shrinks every font size. For example, the 20-point title becomes 15 points and
        // body text becomes 9.75.
        var doc = BuildReportDocument(scale: isReceiptPaper ? 0.75 : 1.0);
        doc.PageHeight = dialog.PrintableAreaHeight;
        doc.PageWidth = isReceiptPaper ? ReceiptService.ResolvePageWidth(paperWidth) : dialog.PrintableAreaWidth;
        doc.PagePadding = new Thickness(isReceiptPaper ? 8 : 40);

        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Shift Summary");
    }

    private FlowDocument BuildReportDocument(double scale)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13 * scale
        };

        // Adds one paragraph per call, with its size multiplied by the document's scale and a
        // small vertical margin.
        void Block(string text, bool bold = false, double size = 13)
        {
            doc.Blocks.Add(new Paragraph(new Run(text))
            {
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontSize = size * scale,
                Margin = new Thickness(0, 2, 0, 2)
            });
        }

        Block("Shift Summary", bold: true, size: 20);
        Block($"{CashierName} · {TerminalLabel}");
        Block(BranchDisplay);
        Block(SessionWindowDisplay);
        // A single-space paragraph works as a blank spacer line between sections.
        Block(" ");

        Block($"Total Sales: UGX {TotalSales:N0}", bold: true);
        Block($"Transactions: {TransactionCount}");
        Block($"Average Sale: UGX {AvgSaleValue:N0}");
        Block(" ");

        Block($"Cash: UGX {CashAmount:N0} ({CashPct}%)");
        Block($"MTN MoMo: UGX {MtnMomoAmount:N0} ({MtnPct}%)");
        Block($"Airtel Money: UGX {AirtelAmount:N0} ({AirtelPct}%)");
        Block($"Credit/Other: UGX {CreditAmount:N0} ({CreditPct}%)");
        Block(" ");

        Block($"Opening Float: UGX {OpeningFloat:N0}");
        Block($"Cash Sales: UGX {CashAmount:N0}");
        // The payouts line is printed only when there were cash-drawer expenses.
        if (CashPayouts > 0)
            Block($"Cash Payouts: -UGX {CashPayouts:N0}");
        Block($"Expected Cash: UGX {ExpectedCash:N0}");
        Block($"Actual Counted: UGX {ActualCashCounted:N0}");
        Block($"Discrepancy: {DiscrepancyDisplay}", bold: true);

        // The note section is printed only when the note holds more than whitespace.
        if (!string.IsNullOrWhiteSpace(ShiftNote))
        {
            Block(" ");
            Block("Note:", bold: true);
            Block(ShiftNote);
        }

        return doc;
    }

    // ── Close shift ───────────────────────────────────────────────────────────

    private bool CanCloseShift() => !IsClosing && HasCountedCash;

    [RelayCommand(CanExecute = nameof(CanCloseShift))]
    private async Task CloseShiftAsync()
    {
        // Returns before IsClosing is set, so the command stays usable when there is no session or
        // user.
        if (_context.ActiveSession is null || _context.ActiveUser is null) return;
        IsClosing = true;
        CloseError = string.Empty;

        // A failed save leaves the shift open: the error is shown and Close can be pressed again.
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Loads a tracked copy of the session row by id, so that SaveChangesAsync writes the
            // changes made below.
            var tracked = await db.Sessions.FindAsync(_context.ActiveSession.Id);

            // If the row isn't found, nothing is saved, but the session is still ended and the
            // lock screen shown.
            if (tracked is not null)
            {
                var trimmed = ShiftNote.Trim();
                // The counted cash, not the expected figure, is stored as the closing float.
                tracked.ClosingFloat = ActualCashCounted;
                tracked.LogoutAt = DateTime.UtcNow;
                tracked.ShiftNote = trimmed.Length == 0 ? null : trimmed[..Math.Min(trimmed.Length, 500)];
                tracked.HandedOverToUserId = HandOverToUser?.Id;
                // The closed shift goes up on the next sync pass, even if it was pushed while open.
                tracked.SyncedAt = null;

                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            CloseError = "The shift could not be closed: " + ex.Message;
            // Clearing IsClosing re-enables the command through OnIsClosingChanged, so the cashier
            // can try to close again.
            IsClosing = false;
            return;
        }

        // Taken before EndSession, so the logout message carries the user who closed the shift.
        var closedUser = _context.ActiveUser;
        // Set on the shared context before the session ends, so the chosen handover user is still
        // available after this view model is left.
        _context.PendingHandoverUserId = HandOverToUser?.Id;
        _context.EndSession();
        _messenger.Send(new UserLoggedOutMessage(closedUser));

        // After close a session is always required — go straight to the lock screen.
        IsClosing = false;
        _navigation.ShowLockScreen();
    }
}
