/*
 * Returns one page of claim configuration rules for a module, each with its detail conditions in
 * DisplayOrder. The request's filter option picks a rule-text, creator, date-range or payer-type
 * filter, which is applied to a tenant-scoped base query before a sort from orderBy and then
 * paging. The fetched page is projected to DTOs whose details carry looked-up field names and
 * values. The DTO list then replaces the page data in the response, and an empty page gives a
 * not-found result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using cyrelor.Infrastructure.Services;

namespace cyrelor.Infrastructure.Data.Repositories
{
	public partial class ClaimRepository : IClaimRepository
	{
		/// <summary>
		/// A null ruleId turns off the single-rule filter, and a missing userId falls back to the
		/// current user.
		/// </summary>
		public async Task<ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>> GetPagedClaimConfigurationRules(
	SearchPageRequest<ClaimsRulesSearchOptions> request,
	OrderByEnums.SegregationRulesOrderBy orderBy,
	bool orderByDesc,
	Guid? userId = null,
	Guid? appModuleId = null,
	Guid? ruleId = null)
		{
			// A null request lists every matching rule on one page, so an import sees all the rules
			// of its module.
			request ??= new SearchPageRequest<ClaimsRulesSearchOptions> { PageSize = int.MaxValue };
			// The paging parameters mapped here are later passed to ToSearchPageAsync to cut the
			// page from the sorted query.
			var source = request.MapToSearchPage<ClaimConfigurationRule, ClaimsRulesSearchOptions>();

			// These full-range defaults are replaced only when filtering by Date, and the date
			// lambda below captures these locals.
			DateTime startDate = DateTime.MinValue;
			DateTime endDate = DateTime.MaxValue;
			if (request.FilterBy == ClaimsRulesSearchOptions.Date)
			{
				(startDate, endDate) = cyrelor.Shared.Abstractions.IAppService.ParseDateRange(request.SearchTerm);
			}
			// The filter is built before the base query and applied through ApplyDynamicFilter;
			// unknown options leave the set unfiltered.
			Func<IQueryable<ClaimConfigurationRule>, IQueryable<ClaimConfigurationRule>> query = request.FilterBy switch
			{
				ClaimsRulesSearchOptions.Rules => (IQueryable<ClaimConfigurationRule> q) => q.Where(cf => cf.Rule.Contains(request.SearchTerm)),
				ClaimsRulesSearchOptions.CreatedBy => (IQueryable<ClaimConfigurationRule> q) => q.Where(cf => cf.CreatedBy.Username.UniqueName.Contains(request.SearchTerm)),
				ClaimsRulesSearchOptions.Date => (IQueryable<ClaimConfigurationRule> q) => q.Where(cf => cf.CreatedAt.Date >= startDate.Date && cf.CreatedAt.Date <= endDate.Date),
				ClaimsRulesSearchOptions.PayerType => (IQueryable<ClaimConfigurationRule> q) => q.Where(cf => _dbContext.ClaimConfigurationRuleFieldValues.Any(p => p.Id == cf.PayerTypeId && p.FieldValue.Contains((request.SearchTerm!)))),
				_ => (IQueryable<ClaimConfigurationRule> q) => q
			};

			// The user id is resolved before the visibility lookup for "Rules", so callers may
			// omit it.
			userId ??= _currentUserService.GetCurrentUser().Id;
			await _visibilityLevelService.GetVisibilityAsync(userId.GetValueOrDefault(), "Rules");

			// The base query takes rules of the given module and one rule when ruleId is set. It
			// includes their details, applies the tenant filter, and then applies the chosen
			// search filter.
			var rulesQuery = _dbContext.ClaimConfigurationRules
		.Where(cf => cf.AppModuleId == appModuleId)
		.Where(cf => ruleId == null || cf.Id == ruleId)
		.Include(x => x.ClaimConfigurationRuleDetail)
		.FilterByTenant(_dbTenant)
		.AsQueryable().ApplyDynamicFilter(query);

			// The Id option orders by the Rule text, not by Id, and an unlisted option keeps the
			// query unsorted.
			rulesQuery = orderBy switch
			{
				OrderByEnums.SegregationRulesOrderBy.Id => orderByDesc ? rulesQuery.OrderByDescending(u => u.Rule) : rulesQuery.OrderBy(u => u.Rule),
				OrderByEnums.SegregationRulesOrderBy.CreatedBy => orderByDesc ? rulesQuery.OrderByDescending(u => u.CreatedBy.Username.UniqueName) : rulesQuery.OrderBy(u => u.CreatedBy.Username.UniqueName),
				OrderByEnums.SegregationRulesOrderBy.CreatedAtDateOnlyFormatted => orderByDesc ? rulesQuery.OrderByDescending(u => u.CreatedAt) : rulesQuery.OrderBy(u => u.CreatedAt),
				_ => rulesQuery
			};
			// Paging runs after sorting, so each page is a slice of the sorted set.
			var fetchedData =
	 await rulesQuery.ToSearchPageAsync(source);


			// An empty page, including a page number past the last rule, gives not-found rather
			// than an empty success.
			if (rulesQuery is null || !fetchedData.Data.Any())
				return ApiResult.ResponseNotFound("No Rules Found!");

			// Each detail's FieldName and FieldValue come from subqueries on its field and value
			// ids, so an id with no matching row gives null. CreatedByUserName becomes empty when
			// the rule has no creator.
			var dtos = await fetchedData.Data.Select(rule => new ClaimConfigurationRuleDto
			{
				Id = rule.Id,
				Rule = rule.Rule,
				PayerTypeId = rule.PayerTypeId,
				CreatedBy = rule.CreatedById,
				CreatedByUserName = rule.CreatedBy != null ? rule.CreatedBy.Username.UniqueName : string.Empty,
				UpdateById = rule.UpdateById,
				CreatedAt = rule.CreatedAt,
				UpdatedAt = rule.UpdatedAt,
				ClaimConfigurationRuleDetail = rule.ClaimConfigurationRuleDetail.Select(detail => new ClaimConfigurationRuleDetailDto
				{
					Id = detail.Id,
					ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
					ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
					Operation = detail.Operation,
					LogicalOperator = detail.LogicalOperator,
					DisplayOrder = detail.DisplayOrder,
					IsConditionStart = detail.IsConditionStart,
					IsConditionEnd = detail.IsConditionEnd,
					ClaimConfigurationRuleId = detail.ClaimConfigurationRuleId,
					CreatedAt = detail.CreatedAt,
					UpdatedAt = detail.UpdatedAt,
					CreatedByID = detail.CreatedByID,
					UpdatedByID = detail.UpdatedByID,
					FieldName = _dbContext.ClaimConfigurationRuleFields.Where(f => f.Id == detail.ClaimConfigurationRuleFieldId).Select(f => f.FieldName).FirstOrDefault(),
					FieldValue = _dbContext.ClaimConfigurationRuleFieldValues.Where(v => v.Id == detail.ClaimConfigurationRuleFieldValueId).Select(v => v.FieldValue).FirstOrDefault()
				}).ToList(),
				CreatedAtFormatted = rule.CreatedAtFormatted,
				CreatedAtDateOnlyFormatted = rule.CreatedAtDateOnlyFormatted,
				CreatedAtTimeOnlyFormatted = rule.CreatedAtTimeOnlyFormatted,
				UpdatedAtFormatted = rule.UpdatedAtFormatted,
				UpdatedAtDateOnlyFormatted = rule.UpdatedAtDateOnlyFormatted,
				UpdatedAtTimeOnlyFormatted = rule.UpdatedAtTimeOnlyFormatted
			})
			.ToListAsync();

			// The response is built from the fetched page's paging data, and its entity Data is
			// replaced by the DTOs below.
			var responsePage = fetchedData.MapToSearchPageResponse<ClaimConfigurationRule, ClaimsRulesSearchOptions>();

			// Sort the RuleDetail collection by DisplayOrder in memory
			foreach (var dto in dtos)
			{
				// Details are put in condition order here, so DisplayOrder values 3, 1, 2 come out
				// as 1, 2, 3.
				dto.ClaimConfigurationRuleDetail = dto.ClaimConfigurationRuleDetail
					.OrderBy(p => p.DisplayOrder)
					.ToList();
			}

			responsePage.Data = dtos;

			return ApiResult.ResponseSuccess(responsePage);
		}
	}
}
