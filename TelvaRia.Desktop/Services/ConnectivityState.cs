namespace TelvaRia.Desktop.Services;

/// <summary>
/// The till's link to the portal. Offline until the first check; when the portal cannot be
/// reached the state follows the time since the last sync against the offline limit.
/// </summary>
public enum ConnectivityState
{
    Offline,
    Online,
    ConnectivityLost,
    Warning,
    Locked
}
