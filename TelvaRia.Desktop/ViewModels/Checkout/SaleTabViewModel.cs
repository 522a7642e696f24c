using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelvaRia.Core.Entities.Credit;
using TelvaRia.Core.Entities.Orders;
using TelvaRia.Core.Sales;

namespace TelvaRia.Desktop.ViewModels.Checkout;

public partial class SaleTabViewModel : ObservableObject
{
    /// <summary>The label a freshly opened bill gets: "Bill 1 / Bill 2 …".</summary>
    public const string DefaultLabel = "Bill 1";

    /// <summary>
    /// Nothing here derives ItemCount or GrandTotal from Items, so whoever changes Items or Charges
    /// must set both.
    /// </summary>
    public ObservableCollection<CartItemViewModel> Items { get; } = new();

    /// <summary>Editable "other fees" rows (delivery, bank charge …), each with
    /// a description and an amount.</summary>
    public ObservableCollection<SaleChargeViewModel> Charges { get; } = new();

    [ObservableProperty] private string _label = DefaultLabel;

    [ObservableProperty] private string? _customerName;
    [ObservableProperty] private string? _customerPhone;

    /// <summary>
    /// True once the cashier has named this bill. Cleared by <see cref="Reset"/>.
    /// </summary>
    public bool IsRenamed { get; set; }
    [ObservableProperty] private decimal _discountAmount;

    /// <summary>True once a customer name or phone has been entered — a named
    /// sale. False for a cash sale.</summary>
    public bool HasCustomer =>
        !string.IsNullOrWhiteSpace(CustomerName) || !string.IsNullOrWhiteSpace(CustomerPhone);

    /// <summary>"Name · phone" with absent parts omitted
    /// or "Cash Sale" when no customer has
    /// been identified.</summary>
    public string CustomerDisplay =>
        HasCustomer
            ? string.Join(
                " · ",
                new[] { CustomerName, UgandaPhoneNumber.FormatLocal(CustomerPhone) }
                    .Where(s => !string.IsNullOrWhiteSpace(s)))
            : "Cash Sale";

    /// <summary>
    /// HasCustomer and CustomerDisplay are computed, so bindings only refresh when these
    /// notifications are raised by hand.
    /// </summary>
    private void RaiseCustomerChanged()
    {
        OnPropertyChanged(nameof(HasCustomer));
        OnPropertyChanged(nameof(CustomerDisplay));
    }

    partial void OnCustomerNameChanged(string? value) => RaiseCustomerChanged();

    partial void OnCustomerPhoneChanged(string? value) => RaiseCustomerChanged();

    public bool HasItems => ItemCount > 0;
    /// <summary>
    /// Three items with a total of 12500 give "3 · UGX 12,500". The group separator follows the
    /// current culture.
    /// </summary>
    public string BadgeText => $"{ItemCount} · UGX {GrandTotal:N0}";

    [ObservableProperty] private CartItemViewModel? _selectedItem;
    [ObservableProperty] private CartItemViewModel? _lastScannedItem;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty]
    private int _itemCount;
    [ObservableProperty]
    private decimal _grandTotal;

    /// <summary>
    /// HasItems and BadgeText depend on ItemCount but are not observable fields themselves.
    /// </summary>
    partial void OnItemCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(BadgeText));
    }

    partial void OnGrandTotalChanged(decimal value) => OnPropertyChanged(nameof(BadgeText));

    /// <summary>The order a held bill came from (null for a regular sale).</summary>
    public SalesOrder? SourceSalesOrder { get; set; }

    /// <summary>The shopper attached to this bill, kept with the tab so switching
    /// away and returning holds it. Null for a guest bill.</summary>
    public Shopper? AttachedShopper { get; set; }

    /// <summary>
    /// Clears this bill so it reads as fresh and untouched, under the given label.
    /// </summary>
    public void Reset(string label)
    {
        // Clearing the collections does not touch ItemCount or GrandTotal, so those are zeroed
        // explicitly at the end.
        Items.Clear();
        Charges.Clear();
        SourceSalesOrder = null;
        Label = label;
        IsRenamed = false;
        DiscountAmount = 0;
        // Each of these assignments raises the customer notifications, leaving CustomerDisplay as
        // "Cash Sale".
        CustomerName = null;
        CustomerPhone = null;
        AttachedShopper = null;
        SelectedItem = null;
        LastScannedItem = null;
        ItemCount = 0;
        GrandTotal = 0m;
    }
}
