namespace TelvaRia.Core.Enums;

/// <summary>
/// How a business expense was paid.
/// </summary>
public enum ExpensePaymentMethod
{
    /// <summary>Paid from the cash drawer.</summary>
    CashDrawer = 0,
    /// <summary>
    /// Explicit numbers keep stored expense records readable when members are added.
    /// </summary>
    BankTransfer = 1,
    MobileMoney = 2,
    Other = 3
}
