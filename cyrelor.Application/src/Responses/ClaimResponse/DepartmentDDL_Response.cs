/*
 * Positional record pairing a department's Guid Id with its name.
 */
namespace cyrelor.Application.Responses.ClaimResponse;

public record DepartmentDDL_Response (Guid Id, string Department);
