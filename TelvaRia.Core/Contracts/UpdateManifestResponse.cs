namespace TelvaRia.Core.Contracts;

/// <summary>
/// The portal's answer to GET /api/updates/latest: where this terminal's Velopack release feed is,
/// the version it offers, whether installing it is critical, and a message for the cashier.
/// </summary>
public record UpdateManifestResponse(string UpdateUrl, string? Version, bool IsCritical, string? Message);
