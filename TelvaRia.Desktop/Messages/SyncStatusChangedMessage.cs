using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.Messages;

/// <summary>
/// The connectivity state after a check, and how long ago the till last synced.
/// </summary>
public sealed record SyncStatusChangedMessage(ConnectivityState State, TimeSpan SinceLastSync);
