namespace TelvaRia.Core.Enums;

// The kind of a stock movement.
public enum StockMovementType
{
    // Sales order placed.
    Sale = 0,
    // Sales order voided.
    SaleVoid = 1,
    // Goods received.
    Restock = 2,
    // Stock take.
    ManualAdjustment = 3,
    // Inter-branch transfer out.
    TransferOut = 4,
    // Inter-branch transfer in.
    TransferIn = 5
}
