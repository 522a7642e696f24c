using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Desktop.Services;
using TelvaRia.Desktop.ViewModels.Checkout;
using TelvaRia.Desktop.ViewModels.Stock;
using TelvaRia.Desktop.Views.Payment;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Views.Stock;

public partial class StockIntakeView : UserControl
{
    private readonly NavigationService _navigation;
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly TerminalContextService _context;
    private readonly CatalogManagementService _catalogManagement;
    private readonly ProductLookupService _productLookup;
    private readonly IMessenger _messenger;

    public StockIntakeView(
        StockIntakeViewModel viewModel,
        NavigationService navigation,
        IDbContextFactory<LocalDbContext> dbFactory,
        TerminalContextService context,
        CatalogManagementService catalogManagement,
        ProductLookupService productLookup,
        IMessenger messenger)
    {
        _navigation = navigation;
        _dbFactory = dbFactory;
        _context = context;
        _catalogManagement = catalogManagement;
        _productLookup = productLookup;
        _messenger = messenger;
        DataContext = viewModel;

        InitializeComponent();
        // Suggestions load before focus lands so the first scan already has a list to narrow.
        Loaded += async (_, _) =>
        {
            // The scan router takes only a TextBox, so the ComboBox's own text box is the scan target.
            if (BarcodeInput.Template.FindName("PART_EditableTextBox", BarcodeInput) is TextBox box)
                BarcodeScanRouter.SetIsScanTarget(box, true);
            await viewModel.LoadProductSuggestionsAsync();
            BarcodeInput.Focus();
        };
        // Unsubscribe on Unloaded; the view model outlives this control otherwise and keeps
        // receiving messages.
        Unloaded += (_, _) => viewModel.Unsubscribe();
    }

    /// <summary>Every keystroke in the box narrows the product suggestion list.</summary>
    private void OnBarcodeTextChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is StockIntakeViewModel viewModel)
        {
            viewModel.UpdateProductSuggestions(BarcodeInput.Text);
        }
    }

    /// <summary>
    /// A scanner's trailing CR lands here as Enter — it stands for the scan, so it
    /// runs the screen's barcode command.
    /// </summary>
    private void OnBarcodeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // The trimmed text is read before clearing the box, since clearing fires
        // OnBarcodeTextChanged and resets suggestions.
        var lookupValue = ScanBoxResolver.ResolveLookupValue(BarcodeInput.Text.Trim(), BarcodeInput.SelectedItem);
        BarcodeInput.Text = string.Empty;
        BarcodeInput.SelectedItem = null;

        if (DataContext is StockIntakeViewModel viewModel)
        {
            viewModel.AddByBarcodeCommand.Execute(lookupValue);
        }

        // Marking Enter handled keeps the scanner's CR from reaching any default button or other
        // key handler.
        e.Handled = true;
    }

    /// <summary>A quantity only ever takes digits — whole numbers.</summary>
    private void OnQuantityPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects the whole composition if any character is not an ASCII digit, so pasted or IME
        // text is refused too; a minus sign or decimal point never gets in.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Tabbing a line's quantity box into focus selects its contents, so typing
    /// alone replaces the value — no click-in-then-clear step. Deferred to the
    /// Background dispatcher so it runs after the focus change has settled, where
    /// a direct SelectAll would race WPF's own focus handling.
    /// </summary>
    private void OnQuantityGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox quantityBox)
        {
            Dispatcher.BeginInvoke(new Action(quantityBox.SelectAll), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>Pushes the quantity into the line the instant Enter is pressed, then hands focus back to the barcode scan box silently.</summary>
    private void OnQuantityKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox quantityBox)
        {
            return;
        }

        // Pushes the typed text to the binding now instead of waiting for focus loss, which the
        // refocus below would otherwise trigger after the line is read.
        quantityBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        RefocusBarcodeInputSilently();
        e.Handled = true;
    }

    /// <summary>
    /// async void handler: the try/finally keeps focus returning to the scan box even when a dialog
    /// is declined or refresh throws.
    /// </summary>
    private async void OnEditLineClick(object sender, RoutedEventArgs e)
    {
        try
        {
        if (sender is not Button { Tag: StockIntakeLineViewModel line })
        {
            return;
        }

        // Without a business unit there is no scope for the PIN check or the edit, so nothing
        // opens.
        if (_context.BusinessUnit is null)
        {
            return;
        }

        // Product edits from the intake screen need a branch manager PIN first; a closed or
        // cancelled PIN dialog counts as refusal.
        var managerApproved = new BranchManagerPinDialog(_dbFactory, _context.BusinessUnit.Id)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog() == true;
        if (!managerApproved)
        {
            return;
        }

        var dialog = new ProductEditDialog(
            _catalogManagement,
            _productLookup,
            _messenger,
            line.ProductId,
            _context.BusinessUnit.Id)
        {
            Owner = Window.GetWindow(this)
        };

        // Only a saved edit refreshes the line; a cancelled dialog leaves it as scanned.
        if (dialog.ShowDialog() == true && DataContext is StockIntakeViewModel viewModel)
        {
            await viewModel.RefreshLineAsync(line);
        }
        }
        finally
        {
            RefocusBarcodeInputSilently();
        }
    }

    /// <summary>
    /// A button click anywhere in the lines area hands focus back to the scan box;
    /// walking up from the click source finds the button without naming each one.
    /// The dispatch lets the button's own click run first.
    /// </summary>
    private void OnLinesAreaMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<Button>(e.OriginalSource as DependencyObject) is not null)
        {
            // Queued rather than called directly so the button's own click handler and any dialog
            // it opens run before focus moves.
            Dispatcher.BeginInvoke(RefocusBarcodeInputSilently);
        }
    }

    private void RefocusBarcodeInputSilently()
    {
        BarcodeInput.Focus();
    }

    /// <summary>
    /// Walks the visual tree upward, returning the nearest T including the start node, or null at
    /// the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null)
        {
            if (node is T typed)
            {
                return typed;
            }

            node = VisualTreeHelper.GetParent(node);
        }

        return null;
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => _navigation.ShowCheckoutShell();
}
