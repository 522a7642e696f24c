/*
 * Turns a finished checkout into persisted rows: one order, its line items, its non-empty charge
 * lines, one negative stock movement per cart line and, for a split payment by a named Shopper, a
 * payment row. All of these share one context and one transaction. The receipt sequence is read
 * inside that transaction, and it is copied to the terminal config only after the commit succeeds.
 * The returned order carries its items and charges, so callers can print from it without querying
 * again.
 */
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Entities.Stock;
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sales;
using TelvaRia.Desktop.ViewModels.Checkout;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Services
{
    /// <summary>
    /// Writes a completed sale to the local database. One transaction covers the order,
    /// its line items, the charge lines and all the stock deductions, so a sale
    /// is either recorded completely or not at all.
    /// </summary>
    public class OrderService
    {
        private readonly IDbContextFactory<LocalDbContext> _factory;
        private readonly TerminalContextService _context;
        private readonly LocalTerminalConfig _terminalConfig;

        public OrderService(
            IDbContextFactory<LocalDbContext> factory,
            TerminalContextService context,
            LocalTerminalConfig terminalConfig)
        {
            _factory = factory;
            _context = context;
            _terminalConfig = terminalConfig;
        }

        public async Task<LocalOrder> CompleteSaleAsync(
            SaleViewModel sale,
            PaymentMode mode,
            string? mobileMoneyRef = null,
            string? mobileMoneyPhone = null,
            Shopper? shopper = null,
            decimal? amountPaidNow = null,
            PaymentMode? splitTenderMode = null)
        {
            await using var db = await _factory.CreateDbContextAsync();
            await using var tx = await db.Database.BeginTransactionAsync();

            var branchCode = ReceiptNumber.BuildBranchCode(_context.BusinessUnit.Name);

            // The next receipt number is the highest one already on file for this terminal,
            // with the terminal's own high-water mark as a floor, so the numbering can't move
            // backwards if that local row is ever removed or the database file is replaced.
            var terminalId = _context.Terminal.Id;
            // For example, a highest stored sequence of 41 and a config mark of 45 give 46. With
            // no orders yet for this terminal, MaxAsync yields null, which counts as 0, so a fresh
            // terminal with a mark of 0 starts at 1.
            var seq = Math.Max(
                await db.Orders.Where(o => o.TerminalId == terminalId).MaxAsync(o => (int?)o.ReceiptSequence) ?? 0,
                _terminalConfig.LastReceiptSequence) + 1;

            var order = new LocalOrder
            {
                BranchId = _context.Branch.Id,
                TerminalId = terminalId,
                SessionId = _context.ActiveSession.Id,
                CashierId = _context.ActiveUser.Id,
                ReceiptSequence = seq,
                ReceiptNumber = ReceiptNumber.Format(branchCode, _terminalConfig.TerminalNumber, seq),
                SubtotalAmount = sale.SubtotalAmount,
                VatAmount = sale.VatAmount,
                DiscountAmount = sale.DiscountAmount,
                ChargesAmount = sale.ChargesAmount,
                GrandTotal = sale.GrandTotal,
                ModeOfPayment = mode,
                MobileMoneyReference = mobileMoneyRef,
                MobileMoneyPhone = NormalisePhone(mobileMoneyPhone),
                CustomerName = shopper is not null ? shopper.Name : NullIfBlank(sale.CustomerName),
                CustomerPhone = shopper is not null ? shopper.Phone : NormalisePhone(sale.CustomerPhone),
                ShopperId = shopper?.Id,
                AmountPaidNow = amountPaidNow ?? sale.GrandTotal,
                SplitTenderMode = splitTenderMode
            };

            var items = sale.CartItems.Select(c => new LocalOrderItem
            {
                OrderId = order.Id,
                ProductId = c.ProductId,
                QuantitySold = c.Quantity,
                SalePricePerUnit = c.UnitPrice,
                ListPricePerUnit = c.ListPrice,
                VatRate = c.VatRate,
                ItemLineTotal = c.LineTotal
            }).ToList();

            // Charges with a zero amount or a blank label are dropped. Negative amounts, such as
            // reductions, are kept, and labels are stored trimmed.
            var charges = sale.Charges
                .Where(c => c.Amount != 0m && !string.IsNullOrWhiteSpace(c.Label))
                .Select(c => new OrderCharge
                {
                    Id = c.Id,
                    OrderId = order.Id,
                    Label = c.Label.Trim(),
                    Amount = c.Amount
                }).ToList();

            // Each cart line deducts its sold quantity, so selling 3 units writes a delta of -3.
            var movements = sale.CartItems.Select(c => new StockMovement
            {
                ProductId = c.ProductId,
                BranchId = _context.Branch.Id,
                TerminalId = _context.Terminal.Id,
                UserId = _context.ActiveUser.Id,
                QuantityDelta = -c.Quantity,
                MovementType = StockMovementType.Sale,
                OrderId = order.Id
            }).ToList();

            await db.Orders.AddAsync(order);
            await db.OrderItems.AddRangeAsync(items);
            await db.OrderCharges.AddRangeAsync(charges);
            await db.StockMovements.AddRangeAsync(movements);

            // A part-payment against a named Shopper records a payment row too, so the Shopper's
            // statement shows the cash that came in alongside the credit that went out.
            if (shopper is not null && order.AmountPaidNow > 0m && mode == PaymentMode.Split)
            {
                await db.ShopperPayments.AddAsync(new ShopperPayment
                {
                    ShopperId = shopper.Id,
                    BranchId = _context.Branch.Id,
                    OrderId = order.Id,
                    ReceivedByUserId = _context.ActiveUser.Id,
                    Amount = order.AmountPaidNow,
                    Mode = splitTenderMode ?? PaymentMode.Cash,
                    MobileMoneyReference = splitTenderMode != PaymentMode.Cash ? mobileMoneyRef : null,
                    MobileMoneyPhone = splitTenderMode != PaymentMode.Cash ? NormalisePhone(mobileMoneyPhone) : null,
                    ReceivedAt = order.TransactionDate
                });
            }

            // Any failure before the commit leaves the transaction uncommitted. Disposing it then
            // rolls everything back, so no partial sale is stored.
            await db.SaveChangesAsync();
            await tx.CommitAsync();

            // The mark is updated only after a successful commit. A failed sale therefore never
            // moves it, and the next attempt reuses the same number.
            _terminalConfig.LastReceiptSequence = seq;
            _terminalConfig.Save();

            // The items and charges are attached after saving. The returned order holds the same
            // objects that were written.
            order.Items = items;
            order.Charges = charges;

            return order;
        }

        /// <summary>
        /// Blank input becomes null, so the order stores no empty customer name. Other input is
        /// stored trimmed.
        /// </summary>
        private static string? NullIfBlank(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        private static string? NormalisePhone(string? value)
        {
            var phone = UgandaPhoneNumber.Normalise(value);
            // The normaliser's empty result is turned into null, so a missing or unusable phone is
            // stored as absent rather than as an empty string.
            return phone.Length == 0 ? null : phone;
        }
    }
}
