using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelvaRia.Desktop.ViewModels.Checkout;

/// <summary>
/// One free-form, editable "other fees" row on a sale — delivery, bank charge,
/// a rounding adjustment. A tiny sibling of <see cref="CartItemViewModel"/>.
/// Carries no product, stock, or VAT data.
/// </summary>
public partial class SaleChargeViewModel : ObservableObject
{
    /// <summary>
    /// Each row gets its own Guid, so two rows with the same label and amount stay distinct. Amount
    /// has no range check here.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private decimal _amount;
}
