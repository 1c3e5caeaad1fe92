/*
 * Implements the claim-configuration part of the claim service: searching claim assignments,
 * reading and maintaining rule field names and values, and creating, reading, updating and
 * deleting configuration rules. Each public method first looks up the caller from `_currentUser`
 * in the tenant-filtered `Users` set of `_context`, and returns an unauthorized result when no row
 * matches, before doing anything else. The real work is handed to `_claimRepository` or
 * `_IClaimAssignmentRepository`, with request objects mapped to entities or DTOs on the way in and
 * to response shapes on the way out. Rule creation and rule update share an overloaded private
 * helper that turns detail requests into detail entities or DTOs.
 */
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests;
using cyrelor.Application.Requests.Claim;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using cyrelor.Domain.Dto;
using Microsoft.AspNetCore.Hosting;
using cyrelor.Domain.Entities;
using static cyrelor.Shared.Enums.OrderByEnums;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// Pages claim assignments for the caller's tenant and maps each one to a slim response
        /// while keeping the repository's paging metadata. It is the only method here that catches
        /// exceptions, so a database failure becomes a server-error result rather than propagating.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimAssignmentSearchOptions>>> GetClaimAssignmentsByFilter(SearchPageRequest<ClaimAssignmentSearchOptions> request)
        {
            try
            {
                // Called for its effect on the request before it reaches the repository; any
                // return value is not used.
                request.MapToSearchPage<ClaimAssignment, ClaimAssignmentSearchOptions>();

                var userInfo = _currentUser.GetCurrentUser();

                // Filtering by tenant means a user id that exists only under another tenant counts
                // as no session and yields unauthorized.
                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized(
                        "There is no active user session found. Please log in to continue.");
                }

                var data = await _IClaimAssignmentRepository.GetClaimAssignments(request);

                // A null page and a page with zero rows both produce the same not-found result, so
                // callers cannot distinguish "no data" from an empty page.
                if (data == null || data.Data.ToList().Count == 0)
                    return ApiResult.ResponseNotFound("No Claim Assignments Found!");

                var claimAssignment = data.Data.ToList();

                if (!claimAssignment.Any())
                    return ApiResult.ResponseNotFound("No Claim Assignments Found!");

                ICollection<ClaimAssignmentResponse> claimListResponse = new List<ClaimAssignmentResponse>();

                foreach (var claimAssignments in claimAssignment)
                {
                    claimListResponse.Add(new ClaimAssignmentResponse
                    {
                        Id = claimAssignments.Id,
                        ImportedClaimId = claimAssignments.ClaimId,
                        ImportedByID = claimAssignments.ImportedBy ?? Guid.Empty,
                        CreatedAt = claimAssignments.CreatedAt,
                        UpdatedAt = claimAssignments.UpdatedAt
                    });
                }

                // Paging fields come from the repository result; only `Data` is swapped for the
                // mapped responses on the next line.
                var searchPageResponse = data.MapToSearchPageResponse<ClaimAssignment, ClaimAssignmentSearchOptions>();

                searchPageResponse.Data = claimListResponse;

                return ApiResult<ApiResult>.ResponseSuccess(searchPageResponse);
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message, so an EF Core `DbUpdateException`
                // surfaces the underlying database error instead of its generic wrapper text.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Returns the rule fields the repository finds for a module; an empty list is still a
        /// success.
        /// </summary>
        public async Task<ApiResult<List<ClaimConfigurationRuleField>>> GetFieldNamesList(Guid moduleId)
        {
            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            var result = await _claimRepository.GetFieldNamesList(moduleId);

            return ApiResult<ApiResult>.ResponseSuccess(result);
        }


        /// <summary>
        /// Same session check and shape as `GetFieldNamesList`, but routed to the repository's
        /// by-module-id query.
        /// </summary>
        public async Task<ApiResult<List<ClaimConfigurationRuleField>>> GetFieldNamesListByModuleId(Guid id)
        {
            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            var result = await _claimRepository.GetFieldNamesListByModuleId(id);

            return ApiResult<ApiResult>.ResponseSuccess(result);
        }


        /// <summary>
        /// Fetches the selectable values of one field within a module and projects each to a
        /// `FieldValueDto` of its id and `FieldValue`, so no other entity columns leave this layer.
        /// </summary>
        public async Task<ApiResult<List<FieldValueDto>>> GetFieldValues(Guid id, Guid moduleId)
        {
            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            var result = await _claimRepository.GetFieldValues(id, moduleId);

            var fieldDto = result.Select(f => new FieldValueDto(f.Id, f.FieldValue)).ToList();

            return ApiResult<ApiResult>.ResponseSuccess(fieldDto);
        }

        /// <summary>
        /// Lists rules for a module page by page. The repository result is returned as-is, so its
        /// own status and messages reach the caller unchanged.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>> GetClaimConfigurationRules(SearchPageRequest<ClaimsRulesSearchOptions> request,
            Guid appModuleId, SegregationRulesOrderBy orderBy, bool orderByDesc = true)
        {
            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            // Passing the user id and a null rule id asks the repository for the caller-scoped
            // listing rather than a single rule.
            return await _claimRepository.GetPagedClaimConfigurationRules(request, orderBy, orderByDesc, user.Id, appModuleId, null);

        }
        /// <summary>
        /// Reuses the paged listing query to fetch one rule: the page request and user id are null
        /// and `ruleId` narrows the result, so the rule is not limited to its creator.
        /// </summary>
        public async Task<ApiResult<ICollection<ClaimConfigurationRuleDto>>> GetClaimConfigurationRuleById(Guid ruleId, Guid appModuleId)
        {
            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            // Ordering is the listing's default: newest first.
            var result = await _claimRepository.GetPagedClaimConfigurationRules(null, SegregationRulesOrderBy.LastCreated, true, null, appModuleId, ruleId);

            // The cast requires the repository's page `Data` to be a collection of
            // `ClaimConfigurationRuleDto` that implements `ICollection`; any other runtime type
            // throws `InvalidCastException` here.
            return ApiResult<ApiResult>.ResponseSuccess((ICollection<ClaimConfigurationRuleDto>)result.Value.Data);
        }

        /// <summary>
        /// Builds a new rule entity with its details and stores it. The reply is a plain message
        /// string, converted implicitly to `ApiResult&lt;string&gt;`, for both the success and the
        /// failure case.
        /// </summary>
        public async Task<ApiResult<string>> AddClaimConfigurationRule(CreateClaimConfigurationRuleRequest claimConfigRuleRequest)
        {
            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            // Only null and "" are rejected; a name of spaces passes.
            if (claimConfigRuleRequest.Rule == null || claimConfigRuleRequest.Rule == string.Empty)
            {
                return ApiResult.ResponseBadRequest("Rule name should not be empty.");
            }

            var claimConfigRuleEntity = new ClaimConfigurationRule
            {
                CreatedAt = DateTime.Now,
                CreatedById = userInfo.Id,
                Rule = claimConfigRuleRequest.Rule,
                PayerTypeId = claimConfigRuleRequest.PayerTypeId,
                IsDeleted = false,
                AppModuleId = claimConfigRuleRequest.AppModuleId,
                ClaimConfigurationRuleDetail = await GetClaimConfigurationRuleDetails(claimConfigRuleRequest.ClaimConfigurationRuleDetail.ToList(), userInfo.Id)
            };

            int count = await _claimRepository.AddClaimConfigurationRule(claimConfigRuleEntity);

            // Any positive count is success. For example, 1 rule row plus 3 detail rows saved
            // gives 4 and the success message.
            return count > 0 ? "Rule added successfully!" : "Rule not added!";
        }

        /// <summary>
        /// Builds an update DTO and returns the repository's affected-row count as the result data.
        /// A count of 0 is still returned as data, unlike delete, which turns 0 into not-found.
        /// </summary>
        public async Task<ApiResult<int>> UpdateClaimConfigurationRule(UpdateClaimConfigurationRuleRequest claimConfigRuleRequest)
        {
            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            // Checked after the session lookup, so a null request without a session still reports
            // unauthorized.
            if (claimConfigRuleRequest == null)
            {
                return ApiResult.ResponseBadRequest("Invalid request!");
            }

            var claimConfigRuleDto = new ClaimConfigurationRuleDto
            {
                Id = claimConfigRuleRequest?.Id ?? Guid.Empty,
                UpdatedAt = DateTime.Now,
                UpdateById = userInfo.Id,
                Rule = claimConfigRuleRequest?.Rule ?? "",
                ClaimConfigurationRuleDetail = await GetClaimConfigurationRuleDetails(claimConfigRuleRequest.ClaimConfigurationRuleDetail.ToList(), userInfo.Id)
            };

            int updateCount = await _claimRepository.UpdateClaimConfigurationRule(claimConfigRuleDto);

            return updateCount;
        }

        /// <summary>
        /// Deletes a rule by id, leaving how deletion is done to the repository.
        /// </summary>
        public async Task<ApiResult<int>> DeleteClaimConfigurationRule(Guid ruleId)
        {

            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            int deleteCount = await _claimRepository.DeleteClaimConfigurationRule(ruleId);

            // Zero affected rows, for example an unknown `ruleId`, becomes not-found rather than
            // success.
            if (deleteCount == 0)
            {
                return ApiResult.ResponseNotFound("Unable to delete Claim Configuration rule.");
            }

            return ApiResult.ResponseSuccess("Claim Configuration rule delete successfully.");
        }

        #region Private Method
        /// <summary>
        /// Maps create requests to new detail entities, one per request in input order. `IsDeleted`
        /// is false and each entity gets the same creator, while `Id` is not set here. An empty
        /// list yields an empty list.
        /// </summary>
        private async Task<List<ClaimConfigurationRuleDetail>> GetClaimConfigurationRuleDetails(List<CreateClaimConfigurationRuleDetailRequest> claimConfigDetailRequest,
            Guid createdById)
        {
            var claimConfigRuleDetailEntities = new List<ClaimConfigurationRuleDetail>();

            foreach (var claimConfigDetail in claimConfigDetailRequest)
            {
                claimConfigRuleDetailEntities.Add(new ClaimConfigurationRuleDetail
                {
                    CreatedAt = DateTime.Now,
                    CreatedByID = createdById,
                    DisplayOrder = claimConfigDetail.DisplayOrder,
                    IsDeleted = false,
                    IsConditionStart = claimConfigDetail.IsConditionStart,
                    IsConditionEnd = claimConfigDetail.IsConditionEnd,
                    LogicalOperator = claimConfigDetail.LogicalOperator,
                    Operation = claimConfigDetail.Operation,
                    ClaimConfigurationRuleFieldId = claimConfigDetail.ClaimConfigurationRuleFieldId,
                    ClaimConfigurationRuleFieldValueId = claimConfigDetail.ClaimConfigurationRuleFieldValueId
                });
            }

            return claimConfigRuleDetailEntities;
        }

        /// <summary>
        /// Update counterpart of the helper above. It copies the detail id and parent rule id, and
        /// writes `createdById` into `UpdatedByID` and now into `UpdatedAt`. It does not set
        /// `IsDeleted` or creation fields, so those keep the DTO's defaults.
        /// </summary>
        private async Task<List<ClaimConfigurationRuleDetailDto>> GetClaimConfigurationRuleDetails(List<UpdateClaimConfigurationRuleDetailRequest> updatelaimConfigDetailRequest,
            Guid createdById)
        {
            var claimConfigRuleDetailDto = new List<ClaimConfigurationRuleDetailDto>();

            foreach (var claimConfigDetail in updatelaimConfigDetailRequest)
            {
                claimConfigRuleDetailDto.Add(new ClaimConfigurationRuleDetailDto
                {
                    Id = claimConfigDetail.Id,
                    UpdatedAt = DateTime.Now,
                    UpdatedByID = createdById,
                    DisplayOrder = claimConfigDetail.DisplayOrder,
                    LogicalOperator = claimConfigDetail.LogicalOperator,
                    Operation = claimConfigDetail.Operation,
                    IsConditionStart = claimConfigDetail.IsConditionStart,
                    IsConditionEnd = claimConfigDetail.IsConditionEnd,
                    ClaimConfigurationRuleId = claimConfigDetail.ClaimConfigurationRuleId,
                    ClaimConfigurationRuleFieldId = claimConfigDetail.ClaimConfigurationRuleFieldId,
                    ClaimConfigurationRuleFieldValueId = claimConfigDetail.ClaimConfigurationRuleFieldValueId
                });
            }

            return claimConfigRuleDetailDto;
        }
        #endregion

        /// <summary>
        /// Creates a field name for a module. Validation runs before the session check, so an
        /// invalid request is rejected with its error list even without a logged-in user.
        /// </summary>
        public async Task<ApiResult> AddFieldNames(AddClaimConfigurationRuleFieldRequest request)
        {
            await request.ValidateAsync();
            if (!request.IsValid)
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));

            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            var claimConfigurationRuleField = new ClaimConfigurationRuleField
            {
                CreatedAt = DateTime.Now,
                FieldName = request.FieldName,
                IsDeleted = false,
                ModuleId = request.ModuleId
            };

            // The new field is not created through the rule entity, so it is independent of any
            // rule until a rule detail references it.
            int count = await _claimRepository.AddFieldNames(claimConfigurationRuleField);

            // Success is returned whatever the count is, and the count is placed in the text; for
            // example, 0 yields "0 Claim Configuration Rule Field Saved."
            return ApiResult.ResponseSuccess($"{count} Claim Configuration Rule Field Saved.");
        }

        /// <summary>
        /// Shares the add request type and its validator. Only Id, FieldName, UpdatedAt and
        /// IsDeleted are set on the entity passed to the repository.
        /// </summary>
        public async Task<ApiResult> UpdateFieldNames(AddClaimConfigurationRuleFieldRequest request)
        {
            await request.ValidateAsync();
            if (!request.IsValid)
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));

            var userInfo = _currentUser.GetCurrentUser();

            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");
            }

            var claimConfigurationRuleFieldDto = new ClaimConfigurationRuleField
            {
                Id = request.Id ?? Guid.Empty,
                UpdatedAt = DateTime.Now,
                FieldName = request.FieldName,
                IsDeleted = false
            };

            int count = await _claimRepository.UpdateFieldNames(claimConfigurationRuleFieldDto);

            // Zero rows updated, from a missing or unknown id, is reported as not-found.
            if (count == 0)
            {
                return ApiResult.ResponseNotFound("Claim Configuration Rule Field not found.");
            }

            return ApiResult.ResponseSuccess($"{count} Claim Configuration Rule Field Updated.");
        }

    }
}
