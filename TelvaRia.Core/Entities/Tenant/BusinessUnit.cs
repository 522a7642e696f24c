using TelvaRia.Core.Enums;

namespace TelvaRia.Core.Entities.Tenant;

/// <summary>One line of business of a customer, with its own products, users and shoppers.</summary>
public class BusinessUnit
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CustomerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public BusinessType Type { get; set; }
    /// <summary>Null = inherit every field from the customer.</summary>
    public CustomerSettingsOverride? SettingsOverride { get; set; }
}
