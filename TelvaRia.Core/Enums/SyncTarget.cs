namespace TelvaRia.Core.Enums;

// Which counterparty a sync group's traffic flows to and from.
public enum SyncTarget
{
    /// <summary>
    /// Explicit values keep persisted sync group settings stable.
    /// </summary>
    Cloud = 0,
    BranchService = 1,
}
