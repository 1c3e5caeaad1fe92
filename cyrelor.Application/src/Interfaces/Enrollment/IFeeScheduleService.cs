/*
 * Defines the enrollment fee schedule contract. Create returns the saved FeeSchedule, other writes
 * report a bool, and the rest covers lookup by id, a paged search, a dropdown list and document
 * upload.
 */
using cyrelor.Application.Requests.Enrollment.FeeSchedule;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.Enrollment
{
    public interface IFeeScheduleService : IAppService
    {
        Task<ApiResult<FeeSchedule>> AddFeeSchedule(CreateFeeScheduleRequest request);
        Task<ApiResult<bool>> UpdateFeeSchedule(UpdateFeeScheduleRequest request);
        Task<ApiResult<FeeSchedule>> GetFeeScheduleById(Guid id);
        Task<ApiResult<bool>> DeleteFeeSchedule(Guid id);
        /// <summary>
        /// The defaults list non-archived schedules, newest first: archived is false, ordering uses
        /// CreationDateTime and orderByDesc is true. A caller passing only the request and module
        /// id therefore gets that view.
        /// </summary>
        Task<ApiResult<SearchPageResponse<FeeScheduleSearchOptions>>> GetFeeSchedulesByFilter(SearchPageRequest<FeeScheduleSearchOptions> request, Guid appModuleId, bool archived = false, OrderByEnums.FeeScheduleOrderBy orderBy = OrderByEnums.FeeScheduleOrderBy.CreationDateTime, bool orderByDesc = true);
        Task<ApiResult<bool>> UpdateFeeScheduleStatus(Guid id, bool status);
        Task<ApiResult<List<EmbeddedValueDto>>> GetFeeSchedulesForDDL();
        Task<ApiResult<CreateFeeScheduleDocumentResponse>> UploadFeeScheduleDocument(CreateFeeScheduleDocumentRequest doc);
    }
}
