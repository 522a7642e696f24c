/*
 * One line of a LocalOrder, tied to it by OrderId; LocalDbContext maps it as the order's Items,
 * keyed on that column, with no navigation back to the order.
 */
namespace TelvaRia.Core.Entities.Orders;

public class LocalOrderItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrderId { get; set; }
    public Guid ProductId { get; set; }
    public decimal QuantitySold { get; set; }
    public decimal SalePricePerUnit { get; set; }
    public decimal ListPricePerUnit { get; set; }
    public decimal VatRate { get; set; }
    public decimal ItemLineTotal { get; set; }
}
