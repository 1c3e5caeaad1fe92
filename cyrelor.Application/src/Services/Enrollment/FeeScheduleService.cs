/*
 * Manages fee schedules for the current tenant. It creates, fetches, deletes and updates them,
 * toggles whether they are active, lists them as filtered and sorted pages or as dropdown options,
 * and uploads document files to storage. Create, delete, get-by-id and the status change go
 * through the fee schedule repository, while list queries and the full update use the
 * DatabaseContext directly. Every method wraps its outcome in an ApiResult carrying a success,
 * bad-request, not-found or server-error response.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.VisualBasic;
using cyrelor.Application.Interfaces.Enrollment;
using cyrelor.Application.Requests.Enrollment.FeeSchedule;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.Enrollment;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories.Enrollment;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services.Enrollment
{
    /// <summary>
    /// Uses the current user for audit ids, the tenant provider to scope list queries, and
    /// configuration for the upload folder.
    /// </summary>
    public class FeeScheduleService : IFeeScheduleService, IAppService
    {
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IFeeScheduleRepository _feeScheduleRepository;
        private readonly ITenantProvider _tenantProvider;
        private readonly IConfiguration _configuration;
        private readonly IFileStorageService _fileStorageService;
        private DatabaseContext _context;

        public FeeScheduleService(ICurrentUserProvider currentUserProvider,
            IFeeScheduleRepository feeScheduleRepository,
            DatabaseContext context, ITenantProvider tenantProvider,
            IFileStorageService fileStorageService, IConfiguration configuration)
        {
            _currentUserProvider = currentUserProvider;
            _feeScheduleRepository = feeScheduleRepository;
            _context = context;
            _tenantProvider = tenantProvider;
            _fileStorageService = fileStorageService;
            _configuration = configuration;
        }

        /// <summary>
        /// Builds the schedule as active and not yet updated, with a child document record, and
        /// stamps both with local time. The repository's own ApiResult is returned unchanged.
        /// CreatedById falls back to Guid.Empty when no current user is available.
        /// </summary>
        public async Task<ApiResult<FeeSchedule>> AddFeeSchedule(
            CreateFeeScheduleRequest request)
        {
            if (request == null)
            {
                return ApiResult.ResponseBadRequest(
            "Please provide a valid request");
            }

            var newFeeSchedulel = new FeeSchedule
            {
                Name = request.Name,
                EffectiveFrom = request.EffectiveFrom,
                EffectiveTo = request.EffectiveTo,
                IsActive = true,
                CreatedById = _currentUserProvider?.GetCurrentUser()?.Id ?? Guid.Empty,
                CreatedAt = DateTime.Now,
                UpdatedAt = null,
                UpdatedById = null,
                IsArchived = request.IsArchived,
                AppModuleId = request.AppModuleId
                ,
                FeeScheduleDocument = new FeeScheduleDocument
                {
                    FileName = request.FeeScheduleDocument.FileName,
                    FilePath = request.FeeScheduleDocument.FilePath,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = null
                }
            };

            return await _feeScheduleRepository.CreateFeeSchedule(newFeeSchedulel);
        }

        /// <summary>
        /// Any false result from the repository is reported as not found, whatever the cause.
        /// </summary>
        public async Task<ApiResult<bool>> DeleteFeeSchedule(Guid id)
        {
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please provide a valid Fee Schedule Id");
            }
            if (await _feeScheduleRepository.DeleteFeeSchedule(id))
            {
                return ApiResult.ResponseSuccess("Fee Schedule deleted successfully!");
            }

            return ApiResult.ResponseNotFound("An error occurred while deleting fee schedule!");
        }

        /// <summary>
        /// An empty id gives a bad request and a missing row gives not found, so callers can tell
        /// the two cases apart.
        /// </summary>
        public async Task<ApiResult<FeeSchedule>> GetFeeScheduleById(Guid id)
        {
            if(id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please provide a valid Fee Schedule Id");
            }
            var feeSchedule = await _feeScheduleRepository.GetByIdAsync(id);

            if (feeSchedule == null)
            {
                return ApiResult.ResponseNotFound(
                    "Fee Schedule not found");
            }

            return ApiResult.ResponseSuccess(feeSchedule);
        }

        /// <summary>
        /// Returns one page of schedules for one module and one archive state, scoped to the tenant
        /// and excluding soft-deleted rows, optionally narrowed and sorted. Any exception becomes a
        /// server error whose message comes from the inner exception when there is one, otherwise
        /// from the exception itself.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<FeeScheduleSearchOptions>>> GetFeeSchedulesByFilter(SearchPageRequest<FeeScheduleSearchOptions> request, Guid appModuleId, bool archived = false, FeeScheduleOrderBy orderBy = FeeScheduleOrderBy.CreationDateTime, bool orderByDesc = true
            )
        {
            try
            {
                // Paging values from the request are mapped to a search page that is applied after
                // filtering and sorting.
                var page = SearchPageExtension.MapToSearchPage<FeeSchedule, FeeScheduleSearchOptions>(request);

                var userId = _currentUserProvider.GetCurrentUser().Id;

                (DateTime StartDate, DateTime EndDate) =
                    request.FilterBy == FeeScheduleSearchOptions.Start_Date
                        ? IAppService.ParseDateRange(request.SearchTerm)
                        : (DateTime.MinValue, DateTime.MaxValue);

                // The Start_Date range is parsed from SearchTerm only for that option; other
                // options get the full DateTime range, which no filter then reads. Start_Date
                // compares CreatedAt, not EffectiveFrom, by date and inclusive at both ends, so a
                // range from the 1st to the 3rd keeps rows created at any time on those three
                // days. Name is a substring match, and any other option leaves the query as is.
                Func<IQueryable<FeeSchedule>, IQueryable<FeeSchedule>> whereClauses = request.FilterBy switch
                {
                    FeeScheduleSearchOptions.Name => q =>
                        q.Where(r => r.Name.Contains(request.SearchTerm)),
                    FeeScheduleSearchOptions.Start_Date => q =>
                        q.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date),
                    _ => q => q // No filter
                };

                // CreatedBy is included so the creator's full name can be mapped below; the tenant
                // filter and the chosen where clause are applied on top of the module, archive and
                // deletion conditions.
                var query = _context.FeeSchedules.Where(fs => fs.IsArchived == archived && !fs.IsDeleted && fs.AppModuleId == appModuleId).Include(x => x.CreatedBy)
                    .FilterByTenant( _tenantProvider)
           .AsQueryable()
           .ApplyDynamicFilter(whereClauses);

                // Default keeps whatever order the query already has; Name and CreationDateTime
                // (the default, newest first) add an explicit sort, and orderByDesc defaults to true.
                if (orderBy != FeeScheduleOrderBy.Default)
                {
                    query = orderBy switch
                    {
                        FeeScheduleOrderBy.Name => orderByDesc ? query.OrderByDescending(u => u.Name) : query.OrderBy(u => u.Name),
                        FeeScheduleOrderBy.CreationDateTime => orderByDesc ? query.OrderByDescending(u => u.CreatedAt) : query.OrderBy(u => u.CreatedAt),


                        _ => query // fallback, just in case
                    };
                }

                // The page is applied only now, after sorting, so each page is a slice of the
                // ordered result.
                var resultPage = await query.ToSearchPageAsync(page);

                // An empty page, including one past the last page, is reported as not found rather
                // than as an empty success.
                if (resultPage == null || !resultPage.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Fee Schedules Found!");
                }

                var result = resultPage.Data.ToList();
                if (!result.Any())
                {
                    return ApiResult.ResponseNotFound(
                        "No Fee Schedules Found!");
                }
                result.Count();
                // Each entity is flattened to a response, and the creator name becomes an empty
                // string when CreatedBy is null.
                var response = new List<FeeScheduleResponse>();
                foreach (var data in result)
                {

                    response.Add(
                        new FeeScheduleResponse(
                            id: data.Id,
                            name: data.Name,
                            effectiveFrom: data.EffectiveFrom,
                            effectiveTo: data.EffectiveTo,
                            isArchived: data.IsArchived,
                            isActive: data.IsActive,
                            createdByName: data.CreatedBy?.FullName ?? string.Empty,
                            createdAt: data.CreatedAt
                        )
                    );
                }
                // Paging metadata comes from the result page, and its data is then replaced by the
                // mapped responses.
                var pageResponse = resultPage.MapToSearchPageResponse();
                pageResponse.Data = response;

                return ApiResult.ResponseSuccess(pageResponse);
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }

        }

        /// <summary>
        /// The options come back in whatever order the database returns them, as id and name pairs.
        /// </summary>
        public async Task<ApiResult<List<EmbeddedValueDto>>> GetFeeSchedulesForDDL()
        {
            // The dropdown lists only schedules that are active, unarchived and not deleted.
            // It is scoped to the current tenant but, unlike the filtered list, applies no module scope.
            return ApiResult.ResponseSuccess(_context.FeeSchedules
                .Where(x => !x.IsDeleted && x.IsActive && !x.IsArchived)
                .FilterByTenant(_tenantProvider)
                .Select(x => new EmbeddedValueDto
                {
                    Id = x.Id,
                    Value = x.Name
                }).ToList());
        }

        /// <summary>
        /// Copies the name, dates and archive flag onto the stored schedule, then copies the file
        /// name and path onto its document row. Both changes are saved in one SaveChangesAsync
        /// call. IsActive and the update audit fields are not touched here, and an unknown id gives
        /// a bad request rather than not found.
        /// </summary>
        public async Task<ApiResult<bool>> UpdateFeeSchedule(
            UpdateFeeScheduleRequest request)
        {
            if (request.Id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest(
                    "Please enter a valid FeeSchedule id!");
            }

            var findFeeSchedule = await _feeScheduleRepository
                .GetByIdAsync(request.Id);

            var feeScheduleToUpdate = findFeeSchedule;

            if (feeScheduleToUpdate == null)
            {
                return ApiResult.ResponseBadRequest(
                    "No FeeSchedule found with the id specified!");
            }

            feeScheduleToUpdate.Name = request.Name;
            feeScheduleToUpdate.EffectiveFrom = request.EffectiveFrom;
            feeScheduleToUpdate.EffectiveTo = request.EffectiveTo;
            feeScheduleToUpdate.IsArchived = request.IsArchived;

            _context.FeeSchedules.Update(feeScheduleToUpdate);

            // The document is found by its FeeScheduleId foreign key, not through the schedule's
            // navigation property.
            var doc = _context.FeeScheduleDocuments.Where(x => x.FeeScheduleId == feeScheduleToUpdate.Id).FirstOrDefault();

            doc.FileName = request.FeeScheduleDocument.FileName;
            doc.FilePath = request.FeeScheduleDocument.FilePath;

            _context.FeeScheduleDocuments.Update(doc);

            // This single save commits both the schedule and document changes together.
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Fee Schedule updated successfully!");             

           

        }

        /// <summary>
        /// Sets IsActive and stamps UpdatedAt with local time. UpdatedById falls back to Guid.Empty
        /// when no current user is available. An empty id gives a bad request and a missing
        /// schedule gives not found.
        /// </summary>
        public async Task<ApiResult<bool>> UpdateFeeScheduleStatus(Guid id, bool status)
        {
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please provide a valid Fee Schedule Id");
            }
            var feeSchedule = await _feeScheduleRepository.GetByIdAsync(id);

            if (feeSchedule == null)
            {
                return ApiResult.ResponseNotFound(
                    "Fee Schedule not found");
            }
            feeSchedule.IsActive = status;
            feeSchedule.UpdatedAt = DateTime.Now;
            feeSchedule.UpdatedById = _currentUserProvider?.GetCurrentUser()?.Id ?? Guid.Empty;

            _feeScheduleRepository.Update(feeSchedule);
            return true;
        }

        /// <summary>
        /// Stores the uploaded file under the folder named by the FilePaths:ProfileImages setting
        /// and returns the caller's original file name with the stored path. A request without a
        /// file gives a bad request.
        /// </summary>
        public async Task<ApiResult<CreateFeeScheduleDocumentResponse>> UploadFeeScheduleDocument(CreateFeeScheduleDocumentRequest doc)
        {

            if (doc.DocumentFile != null)
            {
                var profileImagePath = _configuration["FilePaths:ProfileImages"];
                var profileFileExtension = Path.GetExtension(doc.FileName);
                // The stored name is a fresh GUID plus the original extension, so "report.pdf"
                // becomes "<guid>.pdf" and a name without an extension becomes just the GUID,
                // which keeps stored names unique.
                var profileImageName = Guid.NewGuid() + profileFileExtension ?? "";
                var profileImageLocation = Path.Combine(profileImagePath, profileImageName);
                await _fileStorageService.UploadFileAsync(doc.DocumentFile, profileImageLocation);

                return ApiResult.ResponseSuccess(new CreateFeeScheduleDocumentResponse
                {
                    FileName = doc.FileName,
                    FilePath = profileImageLocation
                }
                );
            }
            return ApiResult.ResponseBadRequest("An error occurred while uploading the document!");
        }
    }
}
