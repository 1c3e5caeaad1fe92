namespace cyrelor.Shared.Enums;

/// <summary>
/// Only two searchable columns besides All.
/// </summary>
public enum ClaimNotesSearchOptions
   {
    All,
    Notes,
    PerformedBy,
    /// <summary>
    /// Tabs and filters ClaimService names.
    /// </summary>
    LatesOnTop,
    EarlierOnTop,
    /// <summary>
    /// Other names ClaimService gives these members.
    /// </summary>
    None = All
}
