namespace TelvaRia.Desktop.Services;

/// <summary>
/// What an update check found (or failed to find).
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    string? Version = null,
    long SizeBytes = 0,
    bool IsCritical = false,
    string? ReleaseMessage = null,
    string? FailureReason = null);
