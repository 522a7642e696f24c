/*
 * Modal window for renaming a bill, where confirming trims the entered name.
 */
using System.Windows;

namespace TelvaRia.Desktop.Views.Checkout;

public partial class RenameBillDialog : Window
{
    public string? BillName { get; private set; }

    public RenameBillDialog(string currentName)
    {
        InitializeComponent();
        NameBox.Text = currentName;
        Loaded += (_, _) => { NameBox.SelectAll(); NameBox.Focus(); };
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // Blank or whitespace-only input gives a null BillName but still closes with true.
        BillName = string.IsNullOrEmpty(name) ? null : name;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
