/*
 * Maps IClaimService's search and detail members onto implementations in the other parts of this
 * partial class, each as one forwarding call. The only work done here is renaming and reordering
 * arguments. Filtering, paging, ordering and error handling come from the target method, so a
 * change to a target's parameter list must be matched on the line that calls it.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services;

/// <summary>
/// IClaimService members whose fullest copy stands under another name or parameter order in the
/// other parts: each calls that copy.
/// </summary>
public partial class ClaimService : IClaimService, IAppService
{
    /// <summary>
    /// By default, unidentified claims are included and the order is descending by Id. The target
    /// takes the ordering pair before the unidentified flag and takes the source last, so the two
    /// booleans must not be swapped when editing.
    /// </summary>
    public Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetAllClaimsByFilter(SearchPageRequest<AllClaimsSearchOptions> request, Guid appModuleId, ArbitrationClaimsEnum? source, bool isShowingUnIdentifiedClaims = true, ClaimsOrderBy orderBy = ClaimsOrderBy.Id, bool orderByDesc = true)
        => ApplySearchByType(request, appModuleId, orderBy, orderByDesc, isShowingUnIdentifiedClaims, source);

    /// <summary>
    /// The date range arrives as strings and is passed on untouched after the module id. The source
    /// moves from the middle of the list to the end.
    /// </summary>
    public Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetDashboardAllClaimsByFilter(SearchPageRequest<AllClaimsSearchOptions> request, string startDate, string endDate, ArbitrationClaimsEnum? source, Guid appModuleId, ClaimsOrderBy orderBy, bool orderByDesc = true)
        => AllClaims(request, appModuleId, startDate, endDate, orderBy, orderByDesc, source);

    /// <summary>
    /// The status moves from first to second place. With two arguments, this call binds to the
    /// paged overload, not the single-int overload of the same name that returns a plain
    /// collection.
    /// </summary>
    public Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetApprovalClaimsByFilter(ApprovalManagementStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
        => GetApprovalClaims(request, status);

    public Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetClientInterventionClaimsByFilter(ClientInterventionStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
        => GetClientInterventionClaims(request, status);

    /// <summary>
    /// The request moves to the front. The module, payer type, tab, source and ordering then follow
    /// in the order the public signature lists them.
    /// </summary>
    public Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetFilteredDynamicClaims(Guid appModuleId, Guid payerTypeId, TabbedClaimSearchOptions tabbedClaimSearchOption, SearchPageRequest<ClaimSearchOptions> request, ArbitrationClaimsEnum? source, ClaimsOrderBy orderBy, bool orderByDesc = true)
        => GetDynamicClaims(request, appModuleId, payerTypeId, tabbedClaimSearchOption, source, orderBy, orderByDesc);

    /// <summary>
    /// This and the two members below keep the argument order unchanged; only the method name
    /// differs.
    /// </summary>
    public Task<ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>> GetClaimsReasonsByFilter(SearchPageRequest<ClaimsReasonsSearchOptions> request, Guid moduleId, GetReasonOrderBy orderBy, bool orderByDesc = true)
        => GetAllClaimReasonAsync(request, moduleId, orderBy, orderByDesc);

    public Task<ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>> GetClaimsStatusesByFilter(SearchPageRequest<ClaimsStatusesSearchOptions> request, Guid moduleId, GetClaimStatusOrderBy orderBy, bool orderByDesc = true)
        => GetClaimStatusesAsync(request, moduleId, orderBy, orderByDesc);

    public Task<ApiResult<SearchPageResponse<ResolutiveStepSearchOptions>>> GetResolutiveStepsByFilter(SearchPageRequest<ResolutiveStepSearchOptions> request, Guid moduleId, GetResolutiveStepOrderBy orderBy, bool orderByDesc = true)
        => GetAllResolutiveSteps(request, moduleId, orderBy, orderByDesc);

    public Task<ApiResult<SearchPageResponse<ClaimNotesSearchOptions>>> GetClaimNotes(SearchPageRequest<ClaimNotesSearchOptions> request, Guid claimId)
        => RetrieveClaimsNotes(request, claimId);

    public Task<ApiResult<ClaimDetailResponse>> GetClaimDetail(Guid id) => GetClaimById(id);

    public Task<ApiResult<ClaimsStatusDetailResponse>> GetClaimStatusDetail(Guid id) => GetClaimDetailsStatuses(id);

    /// <summary>
    /// The request goes first, followed by assignedDate, importedById and then fileName. This puts
    /// fileName after the id, the reverse of this signature.
    /// </summary>
    public Task<ApiResult<SearchPageResponse<AssignedClaimsByUserSearchOptions>>> GetFileUploadHistoryByUser(string assignedDate, SearchPageRequest<AssignedClaimsByUserSearchOptions> request, string fileName, Guid importedById)
        => GetAssignedClaimsByUser(request, assignedDate, importedById, fileName);
}
