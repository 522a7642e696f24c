/*
 * Defines the payment modes, each with an explicit fixed integer value.
 */
namespace TelvaRia.Core.Enums;

public enum PaymentMode
{
    Cash = 0,
    MtnMomo = 1,
    AirtelMoney = 2,
    Credit = 3,
    Split = 4
}
