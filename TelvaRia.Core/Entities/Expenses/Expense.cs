/*
 * A branch's expense as stored in the Expenses table: who recorded it, where, against which
 * category, how it was paid, plus the sync fields of IPushSyncable and ISequenced.
 */
using TelvaRia.Core.Enums;
using TelvaRia.Core.Sync;

namespace TelvaRia.Core.Entities.Expenses;

/// <summary>
/// Money spent by a branch. ReceiptImageUrl is the path of the receipt's copy on this till.
/// </summary>
public class Expense : IPushSyncable, ISequenced
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BranchId { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid? SessionId { get; set; }
    public Guid UserId { get; set; }
    public Guid ExpenseCategoryId { get; set; }
    /// <summary>
    /// CategoryName is kept beside ExpenseCategoryId, so the category's name can be read off the
    /// expense row itself.
    /// </summary>
    public string CategoryName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public ExpensePaymentMethod PaymentMethod { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? ReceiptImageUrl { get; set; }
    /// <summary>
    /// Both timestamps default to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime ExpenseDate { get; set; } = DateTime.UtcNow;
    public bool IsVoided { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    public DateTime? SyncedAt { get; set; }
    public int SyncAttempts { get; set; }
    public string? LastSyncError { get; set; }
    public DateTime? CloudReceivedAt { get; set; }
    public Guid? PushedByTerminalId { get; set; }
    public long Seq { get; set; }
}
