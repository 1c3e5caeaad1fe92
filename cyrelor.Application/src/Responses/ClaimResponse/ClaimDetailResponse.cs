/*
 * Init-only claim detail view that combines domain payer, provider and service line entities with
 * assignment and approval flags.
 */
using cyrelor.Domain.Entities.ClaimAggregate;

namespace cyrelor.Application.Responses.ClaimResponse
{
    public record ClaimDetailResponse
    {
        public Guid Id { get; init; }
        /// <summary>
        /// Both nested sections start as null through null! and must be supplied in an initializer.
        /// </summary>
        public PatientAndPayerInformation PatientAndPayerInformation { get; init; } = null!;
        public ProviderAndServiceLocation ProviderAndServiceLocation { get; init; } = null!;
        public string? RiskFactor { get; init; }
        public string? FollowUpAlertDays { get; init; }
        public Guid? AssignedUserOrTeam { get; init; }
        public List<ServiceLine> ServiceLines { get; init; } = [];
        public bool IsApprovalPending { get; init; }
        public string? ChargeId { get; init; }
        /// <summary>
        /// Can be changed after construction, unlike the init-only members, and is false unless
        /// set.
        /// </summary>
        public bool CanAssignToUserTeam { get; set; } = false;
    }
}
