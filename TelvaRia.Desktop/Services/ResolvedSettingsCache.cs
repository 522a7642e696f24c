using System.IO;
using System.Text.Json;
using TelvaRia.Core.Entities.Tenant;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// The last settings this till received from the server, kept on disk. Recorded the moment the
/// answer arrives - what the till last heard from the server - so the page can say which view it
/// is showing: the server's, this till's own, or none because nothing has been settled. Held as
/// a singleton: one copy, not one per store.
/// </summary>
public class ResolvedSettingsCache
{
    private static readonly string FilePath = AppDataPaths.Combine("resolved-settings-cache.json");

    public CustomerSettings? Settings { get; private set; }

    public static ResolvedSettingsCache Load()
    {
        var cache = new ResolvedSettingsCache();
        // With no file, Settings stays null, meaning nothing has been resolved yet.
        if (!File.Exists(FilePath)) return cache;

        try
        {
            cache.Settings = JsonSerializer.Deserialize<CustomerSettings>(File.ReadAllText(FilePath));
        }
        catch
        {
            // Unreadable cache is no cache: the page then shows this till's own settings and says
            // there has been nothing to compare against yet.
        }

        return cache;
    }

    /// <summary>Persists the latest answer; returns <c>true</c> when the settings changed.</summary>
    public bool Save(CustomerSettings settings)
    {
        var serialized = JsonSerializer.Serialize(settings);
        // Settings are compared by their serialized JSON, so the first save after an empty or
        // unreadable cache always reports a change.
        var changed = Settings == null
            || JsonSerializer.Serialize(Settings) != serialized;

        // Memory is updated before the write, so a failed write still leaves this session showing
        // the latest answer.
        Settings = settings;

        try { File.WriteAllText(FilePath, serialized); }
        catch { /* best effort: a missed write only means the next load sees "nothing resolved" */ }

        return changed;
    }

    /// <summary>Called on deactivation, which wipes the till's authorisation with the account.</summary>
    public void Reset()
    {
        Settings = null;
        // Memory is cleared first, and a failure to delete the file is ignored.
        try { File.Delete(FilePath); } catch { }
    }
}
