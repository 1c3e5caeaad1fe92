/*
 * Plain data carrier for updating a claim's detail: every reference is an optional Guid, and
 * unlike the other requests it has no ValidateAsync or validator attached.
 */
namespace cyrelor.Application.Requests.Claim;

public class UpdateClaimDetailRequest
{
    public Guid Id { get; set; }
    public Guid? ClaimConfigurationStatusId { get; set; }
    public Guid? ClaimConfigurationReasonId { get; set; }
    public Guid? TransferredDepartmentId { get; set; }
    public Guid? ResolutiveStepId { get; set; }
    public int? FollowUpAlertDays { get; set; }
    public Guid? ActionableStepid { get; set; }
    public string? Note { get; set; }
    public string? Remarks { get; set; }
    public bool IsCompleted { get; set; }
}
