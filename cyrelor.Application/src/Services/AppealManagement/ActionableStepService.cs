/*
 * Manages actionable steps that belong to an app module. It can create, update, toggle the active
 * flag, delete and fetch a step by id, list steps as id/name pairs, and run a filtered, sorted,
 * paged search. Writes and single-step lookups go through the step repository. The two list
 * queries read the database context directly and restrict rows with FilterByTenant using the
 * tenant provider. The current user provider supplies creator and updater ids, and every outcome
 * is returned as an ApiResult.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces.AppealManagement;
using cyrelor.Application.Requests.AppealManagement.ActionableStep;
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories.AppealManagement;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System.Linq.Expressions;

namespace cyrelor.Application.Services.AppealManagement
{
    /// <summary>
    /// Simple holder pairing a template name with a URL string.
    /// </summary>
    public class FilledTemplateResponse
    {
        public string TemplateName { get; set; }
        public string CompleteURL { get; set; }
    }
    /// <summary>
    /// Also implements IAppService, whose static ParseDateRange the search uses to turn a search
    /// term into a date range.
    /// </summary>
    public class ActionableStepService : IActionableStepService, IAppService
    {
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IActionableStepRepository _actionableStepRepository;
        private readonly DatabaseContext _context;
        private readonly ITenantProvider _tenantProvider;
        public ActionableStepService(ICurrentUserProvider currentUserProvider, 
            IActionableStepRepository actionableStepRepository, 
            DatabaseContext context,
            ITenantProvider tenantProvider)
        {
            _currentUserProvider = currentUserProvider;
            _actionableStepRepository = actionableStepRepository;
            _context = context;
            _tenantProvider = tenantProvider;
        }


        #region Actionable Steps
        /// <summary>
        /// Rejects only null or empty names, so a whitespace-only name is accepted. A new step
        /// starts active, with UpdatedAt null and UpdatedById Guid.Empty until a later update
        /// stamps them. CreatedById falls back to Guid.Empty when no current user is resolved.
        /// </summary>
        public async Task<ApiResult<bool>> AddActionableStep(CreateActionableStepRequest request)
        {
            if (string.IsNullOrEmpty(request.StepName))
            {
                return ApiResult.ResponseBadRequest("Please enter a valid step name!");
            }


            var _step = new ActionableStep
            {
                StepName = request.StepName,
                CreatedAt = DateTime.Now,
                UpdatedAt = null,
                CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                IsActive = true,
                UpdatedById = Guid.Empty,
                AppModuleId = request.AppModuleId
            };
            // Success is reported as soon as Add returns; no result from the add is checked.
            _actionableStepRepository.Add(_step);
            return ApiResult.ResponseSuccess("Actionable Step created successfully!");
        }
        /// <summary>
        /// An empty id is rejected before the repository is called. A false from the repository
        /// becomes a server error, not a not-found.
        /// </summary>
        public async Task<ApiResult<bool>> DeleteActionableStep(Guid id)
        {
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Actionable Step Id!");
            }
            if (await _actionableStepRepository.DeleteActionableStep(id))
            {
                return ApiResult.ResponseSuccess("Actionable Step deleted successfully!");
            }
            return ApiResult.ResponseServerError("An error occurred while deleting the appeal step!");
        }
        public async Task<ApiResult<ActionableStep>> GetActionableStepById(Guid id)
        {
            var _step = await _actionableStepRepository.GetByIdAsync(id);
            // A missing step is reported as a bad request rather than not-found.
            if (_step == null)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Actionable Step Id!");
            }
            return ApiResult.ResponseSuccess(_step);
        }
        /// <summary>
        /// Overwrites the name and active flag from the request and stamps the update time and
        /// user. CreatedAt, CreatedById and AppModuleId keep their stored values. An unknown id
        /// yields a bad request.
        /// </summary>
        public async Task<ApiResult<bool>> UpdateActionableStep(UpdateActionableStepRequest request)
        {
            var _step = await _actionableStepRepository.GetByIdAsync(request.Id);
            if (_step != null)
            {
                _step.StepName = request.StepName;
                _step.IsActive = request.IsActive;
                _step.UpdatedAt = DateTime.Now;
                _step.UpdatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty;
                _actionableStepRepository.Update(_step);
                return ApiResult.ResponseSuccess("Actionable Step updated successfully!");
            }
            return ApiResult.ResponseBadRequest("Please enter a valid Actionable Step Id!");
        }
        /// <summary>
        /// Searches one module's steps for the current tenant in four steps: pick a filter, apply
        /// it to the query, optionally sort, then page. Each page entity is mapped to an
        /// ActionableStepResponse row.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ActionableStepSearchOptions>>> GetActionableStepsByFilter(SearchPageRequest<ActionableStepSearchOptions> request, Guid appModuleId, ActionableStepOrderBy orderBy, bool orderByDesc = true)
        {
            try
            {
                SearchPage<ActionableStep, ActionableStepSearchOptions> searchPage = request.MapToSearchPage<ActionableStep, ActionableStepSearchOptions>();

                var currentUserId = _currentUserProvider.GetCurrentUser().Id;

                // The date bounds matter only for the CreatedAt filter; other filters get the full
                // DateTime range so the captured locals are always assigned. For example, if
                // ParseDateRange yields 1 March and 31 March, steps created on either day are
                // kept, because both ends compare on .Date.
                DateTime StartDate, EndDate;
                if (request.FilterBy == ActionableStepSearchOptions.CreatedAt)
                {
                    (StartDate, EndDate) = IAppService.ParseDateRange(request.SearchTerm);
                }
                else
                {
                    StartDate = DateTime.MinValue;
                    EndDate = DateTime.MaxValue;
                }

                // Maps each search option to a query transform. IsActive is matched against the
                // flag's text ("True" or "False") containing the search term. Any other option
                // leaves the query unchanged.
                Func<IQueryable<ActionableStep>, IQueryable<ActionableStep>> searchFilter = request.FilterBy switch
                {
                    ActionableStepSearchOptions.StepName => q => q.Where(r => r.StepName.Contains(request.SearchTerm)),
                    ActionableStepSearchOptions.CreatedAt => q => q.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date),
                    ActionableStepSearchOptions.CreatedBy => q => q.Where(r => r.CreatedBy.Username.UniqueName.Contains(request.SearchTerm)),
                    ActionableStepSearchOptions.IsActive => q => q.Where(r => r.IsActive.ToString().Contains(request.SearchTerm)),
                    _ => q => q
                };

                // Keeps only rows for the current tenant and the given module. It includes
                // CreatedBy, which the creator-name filter and the response's full name both read,
                // and then applies the chosen filter.
                var query = _context.ActionableSteps.FilterByTenant(_tenantProvider).Where(ac => ac.AppModuleId == appModuleId).Include(x => x.CreatedBy).AsQueryable().ApplyDynamicFilter(searchFilter);

                // Sorting is applied only when an order field is given. Because orderByDesc
                // defaults to true, callers who omit the direction get descending order.
                if (orderBy != ActionableStepOrderBy.None)
                {
                    query = orderBy switch
                    {
                        ActionableStepOrderBy.StepName => orderByDesc ? query.OrderByDescending(u => u.StepName) : query.OrderBy(u => u.StepName),
                        ActionableStepOrderBy.CreatedBy => orderByDesc ? query.OrderByDescending(u => u.CreatedBy.Username.UniqueName) : query.OrderBy(u => u.CreatedBy.Username.UniqueName),
                        ActionableStepOrderBy.CreatedAt => orderByDesc ? query.OrderByDescending(u => u.CreatedAt) : query.OrderBy(u => u.CreatedAt),
                        _ => query,
                    };
                }

                // Paging runs after filtering and sorting. An empty page is answered with
                // not-found rather than an empty success.
                var result = await query.ToSearchPageAsync(searchPage);
                if (result == null || !result.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Steps Found!");
                }
                var data = result.Data.ToList();

                if (!data.Any())
                {
                    return ApiResult.ResponseNotFound("No Steps Found!");
                }

                var totalCount = data.Count();

                var response = new List<ActionableStepResponse>();

                // CreatedBy may be null, so the creator's full name falls back to an empty string.
                foreach (var t in data)
                {
                    response.Add(new ActionableStepResponse(
                        t.Id, t.StepName,t?.CreatedById,
                        t.CreatedBy?.FullName ?? string.Empty, t?.UpdatedById,
                        t.CreatedAt, t.UpdatedAt, t.IsActive,
                        t.CreatedAtFormatted, t.UpdatedAtFormatted,
                        t.CreatedAtTimeOnlyFormatted, t.CreatedAtDateOnlyFormatted,
                        t.UpdatedAtTimeOnlyFormatted, t.UpdatedAtDateOnlyFormatted));
                }

                // Paging metadata comes from the entity page, and its Data is then replaced with
                // the mapped response rows.
                var pagedresponce = result.MapToSearchPageResponse<ActionableStep, ActionableStepSearchOptions>();
                pagedresponce.Data = response;
                return ApiResult.ResponseSuccess(pagedresponce);
            }
            catch (Exception ex)
            {
                // Any exception becomes a server error that carries the inner exception's message
                // when there is one, otherwise the outer message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
        /// <summary>
        /// Changes only IsActive. Unlike UpdateActionableStep, it leaves UpdatedAt and UpdatedById
        /// untouched.
        /// </summary>
        public async Task<ApiResult<bool>> UpdateActionableStepStatus(Guid id, bool status)
        {
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Actionable Step Id!");
            }
            var _step = await _actionableStepRepository.GetByIdAsync(id);
            if (_step != null)
            {
                _step.IsActive = status;
                _actionableStepRepository.Update(_step);
                return ApiResult.ResponseSuccess("Actionable Step status updated successfully!");
            }
            return ApiResult.ResponseServerError("An error occurred while deleting the appeal Step!");
        }
        public async Task<ApiResult<List<EmbeddedValueDto>>> GetActionableStepsForDDL(Guid appModuleId)
        {
            // Loads every step of the module for the tenant, active or not, for use as id/name
            // pairs.
            var response = await _context.ActionableSteps.FilterByTenant(_tenantProvider).Where(x => x.AppModuleId == appModuleId).ToListAsync();
            // An empty list is reported as not-found instead of an empty success.
            if (response == null || response.Count() == 0)
            {
                return ApiResult.ResponseNotFound("No Appeal Steps Found!");
            }
            return ApiResult.ResponseSuccess(
                response.Select(x => new EmbeddedValueDto
                {
                    Id = x.Id,
                    Value = x.StepName,
                }).ToList()
                );
        }
        #endregion
    }

}
