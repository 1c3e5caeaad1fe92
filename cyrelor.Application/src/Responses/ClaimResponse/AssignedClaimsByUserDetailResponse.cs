/*
 * Read-only record carrying one claim's Guid and the names of its practice, rendering provider,
 * patient and responsible payer as plain strings.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public record AssignedClaimsByUserDetailResponse
    {
        public Guid ClaimId { get; init; }
        public string PracticeName { get; init; }
        public string RenderingProvider { get; init; }
        public string PatientName { get; init; }
        public string ResponsiblePayer { get; init; }
    }
}
