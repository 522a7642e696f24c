namespace TelvaRia.Core.Entities.Tenant;

/// <summary>The business that owns the units, branches and terminals (the tenant, not a shopper).</summary>
public class Customer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    /// <summary>Stored inline on Customer as a value object.</summary>
    public CustomerSettings Settings { get; set; } = new();
}
