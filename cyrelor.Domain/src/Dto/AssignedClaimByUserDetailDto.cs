/*
 * Flat display row for one claim assigned to a user, with names held as plain strings rather than
 * linked entities.
 */
namespace cyrelor.Domain.Dto
{
    public class AssignedClaimByUserDetailDto
    {
        public Guid? ClaimId { get; set; }
        public string? PracticeName { get; set; }
        public string? RenderingProvider { get; set; }
        public string? PatientName { get; set; }
        public string? ResponsiblePayer { get; set; }
    }
}
