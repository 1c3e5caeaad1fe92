/*
 * Positional record describing an actionable step: its id, name, audit fields and active flag,
 * with its timestamps also given as preformatted strings.
 */
using System;

namespace cyrelor.Application.Responses.AppealManagement
{
    public record ActionableStepResponse(
     Guid Id,
     string StepName,
     Guid? CreatedById,
     string? CreatedByName,
     Guid? UpdatedBy,
     DateTime? CreatedAt,
     DateTime? UpdatedAt,
     bool IsActive,
     string? CreatedAtFormatted,
     string? UpdatedAtFormatted,
     string? CreatedAtTimeOnlyFormatted,
     string? CreatedAtDateOnlyFormatted,
     string? UpdatedAtTimeOnlyFormatted,
     string? UpdatedAtDateOnlyFormatted
 );
}
