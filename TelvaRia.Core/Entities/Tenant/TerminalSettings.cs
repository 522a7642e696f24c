namespace TelvaRia.Core.Entities.Tenant;

/// <summary>
/// Per-terminal configuration overrides. Each tenant has any number of
/// terminals (branch tills) and each may want its own receipt printer,
/// paper width, layout, etc. This is a partial-override bag: every field
/// is nullable, and a null value means "inherit from the tenant default".
///
/// Resolution order at read time: per-field terminal-patch non-null wins,
/// otherwise the tenant default wins.
///
/// Stored inline on Terminal as a value object.
/// </summary>
public class TerminalSettings
{
    /// <summary>True = print receipt automatically after every successful sale.
    /// False = leave printing decision to the cashier per-sale.
    /// Null = inherit tenant default.</summary>
    public bool? AutoPrintReceipt { get; set; }

    /// <summary>Paper-width hint — "57mm" | "58mm" | "76mm" | "110mm" | "Default".
    /// "Default" lets the printer driver pick. Null = inherit tenant default.</summary>
    public string? ReceiptPaperWidth { get; set; }

    /// <summary>Optional pinned printer name. Null = inherit.</summary>
    public string? ReceiptPrinterName { get; set; }

    /// <summary>Optional header line rendered above the standard
    /// header lines. Null = inherit; empty string = explicitly no line.</summary>
    public string? ReceiptHeaderNote { get; set; }

    /// <summary>Per-terminal footer override. Null = inherit.</summary>
    public string? ReceiptFooterTextOverride { get; set; }

    /// <summary>Divider glyph style — "Dashed" | "Solid" | "Dotted". Null =
    /// inherit tenant default.</summary>
    public string? ReceiptLineStyle { get; set; }

    /// <summary>True = render a barcode of the receipt number.
    /// False = suppress. Null = inherit.</summary>
    public bool? ShowReceiptBarcode { get; set; }

    /// <summary>True = print the cashier name on the receipt.
    /// False = suppress. Null = inherit.</summary>
    public bool? ShowCashierName { get; set; }

    /// <summary>True = itemize the tax breakdown on the receipt
    /// body. False = suppress. Null = inherit.</summary>
    public bool? ShowTaxBreakdown { get; set; }

    /// <summary>Layout selector — "Cashier" | "Catalog". Set per terminal so
    /// different registers at one branch can show different layouts.
    /// Null = inherit.</summary>
    public string? LayoutOverride { get; set; }

    /// <summary>
    /// An empty string counts as set, not null, so ReceiptHeaderNote = "" makes this false and
    /// overrides the default with no line. MergedWith uses ?? for every field, so a patch can never
    /// clear a field back to null. Clearing an override needs a new instance rather than a merge.
    /// For example, a stored AutoPrintReceipt = true merged with a patch that leaves it null keeps
    /// true. A patch with false wins, because false is not null. When adding a field, add it here
    /// and in MergedWith, or it will be ignored by both.
    /// </summary>
    public bool IsEmpty =>
        AutoPrintReceipt is null &&
        ReceiptPaperWidth is null &&
        ReceiptPrinterName is null &&
        ReceiptHeaderNote is null &&
        ReceiptFooterTextOverride is null &&
        ReceiptLineStyle is null &&
        ShowReceiptBarcode is null &&
        ShowCashierName is null &&
        ShowTaxBreakdown is null &&
        LayoutOverride is null;

    /// <summary>Field-by-field patch merge: any non-null fields on
    /// <paramref name="patch"/> overwrite the corresponding fields on
    /// this instance; null fields in the patch leave the existing
    /// (possibly-also-null) value untouched.</summary>
    public TerminalSettings MergedWith(TerminalSettings patch) => new()
    {
        AutoPrintReceipt = patch.AutoPrintReceipt ?? AutoPrintReceipt,
        ReceiptPaperWidth = patch.ReceiptPaperWidth ?? ReceiptPaperWidth,
        ReceiptPrinterName = patch.ReceiptPrinterName ?? ReceiptPrinterName,
        ReceiptHeaderNote = patch.ReceiptHeaderNote ?? ReceiptHeaderNote,
        ReceiptFooterTextOverride = patch.ReceiptFooterTextOverride ?? ReceiptFooterTextOverride,
        ReceiptLineStyle = patch.ReceiptLineStyle ?? ReceiptLineStyle,
        ShowReceiptBarcode = patch.ShowReceiptBarcode ?? ShowReceiptBarcode,
        ShowCashierName = patch.ShowCashierName ?? ShowCashierName,
        ShowTaxBreakdown = patch.ShowTaxBreakdown ?? ShowTaxBreakdown,
        LayoutOverride = patch.LayoutOverride ?? LayoutOverride,
    };

    /// <summary>Allowed value sets, kept here as a single source of truth.</summary>
    public static readonly IReadOnlyList<string> AllowedPaperWidths =
        ["Default", "57mm", "58mm", "76mm", "110mm"];
    /// <summary>
    /// The string properties accept any value. These lists only help when callers check against
    /// them, since the setters do no validation. Comparisons should match the exact casing shown.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedLineStyles =
        ["Dashed", "Solid", "Dotted"];
    /// <summary>
    /// LayoutOverride takes one of these values. Null still means inherit, so null is deliberately
    /// absent from the list.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedLayouts =
        ["Cashier", "Catalog"];
}
