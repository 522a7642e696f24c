namespace TelvaRia.Desktop.Models;

/// <summary>
/// A product's stock at this branch: the baseline of the last branch snapshot plus the unsynced
/// local movements since (Pending, which can be negative).
/// </summary>
public readonly record struct StockReading(int Baseline, int Pending)
{
    public static StockReading Zero => default;

    public int Total => Baseline + Pending;

    public bool HasPending => Pending != 0;
}
