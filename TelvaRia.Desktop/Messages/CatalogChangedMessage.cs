namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that catalog data changed.
/// </summary>
public sealed record CatalogChangedMessage
{
    /// <summary>
    /// Record equality has no fields to compare, so all instances are equal.
    /// </summary>
    public CatalogChangedMessage() { }
}
