namespace TelvaRia.Core;

// Names of the licence tiers on offer.
public static class LicenseTiers
{
    /// <summary>
    /// Tier names are compared as exact strings, so the casing here is part of the contract.
    /// </summary>
    public const string Basic = "Basic";
    public const string Pro = "Pro";
    public const string Enterprise = "Enterprise";
}
