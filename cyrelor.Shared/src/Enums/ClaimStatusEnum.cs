namespace cyrelor.Shared.Enums;

  /// <summary>
  /// UnAssigned is value 0, so a newly created claim defaults to it.
  /// </summary>
  public enum ClaimStatusEnum
  {
    UnAssigned,
    Assigned,
    Inprogress,
    PendingExternal,
    /// <summary>
    /// Nothing sets a claim's status, so an imported claim keeps the default, UnAssigned.
    /// </summary>
    ImportCompleted = UnAssigned
  }
