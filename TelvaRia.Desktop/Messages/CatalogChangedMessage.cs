namespace TelvaRia.Desktop.Messages;

/// <summary>
/// Signals that catalog data changed.
/// </summary>
public sealed record CatalogChangedMessage;
