/*
 * Response shapes for appeal work on claims. AppealClaimResponse carries one claim's identity,
 * amounts, assignment and status texts, plus its notes and service lines.
 * AdditionalAppealInfoResponse carries contact details and free-text notes. Collection properties
 * start empty, so consumers can enumerate them without null checks. String properties stay null
 * until they are set.
 */
using cyrelor.Domain.Dto;

namespace cyrelor.Application.Responses.AppealManagement;

public class AdditionalAppealInfoResponse:BaseResponse
{
    
    public string ContactName { get; set; }
    public string ContactPhoneNo { get; set; }
    public string ContactEmail { get; set; }
    public string AdditionalNotes { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null means no update time has been recorded.
    /// </summary>
    public DateTime? UpdatedAt { get; set; } = null;


}
public class AppealClaimResponse : BaseResponse
{
    public Guid Id { get; set; }
    /// <summary>
    /// An int kept alongside the Guid Id. Don't swap one for the other when looking up a claim.
    /// </summary>
    public int ClaimID { get; set; }
    public string PracticeName { get; set; }
    public string RenderingProvider { get; set; }
    public string PatientName { get; set; }
    public string ResponsiblePayer { get; set; }
     public DateTime? DateOfService { get; set; }
    public DateTime? CreatedDate { get; set; }
    public decimal? AgingBucket { get; set; }
    public decimal ChargeAmount { get; set; }
    public decimal? MER { get; set; }
    public decimal TotalPayment { get; set; }
    public decimal InsuranceBalance { get; set; }
    public string PayerType { get; set; }
    public string ServiceType { get; set; }
    public string AssignedMember { get; set; }
    public string ClaimStatus { get; set; }
    public string ReasonInAR { get; set; }
    public string Status { get; set; }
    public List<EmbeddedValueWithCreationInfo> Notes { get; set; } = new();
    public DateTime? PatientDateOfBirth { get; set; }
    public string StatusCode { get; set; }
    public ICollection<ServiceLineResponse> ServiceLines { get; set; } = new List<ServiceLineResponse>();

}
/// <summary>
/// Does not derive from BaseResponse. Units and amount arrive as strings, so parse them before any
/// arithmetic.
/// </summary>
public class ServiceLineResponse
{
    public Guid Id { get; set; }
    public string Units { get; set; }
    public string ChargedAmount { get; set; }
    public string CPTCode { get; set; }
}
