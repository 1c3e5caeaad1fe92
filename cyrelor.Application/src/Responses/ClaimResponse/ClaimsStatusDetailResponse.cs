/*
 * Record pairing each claim status detail's text with an optional configuration id.
 */
namespace cyrelor.Application.Responses.ClaimResponse;

public record ClaimsStatusDetailResponse
{
    public string ClaimStatus { get; init; } = null!;
    public Guid? ClaimConfigurationStatusId { get; init; }
    public string ReasonInAr { get; init; } = null!;
    public Guid? ClaimConfigurationReasonId { get; init; }
    public string TransferredDepartment { get; init; } = null!;
    public Guid? TransferredDepartmentId { get; init; }
    public string ResolutiveStep { get; init; } = null!;
    public Guid? ResolutiveStepId { get; init; }
    /// <summary>
    /// Unlike the init-only members, these two use set and can change after creation. The null!
    /// initializers leave the strings null until they are assigned.
    /// </summary>
    public string ActionableStep { get; set; } = null!;
    public Guid? ActionableStepid { get; set; }
}
