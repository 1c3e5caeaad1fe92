/*
 * Positional records pairing a Guid with label text, plus a note record whose creation time is a
 * string.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public record ResolutiveStepDDL_Response(Guid Id, string ResolutiveStep);
    public record ClaimStatusDDL_Response(Guid Id, string Status);
    public record ClaimConfigurationReasonDDL_Response(Guid Id, string Reason);
    public record ClaimNotesResponse(string NotesSummary, string Note, string createdBy, string createdDateTime);
}
