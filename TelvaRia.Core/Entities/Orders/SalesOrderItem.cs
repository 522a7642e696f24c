namespace TelvaRia.Core.Entities.Orders;

/// <summary>A line of a sales order; it keeps the product's name as it was when the order was saved.</summary>
public class SalesOrderItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SalesOrderId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal SalePricePerUnit { get; set; }
    public decimal ListPricePerUnit { get; set; }
    public decimal VatRate { get; set; }
    public decimal LineTotal { get; set; }
}
