/*
 * Declares the claims application service contract. It covers listing and paging claims by
 * category and status, and maintaining the reason, status, resolutive-step, department, payer-type
 * and configuration-rule lookups. It also covers editing a single claim and handling imported
 * files, approval and export. Every call is asynchronous and wraps its outcome in ApiResult: bare
 * when only success or failure is reported, generic when data comes back. Paged queries pair a
 * SearchPageRequest with a SearchPageResponse of the same search-options type, so the request type
 * fixes the result type. Many listings and lookups are scoped by a module Guid that the caller
 * passes explicitly.
 */
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static cyrelor.Shared.Enums.OrderByEnums;

namespace cyrelor.Application.Interfaces
{
    /// <summary>
    /// Partially qualified names below such as Requests.Claim and Domain.Dto are resolved by
    /// searching outward through the enclosing cyrelor namespaces.
    /// </summary>
    public interface IClaimService : IAppService
    {
        /// <summary>
        /// Unfiltered counterpart of the filter call below: no paging request, module or ordering
        /// is passed, yet the same paged response type comes back.
        /// </summary>
        Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetAllClaims();
        /// <summary>
        /// Optional parameter values are compiled into each call site from this declaration. A call
        /// passing only request, module and source asks to show unidentified claims, sorted by
        /// ClaimsOrderBy.Id descending. Changing a default here reaches callers only when they are
        /// recompiled. Source is nullable but has no default, so it must still be passed, possibly
        /// as null.
        /// </summary>
        Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetAllClaimsByFilter(SearchPageRequest<AllClaimsSearchOptions> request, Guid appModuleId, ArbitrationClaimsEnum? source ,bool isShowingUnIdentifiedClaims = true, ClaimsOrderBy orderBy = ClaimsOrderBy.Id, bool orderByDesc = true);
        /// <summary>
        /// Unlike the call above, orderBy has no default and source comes before appModuleId, so
        /// positional arguments cannot be copied between the two. The date range arrives as plain
        /// strings whose format the signature does not fix.
        /// </summary>
        Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetDashboardAllClaimsByFilter(SearchPageRequest<AllClaimsSearchOptions> request,string startDate,string endDate, ArbitrationClaimsEnum? source, Guid appModuleId, ClaimsOrderBy orderBy, bool orderByDesc = true);
        /// <summary>
        /// Commercial, MVA, WC and arbitration each get a pair of calls: one takes only a status,
        /// the other a status plus a paging request. Both calls in a pair are typed to that
        /// category's own search options.
        /// </summary>
        Task<ApiResult<SearchPageResponse<CommercialClaimsSearchOptions>>> GetCommercialClaims(CommercialStatusEnum status);
        Task<ApiResult<SearchPageResponse<CommercialClaimsSearchOptions>>> GetCommercialClaimsByFilter(CommercialStatusEnum status, SearchPageRequest<CommercialClaimsSearchOptions> request);
        Task<ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>> GetMVAClaims(MVAStatusEnum status);
        Task<ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>> GetMVAClaimsByFilter(MVAStatusEnum status, SearchPageRequest<MVAClaimsSearchOptions> request);
        Task<ApiResult<SearchPageResponse<WCClaimsSearchOptions>>> GetWCClaims(WCStatusEnum status);
        Task<ApiResult<SearchPageResponse<WCClaimsSearchOptions>>> GetWCClaimsByFilter(WCStatusEnum status, SearchPageRequest<WCClaimsSearchOptions> request);
        Task<ApiResult<SearchPageResponse<ArbitrationClaimsSearchOptions>>> GetArbitrationClaims(ArbitrationStatusEnum status);
        Task<ApiResult<SearchPageResponse<ArbitrationClaimsSearchOptions>>> GetArbitrationClaimsByFilter(ArbitrationStatusEnum status, SearchPageRequest<ArbitrationClaimsSearchOptions> request);

        /// <summary>
        /// NSA, litigation, approval and client intervention break that pattern. The unfiltered
        /// call takes the status as a raw int and returns domain entities. The filtered call takes
        /// the typed status enum and returns pages of the shared ClaimSearchOptions.
        /// </summary>
        Task<ApiResult<ICollection<NSAClaim>>> GetNSAClaims(int nsaClaimStatus);
        Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetNSAClaimsByFilter(NSAStatusEnum status, SearchPageRequest<ClaimSearchOptions> request);

        Task<ApiResult<ICollection<LitigationClaim>>> GetLitigationClaims(int litigationClaimStatus);
        Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetLitigationClaimsByFilter(LitigationStatusEnum status, SearchPageRequest<ClaimSearchOptions> request);

        Task<ApiResult<ICollection<ApprovalClaim>>> GetApprovalClaims(int approvalClaimStatus);
        Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetApprovalClaimsByFilter(ApprovalManagementStatusEnum status, SearchPageRequest<ClaimSearchOptions> request);

        /// <summary>
        /// Combines module, payer type and tab options with the paging request; orderBy is required
        /// and only the sort direction defaults to descending.
        /// </summary>
        Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetFilteredDynamicClaims(Guid appModuleId, Guid payerTypeId, TabbedClaimSearchOptions tabbedClaimSearchOption, SearchPageRequest<ClaimSearchOptions> request,ArbitrationClaimsEnum? source ,ClaimsOrderBy orderBy, bool orderByDesc = true);

        Task<ApiResult<ICollection<ClientIntervention>>> GetClientInterventionClaims(int interventionClaimStatus);
        Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetClientInterventionClaimsByFilter(ClientInterventionStatusEnum status, SearchPageRequest<ClaimSearchOptions> request);

        Task<ApiResult<SearchPageResponse<ClaimAssignmentSearchOptions>>> GetClaimAssignmentsByFilter(SearchPageRequest<ClaimAssignmentSearchOptions> request);

        /// <summary>
        /// Both filters are optional nullable Guids, so a call with no arguments passes null for
        /// each.
        /// </summary>
        Task<ApiResult> DeleteClaims(Guid? appModuleId = null, Guid? ruleId = null);
        /// <summary>
        /// Reasons and statuses are managed through mirrored sets of calls: add from a request,
        /// list all or by module with a sort key, fetch by id, switch the active state through an
        /// enum, rename and delete.
        /// </summary>
        Task<ApiResult> AddClaimsReason(Requests.Claim.ClaimsAddReasonRequest request);
        Task<ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>> GetClaimsReasons();
        Task<ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>> GetClaimsReasonsByFilter(SearchPageRequest<ClaimsReasonsSearchOptions> request, Guid moduleId, GetReasonOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult<ClaimsReasonResponse>> GetClaimsReasonById(Guid Id);
        Task<ApiResult> UpdateClaimsReasonStatus(Guid id,ClaimsReasonStatusEnum IsActive);
        Task<ApiResult> UpdateClaimsReasonName(Guid id, string Name);
        Task<ApiResult> DeleteClaimsReason(Guid id);
        Task<ApiResult> AddClaimsStatus(Requests.Claim.ClaimsAddStatusRequest request);
        Task<ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>> GetClaimsStatuses();
        Task<ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>> GetClaimsStatusesByFilter(SearchPageRequest<ClaimsStatusesSearchOptions> request, Guid moduleId, GetClaimStatusOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult<ClaimsStatusResponse>> GetClaimsStatusById(Guid Id);
        Task<ApiResult> UpdateClaimsStatusStatus(Guid id, ClaimsStatusStatusEnum IsActive);
        Task<ApiResult> UpdateClaimsStatusName(Guid id, string Name);
        Task<ApiResult> DeleteClaimsStatus(Guid id);

        /// <summary>
        /// Rule creation returns a string payload while update and delete return an int, and the
        /// rule id alone identifies the rule to delete.
        /// </summary>
        Task<ApiResult<string>> AddClaimConfigurationRule(Requests.Claim.CreateClaimConfigurationRuleRequest claimConfigRuleRequest);
        Task<ApiResult<int>> UpdateClaimConfigurationRule(Requests.Claim.UpdateClaimConfigurationRuleRequest claimConfigRuleRequest);
        Task<ApiResult<int>> DeleteClaimConfigurationRule(Guid ruleId);
        Task<ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>> GetClaimConfigurationRules(SearchPageRequest<ClaimsRulesSearchOptions> request, Guid appModuleId, SegregationRulesOrderBy orderBy, bool orderByDesc = true);
        /// <summary>
        /// These two share an identical signature, so only the method name tells a caller which
        /// lookup it gets.
        /// </summary>
        Task<ApiResult<List<ClaimConfigurationRuleField>>> GetFieldNamesList(Guid  moduleId);
        Task<ApiResult<List<ClaimConfigurationRuleField>>> GetFieldNamesListByModuleId(Guid moduleId);
        /// <summary>
        /// Field values are read by an id paired with a module id, both required.
        /// </summary>
        Task<ApiResult<List<Domain.Dto.FieldValueDto>>> GetFieldValues(Guid id, Guid  moduleId);
        Task<ApiResult> AddFieldNames(Requests.Claim.AddClaimConfigurationRuleFieldRequest claimConfigurationRuleField);
        Task<ApiResult> AddFieldValue(Requests.Claim.AddClaimConfigurationRuleFieldValueRequest claimConfigurationRuleFieldValue);
        Task<ApiResult> DeleteFieldNames(Guid claimConfigurationRuleFieldID);
        Task<ApiResult> DeleteFieldValue(Guid claimConfigurationRuleFieldValueId);

        /// <summary>
        /// GetClaimDetail takes an id and GetClaimDetails a claimId, and they return different
        /// response types, so the two are not interchangeable.
        /// </summary>
        Task<ApiResult<ClaimDetailResponse>> GetClaimDetail(Guid id);
        Task<ApiResult<ClaimDetailsResponse>> GetClaimDetails(Guid claimId);
        Task<ApiResult<ICollection<DepartmentDDL_Response>>> GetTransferredDepartmentsDdl(Guid appModuleId);
        /// <summary>
        /// Each dropdown source here is scoped by appModuleId and returns a collection of its own
        /// DDL response type.
        /// </summary>
        Task<ApiResult<ICollection<ClaimStatusDDL_Response>>> GetClaimStatusDdl(Guid appModuleId);
        Task<ApiResult<ICollection<ClaimConfigurationReasonDDL_Response>>> GetClaimReasonsDdl(Guid appModuleId);
        Task<ApiResult<ICollection<ResolutiveStepDDL_Response>>> GetResolutiveStepsDdl(Guid appModuleId);
        Task<ApiResult> UpdateClaimDetail(Requests.Claim.UpdateClaimDetailRequest request);
        /// <summary>
        /// Assignment needs the claim, the target user and the module together; all three are
        /// non-nullable Guids.
        /// </summary>
        Task<ApiResult> AssignClaimToUser(Guid claimId, Guid userId, Guid moduleId);
        Task<ApiResult<SearchPageResponse<ClaimNotesSearchOptions>>> GetClaimNotes(SearchPageRequest<ClaimNotesSearchOptions> request, Guid claimId);
        Task<ApiResult> AddClaimNote(Requests.Claim.AddClaimNoteRequest request);

        Task<ApiResult> AddClaimFollowUpAlert(Requests.Claim.AddFollowUpAssignmentRequest request);
        Task<ApiResult> AddTransferredDepartment(Requests.Claim.AddTransferredDepartmentRequest request);
        Task<ApiResult<SearchPageResponse<TransferredDepartmentSearchOptions>>> GetTransferredDepartmentsByFilter(SearchPageRequest<TransferredDepartmentSearchOptions> request);
        Task<ApiResult> UpdateTransferredDepartment(Requests.Claim.UpdateTransferredDepartmentRequest request);
        Task<ApiResult> DeleteDepartment(Guid id);

        Task<ApiResult<ResolutiveStep>> GetResolutiveStepById(Guid id);
        Task<ApiResult> AddResolutiveStep(Requests.Claim.AddResolutiveStepRequest request);
        Task<ApiResult<SearchPageResponse<ResolutiveStepSearchOptions>>> GetResolutiveStepsByFilter(SearchPageRequest<ResolutiveStepSearchOptions> request, Guid moduleId, GetResolutiveStepOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult> UpdateResolutiveStep(Requests.Claim.UpdateResolutiveStepRequest request);
        Task<ApiResult> DeleteResolutiveStep(Guid id);

        /// <summary>
        /// Upload history is reached through three signatures. The first is the filtered history
        /// per module with a sort key. The second is a per-user view keyed by assigned date, file
        /// name and importer. The third is a per-claim view keyed by user and assigned date with
        /// tab options.
        /// </summary>
        Task<ApiResult<SearchPageResponse<ImportedClaimSearchOptions>>> GetFilteredFileUploadHistory(SearchPageRequest<ImportedClaimSearchOptions> request, Guid appModuleId ,GetClaimHistoryOrderBy orderBy,bool orderByDesc = true);
        /// <summary>
        /// The imported date is a string rather than a DateTime, so the signature leaves its format
        /// open.
        /// </summary>
        Task<ApiResult<ICollection<ImportedClaimByRoleResponse>>> GetImportedClaimsByRole(string importedDate);
        Task<ApiResult<SearchPageResponse<AssignedClaimsByUserSearchOptions>>> GetFileUploadHistoryByUser(string assignedDate, SearchPageRequest<AssignedClaimsByUserSearchOptions> request, string fileName, Guid importedById);
        Task<ApiResult<SearchPageResponse<AssignedClaimsByUserDetailSearchOptions>>> GetFileUploadHistoryByAssignedClaims(Guid userId, string assignedDate, TabbedClaimSearchOptions searchoptions, SearchPageRequest<AssignedClaimsByUserDetailSearchOptions> request);
        Task<ApiResult> DeletePayerType(Guid id);
        Task<ApiResult> UpdatePayerType(Requests.Claim.UpdatePayerTypeRequest request);
        Task<ApiResult<List<Domain.Dto.EmbeddedValueDto>>> GetPayerTypes(Guid moduleId);
        Task<ApiResult> AddPayerType(Requests.Claim.AddPayerTypeRequest request);
        Task<ApiResult<SearchPageResponse<PayerTypeSearchOptions>>> GetFilteredPayerTypes(SearchPageRequest<PayerTypeSearchOptions> request, Guid moduleId, PayerTypeOrderBy orderBy, bool orderByDesc = true);
        /// <summary>
        /// Updating field names reuses the add request type rather than a separate update request.
        /// </summary>
        Task<ApiResult> UpdateFieldNames(Requests.Claim.AddClaimConfigurationRuleFieldRequest request);
        /// <summary>
        /// The field id is nullable here and the new value is passed as a string named PayerType.
        /// </summary>
        Task<ApiResult> UpdateFieldValue(Guid id, Guid? fieldId, string PayerType);
        Task<ApiResult<List<ClaimConfigFieldValueResponse>>> GetFieldValuesByFieldName(string fieldName);
        Task<ApiResult<List<ClaimConfigFieldValueResponse>>> GetFieldValuesByFieldNameByModuleId(string fieldName, Guid moduleId);
        Task<ApiResult<List<ClaimConfigFieldValueOneModuleResponse>>> GetFieldValuesByFieldNameForAllModules(string fieldName);
        Task<ApiResult<Responses.DownloadFile.DownloadFileResponse>> DownloadImportedFile(string filename);
        Task<ApiResult<ICollection<Domain.Dto.ClaimConfigurationRuleDto>>> GetClaimConfigurationRuleById(Guid ruleId, Guid appModuleId);
        Task<ApiResult> ApprovePendingClaims(Requests.Claim.ApproveClaimsRequest request);
        Task<ApiResult> DeclinePendingClaims(Requests.Claim.DeclineClaimsRequest request);
        /// <summary>
        /// Unlike the reason and status toggles, which take enums, this switch takes a plain bool.
        /// </summary>
        Task<ApiResult> UpdateClaimConfigFieldValueStatus(Guid id,bool status);
        Task<ApiResult> DeleteFileUploadHistoryAndAllClaims(Guid id,Guid appModuleId);
        /// <summary>
        /// Sending a claim back reuses the note request type, the same one AddClaimNote takes.
        /// </summary>
        Task<ApiResult> SendBackClaim(Requests.Claim.AddClaimNoteRequest request);
        Task<ApiResult> AssignPayerTypesToClaims(Requests.Claim.AssignPayerTypeToClaimRequest request);
        /// <summary>
        /// Both export calls return raw file bytes inside ApiResult; the MER variant takes an
        /// in-memory list of snapshot entities instead of a request.
        /// </summary>
        Task<ApiResult<byte[]>> ExportClaims(Requests.Claim.ExportClaimsRequest request);
        Task<ApiResult<byte[]>> ExportClaimsFromMER(List<Domain.Entities.PaymentValidation.ClaimSnapshotForMER> claims);
        Task<ApiResult<Responses.ClaimResponse.ClaimsStatusDetailResponse>> GetClaimStatusDetail(Guid id);
        /// <summary>
        /// Returns the generated summary as a string for the claim id given.
        /// </summary>
        Task<ApiResult<string>> GenerateAIBasedClaimSummary(Guid id);
    }
}
