/*
 * A labelled extra amount on a sales order, attached to it through SalesOrderId.
 */
namespace TelvaRia.Core.Entities.Orders;

public class SalesOrderCharge
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SalesOrderId { get; set; }
    public string Label { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
