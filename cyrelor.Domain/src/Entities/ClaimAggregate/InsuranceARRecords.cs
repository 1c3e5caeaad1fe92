/*
 * Two containers hold the outcome of an insurance AR import. Each carries counts and balances of
 * imported and unidentified claims, the claim lists, the AR rows read, the rule entries, and AR
 * rows grouped under a long key. InsuranceARRecordsForMER keeps the same counts but holds
 * ClaimSnapshotForMER items instead of Claim, has no unidentified list, and keys its rules by
 * string.
 */
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class InsuranceARRecords : BaseEntity,IAggregateRoot
{
    public Guid ImportedById { get; set; }
   

    public string UpdateMessage { get; set; }
    public int TotalImportedClaims { get; set; }
    /// <summary>
    /// Counts and balances are stored values; nothing here sums them from the claim lists.
    /// </summary>
    public decimal TotalImportedClaimsBalance { get; set; }
    public int TotalUnidentifiedClaims { get; set; }
    public decimal TotalUnidentifiedClaimsBalance { get; set; }

    public List<Claim> Claims { get; set; } = new List<Claim>();
    public List<Claim> ImportedClaims { get; set; } = new List<Claim>();
    public List<Claim> UnIdentifiedClaims { get; set; } = new List<Claim>();

    public List<ARModel> ARRecList { get; set; } = new List<ARModel>();
    public List<RuleDto> RuleList { get; set; } = new List<RuleDto>();
    /// <summary>
    /// A public field, not a property, sharing its name with the ARModel type. System.Text.Json
    /// leaves fields out unless field serialization is turned on.
    /// </summary>
    public Dictionary<long, List<ARModel>> ARModel = new Dictionary<long, List<ARModel>>();
}

public class InsuranceARRecordsForMER : BaseEntity, IAggregateRoot
{
    public Guid ImportedById { get; set; }

    public int TotalImportedClaims { get; set; }
    public decimal TotalImportedClaimsBalance { get; set; }
    public int TotalUnidentifiedClaims { get; set; }
    public decimal TotalUnidentifiedClaimsBalance { get; set; }

    public List<ClaimSnapshotForMER> Claims { get; set; } = new List<ClaimSnapshotForMER>();
    public List<ClaimSnapshotForMER> ImportedClaims { get; set; } = new List<ClaimSnapshotForMER>();

    public List<ARModel> ARRecList { get; set; } = new List<ARModel>();
    /// <summary>
    /// Keyed by string, so Add throws on a repeated key while the indexer overwrites the earlier
    /// rule.
    /// </summary>
    public Dictionary<string, RuleDto> RuleList { get; set; } = new Dictionary<string, RuleDto>();
    public Dictionary<long, List<ARModel>> ARModel = new Dictionary<long, List<ARModel>>();
}
