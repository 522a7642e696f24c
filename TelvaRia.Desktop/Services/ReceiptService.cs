/*
 * Turns orders, cross-terminal receipts, sales orders and a synthetic sample into WPF
 * FlowDocuments sized for thermal paper, and sends them to a printer. Each public print method
 * first shapes a ReceiptData or SalesOrderSlipData record from the local database, a
 * server-returned RemoteReceipt or the terminal context, and adds this terminal's
 * LocalTerminalConfig display settings to it. When a receipt printer is saved, the document is
 * written silently on a dedicated STA thread, with a timeout. Otherwise the Windows print dialog
 * opens, and the document is built only after a printer is chosen. Static builders share cell,
 * divider and barcode helpers, and they scale fonts, padding and column widths down below a
 * narrow-page threshold.
 */
using System;
using System.Printing;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Tenant;
using TelvaRia.Core.Contracts.Sync;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sales;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Instance members read the terminal's configuration and context to assemble data. The static
/// members (printer enumeration, width lookup and the document builders with their helpers) depend
/// only on their arguments and constants, so they can be called without a service instance.
/// </summary>
public class ReceiptService
{
    // Default receipt width in WPF units (96 dpi), roughly the printable area of
    // an 80 mm thermal roll. Used whenever no specific paper width is configured.
    private const double ThermalPageWidth = 320;
    // Deliberately very long — receipts are variable length and should print as
    // one continuous page.
    private const double ThermalPageHeight = 3000;
    /// <summary>
    /// Applied on all four sides of the page. At the default 320 width it leaves a 292-unit content
    /// box, and the tables and dividers are sized to that box.
    /// </summary>
    private const double PagePaddingSize = 14;
    // Narrower than this and the fixed padding/table columns leave no room for
    // the text — switch to tighter metrics (see BuildDocument).
    private const double NarrowPageWidthThreshold = 260;

    /// <summary>
    /// How long a silent print may take before the caller stops waiting for it.
    /// A healthy thermal receipt finishes well within this.
    /// </summary>
    private static readonly TimeSpan SilentPrintTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Each option pairs a settings key with a label and a page width. The 57 mm and 58 mm rolls
    /// both map to a 48 mm printable area: 48 × 96 / 25.4 ≈ 181.4 units, which is below
    /// NarrowPageWidthThreshold, so they get the compact layout. The 72 mm area gives ≈ 272.1 and
    /// the 104 mm area gives ≈ 393.1; both use the normal layout. Keys are taken from
    /// AllowedPaperWidths by index, so the two lists must stay in step.
    /// </summary>
    public static readonly IReadOnlyList<PaperWidthOption> PaperWidthOptions =
    [
        new(TerminalSettings.AllowedPaperWidths[0], "Default (current)", ThermalPageWidth),
        new(TerminalSettings.AllowedPaperWidths[1], "57 mm roll",  MmToPx(48)),
        new(TerminalSettings.AllowedPaperWidths[2], "58 mm roll",  MmToPx(48)),
        new(TerminalSettings.AllowedPaperWidths[3], "76 mm roll",  MmToPx(72)),
        new(TerminalSettings.AllowedPaperWidths[4], "110 mm roll", MmToPx(104))
    ];

    // Printable-area widths (what the receipt content box is), converted from
    // millimetres. At 96 dpi 1 mm = 96/25.4 px.
    private static double MmToPx(double mm) => mm * 96 / 25.4;

    // The key strings are the exact TerminalSettings.AllowedPaperWidths values;
    // an unknown or missing key falls back to the default thermal width.
    public static double ResolvePageWidth(string? paperWidthKey) =>
        PaperWidthOptions.FirstOrDefault(o => o.Key == paperWidthKey)?.PixelWidth ?? ThermalPageWidth;

    /// <summary>
    /// Creates a short-lived LocalDbContext for each receipt load. No context is kept between
    /// prints.
    /// </summary>
    private readonly IDbContextFactory<LocalDbContext> _factory;
    /// <summary>
    /// Supplies the business unit, branch, terminal label, active user and shared ResolvedSettings
    /// that appear on receipts and slips.
    /// </summary>
    private readonly TerminalContextService _context;
    /// <summary>
    /// Holds the per-terminal print settings: the saved printer name, the paper width key, and the
    /// display options (header note, line style, barcode, cashier name, tax breakdown, footer
    /// override).
    /// </summary>
    private readonly LocalTerminalConfig _terminalConfig;
    private readonly ILogger<ReceiptService> _logger;

    public ReceiptService(IDbContextFactory<LocalDbContext> factory, TerminalContextService context, LocalTerminalConfig terminalConfig, ILogger<ReceiptService> logger)
    {
        _factory = factory;
        _context = context;
        _terminalConfig = terminalConfig;
        _logger = logger;
    }

    /// <summary>
    /// Lists both locally installed queues and connections to shared printers. Their full names are
    /// de-duplicated case-insensitively and then sorted case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> GetInstalledPrinterNames()
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
            var names = new List<string>();
            foreach (var q in queues)
            {
                // Only the name is kept, so each queue is disposed as soon as it has been read.
                names.Add(q.FullName);
                q.Dispose();
            }
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            // Any exception while enumerating queues becomes an empty list instead of propagating.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns the full name of Windows' default print queue, or null when none can be obtained.
    /// </summary>
    public static string? GetDefaultPrinterName()
    {
        try
        {
            using var queue = LocalPrintServer.GetDefaultPrintQueue();
            return queue.FullName;
        }
        catch
        {
            return null; // no printer installed at all, or the print service is unavailable
        }
    }

    /// <summary>
    /// Prints the receipt for an order. When this terminal has a receipt printer
    /// configured this goes silently straight to that printer (PrintSilentAsync);
    /// otherwise it opens Windows' standard print dialog so the attendant can pick
    /// the printer.
    /// </summary>
    public Task<PrintAttempt> PrintReceiptAsync(Guid orderId, Window? owner)
    {
        // A blank or whitespace-only printer name counts as no printer configured, and the dialog
        // is used instead.
        if (!string.IsNullOrWhiteSpace(_terminalConfig.ReceiptPrinterName))
            return PrintSilentAsync(orderId);

        return PrintWithDialogAsync(orderId, owner);
    }

    /// <summary>
    /// Prints silently to the printer configured in this terminal's Settings
    /// (LocalTerminalConfig.ReceiptPrinterName) at the configured paper width —
    /// no dialog, nothing for the attendant to click through.
    /// </summary>
    public async Task<PrintAttempt> PrintSilentAsync(Guid orderId)
    {
        ReceiptData data;
        try
        {
            // The data is loaded on the caller's context before any print thread starts.
            // FirstAsync inside LoadReceiptDataAsync throws for an unknown order id, and that
            // exception lands in the catch below.
            data = await LoadReceiptDataAsync(orderId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load receipt data for order {OrderId}.", orderId);
            // Load failures are returned as a failed attempt with a message meant for the
            // attendant, not thrown.
            return new PrintAttempt(false, "The receipt could not be loaded.");
        }

        // An unknown or missing width key falls back to 320 units. The height is the long
        // ThermalPageHeight, so the receipt lays out as one continuous page.
        var pageWidth = ResolvePageWidth(_terminalConfig.ReceiptPaperWidth);
        // The document is passed as a factory rather than built here, because WPF document objects
        // belong to the thread that creates them. PrintDocumentSilentAsync calls the factory on
        // its own STA thread.
        return await PrintDocumentSilentAsync(
            () => BuildDocument(data, pageWidth, ThermalPageHeight),
            _terminalConfig.ReceiptPrinterName,
            $"order {orderId}");
    }

    /// <summary>
    /// Reprints a receipt pulled from the branch's shared database — the
    /// cross-terminal reprint path, where the order was rung up at a different
    /// terminal than this one — silently to this terminal's configured receipt
    /// printer (else the standard Windows print dialog, same fallback
    /// PrintReceiptAsync uses).
    /// </summary>
    public Task<PrintAttempt> PrintRemoteReceiptAsync(RemoteReceipt receipt, Window? owner)
    {
        // The remote receipt is shaped into ReceiptData before a path is chosen, so the dialog and
        // the silent print render identical content.
        var data = BuildRemoteReceiptData(receipt);
        // Unlike PrintReceiptAsync, this dialog fallback receives data that is already built, so a
        // cross-terminal reprint reads nothing from the local database.
        if (string.IsNullOrWhiteSpace(_terminalConfig.ReceiptPrinterName))
            return PrintWithDialogAsync(data, owner);

        var pageWidth = ResolvePageWidth(_terminalConfig.ReceiptPaperWidth);
        return PrintDocumentSilentAsync(() => BuildDocument(data, pageWidth, ThermalPageHeight),
            _terminalConfig.ReceiptPrinterName, $"receipt {receipt.ReceiptNumber} from {receipt.BranchName}");
    }

    /// <summary>Shapes a server-returned RemoteReceipt into the same ReceiptData BuildDocument already consumes.</summary>
    internal ReceiptData BuildRemoteReceiptData(RemoteReceipt receipt)
    {
        // Only the order fields the receipt layout reads are copied; the rest keep LocalOrder's
        // defaults. The object is not saved here and only feeds BuildDocument.
        var order = new LocalOrder
        {
            Id = receipt.OrderId,
            ReceiptNumber = receipt.ReceiptNumber,
            TransactionDate = receipt.TransactionDate,
            SubtotalAmount = receipt.SubtotalAmount,
            VatAmount = receipt.VatAmount,
            DiscountAmount = receipt.DiscountAmount,
            ChargesAmount = receipt.ChargesAmount,
            GrandTotal = receipt.GrandTotal,
            ModeOfPayment = receipt.ModeOfPayment,
            CustomerName = receipt.CustomerName,
            CustomerPhone = receipt.CustomerPhone,
            MobileMoneyReference = receipt.MobileMoneyReference,
            MobileMoneyPhone = receipt.MobileMoneyPhone,
            IsVoided = receipt.IsVoided,
            BranchId = receipt.BranchId,
        };

        var items = new List<LocalOrderItem>();
        var productNames = new Dictionary<Guid, string>();
        // Remote lines carry a product name, but BuildDocument looks names up by ProductId. Each
        // line therefore gets a fresh Guid as a throwaway key, so every line keeps its own name
        // even when two lines are the same product. Three lines always give three dictionary
        // entries.
        foreach (var line in receipt.Lines)
        {
            var productId = Guid.NewGuid();
            productNames[productId] = line.ProductName;
            items.Add(new LocalOrderItem
            {
                OrderId = order.Id,
                ProductId = productId,
                QuantitySold = line.Quantity,
                SalePricePerUnit = line.SalePricePerUnit,
                ListPricePerUnit = line.ListPricePerUnit,
                VatRate = line.VatRate,
                ItemLineTotal = line.LineTotal,
            });
        }

        // Charges keep their labels, amounts and order. AddTotalsSection prints one row per
        // charge.
        var charges = receipt.Charges.Select(c => new OrderCharge
        {
            OrderId = order.Id,
            Label = c.Label,
            Amount = c.Amount,
        }).ToList();

        // A blank location gives just the branch name, with no separator. The local load path
        // always joins name and location.
        var branchLine = string.IsNullOrWhiteSpace(receipt.BranchLocation)
            ? receipt.BranchName
            : $"{receipt.BranchName} · {receipt.BranchLocation}";

        // The cashier, business unit, branch and terminal describe where the sale happened. The
        // header note, line style and three display options come from this terminal, so a reprint
        // looks like this terminal's own receipts.
        return new ReceiptData(
            order, items, charges, productNames,
            receipt.CashierName, receipt.BusinessUnitName, branchLine, receipt.TerminalLabel,
            // This terminal's footer override wins here too, as on its own receipts.
            !string.IsNullOrWhiteSpace(_terminalConfig.ReceiptFooterTextOverride)
                ? _terminalConfig.ReceiptFooterTextOverride
                : _context.ResolvedSettings.ReceiptFooterText,
            _terminalConfig.ReceiptHeaderNote,
            _terminalConfig.ReceiptLineStyle,
            _terminalConfig.ShowReceiptBarcode,
            _terminalConfig.ShowCashierName,
            _terminalConfig.ShowTaxBreakdown);
    }

    /// <summary>
    /// Prints a sample receipt straight to the given printer at the given paper
    /// width, using the exact same PrintDocumentSilentAsync path real receipts use.
    /// The sample is built synthetically — never loaded from the database.
    /// </summary>
    public Task<PrintAttempt> PrintTestPageAsync(string? paperWidthKey, string? printerName)
    {
        // The width is resolved from the key being tested, not from the saved setting, so a paper
        // size can be tried before it is stored. A null or blank printer name sends the page to
        // Windows' default printer.
        var pageWidth = ResolvePageWidth(paperWidthKey);
        var data = BuildSampleReceiptData();
        return PrintDocumentSilentAsync(() => BuildDocument(data, pageWidth, ThermalPageHeight), printerName, "printer settings test page");
    }

    /// <summary>
    /// Shared silent-print core used by the real receipt, the remote reprint, the
    /// sales order slip and the Settings page test print — opens the print queue
    /// and writes the document to it through an XPS document writer on a
    /// dedicated STA thread, without blocking the caller beyond SilentPrintTimeout.
    /// </summary>
    private async Task<PrintAttempt> PrintDocumentSilentAsync(Func<FlowDocument> buildDoc, string? printerName, string logLabel)
    {
        // The print thread completes this with TrySet* calls. If a result arrives after the
        // timeout has already been reported, it is dropped instead of throwing.
        var tcs = new TaskCompletionSource<PrintAttempt>();
        // A dedicated thread is used because building a WPF document and writing XPS need an STA
        // thread. A blocked spooler call then holds up only this thread and never the UI thread.
        var thread = new System.Threading.Thread(() =>
        {
            // These are declared outside the inner try so the finally block can dispose whichever
            // of them was opened.
            LocalPrintServer? localServer = null;
            PrintQueue? queue = null;
            try
            {
                try
                {
                    // A blank name uses Windows' default queue. Any other name is looked up on the
                    // local print server.
                    if (string.IsNullOrWhiteSpace(printerName))
                    {
                        // No saved printer chosen — fall back to whatever Windows
                        // has set as its own default printer rather than failing.
                        queue = LocalPrintServer.GetDefaultPrintQueue();
                    }
                    else
                    {
                        localServer = new LocalPrintServer();
                        queue = localServer.GetPrintQueue(printerName);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure opening the queue is reported as a "not found" attempt. The
                    // thread then returns without building the document, and the finally block
                    // still runs.
                    _logger.LogWarning(ex, "Receipt printer {Printer} could not be opened for {Label}.", printerName, logLabel);
                    tcs.TrySetResult(new PrintAttempt(false, $"Printer \"{printerName}\" was not found. Check that it is connected and switched on, or pick another printer."));
                    return;
                }

                // The document is built here, on the STA thread, only once a queue is known. A
                // FlowDocument is printed through its DocumentPaginator.
                var paginator = ((IDocumentPaginatorSource)buildDoc()).DocumentPaginator;
                // Write blocks this thread until the driver accepts the job. If the printer waits
                // on user interaction, the wait lasts as long as that interaction does, and the
                // timeout below covers this.
                PrintQueue.CreateXpsDocumentWriter(queue).Write(paginator);
                tcs.TrySetResult(new PrintAttempt(true, null));
            }
            catch (Exception ex)
            {
                // Errors from building or writing are stored on the task, and they become a
                // PrintAttempt after the await below.
                tcs.TrySetException(ex);
            }
            finally
            {
                queue?.Dispose();
                localServer?.Dispose();
            }
        });
        // WPF objects require an STA apartment. IsBackground lets the process exit even if a job
        // is still hung on this thread.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        // The caller waits at most SilentPrintTimeout. On timeout the print thread keeps running,
        // and its later result is discarded by TrySetResult.
        var timeout = Task.Delay(SilentPrintTimeout);
        var firstToFinish = await Task.WhenAny(tcs.Task, timeout);
        if (firstToFinish != tcs.Task)
        {
            _logger.LogWarning("Silent print for {Label} did not complete within {Timeout} — printer {Printer} likely requires interaction (e.g. a \"Save As\" prompt from a virtual PDF printer). Continuing without blocking the caller.",
                logLabel, SilentPrintTimeout, printerName ?? "(Windows default)");
            return new PrintAttempt(false, "The printer didn't finish the job. If it is a \"Print to PDF\"-style printer it is waiting on a Save As dialog — choose a real receipt printer above.");
        }

        try
        {
            // Awaiting the finished task rethrows any exception the print thread stored. The catch
            // turns it into a failed attempt that carries the exception message.
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Silent print failed for {Label}.", logLabel);
            return new PrintAttempt(false, "Printing failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the standard Windows print dialog (PrintDialog.PrintDocument) and
    /// prints the receipt for an order to whichever printer the attendant picks.
    /// </summary>
    public async Task<PrintAttempt> PrintWithDialogAsync(Guid orderId, Window? owner)
    {
        // Unlike PrintSilentAsync, this overload does not catch load failures, so an unknown order
        // id surfaces as an exception from this method.
        var data = await LoadReceiptDataAsync(orderId);
        return await PrintWithDialogAsync(data, owner);
    }

    /// <summary>
    /// Same dialog-based printing, but for a receipt already shaped — e.g. pulled
    /// from the branch's shared database and built via BuildRemoteReceiptData.
    /// Without an explicit paper width the document takes the printable area the
    /// chosen printer reports.
    /// </summary>
    public Task<PrintAttempt> PrintWithDialogAsync(ReceiptData data, Window? owner)
        => PrintWithDialogAsync(dialog =>
        {
            var width = _terminalConfig.ReceiptPaperWidth;
            // A blank width or the literal "Default" takes the printable width the chosen printer
            // reports, and any other key goes through ResolvePageWidth. The height is always the
            // printer's printable height, so a long receipt can paginate across pages here, unlike
            // the single 3000-unit page of the silent path.
            var pageWidth = string.IsNullOrWhiteSpace(width) || width == "Default"
                ? dialog.PrintableAreaWidth
                : ResolvePageWidth(width);
            return BuildDocument(data, pageWidth, dialog.PrintableAreaHeight);
        }, owner);

    /// <summary>
    /// Runs entirely on the calling thread, which must be able to show a modal dialog. Both
    /// returned tasks are already complete.
    /// </summary>
    private Task<PrintAttempt> PrintWithDialogAsync(Func<PrintDialog, FlowDocument> buildDoc, Window? owner)
    {
        var dialog = new PrintDialog();

        // If there's a saved receipt printer, preselect it in the dialog.
        if (!string.IsNullOrWhiteSpace(_terminalConfig.ReceiptPrinterName))
        {
            // Preselection is best-effort. If the saved name cannot be resolved, the failure is
            // logged and the dialog opens on its own default choice.
            try
            {
                using var server = new LocalPrintServer();
                dialog.PrintQueue = server.GetPrintQueue(_terminalConfig.ReceiptPrinterName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not preselect receipt printer {Printer} in the print dialog.", _terminalConfig.ReceiptPrinterName);
            }
        }

        // ShowDialog returns a nullable bool. Only an explicit true proceeds, so closing the
        // dialog counts as a cancel.
        var accepted = dialog.ShowDialog();
        // Gives focus back to the owner window once the modal dialog closes. A null owner skips
        // this step.
        owner?.Activate();
        // A cancel gives a failed attempt with no reason. Every failure from the silent path
        // carries a message instead.
        if (accepted != true) return Task.FromResult(new PrintAttempt(false, null));

        // Build the document only now that the attendant has chosen a printer —
        // it must settle against accurate paper dimensions.
        var doc = buildDoc(dialog);
        // The spooler job title is always "Receipt", also for sales order slips printed through
        // this method.
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Receipt");
        return Task.FromResult(new PrintAttempt(true, null));
    }

    private async Task<ReceiptData> LoadReceiptDataAsync(Guid orderId)
    {
        // One context per call, disposed asynchronously when the method returns. Every query is
        // no-tracking because the data is only read.
        await using var db = await _factory.CreateDbContextAsync();

        // FirstAsync throws when no order has this id, so callers get an exception rather than an
        // empty receipt.
        var order = await db.Orders.AsNoTracking().FirstAsync(o => o.Id == orderId);
        var items = await db.OrderItems.AsNoTracking().Where(i => i.OrderId == orderId).ToListAsync();
        var charges = await db.OrderCharges.AsNoTracking().Where(c => c.OrderId == orderId).ToListAsync();

        // Names for all item ProductIds are fetched in a single query. A product missing from the
        // local table prints later as "Unknown item".
        var productIds = items.Select(i => i.ProductId).ToList();
        var productNames = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        // If the cashier is not in the local Users table, the name is null and the "Served by"
        // line is omitted.
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == order.CashierId);
        // Prefer this terminal's own override of the receipt footer text over the
        // shared setting that ResolvedSettings.ReceiptFooterText comes from.
        var receiptFooterText = !string.IsNullOrWhiteSpace(_terminalConfig.ReceiptFooterTextOverride)
            ? _terminalConfig.ReceiptFooterTextOverride
            : _context.ResolvedSettings.ReceiptFooterText;

        // The business unit, branch and terminal come from this terminal's context, not from the
        // order's BranchId. The branch line joins name and location even when the location is
        // blank.
        return new ReceiptData(
            order,
            items,
            charges,
            productNames,
            user?.FullName,
            _context.BusinessUnit?.Name,
            _context.Branch is { } branch ? $"{branch.Name} · {branch.Location}" : null,
            _context.Terminal?.Label,
            receiptFooterText,
            _terminalConfig.ReceiptHeaderNote,
            _terminalConfig.ReceiptLineStyle,
            _terminalConfig.ShowReceiptBarcode,
            _terminalConfig.ShowCashierName,
            _terminalConfig.ShowTaxBreakdown);
    }

    /// <summary>
    /// A representative, intentionally incomplete sale shown by "Print test page".
    /// It exercises the receipt sections without creating a persisted order.
    /// </summary>
    internal ReceiptData BuildSampleReceiptData()
    {
        // Fresh ids link the two sample items to their display names. Nothing here touches the
        // database.
        var product1 = Guid.NewGuid();
        var product2 = Guid.NewGuid();

        // The totals agree with the items: 7000 + 8500 = 15500 subtotal, and 15500 − 500 discount
        // + 2790 VAT + 2000 delivery = 19790 grand total. The positive discount makes the Discount
        // row appear. The first item's list price of 4000, above its sale price of 3500, adds the
        // "was" note to that line.
        var order = new LocalOrder
        {
            ReceiptNumber = "KGS142",
            TransactionDate = DateTime.UtcNow,
            SubtotalAmount = 15500m,
            VatAmount = 2790m,
            DiscountAmount = 500m,
            ChargesAmount = 2000m,
            GrandTotal = 19790m,
            ModeOfPayment = PaymentMode.Cash,
            CustomerName = "Sample Customer",
            CustomerPhone = "771234567",
        };

        var items = new List<LocalOrderItem>
        {
            new()
            {
                ProductId = product1,
                QuantitySold = 2m,
                SalePricePerUnit = 3500m,
                ListPricePerUnit = 4000m,
                ItemLineTotal = 7000m,
            },
            new()
            {
                ProductId = product2,
                QuantitySold = 1m,
                SalePricePerUnit = 8500m,
                ListPricePerUnit = 8500m,
                ItemLineTotal = 8500m,
            },
        };

        var charges = new List<OrderCharge>
        {
            new() { Label = "Delivery", Amount = 2000m },
        };

        var productNames = new Dictionary<Guid, string>
        {
            [product1] = "Sample Product (Test Print)",
            [product2] = "Second Test Item",
        };

        // This terminal's footer override if one is set, otherwise a notice that
        // makes it obvious this is NOT a real receipt.
        var footer = !string.IsNullOrWhiteSpace(_terminalConfig.ReceiptFooterTextOverride)
            ? _terminalConfig.ReceiptFooterTextOverride
            : "This is a test print — not a real sale.";

        // Placeholders fill in when the context has no active user, business unit or branch, so
        // the sample still shows those lines. The terminal label has no placeholder and is omitted
        // when absent.
        return new ReceiptData(
            order,
            items,
            charges,
            productNames,
            _context.ActiveUser?.FullName ?? "Test Cashier",
            _context.BusinessUnit?.Name ?? "Sample Business",
            _context.Branch is { } branch ? $"{branch.Name} · {branch.Location}" : "Sample Branch",
            _context.Terminal?.Label,
            footer,
            _terminalConfig.ReceiptHeaderNote,
            _terminalConfig.ReceiptLineStyle,
            _terminalConfig.ShowReceiptBarcode,
            _terminalConfig.ShowCashierName,
            _terminalConfig.ShowTaxBreakdown);
    }

    /// <summary>Builds the receipt document at a caller-supplied page size.</summary>
    public static FlowDocument BuildDocument(ReceiptData data, double pageWidth, double pageHeight)
    {
        var order = data.Order;
        // isNarrow selects the compact metrics: below 260 units, padding drops from 14 to 8 and
        // the base font from 12 to 10.5. For the 57/58 mm width of ≈ 181.4 units this gives a
        // content width of 181.4 − 16 = 165.4.
        var isNarrow = pageWidth < NarrowPageWidthThreshold;
        var padding = isNarrow ? 8.0 : PagePaddingSize;
        var contentWidth = pageWidth - 2 * padding;
        var baseSize = isNarrow ? 10.5 : 12.0;
        // PageHeight decides pagination. The silent path passes 3000 so the receipt stays on one
        // page, and the dialog path passes the printer's printable height.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = baseSize,
            PagePadding = new Thickness(padding),
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            // Paginate into exactly one column as wide as the page itself —
            // without this WPF lays the flow document out in two side-by-side
            // columns.
            ColumnWidth = pageWidth,
        };

        // Adds a left-aligned paragraph at the base size unless another size is given. It uses the
        // doc and baseSize of this method.
        void AddLine(string text, bool bold = false, double? size = null)
        {
            doc.Blocks.Add(new Paragraph(new Run(text))
            {
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontSize = size ?? baseSize,
                Margin = new Thickness(0, 2, 0, 2),
            });
        }

        // The business name falls back to an empty string, so the title paragraph is always added
        // even when it is blank. The optional header lines below are skipped when blank.
        AddCentered(doc, data.BusinessUnitName ?? string.Empty, bold: true, size: isNarrow ? 15 : 18);
        if (!string.IsNullOrWhiteSpace(data.BranchLine))
            AddCentered(doc, data.BranchLine, size: baseSize);
        if (!string.IsNullOrWhiteSpace(data.TerminalLabel))
            AddCentered(doc, data.TerminalLabel, size: isNarrow ? 9.5 : 11);
        if (!string.IsNullOrWhiteSpace(data.ReceiptHeaderNote))
            AddCentered(doc, data.ReceiptHeaderNote, size: isNarrow ? 9.5 : 11);

        AddDivider(doc, contentWidth, data.LineStyle);
        AddCentered(doc, "SALES RECEIPT", bold: true, size: isNarrow ? 12 : 14);
        AddCentered(doc, "Amounts in UGX", size: isNarrow ? 9 : 10);
        AddDivider(doc, contentWidth, data.LineStyle);

        AddLine($"Receipt #: {order.ReceiptNumber}", bold: true);
        // Converted to local time for display. DateTime.ToLocalTime treats a value whose Kind is
        // Unspecified as UTC.
        AddLine($"Date: {order.TransactionDate.ToLocalTime():dd MMM yyyy, HH:mm}");
        // The cashier line needs both the terminal option and a known name.
        if (data.ShowCashierName && !string.IsNullOrWhiteSpace(data.CashierFullName))
            AddLine($"Served by: {data.CashierFullName}");
        if (!string.IsNullOrWhiteSpace(order.CustomerName))
            AddLine($"Customer: {order.CustomerName}");
        if (!string.IsNullOrWhiteSpace(order.CustomerPhone))
            AddLine($"Mobile: {UgandaPhoneNumber.FormatLocal(order.CustomerPhone)}");

        AddDivider(doc, contentWidth, data.LineStyle);

        AddItemsTable(doc, data, contentWidth, isNarrow);

        AddDivider(doc, contentWidth, data.LineStyle);

        // The tax-breakdown option affects only the totals block. The items table always shows
        // Qty, Rate and Amt.
        AddTotalsSection(doc, order, data.Charges, contentWidth, isNarrow, data.ShowTaxBreakdown, data.LineStyle);

        AddDivider(doc, contentWidth, data.LineStyle);

        AddLine($"Paid via: {PaymentModeDisplay(order.ModeOfPayment)}");
        if (!string.IsNullOrWhiteSpace(order.MobileMoneyPhone))
            AddLine($"Paid from: {UgandaPhoneNumber.FormatLocal(order.MobileMoneyPhone)}");
        if (!string.IsNullOrWhiteSpace(order.MobileMoneyReference))
            AddLine($"Reference: {order.MobileMoneyReference}");
        // An order with a shopper adds a credit block. Example: GrandTotal 19790 with
        // AmountPaidNow 5000 prints a credit balance of 14790. When nothing was paid now, the
        // amount line reads "UGX 0" and no tender mode is shown.
        if (order.ShopperId.HasValue)
        {
            var balance = order.GrandTotal - order.AmountPaidNow;
            AddLine($"Total Bill: UGX {order.GrandTotal:N0}", bold: true);
            // The tender used for the part-payment is appended only when SplitTenderMode has a
            // value.
            AddLine(order.AmountPaidNow > 0
                ? $"Amount Paid: UGX {order.AmountPaidNow:N0}" + (order.SplitTenderMode is { } mode ? $" ({PaymentModeDisplay(mode)})" : "")
                : "Amount Paid: UGX 0");
            AddLine($"Balance Placed on Credit: UGX {balance:N0}", bold: true);
        }

        AddDivider(doc, contentWidth, data.LineStyle);

        // A blank configured footer falls back to a fixed thank-you line.
        AddCentered(doc, string.IsNullOrWhiteSpace(data.ReceiptFooterText) ? "Thank you for your business!" : data.ReceiptFooterText, bold: true, size: baseSize);

        // The barcode encodes the receipt number and depends only on the terminal's
        // ShowReceiptBarcode option.
        if (data.ShowBarcode)
            AddBarcode(doc, order.ReceiptNumber, contentWidth, isNarrow);

        return doc;
    }

    /// <summary>
    /// Used for titles, headers and footers. The default size of 12 is never used, because every
    /// call in this class passes an explicit size.
    /// </summary>
    private static void AddCentered(FlowDocument doc, string text, bool bold = false, double size = 12)
    {
        doc.Blocks.Add(new Paragraph(new Run(text))
        {
            TextAlignment = TextAlignment.Center,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FontSize = size,
            Margin = new Thickness(0, 1, 0, 1),
        });
    }

    // The solid style uses no dash array at all, which draws an unbroken line.
    private static BlockUIContainer CreateDividerLine(double contentWidth, string lineStyle)
    {
        // "Dotted" gives 1.5-on/2.5-off dashes. Any other value, including "Dashed" or an
        // unrecognised style, gives 4-on/3-off. WPF measures dash lengths in multiples of
        // StrokeThickness, which is 1 here.
        DoubleCollection? dash = lineStyle switch
        {
            "Solid" => null,
            "Dotted" => [1.5, 2.5],
            _ => new DoubleCollection { 4, 3 },
        };

        // The line spans the full content width. SnapsToDevicePixels keeps the 1-unit stroke
        // aligned to device pixels on the printout.
        var line = new Line
        {
            X1 = 0,
            Y1 = 0,
            X2 = contentWidth,
            Y2 = 0,
            Stroke = Brushes.Black,
            StrokeThickness = 1,
            StrokeDashArray = dash,
            SnapsToDevicePixels = true,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Wrapped in a BlockUIContainer so the shape can sit in the document flow or inside a
        // table cell.
        return new BlockUIContainer(line);
    }

    private static void AddDivider(FlowDocument doc, double contentWidth, string lineStyle = "Dashed")
    {
        var border = CreateDividerLine(contentWidth, lineStyle);
        // The margin is set on the container, which gives every standalone divider 4 units of
        // space above and below.
        border.Margin = new Thickness(0, 4, 0, 4);
        doc.Blocks.Add(border);
    }

    // Item/Qty/Rate/Amount headers, a divider under them, then one row per
    // product sold.
    private static void AddItemsTable(FlowDocument doc, ReceiptData data, double contentWidth, bool isNarrow)
    {
        // The numeric columns have fixed widths, and the item column takes the remainder. Default:
        // 292 − 28 − 54 − 64 = 146 for names. Narrow at 57/58 mm: 165.4 − 22 − 42 − 46 = 55.4. The
        // 60 or 40 minimum applies only when the remainder would be smaller, and the table then
        // grows wider than the content box.
        const double defaultWidthQty = 28, defaultWidthRate = 54, defaultWidthAmt = 64;
        const double narrowWidthQty = 22, narrowWidthRate = 42, narrowWidthAmt = 46;
        var minItemColumn = isNarrow ? 40.0 : 60.0;
        var (widthQty, widthRate, widthAmt) = isNarrow
            ? (narrowWidthQty, narrowWidthRate, narrowWidthAmt)
            : (defaultWidthQty, defaultWidthRate, defaultWidthAmt);
        var widthItem = Math.Max(contentWidth - widthQty - widthRate - widthAmt, minItemColumn);
        var itemText = isNarrow ? 9.5 : 12.0;

        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 2, 0, 2),
        };
        table.Columns.Add(new TableColumn { Width = new GridLength(widthItem) });
        table.Columns.Add(new TableColumn { Width = new GridLength(widthQty) });
        table.Columns.Add(new TableColumn { Width = new GridLength(widthRate) });
        table.Columns.Add(new TableColumn { Width = new GridLength(widthAmt) });

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        headerRow.Cells.Add(Cell("Item", bold: true, size: itemText));
        headerRow.Cells.Add(Cell("Qty", align: TextAlignment.Right, bold: true, size: itemText));
        headerRow.Cells.Add(Cell("Rate", align: TextAlignment.Right, bold: true, size: itemText));
        headerRow.Cells.Add(Cell("Amt", align: TextAlignment.Right, bold: true, size: itemText));
        headerGroup.Rows.Add(headerRow);

        // A divider row spanning all four columns separates the headers from the item rows.
        var dividerRow = new TableRow();
        var dividerCell = new TableCell(CreateDividerLine(contentWidth, data.LineStyle))
        {
            ColumnSpan = 4,
            Padding = new Thickness(0, 2, 0, 2),
        };
        dividerRow.Cells.Add(dividerCell);
        headerGroup.Rows.Add(dividerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        foreach (var item in data.Items)
        {
            // A product missing from the name map prints as "Unknown item". When the list price
            // exceeds the sale price, the list price is appended with group separators, e.g. list
            // 4000 and sale 3500 adds "(was 4,000)" in an English culture.
            var name = data.ProductNames.TryGetValue(item.ProductId, out var n) ? n : "Unknown item";
            if (item.ListPricePerUnit > item.SalePricePerUnit)
                name += $" (was {item.ListPricePerUnit:N0})";

            var row = new TableRow();
            row.Cells.Add(Cell(name, size: itemText));
            // N0 shows no decimal places, so a fractional quantity prints rounded to a whole
            // number.
            row.Cells.Add(Cell($"{item.QuantitySold:N0}", align: TextAlignment.Right, size: itemText));
            row.Cells.Add(Cell($"{item.SalePricePerUnit:N0}", align: TextAlignment.Right, size: itemText));
            row.Cells.Add(Cell($"{item.ItemLineTotal:N0}", align: TextAlignment.Right, size: itemText));
            bodyGroup.Rows.Add(row);
        }

        table.RowGroups.Add(bodyGroup);
        doc.Blocks.Add(table);
    }

    private static void AddTotalsSection(FlowDocument doc, LocalOrder order, IReadOnlyList<OrderCharge> charges, double contentWidth, bool isNarrow, bool showTaxBreakdown, string lineStyle)
    {
        // The amount column has a fixed width and the labels take the rest. In the narrow layout
        // at 57/58 mm: 165.4 − 70 = 95.4 units for labels.
        const double defaultAmountWidth = 90, narrowAmountWidth = 70;
        const double minLabelWidth = 60, minLabelWidthNarrow = 50;
        var amountWidth = isNarrow ? narrowAmountWidth : defaultAmountWidth;
        var labelWidth = Math.Max(contentWidth - amountWidth, isNarrow ? minLabelWidthNarrow : minLabelWidth);
        // The grand total is set larger than the other rows: 15 against 12 normally, 12.5 against
        // 10 when narrow.
        var totalText = isNarrow ? 12.5 : 15.0;
        var otherText = isNarrow ? 10.0 : 12.0;

        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 2, 0, 2),
        };
        // The labels take what the fixed amount column leaves. Example: 292 - 90 = 202 px for the
        // labels at the default width.
        table.Columns.Add(new TableColumn { Width = new GridLength(labelWidth) });
        table.Columns.Add(new TableColumn { Width = new GridLength(amountWidth) });
        var group = new TableRowGroup();

        void AddRow(string label, string value, bool bold = false, double size = 12)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(label, bold: bold, size: size));
            row.Cells.Add(Cell(value, align: TextAlignment.Right, bold: bold, size: size));
            group.Rows.Add(row);
        }

        AddRow("Subtotal", $"{order.SubtotalAmount:N0}", size: otherText);
        // Discount and VAT rows appear only for positive amounts, and VAT also needs the
        // tax-breakdown option. The grand total is printed either way.
        if (order.DiscountAmount > 0)
            AddRow("Discount", $"-{order.DiscountAmount:N0}", size: otherText);
        if (showTaxBreakdown && order.VatAmount > 0)
            AddRow("VAT", $"{order.VatAmount:N0}", size: otherText);

        // Each charge gets its own row. The order's aggregate ChargesAmount is not printed.
        foreach (var charge in charges)
            AddRow(charge.Label, $"{charge.Amount:N0}", size: otherText);

        // A two-column divider row sets the grand total apart from the rows above it.
        var dividerRow = new TableRow();
        var dividerCell = new TableCell(CreateDividerLine(contentWidth, lineStyle))
        {
            ColumnSpan = 2,
            Padding = new Thickness(0, 2, 0, 2),
        };
        dividerRow.Cells.Add(dividerCell);
        group.Rows.Add(dividerRow);

        AddRow("GRAND TOTAL", $"{order.GrandTotal:N0}", bold: true, size: totalText);

        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// A zero paragraph margin, with 1-unit horizontal and 2-unit vertical cell padding, keeps rows
    /// tight on narrow paper.
    /// </summary>
    private static TableCell Cell(string text, TextAlignment align = TextAlignment.Left, bool bold = false, double size = 12)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            TextAlignment = align,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FontSize = size,
            Margin = new Thickness(0),
        };
        return new TableCell(paragraph) { Padding = new Thickness(1, 2, 1, 2) };
    }

    // Draws a Code 39 barcode (Code39.cs) scaled to fill the content width with a
    // ten-module quiet zone on each side — wide-to-narrow ratio 3 first, 2 only if
    // the wider form would make a module thinner than about one pixel. If neither
    // fits, the barcode is skipped; the value itself is always printed as text below.
    private static void AddBarcode(FlowDocument doc, string value, double contentWidth, bool isNarrow)
    {
        // These stay null and zero when Code39 cannot encode the value, and then no bars are
        // drawn.
        IReadOnlyList<Code39.Run>? runs = null;
        double usedModuleWidth = 0;
        if (Code39.CanEncode(value))
        {
            // Ratio 3 is tried first. If its modules would be narrower than 0.95 units, the loop
            // retries with ratio 2. The runs and width of the last attempt remain for the check
            // below.
            foreach (var ratio in new[] { 3, 2 })
            {
                var candidateRuns = Code39.Encode(value, ratio);
                // The 20 extra modules reserve the two 10-module quiet zones. Example: if the runs
                // sum to 180 modules, 200 modules share 292 units, so each module is 1.46 units
                // wide and ratio 3 is kept.
                var totalModules = candidateRuns.Sum(r => r.Modules) + 20;
                var moduleWidth = contentWidth / totalModules;
                runs = candidateRuns;
                usedModuleWidth = moduleWidth;
                if (moduleWidth >= 0.95)
                    break;
            }
        }

        // Passes only if the last attempt reached 0.95 units per module; otherwise no bars are
        // drawn.
        if (runs is not null && usedModuleWidth >= 0.95)
        {
            // Side margins of 10 modules each render the quiet zones as blank space around the
            // bars.
            var barcodePanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(10 * usedModuleWidth, 10, 10 * usedModuleWidth, 2) };
            foreach (var run in runs)
            {
                // Each run becomes one rectangle, its module count times the module width. Spaces
                // are transparent, so they come out as bare paper.
                barcodePanel.Children.Add(new Rectangle
                {
                    Width = run.Modules * usedModuleWidth,
                    Height = isNarrow ? 30 : 40,
                    Fill = run.IsBar ? Brushes.Black : Brushes.Transparent,
                });
            }
            doc.Blocks.Add(new BlockUIContainer(barcodePanel));
        }

        // The monospaced text line is added for every value, whether it could be encoded or not.
        doc.Blocks.Add(new Paragraph(new Run(value))
        {
            TextAlignment = TextAlignment.Center,
            FontFamily = new FontFamily("Consolas"),
            FontSize = isNarrow ? 9.5 : 11,
            Margin = new Thickness(0, 0, 0, 4),
        });
    }

    /// <summary>
    /// An unrecognised payment mode falls back to the enum member's name.
    /// </summary>
    private static string PaymentModeDisplay(PaymentMode mode) => mode switch
    {
        PaymentMode.Cash => "Cash",
        PaymentMode.MtnMomo => "MTN MoMo",
        PaymentMode.AirtelMoney => "Airtel Money",
        PaymentMode.Credit => "Credit",
        PaymentMode.Split => "Split payment",
        _ => mode.ToString(),
    };

    /// <summary>
    /// The defaults give the plain receipt look: dashed dividers, with barcode, cashier name and
    /// tax breakdown all shown, and no header note.
    /// </summary>
    public record ReceiptData(
        LocalOrder Order,
        List<LocalOrderItem> Items,
        List<OrderCharge> Charges,
        Dictionary<Guid, string> ProductNames,
        string? CashierFullName,
        string? BusinessUnitName,
        string? BranchLine,
        string? TerminalLabel,
        string? ReceiptFooterText,
        string? ReceiptHeaderNote = null,
        string LineStyle = "Dashed",
        bool ShowBarcode = true,
        bool ShowCashierName = true,
        bool ShowTaxBreakdown = true);

    /// <summary>
    /// Prints a sales order slip (a customer's committed basket — never a tax
    /// document) straight to the configured printer, or to the standard Windows
    /// print dialog when none is configured.
    /// </summary>
    public Task<PrintAttempt> PrintSalesOrderAsync(SalesOrder salesOrder, Window? owner)
    {
        // Slip data is captured once from the current context. The dialog branch builds the
        // document only after a printer is chosen, as receipt printing does.
        var data = BuildSalesOrderSlipData(salesOrder);
        if (string.IsNullOrWhiteSpace(_terminalConfig.ReceiptPrinterName))
        {
            var width = _terminalConfig.ReceiptPaperWidth;
            // A blank or "Default" width takes the printer's printable width, the same rule as
            // PrintWithDialogAsync(ReceiptData).
            return PrintWithDialogAsync(dialog => BuildSalesOrderDocument(data,
                string.IsNullOrWhiteSpace(width) || width == "Default" ? dialog.PrintableAreaWidth : ResolvePageWidth(width),
                dialog.PrintableAreaHeight), owner);
        }

        var pageWidth = ResolvePageWidth(_terminalConfig.ReceiptPaperWidth);
        // Silent slips use the configured width with the long ThermalPageHeight, so they too print
        // as one continuous page.
        return PrintDocumentSilentAsync(() => BuildSalesOrderDocument(data, pageWidth, ThermalPageHeight), _terminalConfig.ReceiptPrinterName, $"sales order {salesOrder.OrderCode}");
    }

    /// <summary>
    /// The clerk shown on the slip is the currently active user, not a name stored on the sales
    /// order. The header note, footer, cashier and tax-breakdown options are not carried over, so
    /// the slip ignores them.
    /// </summary>
    internal SalesOrderSlipData BuildSalesOrderSlipData(SalesOrder salesOrder) => new(
        salesOrder,
        _context.BusinessUnit?.Name,
        _context.Branch is { } branch ? $"{branch.Name} · {branch.Location}" : null,
        _context.Terminal?.Label,
        _context.ActiveUser?.FullName,
        _terminalConfig.ReceiptLineStyle,
        _terminalConfig.ShowReceiptBarcode);

    /// <summary>
    /// LineStyle and ShowBarcode default to a dashed, barcoded slip, matching ReceiptData's
    /// defaults.
    /// </summary>
    public record SalesOrderSlipData(
        SalesOrder Order,
        string? BusinessUnitName,
        string? BranchLine,
        string? TerminalLabel,
        string? ClerkName,
        string LineStyle = "Dashed",
        bool ShowBarcode = true);

    /// <summary>Shares ReceiptService's thermal-grade WPF layout primitives (Cell,
    /// AddDivider, CreateDividerLine, AddBarcode) without duplicating the receipt
    /// formatter itself — a sales order is the same "printed paper" class of
    /// document a receipt is, laid out the same way.</summary>
    public static FlowDocument BuildSalesOrderDocument(SalesOrderSlipData data, double pageWidth, double pageHeight)
    {
        var order = data.Order;
        // The narrow threshold, padding and base font follow the same rules as BuildDocument, so a
        // slip and a receipt at one width share their metrics.
        var isNarrow = pageWidth < NarrowPageWidthThreshold;
        var padding = isNarrow ? 8.0 : PagePaddingSize;
        var contentWidth = pageWidth - 2 * padding;
        var baseSize = isNarrow ? 10.5 : 12.0;
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = baseSize,
            PagePadding = new Thickness(padding),
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            // See BuildDocument's own page-width fix — paginate into exactly one
            // column to match the page's own width, otherwise the preview/print
            // output defaults to WPF's 2-column layout.
            ColumnWidth = pageWidth,
        };

        void AddLine(string text, bool bold = false, double? size = null)
        {
            doc.Blocks.Add(new Paragraph(new Run(text))
            {
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontSize = size ?? baseSize,
                Margin = new Thickness(0, 2, 0, 2),
            });
        }

        // Spelled out so a sales order can't be mistaken for a receipt at a glance.
        AddCentered(doc, "SALES ORDER - NOT A RECEIPT", bold: true, size: isNarrow ? 12.5 : 15);
        // The payment instruction and warning come before the business name, so they head the
        // slip.
        AddCentered(doc, "Please pay at the cashier", size: isNarrow ? 9.5 : 11);
        AddDivider(doc, contentWidth, data.LineStyle);
        AddCentered(doc, data.BusinessUnitName ?? string.Empty, bold: true, size: isNarrow ? 13 : 16);
        if (!string.IsNullOrWhiteSpace(data.BranchLine))
            AddCentered(doc, data.BranchLine!, size: baseSize);
        if (!string.IsNullOrWhiteSpace(data.TerminalLabel))
            AddCentered(doc, data.TerminalLabel!, size: isNarrow ? 9.5 : 11);

        AddDivider(doc, contentWidth, data.LineStyle);

        AddLine($"Order #: {order.OrderCode}", bold: true);
        // CreatedAt, and ExpiresAt further down, are converted to local time in the same way as
        // the receipt date.
        AddLine($"Raised: {order.CreatedAt.ToLocalTime():dd MMM yyyy, HH:mm}");
        if (!string.IsNullOrWhiteSpace(data.ClerkName))
            AddLine($"Served by: {data.ClerkName}");
        if (!string.IsNullOrWhiteSpace(order.CustomerName))
            AddLine($"Customer: {order.CustomerName}");
        if (!string.IsNullOrWhiteSpace(order.CustomerPhone))
            AddLine($"Mobile: {UgandaPhoneNumber.FormatLocal(order.CustomerPhone!)}");

        AddDivider(doc, contentWidth, data.LineStyle);
        AddSalesOrderItemsTable(doc, data, contentWidth, isNarrow);
        AddDivider(doc, contentWidth, data.LineStyle);
        AddSalesOrderTotals(doc, order, contentWidth, isNarrow);
        AddDivider(doc, contentWidth, data.LineStyle);

        AddCentered(doc, "NOT PROOF OF PAYMENT", bold: true, size: baseSize);
        // The expiry line states that goods are not held, which pairs with the
        // not-proof-of-payment notice above it.
        AddCentered(doc, $"Valid until {order.ExpiresAt.ToLocalTime():dd MMM yyyy, HH:mm}. Goods are not reserved.",
            size: isNarrow ? 9.0 : 10.0);

        // The barcode encodes the order code instead of a receipt number.
        if (data.ShowBarcode)
            AddBarcode(doc, order.OrderCode, contentWidth, isNarrow);

        return doc;
    }

    /// <summary>Item/Qty/Rate/Amt layout, same widths + divider the receipt's own items table uses — slimmed rate annotation ("was X") only, no payment/balance/split lines.</summary>
    private static void AddSalesOrderItemsTable(FlowDocument doc, SalesOrderSlipData data, double contentWidth, bool isNarrow)
    {
        // These widths repeat the receipt table's constants rather than sharing them, so changing
        // one table leaves the other unchanged.
        const double defaultWidthQty = 28, defaultWidthRate = 54, defaultWidthAmt = 64;
        const double narrowWidthQty = 22, narrowWidthRate = 42, narrowWidthAmt = 46;
        var minItemColumn = isNarrow ? 40.0 : 60.0;
        var (widthQty, widthRate, widthAmt) = isNarrow
            ? (narrowWidthQty, narrowWidthRate, narrowWidthAmt)
            : (defaultWidthQty, defaultWidthRate, defaultWidthAmt);
        var widthItem = Math.Max(contentWidth - widthQty - widthRate - widthAmt, minItemColumn);
        var itemText = isNarrow ? 9.5 : 12.0;

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 2) };
        table.Columns.Add(new TableColumn { Width = new GridLength(widthItem) });
        table.Columns.Add(new TableColumn { Width = new GridLength(widthQty) });
        table.Columns.Add(new TableColumn { Width = new GridLength(widthRate) });
        table.Columns.Add(new TableColumn { Width = new GridLength(widthAmt) });

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        headerRow.Cells.Add(Cell("Item", size: itemText, bold: true));
        headerRow.Cells.Add(Cell("Qty", align: TextAlignment.Right, size: itemText, bold: true));
        headerRow.Cells.Add(Cell("Rate", align: TextAlignment.Right, size: itemText, bold: true));
        headerRow.Cells.Add(Cell("Amt", align: TextAlignment.Right, size: itemText, bold: true));
        headerGroup.Rows.Add(headerRow);

        var dividerRow = new TableRow();
        dividerRow.Cells.Add(new TableCell(CreateDividerLine(contentWidth, data.LineStyle))
        { ColumnSpan = 4, Padding = new Thickness(0, 2, 0, 2) });
        headerGroup.Rows.Add(dividerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        // Names come straight from each sales order line, so there is no lookup and no "Unknown
        // item" fallback.
        foreach (var item in data.Order.Items)
        {
            var name = item.ProductName;
            if (item.ListPricePerUnit > item.SalePricePerUnit)
                name += $" (was {item.ListPricePerUnit:N0})";

            var row = new TableRow();
            row.Cells.Add(Cell(name, size: itemText));
            row.Cells.Add(Cell($"{item.Quantity:N0}", align: TextAlignment.Right, size: itemText));
            row.Cells.Add(Cell($"{item.SalePricePerUnit:N0}", align: TextAlignment.Right, size: itemText));
            row.Cells.Add(Cell($"{item.LineTotal:N0}", align: TextAlignment.Right, size: itemText));
            bodyGroup.Rows.Add(row);
        }

        table.RowGroups.Add(bodyGroup);
        doc.Blocks.Add(table);
    }

    /// <summary>Subtotal / discount / VAT / charges / total due — same two-column table layout as the receipt's own totals, minus the payment/balance/split-payment lines (nothing's been paid yet), and VAT is shown regardless of ShowTaxBreakdown.</summary>
    private static void AddSalesOrderTotals(FlowDocument doc, SalesOrder order, double contentWidth, bool isNarrow)
    {
        const double defaultAmountWidth = 90, narrowAmountWidth = 70;
        const double minLabelWidth = 60, minLabelWidthNarrow = 50;
        var amountWidth = isNarrow ? narrowAmountWidth : defaultAmountWidth;
        // Same width rule as the receipt totals: 292 − 90 = 202 label units at the default width,
        // 165.4 − 70 = 95.4 when narrow.
        var labelWidth = Math.Max(contentWidth - amountWidth, isNarrow ? minLabelWidthNarrow : minLabelWidth);
        var totalText = isNarrow ? 12.5 : 15.0;
        var otherText = isNarrow ? 10.0 : 12.0;

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 2) };
        table.Columns.Add(new TableColumn { Width = new GridLength(labelWidth) });
        table.Columns.Add(new TableColumn { Width = new GridLength(amountWidth) });
        var group = new TableRowGroup();

        void AddRow(string label, string value, bool bold = false, double size = 12)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(label, bold: bold, size: size));
            row.Cells.Add(Cell(value, align: TextAlignment.Right, bold: bold, size: size));
            group.Rows.Add(row);
        }

        // Unlike the receipt, VAT is always printed, even when it is zero. There is also no
        // divider before the total, and the total carries a "UGX" prefix.
        AddRow("Subtotal", $"{order.SubtotalAmount:N0}", size: otherText);
        if (order.DiscountAmount > 0) AddRow("Discount", $"-{order.DiscountAmount:N0}", size: otherText);
        AddRow("VAT", $"{order.VatAmount:N0}", size: otherText);
        foreach (var charge in order.Charges)
            AddRow(charge.Label, $"{charge.Amount:N0}", size: otherText);
        AddRow("TOTAL DUE", $"UGX {order.GrandTotal:N0}", bold: true, size: totalText);

        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// PixelWidth is the page width handed to the builders, in 96-dpi units.
    /// </summary>
    public record PaperWidthOption(string? Key, string Label, double PixelWidth);

    /// <summary>
    /// FailureReason is null on success and on a cancelled print dialog. Every failure from the
    /// silent path carries a message for the attendant.
    /// </summary>
    public record PrintAttempt(
        bool Succeeded,
        string? FailureReason);
}
