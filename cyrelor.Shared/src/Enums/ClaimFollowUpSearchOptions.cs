/*
 * Search fields for claim follow-ups; the last three members are aliases of earlier ones.
 */
namespace cyrelor.Shared.Enums;

public enum ClaimFollowUpSearchOptions
  {
    All,
    PatientName,
    PracticeName,
    RenderingProvider,
    PayerName,
    DateOfService,
    CreatedBy,
    CreatedDate,
    /// <summary>
    /// DateCreated, Practice and Provider share the values of CreatedDate, PracticeName and
    /// RenderingProvider.
    /// </summary>
    DateCreated = CreatedDate,
    Practice = PracticeName,
    Provider = RenderingProvider
  }
