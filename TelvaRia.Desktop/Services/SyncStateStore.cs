using System.Text.Json;
using TelvaRia.Core.Contracts.Sync;

namespace TelvaRia.Desktop.Services;

// When this till last synced (UTC) and the pull cursor it resumes from. Stored as a JSON file in
// the app data folder.
public class SyncStateStore
{
    private static readonly string FilePath = AppDataPaths.Combine("sync-state.json");

    /// <summary>Null until the first successful sync.</summary>
    public DateTime? LastSyncedAt { get; private set; }

    /// <summary>Zero (default) asks the server for everything.</summary>
    public SyncCursor Cursor { get; private set; } = new();

    public void Load()
    {
        if (!File.Exists(FilePath)) return;
        try
        {
            var state = JsonSerializer.Deserialize<SyncState>(File.ReadAllText(FilePath));
            if (state != null)
            {
                LastSyncedAt = state.LastSyncedAt;
                Cursor = state.Cursor ?? new();
            }
        }
        catch
        {
            // A corrupt file is ignored: the till counts as never synced and pulls everything.
        }
    }

    public void Save(SyncCursor cursor, DateTime syncedAt)
    {
        // Memory is updated before the write, so a failed write still counts for this session.
        Cursor = cursor;
        LastSyncedAt = syncedAt;
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new SyncState(syncedAt, cursor)));
        }
        catch
        {
            // If the file can't be written the state stays in memory for the session.
        }
    }

    private record SyncState(DateTime? LastSyncedAt, SyncCursor? Cursor);
}
