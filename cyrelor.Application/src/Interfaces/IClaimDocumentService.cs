/*
 * Declares asynchronous claim document operations: add, delete, download and a filtered paged
 * search.
 */
using cyrelor.Shared.Abstractions;
using cyrelor.Application.Requests.Claim;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Threading.Tasks;

namespace cyrelor.Application.Interfaces
{
    public interface IClaimDocumentService : IAppService
    {
        Task<ApiResult> AddDocumentAsync(AddClaimDocumentRequest request);
        Task<ApiResult> DeleteDocumentAsync(Guid documentId);
        Task<ApiResult<string>> DownloadDocumentAsync(Guid documentId);
        /// <summary>
        /// Results are limited to one claim id and ordered by the GetClaimDocumentsOrderBy value.
        /// They are descending unless orderByDesc is false.
        /// </summary>
        Task<ApiResult<SearchPageResponse<ClaimDocumentSearchOptions>>> GetClaimDocumentsByFilter(SearchPageRequest<ClaimDocumentSearchOptions> request, Guid claimId, GetClaimDocumentsOrderBy orderBy, bool orderByDesc = true);
    }
}
