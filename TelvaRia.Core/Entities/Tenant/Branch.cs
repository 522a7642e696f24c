namespace TelvaRia.Core.Entities.Tenant;

/// <summary>A shop of a business unit; its terminals sell from its stock.</summary>
public class Branch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessUnitId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Location { get; set; }
    /// <summary>Null = inherit every field from the business unit.</summary>
    public CustomerSettingsOverride? SettingsOverride { get; set; }
}
