/*
 * Holds one product's catalog data as an init-only row, with category display text and margin
 * figures derived from its prices.
 */
using TelvaRia.Desktop.Models;

namespace TelvaRia.Desktop.ViewModels.Catalog;

public class ProductItemViewModel
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public IReadOnlyList<string> CategoryNames { get; init; } = [];
    /// <summary>
    /// Joins names with a comma and space; an empty list shows a placeholder instead.
    /// </summary>
    public string CategoriesDisplay => CategoryNames.Count > 0 ? string.Join(", ", CategoryNames) : "(no category)";
    public decimal UnitPrice { get; init; }
    public decimal CostPrice { get; init; }
    public decimal ReorderLevel { get; init; }
    public bool IsVatExempt { get; init; }
    public string UnitOfMeasure { get; init; } = "Pcs";
    public string ExtendedPropertiesJson { get; init; } = "{}";
    /// <summary>This branch's stock: snapshot baseline plus movements since.</summary>
    public StockReading Stock { get; init; }
    /// <summary>Stock movements at this branch still waiting to sync.</summary>
    public decimal UnsyncedDelta { get; init; }

    public decimal MarginAmount => UnitPrice - CostPrice;
    /// <summary>
    /// Margin as a percent of unit price, e.g. price 50 and cost 40 give 10 / 50 * 100 = 20; a zero
    /// price returns 0 rather than dividing by zero.
    /// </summary>
    public decimal MarginPercent => UnitPrice == 0 ? 0 : (MarginAmount / UnitPrice) * 100;
    public bool IsMarginNegative => MarginAmount < 0;
}
