/*
 * Defines the claim snapshot contract: claims are added from a FileUploadResponse, searched with
 * paging and sorting, and the upload history is searched the same way and deleted by file name.
 */
using cyrelor.Application.Responses.PaymentValidation.MERCalculation;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.PaymentValidation
{
    public interface IClaimSnapshotService : IAppService
    {
        Task<ApiResult> AddClaimSnapshotsAsync(FileUploadResponse request);
        Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetClaimsByFilter(SearchPageRequest<ClaimSearchOptions> request, OrderByEnums.GetMerClaimsOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult<SearchPageResponse<ImportedClaimSearchOptions>>> GetFilteredFileUploadHistory(SearchPageRequest<ImportedClaimSearchOptions> request, OrderByEnums.GetMerClaimHistoryOrderBy orderBy, bool orderByDesc = true);
        /// <summary>
        /// Identifies the upload by file name rather than by a Guid id.
        /// </summary>
        Task<ApiResult> DeleteFileUploadHistoryAndAllClaims(string fileName);
    }
}
