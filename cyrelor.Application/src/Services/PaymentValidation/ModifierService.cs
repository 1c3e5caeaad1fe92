/*
 * Manages modifiers, each with a name, a multiplication factor and a list of conditions, scoped to
 * the current tenant and, for searches, to an app module. Creating, soft-deleting and toggling
 * status go through the modifier repository. The paged search, the dropdown list and the full
 * update use the database context directly. Every lookup by id loads the entity through the
 * repository and then confirms it with a tenant-filtered existence query, so an id from another
 * tenant reads as not found. Audit fields take the current user's id, or Guid.Empty when no user
 * is resolved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces.PaymentValidation;
using cyrelor.Application.Requests.PaymentValidation.Modifier;
using cyrelor.Application.Responses.PaymentValidation.Modifier;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Repositories.PaymentValidation;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services.PaymentValidation
{
    /// <summary>
    /// Also implements IAppService, whose static ParseDateRange turns the search term into bounds
    /// for the creation-date filter.
    /// </summary>
    public class ModifierService : IModifierService, IAppService
    {
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IModifierRepository _modifierRepository;
        private readonly ITenantProvider _tenantProvider;
        /// <summary>
        /// Used for tenant checks, searches and the dropdown list, and for change tracking and
        /// saving in UpdateModifier.
        /// </summary>
        private DatabaseContext _context;

        public ModifierService(ICurrentUserProvider currentUserProvider, IModifierRepository modifierRepository, DatabaseContext context, ITenantProvider tenantProvider)
        {
            _currentUserProvider = currentUserProvider;
            _modifierRepository = modifierRepository;
            _context = context;
            _tenantProvider = tenantProvider;
        }

        /// <summary>
        /// True only when a modifier with this id exists and passes the tenant filter. Callers run
        /// it after the repository lookup, so a record from another tenant gives the same not-found
        /// response as a missing one.
        /// </summary>
        private Task<bool> BelongsToCurrentTenant(Guid id)
        {
            return _context.Modifiers.Where(m => m.Id == id).FilterByTenant(_tenantProvider).AnyAsync();
        }
        public async Task<ApiResult<ModifierAggregate>> AddModifier(CreateModifierRequest request)
        {
            // New modifiers start active, and each requested condition becomes a new
            // ModifierCondition child. request.ModifierConditions must not be null, since Select
            // throws on a null source.
            var entityToAdd =
                new ModifierAggregate
            {
                ModifierName = request.ModifierName,
                MultiplicationFactor = request.MultiplicationFactor,
                IsActive = true,
                CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                CreatedAt = DateTime.UtcNow,
                AppModuleId = request.AppModuleId,
                ModifierConditions = request.ModifierConditions.Select(x => new ModifierCondition
                {
                    ModifierConditionName = x.ModifierConditionName,
                    ModifierConditionValue = x.ModifierConditionValue,
                    LogicalOperator = x.LogicalOperator,
                    Operation = x.Operation
                })
                .ToList()
            };
            // The same instance handed to the repository is returned in the success result.
            await _modifierRepository.CreateModifierAsync(entityToAdd);
            return ApiResult.ResponseSuccess(entityToAdd);
        }

        public async Task<ApiResult<bool>> DeleteModifier(Guid id)
        {
            var entity = await _modifierRepository.GetByIdAsync(id);
            if (entity is null || !await BelongsToCurrentTenant(id))
            {
                return ApiResult.ResponseBadRequest("Modifier not found with the id specified!");
            }
            // Soft delete: the row stays and is only flagged. GetModifiersForDDL leaves flagged
            // rows out through its !IsDeleted condition.
            entity.IsDeleted = true;
            entity.UpdatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty;
            entity.UpdatedAt = DateTime.UtcNow;
            _modifierRepository.Update(entity);
            return ApiResult.ResponseSuccess("Modifier deleted successfully.");
        }

        public async Task<ApiResult<ModifierAggregate>> GetModifierById(Guid id)
        {
            var entity = await _modifierRepository.GetByIdAsync(id);
            if (entity is null || !await BelongsToCurrentTenant(id))
            {
                return ApiResult.ResponseBadRequest("Modifier not found with the id specified!");
            }
            return ApiResult.ResponseSuccess(entity);
        }

        public async Task<ApiResult<SearchPageResponse<ModifierSearchOptions>>> GetModifiersByFilter(
            SearchPageRequest<ModifierSearchOptions> request,
            Guid appModuleId,
            GetModifiersOrderBy orderBy,
            bool orderByDesc = true)
        {
            try
            {
                var searchRequest = request.MapToSearchPage<ModifierAggregate, ModifierSearchOptions>();
                var userId = _currentUserProvider.GetCurrentUser().Id;

                // These defaults leave the date window open. They are narrowed only when filtering
                // by creation date.
                DateTime StartDate = DateTime.MinValue;
                DateTime EndDate = DateTime.MaxValue;

                if (request.FilterBy == ModifierSearchOptions.CreationDate)
                {
                    (StartDate, EndDate) = IAppService.ParseDateRange(request.SearchTerm);
                }
                //Filter
                Func<IQueryable<ModifierAggregate>, IQueryable<ModifierAggregate>> filterFunction = request.FilterBy switch
                {
                    ModifierSearchOptions.Name => q => q.Where(r => r.ModifierName.Contains(request.SearchTerm)),
                    ModifierSearchOptions.CreationDate => q => q.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date),
                     _ => q => q,
                    
                };

                //Sorting
                var query = _context.Modifiers.Where(ac=>ac.AppModuleId == appModuleId).FilterByTenant(_tenantProvider).Include(x => x.CreatedBy).AsQueryable();
                // Only name and active-status sorts are applied; None and any other value leave
                // the query unordered here.
                if (orderBy != GetModifiersOrderBy.None)
                {
                    query = orderBy switch
                    {
                        GetModifiersOrderBy.ModifierName => orderByDesc ? query.OrderByDescending(u => u.ModifierName) : query.OrderBy(u => u.ModifierName),
                        GetModifiersOrderBy.IsActive => orderByDesc ? query.OrderByDescending(u => u.IsActive) : query.OrderBy(u => u.IsActive),
                        _ => query
                    };
                }

                //Perform Query
                var searchPage = await query.ToSearchPageAsync(searchRequest, filterFunction);
                // The filter function goes to the search-page helper separately from the module-
                // and tenant-scoped base query. A null or empty page is reported as not found, not
                // as a success with no rows.
                if (searchPage == null || !searchPage.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Steps Found!");
                }

                //Get Result
                var entities = searchPage.Data.ToList();
                if (!entities.Any())
                {
                    return ApiResult.ResponseNotFound("No Steps Found!");
                }

                var entitiesTotalRecordCount = entities.Count();
                var modifierResponses = new List<ModifierResponse>();

                foreach (var item in entities)
                {
                    // CreatedBy was eagerly included in the base query so the creator's full name
                    // is available; a missing creator yields an empty string.
                    modifierResponses.Add(new ModifierResponse(item.Id, item.ModifierName, item?.MultiplicationFactor,
                        item.CreatedBy?.FullName ?? string.Empty, item.CreatedAt, item.IsActive));
                }


                // Paging details are taken from searchPage, then Data is replaced with the
                // projected responses so the entities themselves are not returned.
                var responseConfig = searchPage.MapToSearchPageResponse<ModifierAggregate, ModifierSearchOptions>();
                responseConfig.Data = modifierResponses;
                return ApiResult.ResponseSuccess(responseConfig);
            }
            catch (Exception ex)
            {
                // Any exception during the search becomes a server-error result. It carries the
                // direct inner exception's message if there is one, otherwise the outer message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

        public async Task<ApiResult<List<EmbeddedValueDto>>> GetModifiersForDDL()
        {
            // Returns only active, non-deleted modifiers of the current tenant as id and name
            // pairs. The query runs synchronously through ToList.
            return ApiResult.ResponseSuccess(_context.Modifiers.Where(m => m.IsActive && !m.IsDeleted).FilterByTenant(_tenantProvider).
                Select(m => new EmbeddedValueDto
                {
                    Id = m.Id,
                    Value = m.ModifierName
                }).ToList());
        }

        public async Task<ApiResult<bool>> UpdateModifier(UpdateModifierRequest request)
        {
            // An empty id is rejected before any database lookup.
            if (request.Id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid FeeSchedule id!");
            }
            var entity = await _modifierRepository.GetByIdAsync(request.Id);
            if (entity is null || !await BelongsToCurrentTenant(request.Id))
            {
                return ApiResult.ResponseBadRequest("No FeeSchedule found with the id specified!");
            }
            entity.ModifierName = request.ModifierName;
            entity.MultiplicationFactor = request.MultiplicationFactor;
            // Marks the modifier's new name and factor for saving; nothing is written until
            // SaveChangesAsync below.
            _context.Modifiers.Update(entity);

            //Update ModifiyerConditions
            foreach (var item in request.ModifierConditions)
            {
                // An empty condition id means a new condition. It is linked through ModifierId
                // rather than added to the entity's collection.
                if (item.Id == Guid.Empty)
                {
                    var addCondition = new ModifierCondition
                    {
                        ModifierConditionName = item.ModifierConditionName,
                        ModifierConditionValue = item.ModifierConditionValue,
                        CreatedAt = DateTime.Now,
                        UpdatedAt = null,
                        LogicalOperator = item.LogicalOperator,
                        Operation = item.Operation,
                        ModifierId = entity.Id
                    };
                    _context.ModifierConditions.Add(addCondition);
                }
                else
                {
                    // Existing conditions are matched only among those on the loaded entity, and
                    // an id not found there is skipped without error. Conditions left out of the
                    // request are neither changed nor removed.
                    var updateCondition = entity.ModifierConditions.Where(x => x.Id == item.Id).FirstOrDefault();
                    if (updateCondition is not null)
                    {
                        updateCondition.ModifierConditionName = item.ModifierConditionName;
                        updateCondition.ModifierConditionValue = item.ModifierConditionValue;
                        updateCondition.Operation = item.Operation;
                        updateCondition.LogicalOperator = item.LogicalOperator;
                        updateCondition.UpdatedAt = DateTime.Now;
                        _context.ModifierConditions.Update(updateCondition);
                    }
                }
            }


            // One save commits the modifier fields, new conditions and condition edits together,
            // so they are written as one unit.
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Fee Schedule updated successfully!");

        }

        public async Task<ApiResult<bool>> UpdateModifierStatus(Guid id, bool status)
        {
            var entity = await _modifierRepository.GetByIdAsync(id);
            if (entity is null || !await BelongsToCurrentTenant(id))
            {
                return ApiResult.ResponseBadRequest("Modifier not found with the id specified!");
            }
            // Status and audit fields are set on the loaded entity, and true is returned once the
            // repository update has been called.
            entity.IsActive = status;
            entity.UpdatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty;
            entity.UpdatedAt = DateTime.UtcNow;
            _modifierRepository.Update(entity);
            return ApiResult.ResponseSuccess(true);
        }
    }
}
