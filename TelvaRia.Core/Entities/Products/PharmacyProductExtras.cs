namespace TelvaRia.Core.Entities.Products;

/// <summary>The pharmacy-only fields kept in a product's ExtendedPropertiesJson.</summary>
public class PharmacyProductExtras
{
    public string? BatchNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public bool RequiresPrescription { get; set; }
}
