using System.Text.Json;
using TelvaRia.Core.Contracts.Sync;

namespace TelvaRia.Desktop.Services;

// Local snapshot of the branch's last-known stock per product (quantity on hand), used as
// the baseline while offline. Stored as a JSON file in the app data folder.
public class BranchStockCache
{
    /// <summary>
    /// Fixed on first use of the class, inside the folder resolved by AppDataPaths.
    /// </summary>
    private static readonly string FilePath = AppDataPaths.Combine("branch-stock-cache.json");

    private Dictionary<Guid, decimal> _quantities = new();

    public DateTime? PulledAt { get; private set; }

    // A snapshot that could not be written stays in memory: HasSnapshot stays true
    // for the session, a restart simply re-pulls.
    public bool HasSnapshot => PulledAt != null;

    public static BranchStockCache Load()
    {
        var cache = new BranchStockCache();
        if (File.Exists(FilePath))
        {
            try
            {
                var state = JsonSerializer.Deserialize<CacheState>(File.ReadAllText(FilePath));
                if (state != null)
                {
                    cache.PulledAt = state.PulledAt;
                    cache._quantities = state.Quantities;
                }
            }
            catch
            {
                // A corrupt cache is ignored; the next pull replaces it.
            }
        }
        return cache;
    }

    // Returns whether the snapshot actually changed (PulledAt excluded).
    public bool Replace(IReadOnlyList<BranchStockSnapshot> snapshot, DateTime baselineAt)
    {
        // ToDictionary throws on a duplicate ProductId, and it does so before any state changes.
        var map = snapshot.ToDictionary(s => s.ProductId, s => s.QuantityOnHand);
        // The counts match and every new entry matches, so the maps are equal. For example, {A:5,
        // B:2} against {A:5, B:3} is reported as changed.
        bool changed = !HasSnapshot
            || map.Count != _quantities.Count
            || map.Any(kv => !_quantities.TryGetValue(kv.Key, out var baseline) || baseline != kv.Value);
        // Memory is updated before the write, so a failed write still leaves the new snapshot in
        // use.
        PulledAt = baselineAt;
        _quantities = map;
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new CacheState(baselineAt, _quantities)));
        }
        catch
        {
            // If the file can't be written the snapshot stays in memory for the session.
        }

        return changed;
    }

    /// <summary>
    /// A product missing from the snapshot reads as 0.
    /// </summary>
    public decimal GetBaseline(Guid productId) => _quantities.TryGetValue(productId, out var qty) ? qty : 0;

    public IReadOnlyDictionary<Guid, decimal> Snapshot => _quantities;

    public void Reset()
    {
        PulledAt = null;
        _quantities = new();
        // A failed delete is ignored. The in-memory state has already been cleared.
        try { File.Delete(FilePath); } catch { /* ignore */ }
    }

    private record CacheState(DateTime PulledAt, Dictionary<Guid, decimal> Quantities);
}
