namespace TelvaRia.Core.Enums;

// The kind of business a shop runs.
public enum BusinessType
{
    /// <summary>
    /// Values are explicit so the stored integers keep their meaning if members are reordered.
    /// </summary>
    GeneralRetail = 0,
    Grocery = 1,
    Pharmacy = 2,
    Hardware = 3,
    Boutique = 4,
    Restaurant = 5
}
