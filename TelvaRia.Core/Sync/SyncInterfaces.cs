using System;

namespace TelvaRia.Core.Sync;

// A locally stored entity that records when it was synced.
public interface ILocallySynced
{
    /// <summary>
    /// Null means the row has not yet been synced.
    /// </summary>
    DateTime? SyncedAt { get; set; }
}

// The cloud round-trip columns every locally-owned sync entity carries.
public interface IPushSyncable : ILocallySynced
{
    /// <summary>
    /// Id identifies the row on both sides, so it must match across terminal and cloud.
    /// </summary>
    Guid Id { get; }
    int SyncAttempts { get; set; }
    string? LastSyncError { get; set; }
    DateTime? CloudReceivedAt { get; set; }

    /// <summary>The terminal that pushed the row, if any.</summary>
    Guid? PushedByTerminalId { get; set; }
}

// Marker for sync domains that carry a sequence number.
public interface ISequenced
{
    /// <summary>
    /// Seq is a long so a steadily growing sequence cannot overflow.
    /// </summary>
    long Seq { get; set; }
}
