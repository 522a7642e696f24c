using System;
using System.Collections.Generic;
using System.Linq;
using TelvaRia.Desktop.Models;
using TelvaRia.Desktop.Services;

namespace TelvaRia.Desktop.ViewModels.Checkout;

/// <summary>One row in the in-call product-name autocomplete.</summary>
public class ProductSuggestionItem
{
    public Guid ProductId { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>Barcode and categories joined into one plain-text line.</summary>
    public string SubtitleText =>
        string.Join(" · ", new[] { Barcode }.Concat(Categories).Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Primary pill is <c>Categories[0]</c>; extras show as +N.</summary>
    public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();

    public decimal UnitPrice { get; init; }

    public string Barcode { get; init; } = string.Empty;

    /// <summary>Stock and low-stock flag travel on the same row so the flag
    /// can appear live in the list while the call is being placed.</summary>
    public StockReading Stock { get; init; } = StockReading.Zero;

    /// <summary>Offline-honest quantity — see <see cref="StockReading"/>.</summary>
    public int StockLevel => Stock.Total;

    /// <summary>
    /// The same truncation as the product card applies: stock equal to the truncated ReorderLevel
    /// counts as low.
    /// </summary>
    public bool IsLowStock => StockLevel <= (int)ReorderLevel;

    public decimal ReorderLevel { get; init; }

    /// <summary>True when this product has sales not yet in central inventory.</summary>
    public bool HasPendingStock => Stock.HasPending;

    /// <summary>
    /// A positive count gets "+". Zero reads "incl. 0 not yet synced", and a negative count keeps
    /// its minus sign.
    /// </summary>
    public string PendingStockText =>
        Stock.Pending > 0
            ? $"incl. +{Stock.Pending} not yet synced"
            : $"incl. {Stock.Pending} not yet synced";

    /// <summary>
    /// Every live product of the unit as a row, with its categories and this branch's stock
    /// (StockReading.Zero for every product when there is no branch). Read once per reload, not
    /// once per product.
    /// </summary>
    public static async Task<List<ProductSuggestionItem>> LoadAllAsync(
        ProductLookupService lookup, Guid businessUnitId, Guid branchId)
    {
        var products = await lookup.SearchAsync(string.Empty, businessUnitId);
        var stock = branchId == Guid.Empty
            ? new Dictionary<Guid, StockReading>()
            : await lookup.GetBranchStockReadingsAsync(branchId);
        var categoryNamesById = await lookup.GetCategoryNamesByProductAsync(businessUnitId);

        return products.Select(p => new ProductSuggestionItem
        {
            ProductId = p.Id,
            Name = p.Name,
            Barcode = p.Barcode,
            Categories = categoryNamesById.GetValueOrDefault(p.Id, []),
            UnitPrice = p.UnitPrice,
            ReorderLevel = p.ReorderLevel,
            Stock = stock.GetValueOrDefault(p.Id, StockReading.Zero)
        }).ToList();
    }

    /// <summary>
    /// Controls that show the item as text display its name.
    /// </summary>
    public override string ToString() => Name;
}
