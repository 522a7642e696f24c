/*
 * Positional records carry everything needed to print a receipt elsewhere: branch and cashier
 * header data, stored totals, payment details, a void flag and lists of item lines and charges.
 */
using TelvaRia.Core.Enums;

namespace TelvaRia.Core.Contracts.Sync;

/// <summary>
/// A read-only aggregation document used to print remote receipts.
/// </summary>
public record RemoteReceipt(
    Guid OrderId,
    string ReceiptNumber,
    DateTime TransactionDate,
    
    // Branch Data Context (For Header)
    Guid BranchId,
    string BranchName,
    string? BranchLocation,
    string BusinessUnitName,
    string TerminalLabel,
    string CashierName,
    
    // Financials
    decimal SubtotalAmount,
    decimal VatAmount,
    decimal DiscountAmount,
    decimal ChargesAmount,
    decimal GrandTotal,
    
    // Payment Info
    PaymentMode ModeOfPayment,
    string? CustomerName,
    string? CustomerPhone,
    string? MobileMoneyReference,
    string? MobileMoneyPhone,
    
    bool IsVoided,
    IReadOnlyList<RemoteReceiptLine> Lines,
    IReadOnlyList<RemoteReceiptCharge> Charges);

/// <summary>
/// One item line keeps both sale and list unit prices; LineTotal is stored as given, not computed
/// from them.
/// </summary>
public record RemoteReceiptLine(
    string ProductName,
    decimal Quantity,
    decimal SalePricePerUnit,
    decimal ListPricePerUnit,
    decimal VatRate,
    decimal LineTotal);

/// <summary>
/// One labelled extra charge; nothing here checks that these amounts sum to ChargesAmount.
/// </summary>
public record RemoteReceiptCharge(
    string Label,
    decimal Amount);
