/*
 * Asks a branch manager to approve a cashier step by entering a four-digit PIN. On load, active,
 * non-deleted branch managers of this business unit or of no unit fill the picker, and choosing
 * one resets the entry. Digits come from the on-screen pad or the keyboard through AppendDigit,
 * and the fourth digit starts VerifyAsync. VerifyAsync hashes the PIN and reads that manager again
 * from a fresh context. A match sets ApprovedManager before DialogResult becomes true, so callers
 * should read it only after a true result; a miss clears the entry for another try.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Users;
using TelvaRia.Core.Enums;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.Views.Payment;

/// <summary>
/// PIN pad for a branch manager's one-time approval of what a cashier may not do alone. The cashier
/// picks a manager; that manager keys in their own PIN. On success the approving manager is
/// exposed via ApprovedManager.
/// </summary>
public partial class BranchManagerPinDialog : Window
{
    private readonly IDbContextFactory<LocalDbContext> _factory;
    private readonly Guid _businessUnitId;
    /// <summary>
    /// One flag per PIN position, where true marks a digit already typed; the length of four
    /// matches the limit in AppendDigit.
    /// </summary>
    private readonly bool[] _dots = new bool[4];
    private LocalUser? _selectedManager;
    private string _pin = string.Empty;

    public LocalUser? ApprovedManager { get; private set; }

    public BranchManagerPinDialog(IDbContextFactory<LocalDbContext> factory, Guid businessUnitId)
    {
        InitializeComponent();

        _factory = factory;
        _businessUnitId = businessUnitId;
        PinDots.ItemsSource = _dots;
        PreviewKeyDown += OnPreviewKeyDown;

        // Managers are queried only once the window has loaded, so the picker and the panels this
        // method toggles already exist.
        Loaded += async (_, _) => await LoadManagersAsync();
    }

    private async Task LoadManagersAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Managers whose BusinessUnitId is null are offered in every unit, alongside the managers
        // of this unit.
        var managers = await db.Users
            .Where(u =>
                u.Role == UserRole.BranchManager &&
                u.IsActive &&
                !u.IsDeleted &&
                (u.BusinessUnitId == _businessUnitId || u.BusinessUnitId == null))
            .OrderBy(u => u.FullName)
            .ToListAsync();

        // With nobody who can approve, the pad and the picker are hidden and only the cancel path
        // is left.
        if (managers.Count == 0)
        {
            PinEntryPanel.Visibility = Visibility.Collapsed;
            ManagerCombo.Visibility = Visibility.Collapsed;
            NoManagersText.Visibility = Visibility.Visible;
            NoManagersCancelBtn.Visibility = Visibility.Visible;
            return;
        }

        ManagerCombo.ItemsSource = managers;
        ManagerCombo.SelectedIndex = 0;
        // Focus goes to the window so that its PreviewKeyDown handler receives typed digits.
        Focus();
    }

    private void OnManagerSelected(object sender, SelectionChangedEventArgs e)
    {
        _selectedManager = ManagerCombo.SelectedItem as LocalUser;
        // Switching manager drops any digits typed for the previous one.
        _pin = string.Empty;
        UpdateDots();
        ErrorText.Visibility = Visibility.Collapsed;
        HintText.Text = _selectedManager is not null
            ? $"Enter {_selectedManager.FullName}'s PIN"
            : "Enter 4-digit PIN";
    }

    private void OnDigit(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
            AppendDigit(btn.Content?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Lets the cashier key the PIN in from the number row or the numpad as well as the
    /// on-screen pad. Backspace and Delete clear the entry; Escape cancels the dialog.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Digit keys count only with no modifiers held, so Shift plus a digit is ignored. The Key
        // values run in order, so D7 minus D0 gives 7.
        if (e.Key >= Key.D0 && e.Key <= Key.D9
            && Keyboard.Modifiers == ModifierKeys.None)
        {
            AppendDigit(((int)e.Key - (int)Key.D0).ToString());
            e.Handled = true;
            return;
        }

        if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
        {
            AppendDigit(((int)e.Key - (int)Key.NumPad0).ToString());
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Back or Key.Delete)
        {
            OnClear(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            OnCancel(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void AppendDigit(string digit)
    {
        // Further digits are ignored once four are in. This also holds while a verification is
        // running, until a failure or Clear empties the entry.
        if (_selectedManager is null || _pin.Length >= 4)
            return;

        _pin += digit;
        UpdateDots();

        if (_pin.Length == 4)
            _ = VerifyAsync();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        _pin = string.Empty;
        ErrorText.Visibility = Visibility.Collapsed;
        HintText.Text = _selectedManager is not null
            ? $"Enter {_selectedManager.FullName}'s PIN"
            : "Enter 4-digit PIN";
        UpdateDots();
    }

    private void UpdateDots()
    {
        for (var i = 0; i < _dots.Length; i++)
            _dots[i] = i < _pin.Length;

        // A plain bool array raises no change notice, so the source is detached and reattached to
        // make the dots redraw.
        PinDots.ItemsSource = null;
        PinDots.ItemsSource = _dots;
    }

    private async Task VerifyAsync()
    {
        if (_selectedManager is null)
            return;

        var hash = HashPin(_pin);

        await using var db = await _factory.CreateDbContextAsync();

        // Only the selected manager's PIN is checked.
        var manager = await db.Users.FirstOrDefaultAsync(u =>
            u.Id == _selectedManager.Id &&
            u.PinHash == hash &&
            u.Role == UserRole.BranchManager &&
            u.IsActive &&
            !u.IsDeleted);

        // A null result covers both a wrong PIN and a manager who is no longer an active branch
        // manager. In either case the entry is cleared for another try.
        if (manager is null)
        {
            _pin = string.Empty;
            ErrorText.Text = "Incorrect PIN — try again";
            ErrorText.Visibility = Visibility.Visible;
            UpdateDots();
            return;
        }

        ApprovedManager = manager;
        // Setting DialogResult closes the dialog, and ApprovedManager is set first so it is ready
        // when the caller resumes.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// The PIN is hashed with SHA-256 over its UTF-8 bytes and written as 64 lowercase hex
    /// characters, which is the form compared with PinHash.
    /// </summary>
    private static string HashPin(string pin) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pin))).ToLowerInvariant();
}
