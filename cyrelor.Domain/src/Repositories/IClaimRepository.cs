/*
 * Defines claim persistence beyond the generic repository: claim CRUD, bulk import of parsed AR
 * records, status-based lists for NSA, litigation, approval and client intervention, rule fields
 * and values, notes, transfers, assignments and approvals. SaveChangesAsync,
 * CreateExecutionStrategy and BeginTransactionAsync expose Entity Framework Core directly, so a
 * caller can group several of these calls in one transaction. Many writes return an int, while
 * UpdateClaimDetail and ApprovePendingClaims return that count together with a claim id string.
 */
using Microsoft.EntityFrameworkCore.Storage;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories;
public interface IClaimRepository:IAsyncRepository<Claim>
{
    /// <summary>
    /// Lets a caller commit tracked changes at a point it chooses, alongside the transaction
    /// members below.
    /// </summary>
    Task SaveChangesAsync();
    Task<ICollection<Claim>> GetAllClaimsAsync();
    Task<Claim> GetClaimsByIdAsync(Guid id);
    /// <summary>
    /// Looks up by the integer claim id, unlike GetClaimsByIdAsync, which takes the Guid key.
    /// </summary>
    Task<Claim> GetClaimsByClaimIdAsync(int claimId);
    Task AddClaimAsync(Claim claim);
    Task AddClaimAssignmentAsync(List<ClaimAssignment> claimAssignmentList);
    /// <summary>
    /// Bulk-imports one parsed file's records for an app module and a set of payer types; both file
    /// names default to empty strings when left out.
    /// </summary>
    Task AddRangeAsync(InsuranceARRecords insARRecord, Guid appModuleId, ICollection<Guid> payerTypeIdList, string fileName = "", string uploadedFileName = "");

    Task UpdateClaimAsync(Claim claim);
    Task UpdateClaimByIDAsync(Guid id);

    Task DeleteClaimAsync(Guid id);

    /// <summary>
    /// Each queue has a plain status lookup and a ByFilter variant that adds a search term, with
    /// the status passed as an int.
    /// </summary>
    Task<ICollection<Claim>> GetNSAClaims(int nsaClaimStatus);
    Task<ICollection<Claim>> GetNSAClaimsByFilter(string searchTerm, int nsaClaimStatus);
    Task<ICollection<Claim>> GetLitigationClaims(int litigationClaimStatus);
    Task<ICollection<Claim>> GetLitigationClaimsByFilter(string searchTerm, int litigationClaimStatus);
    Task<ICollection<Claim>> GetApprovalClaims(int approvalClaimStatus);
    Task<ICollection<Claim>> GetApprovalClaimsByFilter(string searchTerm, int approvalClaimStatus);
    Task<ICollection<Claim>> GetClientIntervnetionClaims(int clientInterventionClaimStatus);
    Task<ICollection<Claim>> GetClientIntervnetionClaimsByFilter(string searchTerm, int clientInterventionClaimStatus);

    Task<Claim> GetClaimDetails(Guid claimId);

    /// <summary>
    /// Under a retrying EF Core execution strategy, a transaction opened with BeginTransactionAsync
    /// must run inside this strategy's execute call, so the two are used together.
    /// </summary>
    IExecutionStrategy CreateExecutionStrategy();
    Task<IDbContextTransaction> BeginTransactionAsync();


    #region Field Names
    Task<List<ClaimConfigurationRuleField>> GetFieldNamesList(Guid moduleId);
    Task<List<ClaimConfigurationRuleField>> GetFieldNamesListByModuleId(Guid id);
    #endregion

    #region Field Values
    Task<List<ClaimConfigurationRuleFieldValue>> GetFieldValues(Guid id, Guid moduleId);
    #endregion

    #region Field Names
    Task<int> AddFieldNames(ClaimConfigurationRuleField claimConfigurationRuleField);
    #endregion

    #region Field Values
    /// <summary>
    /// The optional arguments default to not adding a payer type value, no role and a null user
    /// list, so a call with only the value and module takes the plain path.
    /// </summary>
    Task<int> AddFieldValue(ClaimConfigurationRuleFieldValue claimConfigurationRuleFieldValue, Guid moduleId, bool isAddingPayerTypeValue = false, Guid? roleId = null, List<Guid> userIdList = null);
    #endregion

    #region Field Names
    Task<int> DeleteFieldNames(Guid claimConfigurationRuleFieldID);
    #endregion

    #region Field Values
    Task<int> DeleteFieldValue(Guid claimConfigurationRuleFieldValueId);
    #endregion

    #region Imported Claims
    Task<ImportedClaim> GetImportedClaimByFileName(string fileName);
    #endregion

    /// <summary>
    /// Deletes an upload history entry by id together with its claims within one app module,
    /// returning an int.
    /// </summary>
    Task<int> DeleteFileUploadHistoryAndAllClaims(Guid id, Guid appModuleId);
    Task AssignClaimsToUsersAsync(List<Claim> Claims, Guid? appmoduleId = null);
    /// <summary>
    /// isSentBAck defaults to false when the caller does not pass it.
    /// </summary>
    Task<int> SaveClaimTransferHistory(Guid claimId, Guid fromDepartmentId, Guid toDepartmentId, bool isSentBAck = false);
    /// <summary>
    /// A rule is added as an entity but updated from its DTO, and its details are added separately
    /// as a collection.
    /// </summary>
    Task<int> AddClaimConfigurationRule(ClaimConfigurationRule claimConfigRule);
    Task<int> UpdateClaimConfigurationRule(ClaimConfigurationRuleDto claimConfigRule);
    Task<int> AddClaimConfigurationRuleDetail(ICollection<ClaimConfigurationRuleDetail> claimConfigRuleDetail);
    /// <summary>
    /// Only appModuleId is required: request, rule id and user id default to none, and ordering
    /// defaults to LastCreated, descending.
    /// </summary>
    Task<ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>> GetClaimConfigurationRules(
        Guid appModuleId, SearchPageRequest<ClaimsRulesSearchOptions>? request = default, Guid? ruleId = null,Guid? userId = null, OrderByEnums.SegregationRulesOrderBy orderBy = OrderByEnums.SegregationRulesOrderBy.LastCreated,
        bool orderByDesc = true);
    /// <summary>
    /// The same listing through EF (the SQL above is SQL Server's): the rules with their details;
    /// ruleId narrows it to one rule.
    /// </summary>
    Task<ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>> GetPagedClaimConfigurationRules(SearchPageRequest<ClaimsRulesSearchOptions> request,
        OrderByEnums.SegregationRulesOrderBy orderBy, bool orderByDesc, Guid? userId = null, Guid? appModuleId = null, Guid? ruleId = null);

    #region Get field details against field name
    /// <summary>
    /// Matches fields by name within one app module and returns a list rather than a single field.
    /// </summary>
    Task<List<ClaimConfigurationRuleField>> GetClaimConfigurationFieldDetail(string fieldName, Guid appModuleid);
    #endregion

    /// <summary>
    /// Applies one claim update made of optional parts (status, reason, transferred department,
    /// resolutive step, follow-up days and note) plus the acting user, role, remarks and completion
    /// flag. It returns the number of records updated together with a claim id string.
    /// </summary>
    Task<(int noOfUpdatedRecords, string claimId)> UpdateClaimDetail(Guid Id, Guid? ClaimConfigurationStatusId, Guid? ClaimConfigurationReasonId, Guid? TransferredDepartmentId, Guid? ResolutiveStepId, int? FollowUpAlertDays, string? Note, Guid currentUserId, string remarks, bool isCompleted, Guid roleId, Guid? UpdateClaimDetail,Guid appModuleId);
    Task<int> DeleteClaimConfigurationRule(Guid id);
    Task<int> AddClaimNote(Note note);
    Task<int> AssignClaimToUserAsync(Guid claimId, Guid userId, Guid moduleId);
    /// <summary>
    /// The optional filter receives the notes query and returns a narrowed one, so callers can
    /// compose operators such as Where or OrderBy.
    /// </summary>
    Task<ICollection<Note>> GetClaimNotes(Guid claimId, Func<IQueryable<Note>, IQueryable<Note>>? filter);
    Task<int> AddTransferredDepartment(TransferredDepartment department);
    Task<int> AddClaimFollowUpAssignmnet(ClaimFollowUpAssignment followUpAssignment, Guid userId);
    Task<int> AddRemarks(Remark remarks);
    Task<int> AddPayerType(PayerType payerType);
    Task<int> DeletePayerType(Guid id);
    Task<int> AddUserCompletedClaim(UserCompletedClaim completedClaim);
    /// <summary>
    /// Updates a field value's text and, optionally, its field, and takes a user id list like the
    /// one AddFieldValue accepts.
    /// </summary>
    Task<int> UpdateFieldValue(Guid id, Guid? fieldId, string fieldValue, List<Guid> userIdList);
    Task<int> UpdateFieldNames(ClaimConfigurationRuleField claimConfigurationRuleField);
    /// <summary>
    /// Approving takes only claim ids and returns a count plus a claim id string; declining also
    /// needs a note and the acting user id and returns only an int.
    /// </summary>
    Task<(int noOfUpdatedRecords, string claimId)> ApprovePendingClaims(ICollection<Guid> claimsIdList);
    Task<int> DeclinePendingClaims(ICollection<Guid> claimsIdList, string note, Guid userId);
}
