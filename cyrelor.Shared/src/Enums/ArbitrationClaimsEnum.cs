namespace cyrelor.Shared.Enums;

/// <summary>
/// Imported is value 0, so an unset field reads as Imported.
/// </summary>
public enum ArbitrationClaimsEnum
{
  Imported,
  Transferred,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  Arbitration = Imported
}
