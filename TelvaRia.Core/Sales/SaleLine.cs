/*
 * Holds one sale line's total and VAT rate as an immutable value with value equality.
 */
namespace TelvaRia.Core.Sales;

public readonly record struct SaleLine(decimal LineTotal, decimal VatRate);
