namespace cyrelor.Shared.Enums;

/// <summary>
/// All is a filter value, not a status an item can hold.
/// </summary>
public enum ApprovalManagementStatusEnum
{
    All,
    PendingSuggestions,
    PendingApproval,
    ReAssigned,
    /// <summary>
    /// Tabs and filters ClaimService names.
    /// </summary>
    Prebilling,
    Requested,
    Reported,
    Completed
}
