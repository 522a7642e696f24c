namespace TelvaRia.Core.Entities.Orders;

/// <summary>An extra charge on a sale (delivery, packaging), carried as a label and its amount.</summary>
public class OrderCharge
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrderId { get; set; }
    public string Label { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
