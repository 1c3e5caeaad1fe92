namespace cyrelor.Shared.Enums;

/// <summary>
/// Only two searchable columns besides All.
/// </summary>
public enum ClaimNotesSearchOptions
   {
    All,
    Notes,
    PerformedBy
  }
