/*
 * One product and quantity of a StockTransfer, tied to it by StockTransferId.
 */
namespace TelvaRia.Core.Entities.Stock;

public class StockTransferItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StockTransferId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
}
