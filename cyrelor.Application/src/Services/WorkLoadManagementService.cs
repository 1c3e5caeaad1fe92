/*
 * Creates, reads, updates, switches on or off and deletes workload management rules and their
 * detail rows. On the way in it maps request objects to domain entities, and on the way out it
 * maps entities or repository DTOs to response records. Most public methods first resolve the
 * current user and confirm that user exists in the current tenant. Calls then either pass the
 * tenant id to the workload repository or, when one rule is addressed by id, check through the
 * shared tenant-filtered existence query that the rule belongs to the tenant before acting on it.
 * The paged filter search skips the repository and builds its query on the database context
 * directly. Every outcome is wrapped in ApiResult as success, bad request, unauthorized, not found
 * or server error.
 */
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.WorkLoadManagement;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.WorkLoadManagement;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    /// <summary>
    /// Application service over workload rules. Each method is independent and keeps no per-call
    /// state in fields, but all of them share the same scoped database context and tenant provider.
    /// </summary>
    public class WorkLoadManagementService : IWorkLoadManagementService, IAppService
    {
        /// <summary>
        /// Persists and loads rules. Its tenant-aware methods receive the tenant id explicitly from
        /// the tenant provider.
        /// </summary>
        private readonly IWorkloadRepository _workLoadRepository;
        private readonly ICurrentUserProvider _currentUser;
        /// <summary>
        /// Used directly for the tenant-filtered user lookups, the rule existence check and the
        /// filtered search. Queries on it are always awaited one at a time, because an EF Core
        /// context does not allow overlapping operations.
        /// </summary>
        private readonly DatabaseContext _context;
        /// <summary>
        /// Supplies both the FilterByTenant restriction and the explicit tenant id passed to
        /// repository calls, so the two stay tied to the same tenant.
        /// </summary>
        private readonly ITenantProvider _tenantProvider;
        public WorkLoadManagementService(IWorkloadRepository workLoadRepository, ICurrentUserProvider currentUser, DatabaseContext context, ITenantProvider tenantProvider)
        {

            _workLoadRepository = workLoadRepository;
            _currentUser = currentUser;
            _context = context;
            _tenantProvider = tenantProvider;
        }
        /// <summary>
        /// Creates a batch of rules in one repository call. Either the whole batch passes
        /// validation and is stored, or nothing is stored. A null list makes request.Select throw
        /// ArgumentNullException, which the catch turns into a server error. An empty list passes
        /// validation and the user check, and an empty entity list then reaches the repository.
        /// </summary>
        public async Task<ApiResult> AddWorkLoadRulesAsync(List<CreateWorkLoadManagementRequest> request)
        {
            try
            {
                // Step 1: Validate requests concurrently
                await Task.WhenAll(request.Select(a => a.ValidateAsync()));

                // Step 2: Check for validation failures
                var validationFailures = request
                    .Where(req => !req.ValidationResult.IsValid)
                    .SelectMany(req => req.ValidationResult.Errors)
                    .ToList();

                // One invalid request anywhere in the list rejects the whole batch. The errors of
                // every invalid request are returned together, for example two from the first
                // request and one from the third, giving three errors in one response.
                if (validationFailures.Any())
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(validationFailures));
                }
                // The session user must also be a row of the current tenant. An id that exists
                // only under another tenant yields unauthorized, just like an unknown id.
                var userInfo = _currentUser.GetCurrentUser();
                // 3) Ensure the user exists
                var existUser = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();
                if (existUser == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // Step 3: Map requests to entities
                var workLoadManagementRules = new List<WorkLoadManagementRule>();

                // Each request becomes one rule entity, and its detail list becomes that rule's
                // child rows. All of them carry the same creator id. Timestamps come from
                // DateTime.Now per object, so a rule and its details can differ by a few ticks.
                foreach (var item in request)
                {

                    // In this batch path IsActive comes from the request and the update fields are
                    // null. The single-rule path instead forces IsActive to true and uses
                    // DateTime.MinValue and Guid.Empty, so rows created by the two paths differ in
                    // those columns.
                    workLoadManagementRules.Add(new WorkLoadManagementRule
                    {
                        CreatedAt = DateTime.Now,
                        CreatedByID = _currentUser.GetCurrentUser().Id,
                        IsDeleted = false,
                        RoleId = item.RoleId,
                        UpdatedAt = null,
                        UpdatedByID = null,
                        AppModuleId = item.AppModuleId,
                        RuleName = item.RuleName,
                        IsActive = item.IsActive,
                        WorkLoadManagementRuleDetails = item.WorkLoadManagementRuleDetail.Select(detail => new WorkLoadManagementRuleDetail
                        {
                            ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                            ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
                            Operation = detail.Operation,
                            LogicalOperator = detail.LogicalOperator,
                            DisplayOrder = detail.DisplayOrder,
                            CreatedByID = _currentUser.GetCurrentUser().Id,
                            CreatedAt = DateTime.Now,
                            MinRangeValue = detail.MinRangeValue,
                            MaxRangeValue = detail.MaxRangeValue,
                            OtherFieldValue = detail.OtherFieldValue
                        }).ToList()
                    });
                }

                // The entities are not saved until this call, so a validation or user failure
                // above leaves the store untouched.
                await _workLoadRepository.AddWorkLoadRulesAsync(workLoadManagementRules,_tenantProvider.GetCurrentTenantId());
              

            }
            catch (Exception ex)
            {
                // The inner exception message is preferred because EF Core wraps database errors,
                // for example in DbUpdateException, whose inner exception carries the database's
                // own text. That text is returned to the caller.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
            // Reached only when the try block finished without returning early.
            return ApiResult.ResponseSuccess("WorkLoadManagement rules created successfully.");
        }

        /// <summary>
        /// Returns one page of per-role workload figures. The optional start and end dates are
        /// passed to the repository as raw strings, with no parsing here.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<WorkLoadSearchOptions>>> GetWorkLoadManagementRoleBased(SearchPageRequest<WorkLoadSearchOptions> request, string startDate = null, string endDate = null)
        {
            var userInfo = _currentUser.GetCurrentUser();
            // 3) Ensure the user exists
            var existUser = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();
            if (existUser == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }
            var workloadManagementsResult = await _workLoadRepository.GetWorkLoadManagementRoleBased(_tenantProvider.GetCurrentTenantId(),request, startDate, endDate);
            var workloadManagements = new List<WorkLoadRoleBasedResponse>();
            // The repository page Data is cast to the DTO list type. If it holds any other type,
            // the cast throws and nothing here catches it. An empty page has no Data: no rows.
            foreach (var item in (IList<cyrelor.Domain.Dto.WorkLoadManagementRoleBasedDto>)workloadManagementsResult.Data ?? new List<cyrelor.Domain.Dto.WorkLoadManagementRoleBasedDto>())
            {
                // Each DTO row becomes a response record, and its assigned modules are reduced to
                // an array of id and name pairs.
                workloadManagements.Add(new WorkLoadRoleBasedResponse(item.RoleId, item.RoleName, item.AssignedModules.Select(a => new AssignedModule
                {
                    Id = a.Id,
                    Name = a.Name
                }).ToArray(),
                item.DailyWorkLoadLimit, item.ProcessedClaims, item.RemainingClaims));
            }
            // The paging data from the repository is kept, while its rows are swapped for the
            // response records, so the page holds response objects rather than DTOs.
            workloadManagementsResult.Data = workloadManagements;
            return ApiResult<ApiResult>.ResponseSuccess(workloadManagementsResult);
        }
        /// <summary>
        /// Lists every rule of the current tenant without paging. The repository order is kept, and
        /// an empty result is still a success with an empty list.
        /// </summary>
        public async Task<ApiResult<List<WorkLoadResponse>>> GetWorkLoadManagement()
        {
            var userInfo = _currentUser.GetCurrentUser();
            // 3) Ensure the user exists
            var existUser = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();
            if (existUser == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }
            var workloadManagementsResult = await _workLoadRepository.GetWorkLoadManagement(_tenantProvider.GetCurrentTenantId());
            var workloadManagements = new List<WorkLoadResponse>();
            // The detail rows mapped here omit the detail id, the range bounds and the other field
            // value that the by-id and filter mappings include.
            foreach (var item in workloadManagementsResult)
            {
                workloadManagements.Add(new WorkLoadResponse(item.Id, item.RoleId,
                    item.RuleName,
                    item.AppModuleId,
                    item.CreatedAt,
                    item.CreatedByID,
                    item.UpdatedAt,
                    item.UpdatedByID, item.CreatedByName,item.IsActive,
                    item.WorkLoadManagementRuleDetails.Select(detail => new WorkloadManagementRuleDetailResponse
                    {
                        ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                        ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
                        Operation = detail.Operation,
                        LogicalOperator = detail.LogicalOperator,
                        DisplayOrder = detail.DisplayOrder,
                        CreatedByID = detail.CreatedByID,
                        CreatedAt = DateTime.Now,
                        UpdatedByID = detail.UpdatedByID,
                        UpdatedAt = detail.UpdatedAt
                    }).ToList(), item.CreatedAtFormatted,
                        item.UpdatedAtFormatted,
                        item.CreatedAtTimeOnlyFormatted,
                        item.CreatedAtDateOnlyFormatted,
                        item.UpdatedAtTimeOnlyFormatted,
                        item.UpdatedAtDateOnlyFormatted));
            }
            return ApiResult<ApiResult>.ResponseSuccess(workloadManagements);
        }
        /// <summary>
        /// Same flow as the batch create, for a single request. A validation error returns bad
        /// request before any user lookup or database write happens.
        /// </summary>
        public async Task<ApiResult> AddSingleWorkLoadRuleAsync(CreateWorkLoadManagementRequest request)
        {
            try
            {
                // Step 1: Validate requests concurrently
                var validationTask = request.ValidateAsync();
                // Task.WhenAll over a single task behaves like awaiting that task directly.
                await Task.WhenAll(validationTask);

                // Step 2: Check for validation failures
                var validationFailures = !request.ValidationResult.IsValid
                    ? request.ValidationResult.Errors
                    : new List<ValidationFailure>();

                // An empty error list is substituted for a valid request, so this check is false
                // exactly when validation passed.
                if (validationFailures.Any())
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(validationFailures));
                }
                var userInfo = _currentUser.GetCurrentUser();
                // 3) Ensure the user exists
                var existUser = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();
                if (existUser == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // Step 3: Map requests to entities
                var workLoadManagementRule = new WorkLoadManagementRule
                {
                    CreatedAt = DateTime.Now,
                    CreatedByID = _currentUser.GetCurrentUser().Id,
                    IsDeleted = false,
                    RoleId = request.RoleId,
                    UpdatedAt = DateTime.MinValue,
                    UpdatedByID = Guid.Empty,
                    AppModuleId = request.AppModuleId,
                    RuleName = request.RuleName,
                    IsActive = true,
                    WorkLoadManagementRuleDetails = request.WorkLoadManagementRuleDetail.Select(detail => new WorkLoadManagementRuleDetail
                    {
                        ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                        ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
                        Operation = detail.Operation,
                        LogicalOperator = detail.LogicalOperator,
                        DisplayOrder = detail.DisplayOrder,
                        CreatedByID = _currentUser.GetCurrentUser().Id,
                        CreatedAt = DateTime.Now,
                        UpdatedByID = Guid.Empty,
                        UpdatedAt = DateTime.MinValue,
                        MinRangeValue = detail.MinRangeValue,
                        MaxRangeValue = detail.MaxRangeValue,
                        OtherFieldValue = detail.OtherFieldValue
                    }).ToList()
                };

                // The tenant id travels with the entity, so the repository, not this method, ties
                // the new rule to the tenant.
                await _workLoadRepository.AddSingleWorkLoadRuleAsync(workLoadManagementRule, _tenantProvider.GetCurrentTenantId());

            }
            catch (Exception ex)
            {
                // Exceptions from validation, the user lookup, mapping or saving all end here,
                // using the same inner-message preference as the batch create.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
            return ApiResult.ResponseSuccess("WorkLoadManagement rules created successfully.");
        }
        /// <summary>
        /// Looks up a rule by its role, then confirms that the found rule belongs to the current
        /// tenant.
        /// </summary>
        public async Task<ApiResult<WorkLoadResponse>> GetWorkLoadManagementByRoleId(Guid roleId)
        {
            var userInfo = _currentUser.GetCurrentUser();
            // 3) Ensure the user exists
            var existUser = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();
            if (existUser == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }
            // The repository is asked by role id alone. Tenant membership is checked only
            // afterwards, against the id of the rule it returns.
            var workloadManagement = await _workLoadRepository.GetWorkLoadManagementByRoleId(roleId);
            // The null test comes first, so the tenant check runs only on a real rule. A missing
            // rule and a rule of another tenant both give the same not found response.
            if (workloadManagement is null || !await RuleExistsInCurrentTenantAsync(workloadManagement.Id))
            {
                return ApiResult.ResponseNotFound("Workload management rule not found.");
            }
            var workLoadResponse = new WorkLoadResponse(
                workloadManagement.Id
                , workloadManagement.RoleId, workloadManagement.RuleName,
                workloadManagement.AppModuleId,
                workloadManagement.CreatedAt,
                workloadManagement.CreatedByID,
                workloadManagement.UpdatedAt,
                workloadManagement.UpdatedByID, workloadManagement.CreatedByName, workloadManagement.IsActive,
                workloadManagement.WorkLoadManagementRuleDetails.Select(detail => new WorkloadManagementRuleDetailResponse
                {
                    ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                    ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
                    Operation = detail.Operation,
                    LogicalOperator = detail.LogicalOperator,
                    DisplayOrder = detail.DisplayOrder,
                    CreatedByID = detail.CreatedByID,
                    CreatedAt = DateTime.Now,
                    UpdatedByID = detail.UpdatedByID,
                    UpdatedAt = detail.UpdatedAt,
                    MinRangeValue = detail.MinRangeValue,
                    MaxRangeValue = detail.MaxRangeValue,
                    OtherFieldValue = detail.OtherFieldValue
                })
                .ToList()
                ,
                workloadManagement.CreatedAtFormatted,
                        workloadManagement.UpdatedAtFormatted,
                        workloadManagement.CreatedAtTimeOnlyFormatted,
                        workloadManagement.CreatedAtDateOnlyFormatted,
                        workloadManagement.UpdatedAtTimeOnlyFormatted,
                        workloadManagement.UpdatedAtDateOnlyFormatted);
            return ApiResult<ApiResult>.ResponseSuccess(workLoadResponse);
        }
        /// <summary>
        /// Fetches one rule by id, after the tenant check. This order means a rule of another
        /// tenant is never loaded.
        /// </summary>
        public async Task<ApiResult<WorkLoadResponse>> GetWorkLoadManagementById(Guid id)
        {
            var userInfo = _currentUser.GetCurrentUser();
            // 3) Ensure the user exists
            var existUser = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();
            if (existUser == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }
            // An unknown id and an id that belongs to another tenant are indistinguishable to the
            // caller, since both return not found.
            if (!await RuleExistsInCurrentTenantAsync(id))
            {
                return ApiResult.ResponseNotFound("Workload management rule not found.");
            }
            var workloadManagement = await _workLoadRepository.GetWorkLoadManagementById(id);
            // Covers the repository returning null even though the existence check passed, for
            // example if the row was removed between the two queries.
            if (workloadManagement is null)
            {
                return ApiResult.ResponseNotFound("Workload management rule not found.");
            }
            var workLoadResponse = new WorkLoadResponse(
                workloadManagement.Id
                , workloadManagement.RoleId, workloadManagement.RuleName,
                workloadManagement.AppModuleId,
                workloadManagement.CreatedAt,
                workloadManagement.CreatedByID,
                workloadManagement.UpdatedAt,
                workloadManagement.UpdatedByID, workloadManagement.CreatedByName, workloadManagement.IsActive,

                workloadManagement.WorkLoadManagementRuleDetails.Select(detail => new WorkloadManagementRuleDetailResponse
                {
                    Id = detail.Id,
                    ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                    ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
                    Operation = detail.Operation,
                    LogicalOperator = detail.LogicalOperator,
                    DisplayOrder = detail.DisplayOrder,
                    CreatedByID = detail.CreatedByID,
                    CreatedAt = DateTime.Now,
                    UpdatedByID = detail.UpdatedByID,
                    UpdatedAt = detail.UpdatedAt,
                    MinRangeValue = detail.MinRangeValue,
                    MaxRangeValue = detail.MaxRangeValue,
                    OtherFieldValue = detail.OtherFieldValue
                })
                .ToList()
                ,
                workloadManagement.CreatedAtFormatted,
                        workloadManagement.UpdatedAtFormatted,
                        workloadManagement.CreatedAtTimeOnlyFormatted,
                        workloadManagement.CreatedAtDateOnlyFormatted,
                        workloadManagement.UpdatedAtTimeOnlyFormatted,
                        workloadManagement.UpdatedAtDateOnlyFormatted);
            return ApiResult<ApiResult>.ResponseSuccess(workLoadResponse);
        }
        /// <summary>
        /// Switches a rule on or off once the tenant check passes. A false result from the
        /// repository becomes bad request, not server error.
        /// </summary>
        public async Task<ApiResult> UpdateWorkloadRuleStatus(Guid id, bool status)
        {
            if (!await RuleExistsInCurrentTenantAsync(id))
            {
                return ApiResult.ResponseNotFound("Workload management rule not found.");
            }
            var result = await _workLoadRepository.UpdateWorkLoadRuleStatus(id, status);
            if (result)
            {
                return ApiResult.ResponseSuccess("Workload rule status updated successfully.");
            }
            return ApiResult.ResponseBadRequest("An error occurred while updating the workload status");

        }
        /// <summary>
        /// Deletes a rule. Validation is ordered from cheapest to costliest: an empty id is
        /// rejected without any query, and the tenant check runs before the repository delete.
        /// </summary>
        public async Task<ApiResult> DeleteWorkloadRule(Guid id)
        {
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please provide a valid Id!");
            }
            if (!await RuleExistsInCurrentTenantAsync(id))
            {
                return ApiResult.ResponseNotFound("Workload management rule not found.");
            }
            // Whatever the repository does to remove the rule, its boolean answer alone decides
            // the message returned.
            var result = await _workLoadRepository.DeleteWorkloadRule(id);
            if (result)
            {
                return ApiResult.ResponseSuccess("Workload rule deleted successfully.");
            }
            return ApiResult.ResponseBadRequest("An error occurred while deleting the workload rule");
        }

        /// <summary>
        /// Shared tenant gate for the by-role, by-id, status and delete paths. AnyAsync becomes an
        /// existence query limited by FilterByTenant, so a rule is visible only to its own tenant.
        /// The task is returned without awaiting, and every caller awaits it before using the
        /// context again.
        /// </summary>
        private Task<bool> RuleExistsInCurrentTenantAsync(Guid id)
        {
            return _context.WorkLoadManagementRules.FilterByTenant(_tenantProvider).AnyAsync(r => r.Id == id);
        }

        /// <summary>
        /// Builds a detached entity that holds only the editable fields plus the update stamp.
        /// Creation fields and IsActive stay at their defaults on this object. There is no
        /// validation or try block here, so exceptions reach the caller.
        /// </summary>
        public async Task<ApiResult> UpdateWorkLoadManagementRule(UpdateWorkLoadManagementRequest workLoadManagementRule)
        {
            // Each detail keeps the id sent in the request, and every detail gets the same updater
            // id as the rule.
            var workLoadManagementRuleEntity = new WorkLoadManagementRule
            {
                Id = workLoadManagementRule.Id,
                RoleId = workLoadManagementRule.RoleId,
                AppModuleId = workLoadManagementRule.AppModuleId,
                RuleName = workLoadManagementRule.RuleName,
                UpdatedAt = DateTime.Now,
                UpdatedByID = _currentUser.GetCurrentUser().Id,
                WorkLoadManagementRuleDetails = workLoadManagementRule.WorkLoadManagementRuleDetail.Select(detail => new WorkLoadManagementRuleDetail
                {
                    Id = detail.Id,
                    ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                    ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
                    Operation = detail.Operation,
                    LogicalOperator = detail.LogicalOperator,
                    DisplayOrder = detail.DisplayOrder,
                    UpdatedByID = _currentUser.GetCurrentUser().Id,
                    UpdatedAt = DateTime.Now,
                    MinRangeValue = detail.MinRangeValue,
                    MaxRangeValue = detail.MaxRangeValue,
                    OtherFieldValue = detail.OtherFieldValue
                }).ToList()
            };
            // The tenant id is passed alongside the entity. A false result becomes a server error,
            // unlike the status and delete paths, which return bad request.
            var result = await _workLoadRepository.UpdateWorkLoadManagementRule(workLoadManagementRuleEntity,_tenantProvider.GetCurrentTenantId());
            if (result)
            {
                return ApiResult.ResponseSuccess("Workload management rule updated successfully.");
            }
            return ApiResult.ResponseServerError("An error occurred while updating workload management rule.");
        }

        /// <summary>
        /// Paged search over the current tenant's rules, with one optional filter and one optional
        /// sort. Role, module, details and creator are loaded eagerly so the mapping below can read
        /// them.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<WorkloadManagementSearchOptions>>> GetWorkLoadManagementByFilter(SearchPageRequest<WorkloadManagementSearchOptions> request, OrderByEnums.GetWorkLoadManagementOrderBy orderBy, bool orderByDesc = true)
        {
            try
            {
                // Converts the request's paging settings to the entity-typed form that
                // ToSearchPageAsync expects.
                var searchEntity = request.MapToSearchPage<WorkLoadManagementRule, WorkloadManagementSearchOptions>();

                var userId = _currentUser.GetCurrentUser().Id;
                // A date range is parsed only when the filter is CreatedAt. For any other filter
                // the range spans DateTime.MinValue to DateTime.MaxValue and goes unused.
                var dateRange = request.FilterBy == WorkloadManagementSearchOptions.CreatedAt
                   ? cyrelor.Shared.Abstractions.IAppService.ParseDateRange(request.SearchTerm) : (DateTime.MinValue, DateTime.MaxValue);
                var (StartDate, EndDate) = dateRange;
                // Chooses the filter as a query transform. RuleName and CreatedBy match a
                // substring of the search term, CreatedAt compares calendar dates, and any other
                // option leaves the query unchanged. Because only Date parts are compared, a range
                // ending on a given day includes rows created late that same day.
                Func<IQueryable<WorkLoadManagementRule>, IQueryable<WorkLoadManagementRule>> filCallback =
                   request.FilterBy switch
                   {
                       WorkloadManagementSearchOptions.RuleName =>
                           q => q.Where(r => r.RuleName.Contains(request.SearchTerm)),
                       WorkloadManagementSearchOptions.CreatedAt =>
                           q => q.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date),
                       WorkloadManagementSearchOptions.CreatedBy =>
                       q => q.Where(r => r.CreatedBy.Username.UniqueName.ToString().Contains(request.SearchTerm)),
                       _ => q => q,
                   };
                // The CreatedBy and Username includes are needed because the response reads
                // item.CreatedBy.Username.UniqueName. The same filter callback is handed both to
                // ApplyDynamicFilter here and to ToSearchPageAsync below.
                IQueryable<WorkLoadManagementRule> query = _context.WorkLoadManagementRules.FilterByTenant(_tenantProvider).Include(x => x.Role).Include(x => x.AppModule).Include(x=> x.WorkLoadManagementRuleDetails).Include(x=> x.CreatedBy).ThenInclude(x=> x.Username).AsQueryable().ApplyDynamicFilter(filCallback);

                // With None the query keeps whatever order the database gives. An enum value not
                // listed in the switch also falls through unchanged.
                if (orderBy != OrderByEnums.GetWorkLoadManagementOrderBy.None)
                {
                    // FilterDay sorts on the creation time itself, so the order is chronological.
                    query = orderBy switch
                    {
                        OrderByEnums.GetWorkLoadManagementOrderBy.Name =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.RuleName)
                                : query.OrderBy(u => u.RuleName),
                        OrderByEnums.GetWorkLoadManagementOrderBy.FilterDay =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.CreatedAt)
                                : query.OrderBy(u => u.CreatedAt),
                        OrderByEnums.GetWorkLoadManagementOrderBy.CreatedBy =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.CreatedBy.FullName)
                                : query.OrderBy(u => u.CreatedBy.FullName),
                        _ => query
                    };
                }
                // The ordering above is applied before paging, so each page is a slice of the
                // sorted result.
                var users = await query.ToSearchPageAsync(searchEntity, filCallback);
                // An empty page is reported as not found rather than as a success with no rows.
                // This holds for a filter that matches nothing and for a page number past the end.
                if (users == null || !users.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Rules Found!");
                }
                // The rows are materialised once into a list, and the list is what the mapping
                // loop walks.
                var usersList = users.Data.ToList();
                if (!usersList.Any())
                {
                    return ApiResult.ResponseNotFound("No Rules Found!");
                }

                var rules = new List<WorkLoadResponse>();
                // Each rule becomes a response record. Its creator name is the username's unique
                // name, while the CreatedBy sort above uses the user's FullName.
                foreach (var item in usersList)
                {
                    rules.Add(new WorkLoadResponse(item.Id, item.RoleId,
                    item.RuleName,
                    item.AppModuleId,
                    item.CreatedAt,
                    item.CreatedByID,
                    item.UpdatedAt ?? null,
                    item.UpdatedByID ?? null,
                    item.CreatedBy.Username.UniqueName,
                    item.IsActive,
                    item.WorkLoadManagementRuleDetails.Select(detail => new WorkloadManagementRuleDetailResponse
                    {
                        Id = detail.Id,
                        ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                        ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
                        Operation = detail.Operation,
                        LogicalOperator = detail.LogicalOperator,
                        DisplayOrder = detail.DisplayOrder,
                        CreatedByID = detail.CreatedByID,
                        CreatedAt = DateTime.Now,
                        UpdatedByID = detail.UpdatedByID,
                        UpdatedAt = detail.UpdatedAt,
                        MinRangeValue = detail.MinRangeValue,
                        MaxRangeValue = detail.MaxRangeValue,
                        OtherFieldValue = detail.OtherFieldValue
                    })
                    .ToList()
                    ,
                    item.CreatedAtFormatted,
                    item.UpdatedAtFormatted,
                    item.CreatedAtTimeOnlyFormatted,
                    item.CreatedAtDateOnlyFormatted,
                    item.UpdatedAtTimeOnlyFormatted,
                    item.UpdatedAtDateOnlyFormatted));
                }
                // The page metadata from the entity page is kept, and its rows are replaced with
                // the response records.
                var response = users.MapToSearchPageResponse<WorkLoadManagementRule, WorkloadManagementSearchOptions>();
                response.Data = rules;
                return ApiResult<ApiResult>.ResponseSuccess(response);

            }
            catch (Exception ex)
            {
                // Any exception from date parsing, the query or the mapping becomes a server error
                // carrying the inner message when there is one.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
