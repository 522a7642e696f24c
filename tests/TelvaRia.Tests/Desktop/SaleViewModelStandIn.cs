using System.Collections.ObjectModel;

namespace TelvaRia.Desktop.ViewModels.Checkout;

/// <summary>
/// Compile stand-in for the WPF SaleViewModel: the members OrderService and SalesOrderService read
/// from the basket they save.
/// </summary>
public class SaleViewModel
{
    public ObservableCollection<CartItemViewModel> CartItems { get; } = [];
    public ObservableCollection<SaleChargeViewModel> Charges { get; } = [];
    public decimal SubtotalAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal ChargesAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
}
