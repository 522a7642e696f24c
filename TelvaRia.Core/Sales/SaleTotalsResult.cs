/*
 * Groups five decimal sale amounts into one immutable value; no totals are calculated here.
 */
namespace TelvaRia.Core.Sales;

public readonly record struct SaleTotalsResult(
    decimal Subtotal,
    decimal Vat,
    decimal Discount,
    decimal Charges,
    decimal GrandTotal);
