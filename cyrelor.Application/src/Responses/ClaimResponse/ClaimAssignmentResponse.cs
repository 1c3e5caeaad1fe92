/*
 * Describes an assignment record by its ids, importer and timestamps; ImportedClaimId and
 * UpdatedAt are nullable.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class ClaimAssignmentResponse : BaseResponse
    {
        public Guid Id { get; set; }
        public Guid? ImportedClaimId { get; set; }
        public Guid ImportedByID { get; set; }
        /// <summary>
        /// Starts as null despite its non-nullable type, so it must be assigned.
        /// </summary>
        public string ImportedBy { get; set; } = default!;
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
