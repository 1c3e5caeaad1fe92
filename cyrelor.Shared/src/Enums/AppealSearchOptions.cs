/*
 * Appeal search fields; each KeyWord member and DateCreated is an alias of an earlier member and
 * shares its value.
 */
namespace cyrelor.Shared.Enums;

public enum AppealSearchOptions
  {
    All,
    ClaimId,
    PatientName,
    PracticeName,
    RenderingProvider,
    CreatedAt,
    PayerName,
    DateOfService,
    /// <summary>
    /// DateCreated equals CreatedAt, which is 5.
    /// </summary>
    DateCreated = CreatedAt,
    PatientNameKeyWord = PatientName,
    PracticeNameKeyWord = PracticeName,
    RenderingProviderKeyWord = RenderingProvider,
    PayerNameKeyWord = PayerName,
}
