/*
 * Data-only shapes for claim query results. ClaimResponseBase holds the shared claim fields, and
 * the per-view classes either extend it or leave it as is. Wrapper types pair a claim list with
 * separate counters. No type has logic, so nothing keeps the counters in step with the lists;
 * whoever fills them must do that. The import result carries domain Claim entities and RuleDto
 * items, which is why Domain.Dto is imported.
 */
using cyrelor.Domain.Dto;

namespace cyrelor.Application.Responses.ClaimResponse;

/// <summary>
/// The money fields ChargeAmount, TotalPayment and InsuranceBalance are non-nullable, so an unset
/// amount reads as 0m. MER and AgingBucket are nullable, so a missing value stays null.
/// </summary>
public class ClaimResponseBase
{
    public Guid Id { get; set; }
    /// <summary>
    /// A second, integer identifier kept beside the Guid Id; the two are independent properties.
    /// </summary>
    public int ClaimID { get; set; }
    public string? PracticeName { get; set; }
    public string? PracticeDivision { get; set; }
    public bool IsSentBack { get; set; }
    public string? RenderingProvider { get; set; }
    public string? PatientName { get; set; }
    public string? ResponsiblePayer { get; set; }
    public DateTime? DateOfService { get; set; }
    public string? ChargeId { get; set; }
    public DateTime? CreatedDate { get; set; }
    /// <summary>
    /// A nullable decimal rather than a label, so any bucket grouping has to be derived from the
    /// number.
    /// </summary>
    public decimal? AgingBucket { get; set; }
    public decimal ChargeAmount { get; set; }
    public decimal? MER { get; set; }
    public decimal TotalPayment { get; set; }
    public decimal InsuranceBalance { get; set; }
    public string? PayerType { get; set; }
    public string? ServiceType { get; set; }
    public string? AssignedMember { get; set; }
    public string? ClaimStatus { get; set; }
    public string? ReasonInAR { get; set; }
    public string? Status { get; set; }
    public string? StatusCode { get; set; }
    public Guid CreatedBy { get; set; }
    public Guid UpdatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public Guid TenantId { get; set; }
    public bool IsDeleted { get; set; }
}

public class ClaimsReasonResponse : BaseResponse
{
    public Guid Id { get; set; }
    /// <summary>
    /// Declared as a non-nullable string but has no initializer, so it stays null until assigned.
    /// </summary>
    public string Reason { get; set; }
    public Guid? CreatedById { get; set; }
    public string? CreatedByName { get; set; }
    /// <summary>
    /// Here the status enum sits in a property named Status, while ClaimsStatusResponse keeps its
    /// enum in IsActive.
    /// </summary>
    public Shared.Enums.ClaimsReasonStatusEnum Status { get; set; }
    public Guid? UpdateBy { get; set; }
    /// <summary>
    /// UpdatedDate is non-nullable and reads as DateTime.MinValue when unset, while UpdatedAt
    /// beside it stays null.
    /// </summary>
    public DateTime UpdatedDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public class ClaimsStatusResponse : BaseResponse
{
    public Guid Id { get; set; }
    public string Status { get; set; }
    public Guid? CreatedById { get; set; }
    public string? CreatedByName { get; set; }
    /// <summary>
    /// Despite the name, this holds a ClaimsStatusStatusEnum value, not a bool.
    /// </summary>
    public Shared.Enums.ClaimsStatusStatusEnum IsActive { get; set; }
    public Guid? UpdateBy { get; set; }
    public DateTime UpdatedDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}




/// <summary>
/// Adds three string fields to the base; Units is text, so it must be parsed before any numeric
/// use.
/// </summary>
public class DynamicClaims : ClaimResponseBase
{

    public string TransferredDepartment { get; set; }
    public string CPT { get; set; }
    public string Units { get; set; }
}

public class DynamicClaimsResponse
{
    public List<DynamicClaims> Claims { get; set; }
    public int TotalClaims { get; set; }
    public int AssignedClaims { get; set; }
    public int PendingClaims { get; set; }
    public int ResolvedClaims { get; set; }
    public int CompletedClaims { get; set; }
    /// <summary>
    /// Both of these properties are nullable and stay null unless set, while the other counters
    /// default to 0.
    /// </summary>
    public List<TabbedClaimCount>? TabbedClaimCount { get; set; }
    public int? TabbedClaimsUserType { get; set; }
    public int ClaimsByAgingBucket { get; set; }
    public decimal OutstandingARAmount { get; set; }
    /// <summary>
    /// An int, so a rate with a fractional part cannot be stored here.
    /// </summary>
    public int ResolutionRate { get; set; }
    public int LastImportedClaims { get; set; }
    public bool IsSupervisor { get; set; }
    public int WorkedClaims { get; set; }
    /// <summary>
    /// The KPI counters are separate properties from the plain counts above; neither set is
    /// computed from the other.
    /// </summary>
    public int TotalClaimsKPI { get; set; }
    public int ImportedClaimsKPI { get; set; }
    public int AssignedClaimsKPI { get; set; }
    public int PendingClaimsKPI { get; set; }
    public int WorkedClaimsKPI { get; set; }
    public int CompletedClaimsKPI { get; set; }
}

/// <summary>
/// A record with init-only properties, so instances compare by value and cannot change after
/// initialization.
/// </summary>
public record TabbedClaimCount
{
    public string Name { get; init; }
    public int Count { get; init; }
    public string Status { get; init; }
}

/// <summary>
/// Adds no members; it exists only as a separate type for the commercial claim list.
/// </summary>
public class CommercialClaims : ClaimResponseBase
{

}

public class CommercialClaimsResponse
{
    public List<CommercialClaims> Claims { get; set; }
    public int TotalClaims { get; set; }
    public int AssignedClaims { get; set; }
    public int PendingClaims { get; set; }
    public int ResolvedClaims { get; set; }
}

public class ClientIntervention : ClaimResponseBase
{

}

public class ClientInterventionResponse : BaseResponse
{
    public List<ClientIntervention> Claims { get; set; }
    public int TotalClaims { get; set; }
    public int Requested { get; set; }
    public int Reported { get; set; }
    public int Completed { get; set; }
}

public class ImportClaimsResponse
{
    /// <summary>
    /// Has no initializer and is null until set, unlike UnIdentifiedClaims and RuleList, which
    /// start as empty lists.
    /// </summary>
    public List<Domain.Entities.ClaimAggregate.Claim> ImportedClaims { get; set; }
    public List<Domain.Entities.ClaimAggregate.Claim> UnIdentifiedClaims { get; set; } = new();
    public int TotalImportedClaims { get; set; }
    /// <summary>
    /// Each category has a count paired with a decimal balance. None is derived from the lists, so
    /// the caller sets all of them.
    /// </summary>
    public decimal TotalImportedClaimsBalance { get; set; }
    public int TotalUnidentifiedClaims { get; set; }
    public decimal TotalUnidentifiedClaimsBalance { get; set; }
    public int TotalImportedSuccessfullyClaims { get; set; }
    public decimal TotalImportedSuccessfullyClaimsBalance { get; set; }
    public int TotalCommercialClaims { get; set; }
    public decimal TotalCommercialClaimsBalance { get; set; }
    public int TotalMVAClaims { get; set; }
    public decimal TotalMVAClaimsBalance { get; set; }
    public int TotalWCClaims { get; set; }
    public decimal TotalWCClaimsBalance { get; set; }
    public int TotalArbitrationClaims { get; set; }
    public decimal TotalArbitrationClaimsBalance { get; set; }
    public int TotalLitigationClaims { get; set; }
    public decimal TotalLitigationClaimsBalance { get; set; }
    public int TotalNSAClaims { get; set; }
    public decimal TotalNSAClaimsBalance { get; set; }
    public string? UpdateMessage { get; set; }

    public List<RuleDto> RuleList { get; set; } = new();
}

/// <summary>
/// Id and UniqueFileName can be set after construction; the rest are init-only. ImportedAt is a
/// string, not a DateTime.
/// </summary>
public sealed class ImportedClaimHistoryResponse : BaseResponse
{
    public Guid Id { get; set; }
    public int ImportedClaims { get; init; }
    public Guid? ImportedByID { get; init; }

    public string? ImportedBy { get; init; }
    public string ImportedAt { get; init; }

    public string? FileName { get; init; }
    public string? UniqueFileName { get; set; }

}
