using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TelvaRia.Core.Entities.Users;
using TelvaRia.Desktop.Services;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.ViewModels.Auth;

// Lock screen: a user of this unit signs in with their PIN and opens a shift with the float in the drawer.
public partial class LoginViewModel : ObservableObject
{
    private readonly TerminalContextService _context;
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly NavigationService _navigation;

    [ObservableProperty]
    private ObservableCollection<LocalUser> users = new();

    [ObservableProperty]
    private LocalUser? selectedUser;

    [ObservableProperty]
    private string pin = string.Empty;

    // Money as typed; the digits are the amount, as in the other currency fields.
    [ObservableProperty]
    private string openingFloat = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public LoginViewModel(TerminalContextService context, IDbContextFactory<LocalDbContext> dbFactory,
        NavigationService navigation)
    {
        _context = context;
        _dbFactory = dbFactory;
        _navigation = navigation;
    }

    [RelayCommand]
    public async Task LoadUsersAsync()
    {
        var buId = _context.BusinessUnit?.Id;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Users with no business unit may sign in everywhere.
        var list = await db.Users.AsNoTracking()
            .Where(u => u.IsActive
                     && !u.IsDeleted
                     && (u.BusinessUnitId == buId || u.BusinessUnitId == null))
            .OrderBy(u => u.FullName)
            .ToListAsync();

        Users = new ObservableCollection<LocalUser>(list);
        // The cashier the last shift was handed over to is picked up first.
        SelectedUser = list.FirstOrDefault(u => u.Id == _context.PendingHandoverUserId);
        Pin = string.Empty;
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        if (IsBusy) return;

        if (SelectedUser is null)
        {
            ErrorMessage = "Select your name.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        // No digits reads as a zero float.
        var digits = new string(OpeningFloat.Where(char.IsDigit).ToArray());
        var openingFloat = decimal.TryParse(digits, out var amount) ? amount : 0m;

        var signedIn = await _context.SignInAsync(SelectedUser, Pin, openingFloat);
        IsBusy = false;
        Pin = string.Empty;

        if (!signedIn)
        {
            ErrorMessage = "Wrong PIN. Try again.";
            return;
        }

        // The handover has been picked up.
        _context.PendingHandoverUserId = null;
        OpeningFloat = string.Empty;
        _navigation.ShowCheckoutShell();
    }
}
