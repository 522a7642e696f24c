namespace TelvaRia.Core.Contracts.Sync;

/// <summary>Server-authoritative balance + credit limit for a shopper, used by cashiers
/// to validate CreditSale without a network round trip.</summary>
public record ShopperBalanceSnapshot(
    Guid ShopperId,
    decimal Balance,
    decimal CreditLimit);
