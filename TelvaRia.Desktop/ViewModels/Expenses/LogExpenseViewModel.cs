/*
 * Gathers one expense from a dialog, checks it, and writes a single Expense row to the local
 * database. After a successful write it asks the sync engine for an expedited sync and closes the
 * dialog through RequestClose. InitializeAsync must run first to fill the category picker, limited
 * to the terminal's business unit when one is set. BrowseReceipt copies the chosen file into an
 * app-data "receipts" folder and stores only the path of that copy. Cash-drawer expenses are
 * refused unless the current session is still open and belongs to this terminal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using TelvaRia.Desktop.Services;
using TelvaRia.Core.Entities.Expenses;
using TelvaRia.Core.Enums;
using TelvaRia.Infrastructure.Persistance;

namespace TelvaRia.Desktop.ViewModels.Expenses;

/// <summary>
/// Expense Logger ViewModel.
/// Records operational expenses and applies strict cash drawer accountability for cash withdrawals.
/// </summary>
public partial class LogExpenseViewModel : ObservableObject
{
    /// <summary>
    /// A factory rather than one shared context, so each load or save creates and disposes its own
    /// short-lived context.
    /// </summary>
    private readonly IDbContextFactory<LocalDbContext> _dbFactory;
    private readonly TerminalContextService _context;
    private readonly SyncEngine _syncEngine;

    public LogExpenseViewModel(
        IDbContextFactory<LocalDbContext> dbFactory,
        TerminalContextService context,
        SyncEngine syncEngine)
    {
        _dbFactory = dbFactory;
        _context = context;
        _syncEngine = syncEngine;
    }

    [ObservableProperty] private decimal amount;
    [ObservableProperty] private ObservableCollection<ExpenseCategory> categories = new();
    [ObservableProperty] private ExpenseCategory? selectedCategory;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private ExpensePaymentMethod selectedPaymentMethod;
    [ObservableProperty] private string? receiptAttachmentPath;
    [ObservableProperty] private BitmapImage? receiptPreview;
    [ObservableProperty] private bool hasReceipt;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private bool isSaving;

    /// <summary>
    /// Not a generated property, so OnSelectedPaymentMethodChanged raises its change notification
    /// by hand whenever the method changes.
    /// </summary>
    public bool IsCashDrawer => SelectedPaymentMethod == ExpensePaymentMethod.CashDrawer;

    public IReadOnlyList<ExpensePaymentMethod> AvailablePaymentMethods { get; } = new[]
    {
        ExpensePaymentMethod.CashDrawer,
        ExpensePaymentMethod.BankTransfer,
        ExpensePaymentMethod.MobileMoney,
        ExpensePaymentMethod.Other
    };

    /// <summary>
    /// Invoked only after a successful save; SavedSuccessfully likewise stays false unless
    /// SaveAsync commits the row.
    /// </summary>
    public Action? RequestClose { get; set; }
    public bool SavedSuccessfully { get; private set; } = false;

    partial void OnSelectedPaymentMethodChanged(ExpensePaymentMethod value)
    {
        OnPropertyChanged(nameof(IsCashDrawer));
    }

    public async Task InitializeAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A null business unit means no unit filter, so every active, non-deleted category is
        // loaded.
        var buId = _context.BusinessUnit?.Id;

        var categoriesQuery = db.ExpenseCategories
            .AsNoTracking()
            .Where(c => !c.IsDeleted && c.IsActive);

        if (buId != null)
        {
            categoriesQuery = categoriesQuery.Where(c => c.BusinessUnitId == buId.Value);
        }

        // Categories that share a SortOrder fall back to alphabetical order, e.g. "Fuel" before
        // "Rent" when both have SortOrder 1.
        var loadedCats = await categoriesQuery
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();

        // An empty picker silently blocks the cashier with no recourse.
        // Most often the terminal hasn't synced the tenant's categories yet -
        // say that explicitly and kick a sync so the picker fills in.
        if (loadedCats.Count == 0)
        {
            ErrorMessage = "No expense categories are available. Synchronize this " +
                "terminal to download the categories configured by the server, " +
                "then try again.";
            _syncEngine.RequestExpeditedSync();
        }

        // The first category is preselected; with an empty list this stays null, which SaveAsync
        // then reports with the same sync hint.
        Categories = new ObservableCollection<ExpenseCategory>(loadedCats);
        SelectedCategory = Categories.FirstOrDefault();
    }

    [RelayCommand]
    private void BrowseReceipt()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select Physical Receipt Photo / Document",
            Filter = "Receipt Files (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf",
            Multiselect = false
        };

        if (dlg.ShowDialog() == true)
        {
            try
            {
                var sourcePath = dlg.FileName;
                var receiptsDir = AppDataPaths.Combine("receipts");
                Directory.CreateDirectory(receiptsDir);

                var ext = Path.GetExtension(sourcePath);
                // A fresh GUID in the name keeps two receipts with the same source file name from
                // colliding in the receipts folder.
                var newFileName = $"receipt_{Guid.NewGuid():N}{ext}";
                var destPath = Path.Combine(receiptsDir, newFileName);

                File.Copy(sourcePath, destPath, overwrite: true);

                // PDFs get no image preview, but they still count as an attached receipt.
                if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    ReceiptPreview = null;
                }
                else
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the copy is not held open,
                    // and Freeze makes the bitmap read-only and usable from other threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(destPath);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    ReceiptPreview = bitmap;
                }

                // Attached only once the file has been copied and previewed. The stored path
                // points at the copy under app data, so the receipt survives the source file being
                // moved or deleted.
                ReceiptAttachmentPath = destPath;
                HasReceipt = true;
            }
            catch (Exception ex)
            {
                // On failure HasReceipt and ReceiptAttachmentPath keep their earlier values.
                ErrorMessage = "Could not attach receipt: " + ex.Message;
            }
        }
    }

    [RelayCommand]
    private void RemoveReceipt()
    {
        // Clears only the view model's references; the copied file in the receipts folder is not
        // touched here.
        ReceiptAttachmentPath = null;
        ReceiptPreview = null;
        HasReceipt = false;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checks run in order and return at the first failure, so only one message shows at a
        // time.
        ErrorMessage = string.Empty;

        // Zero and negative amounts are both rejected.
        if (Amount <= 0)
        {
            ErrorMessage = "Amount must be greater than zero.";
            return;
        }

        if (SelectedCategory is null)
        {
            ErrorMessage = Categories.Count == 0
                ? "No expense categories are available. Synchronize this " +
                  "terminal to download the categories configured by the " +
                  "server, then try again."
                : "Please select an expense category.";
            if (Categories.Count == 0)
            {
                _syncEngine.RequestExpeditedSync();
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(Description))
        {
            ErrorMessage = "Please enter a short description for this expense.";
            return;
        }

        // Branch and user are required for every payment method; terminal and session are checked
        // only for cash drawer, so other methods may save with a null TerminalId and SessionId.
        if (_context.Branch is null || _context.ActiveUser is null)
        {
            ErrorMessage = "Terminal context or active user session is missing.";
            return;
        }

        // CRITICAL FINANCIAL ACCOUNTABILITY:
        // If the paying source is Cash / Till Drawer, cashier MUST have an active open shift on this terminal.
        if (SelectedPaymentMethod == ExpensePaymentMethod.CashDrawer)
        {
            // For example, a session with LogoutAt set, or one opened on a different terminal, is
            // rejected even if it is otherwise present.
            if (_context.ActiveSession == null || _context.ActiveSession.LogoutAt.HasValue || _context.Terminal is null || _context.ActiveSession.TerminalId != _context.Terminal.Id)
            {
                ErrorMessage = "Cash drawer payouts require an active shift on this register.";
                return;
            }
        }

        // The finally block resets IsSaving whether the save succeeds or throws.
        IsSaving = true;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The category name is copied alongside its ID, so the row keeps the name it had at
            // entry time; both timestamps use UTC.
            var expense = new Expense
            {
                Id = Guid.NewGuid(),
                BranchId = _context.Branch.Id,
                TerminalId = _context.Terminal?.Id,
                SessionId = _context.ActiveSession?.Id,
                UserId = _context.ActiveUser.Id,
                ExpenseCategoryId = SelectedCategory.Id,
                CategoryName = SelectedCategory.Name,
                Amount = Amount,
                PaymentMethod = SelectedPaymentMethod,
                Description = Description.Trim(),
                ReceiptImageUrl = ReceiptAttachmentPath,
                ExpenseDate = DateTime.UtcNow,
                IsVoided = false,
                LastModified = DateTime.UtcNow
            };

            db.Expenses.Add(expense);
            await db.SaveChangesAsync();

            // Runs only after SaveChangesAsync succeeds; if it throws, the dialog stays open and
            // shows the error instead.
            SavedSuccessfully = true;
            _syncEngine.RequestExpeditedSync();
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to save expense: " + ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }
}
