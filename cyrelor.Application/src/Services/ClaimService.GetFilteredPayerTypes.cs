/*
 * Three ClaimService queries read claim configuration rule field values for the current tenant,
 * each after checking that the caller's user record exists in that tenant. GetFilteredPayerTypes
 * takes values of the "payer type" field in one module and projects them into PayerTypeDto rows.
 * It then narrows them by the user's visibility level and a search option, optionally sorts them,
 * pages them and copies the page into response objects. The two field-name lookups return every
 * value whose field name matches without regard to case or surrounding spaces; the second also
 * matches the value's own module id. Each method turns an exception into a server-error result
 * that carries the inner exception's message when there is one.
 */
using System.Linq.Expressions;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System.Collections.Generic;
using static cyrelor.Shared.Abstractions.IAppService;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Application.Responses;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService
    {
        /// <summary>
        /// orderByDesc defaults to true, so a caller that picks a sort column but gives no
        /// direction gets descending order. moduleId limits the rows to payer type fields of that
        /// module.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<PayerTypeSearchOptions>>> GetFilteredPayerTypes(SearchPageRequest<PayerTypeSearchOptions> request, Guid moduleId, PayerTypeOrderBy orderBy, bool orderByDesc = true)
        {
            try
            {

                // Holds the paging settings taken from the request. ToSearchPageAsync later
                // replaces it with the loaded page.
                SearchPage<PayerTypeDto, PayerTypeSearchOptions> searchPage = request.MapToSearchPage<PayerTypeDto, PayerTypeSearchOptions>();

                CurrentUser userInfo = _currentUser.GetCurrentUser();

                // The lookup is filtered by tenant, so an id that has no user in the current
                // tenant gives null and the unauthorized result below.
                User? user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized(
                        "There is no active user session found. Please log in to continue.");
                }

                // Wide defaults give the ByDate lambda assigned bounds. ParseDateRange replaces
                // them only when the filter option is ByDate.
                DateTime StartDate = DateTime.MinValue;
                DateTime EndDate = DateTime.MaxValue;


                if (request.FilterBy == PayerTypeSearchOptions.ByDate)
                {
                    (StartDate, EndDate) = ParseDateRange(request.SearchTerm);
                }


                // Runs on the projected DTO query through ApplyDynamicFilter, so it tests DTO
                // fields. Subject and creator use substring matching with Contains. The date case
                // compares calendar dates on both ends, so both days are inclusive: a range ending
                // on one day keeps a row created at 23:59 of that day. Any other option leaves the
                // query unfiltered.
                Func<IQueryable<PayerTypeDto>, IQueryable<PayerTypeDto>> filter = request.FilterBy switch
                {
                    PayerTypeSearchOptions.BySubject => q => q.Where(r => r.PayerType.Contains(request.SearchTerm)),
                    PayerTypeSearchOptions.ByCreator => q => q.Where(r => r.CreatedByName.Contains(request.SearchTerm)),
                    PayerTypeSearchOptions.ByDate => q => q.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date),
                    _ => q => q,
                };



                // Reads the user's visibility level for the "Payer Type" permission in this
                // module.
                var visibilityLevel = await _visibilityLevelService.GetVisibilityAsync(user.Id, "Payer Type", moduleId);

                // Applied to the entity query before projection. Deny keeps only values the
                // current user created. Allow, Default and any other level keep all of the
                // tenant's values.
                Func<IQueryable<ClaimConfigurationRuleFieldValue>, IQueryable<ClaimConfigurationRuleFieldValue>> filterVisibility = visibilityLevel switch
                {
                    PermissionVisibilityLevel.Deny => q => q.Where(r => r.CreatedById == user.Id),
                    PermissionVisibilityLevel.Allow => q => q,
                    PermissionVisibilityLevel.Default => q => q,
                    _ => q => q,

                };



                // The stored field name is trimmed and lower-cased before comparison, so " Payer
                // Type " matches. The projection turns a null FieldId into Guid.Empty and a null
                // FieldValue into an empty string. CreatedById becomes Guid.Empty when no creator
                // is linked.
                IQueryable<PayerTypeDto> query = filterVisibility(_context.ClaimConfigurationRuleFieldValues
                                                .FilterByTenant(_tenantProvider).Include(r => r.ClaimConfigurationRuleField)
                                                .Include(r => r.CreatedBy)
                                                .Where(clm => clm.ClaimConfigurationRuleField.FieldName.Trim().ToLower() == "payer type" && clm.ClaimConfigurationRuleField.ModuleId == moduleId))
                                                .Select(g => new PayerTypeDto()
                                                {
                                                    Id = g.Id,
                                                    FieldId = g.FieldId ?? Guid.Empty,
                                                    PayerType = g.FieldValue ?? string.Empty,
                                                    CreatedByName = g.CreatedBy.Username.UniqueName,
                                                    CreatedById = g.CreatedBy == null ? Guid.Empty : g.CreatedBy.Id,
                                                    CreatedAt = g.CreatedAt,
                                                    CreatedAtFormatted = g.CreatedAtFormatted,
                                                    CreatedAtTimeOnlyFormatted = g.CreatedAtTimeOnlyFormatted,
                                                    CreatedAtDateOnlyFormatted = g.CreatedAtDateOnlyFormatted,
                                                    UpdatedAtFormatted = g.UpdatedAtFormatted,
                                                    UpdatedAtTimeOnlyFormatted = g.UpdatedAtTimeOnlyFormatted,
                                                    UpdatedAtDateOnlyFormatted = g.UpdatedAtDateOnlyFormatted

                                                })
                                                .ApplyDynamicFilter(filter);


                // With Default the query stays in the order the database returns. The switch's
                // fallback also leaves the query unchanged.
                if (orderBy != PayerTypeOrderBy.Default)
                {
                    query = orderBy switch
                    {
                        PayerTypeOrderBy.PayerType =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.PayerType)
                                : query.OrderBy(u => u.PayerType),
                        PayerTypeOrderBy.Creator =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.CreatedByName)
                                : query.OrderBy(u => u.CreatedByName),
                        PayerTypeOrderBy.CreationDate =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.CreatedAt)
                                : query.OrderBy(u => u.CreatedAt),
                        _ => query,
                    };
                }

                // Runs the composed query and loads only the requested page into searchPage.
                searchPage = await query.ToSearchPageAsync(searchPage);


                // An empty page gives a not-found result. This differs from the field-name lookups
                // below, which return success with an empty list.
                if (searchPage == null || !searchPage.Data.Any())
                {
                    return ApiResult.ResponseNotFound("Payer types not Found!");
                }

                // Map to response if in API result layer
                List<PayerTypeResponse> response = [];
                // Copies each DTO into a response item. A null creator name becomes an empty
                // string.
                foreach (PayerTypeDto claim in searchPage.Data)
                {
                    response.Add(new PayerTypeResponse
                    {
                        Id = claim.Id,
                        PayerType = claim.PayerType,
                        CreatedAt = claim.CreatedAt,
                        CreatedByName = claim.CreatedByName ?? "",
                        CreatedById = claim.CreatedById,
                        CreatedAtFormatted = claim.CreatedAtFormatted,
                        CreatedAtDateOnlyFormatted = claim.CreatedAtDateOnlyFormatted,
                        CreatedAtTimeOnlyFormatted = claim.CreatedAtTimeOnlyFormatted,
                        UpdatedAtFormatted = claim.UpdatedAtFormatted,
                        UpdatedAtDateOnlyFormatted = claim.UpdatedAtDateOnlyFormatted,
                        UpdatedAtTimeOnlyFormatted = claim.UpdatedAtTimeOnlyFormatted,
                    });
                }

                // Map the filtered data to the response entity list
                SearchPageResponse<PayerTypeSearchOptions> result = searchPage.MapToSearchPageResponse();
                // The paging metadata comes from searchPage, but Data is replaced with the
                // response list built above.
                result.Data = response;

                // Success carries the paging metadata from searchPage with the response list as
                // its data.
                return ApiResult.ResponseSuccess(result);
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message, which often holds the database error,
                // over the outer wrapper.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }

        }

        /// <summary>
        /// Matches field values in every module of the tenant. Both names are trimmed and
        /// lower-cased, so "Payer Type" and " payer type" match the same field.
        /// </summary>
        public async Task<ApiResult<List<ClaimConfigFieldValueResponse>>> GetFieldValuesByFieldName(string fieldName)
        {
            try
            {
                // The same tenant-scoped user check as in GetFilteredPayerTypes guards this
                // lookup.
                CurrentUser userInfo = _currentUser.GetCurrentUser();

                User? user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized(
                        "There is no active user session found. Please log in to continue.");
                }


                // Loads every matching value with its field. No visibility filter or paging is
                // applied here.
                List<ClaimConfigurationRuleFieldValue> fieldValues = await _context.ClaimConfigurationRuleFieldValues
                    .FilterByTenant(_tenantProvider).Include(r => r.ClaimConfigurationRuleField)
                    .Where(field => field.ClaimConfigurationRuleField.FieldName.Trim().ToLower() == fieldName.Trim().ToLower())
                    .ToListAsync();

                List<ClaimConfigFieldValueResponse> response = [];
                // With no matches the loop is skipped and success is returned with an empty list.
                if (fieldValues.Count > 0)
                {
                    foreach (ClaimConfigurationRuleFieldValue field in fieldValues)
                    {
                        // FieldId is read with .Value, so a value without a field id throws and
                        // ends in the server-error result below.
                        response.Add(new ClaimConfigFieldValueResponse { FieldId = field.FieldId.Value, Id = field.Id, FieldValue = field.FieldValue });
                    }
                }

                return ApiResult.ResponseSuccess(response);


            }
            catch (Exception ex)
            {
                // Same error mapping as GetFilteredPayerTypes: the inner message is preferred.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }

        }

        /// <summary>
        /// Like GetFieldValuesByFieldName, but it also requires the value's own ModuleId to equal
        /// moduleId. GetFilteredPayerTypes instead tests the module of the field.
        /// </summary>
        public async Task<ApiResult<List<ClaimConfigFieldValueResponse>>> GetFieldValuesByFieldNameByModuleId(string fieldName, Guid moduleId)
        {
            try
            {
                // The caller must still have a user record in the current tenant.
                CurrentUser userInfo = _currentUser.GetCurrentUser();

                User? user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized(
                        "There is no active user session found. Please log in to continue.");
                }


                // The field name is matched after trimming and lower-casing both sides, and the
                // module filter is added to that match.
                List<ClaimConfigurationRuleFieldValue> fieldValues = await _context.ClaimConfigurationRuleFieldValues
                    .FilterByTenant(_tenantProvider).Include(r => r.ClaimConfigurationRuleField)
                    .Where(field => field.ClaimConfigurationRuleField.FieldName.Trim().ToLower() == fieldName.Trim().ToLower() && field.ModuleId == moduleId)
                    .ToListAsync();

                // Stays empty when nothing matches, and is returned as a successful empty list.
                List<ClaimConfigFieldValueResponse> response = [];
                if (fieldValues.Count > 0)
                {
                    foreach (ClaimConfigurationRuleFieldValue field in fieldValues)
                    {
                        // As above, a value with a null FieldId throws here and is reported as a
                        // server error.
                        response.Add(new ClaimConfigFieldValueResponse { FieldId = field.FieldId.Value, Id = field.Id, FieldValue = field.FieldValue, });
                    }
                }

                return ApiResult.ResponseSuccess(response);

            }
            catch (Exception ex)
            {
                // Any failure, including one from the database query, becomes a server-error
                // result.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }

        }
    }
}
