/*
 * Reads claim statuses and claim reasons for one module, merging the built-in records with the
 * module's custom ones. Statuses are loaded in full and sorted together by Order. Reasons are
 * paged separately for each source through GetPage, and only the custom reasons are narrowed by
 * the caller's user type and role visibility level. The two pages are then concatenated into one
 * response. Both methods rely on the shared data context, current-user service and mapper of the
 * partial class.
 */
using System.ComponentModel.Design;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Interfaces.Infastructure;
using cyrelor.Application.Interfaces.Infastructure.Repositories;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Exceptions;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System.Security.Cryptography;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace cyrelor.Application.Services;



public partial class ClaimService : IClaimService, IAppService
{
	public async Task<ApiResult<ClaimsStatusDetailResponse>> GetStatusDetailAsync(Guid moduleId)
	{
		var standardStatuses = await _dataContext.ClaimStatuses.Where(x => x.ModuleId == moduleId).OrderBy(x => x.Order).AsNoTracking().ToListAsync();

		// Only four fields are projected, so the custom rows come back as lightweight anonymous
		// objects rather than entities.
		var customStatuses = await _dataContext.CustomClaimStatuses
			.AsNoTracking()
			.Include(x => x.Translations)
			.Where(x => x.ModuleId == moduleId)
			.Select(x => new
			{
				Id = x.Id,
				Label = x.Label,
				Name = x.Name,
				x.Order
			}).ToListAsync();

		var result = new ClaimsStatusDetailResponse
		{
			Statuses = standardStatuses.Select(x => new ClaimStatusResponse
			{
				Id = x.Id,
				Label = x.Label,
				Name = x.Name,
				Order = x.Order
			}).ToList()
		};

		result.Statuses.AddRange(customStatuses.Select(x => new ClaimStatusResponse
		{
			Id = x.Id,
			Label = x.Label,
			Order = x.Order,
			Name = x.Name
			
		}));

		// Re-sorting after the merge interleaves both kinds by Order; for example, standard 1 and
		// 3 with custom 2 yield 1, 2, 3. OrderBy is stable, so on equal Order the standard status
		// stays first.
		result.Statuses = result.Statuses.OrderBy(x => x.Order).ToList();

		return ApiResult<ClaimsStatusDetailResponse>.Success(result);
	}

	public async Task<ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>> GetReasonsAsync(
	   SearchPageRequest<ClaimsReasonsSearchOptions> request,
	   Guid moduleId,
	   GetReasonOrderBy orderBy,
	   bool orderByDesc)
	{
		// If the paging detail is invalid, the failure result filled in by the validator is
		// returned unchanged.
		if (!ApplyFilterSearch.ValidateSearchPageRequest(request.PagableDetail, out ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>> result))
			return result;

		var currentUserType =  _currentUserService.GetCurrentUserType();

		// This filter is passed only to the custom-reason query; standard reasons are never
		// restricted by user.
		Func<IQueryable<ClaimConfigurationReason>, IQueryable<ClaimConfigurationReason>> queryCustomReason;


		if (currentUserType == eUserType.Admin)
		{
			// Admins get an identity filter and see every custom reason of the module.
			queryCustomReason = (q) => q;
		}
		else
		{
			var user = await _dataContext.BaseUsers.GetByIdAsync(x => x.Id == _currentUserService.GetCurrentUserId());

			var roleId = user.RoleId;

			// When no permission row matches, FirstOrDefaultAsync yields the enum's default value,
			// which is then compared below.
			var permission = await _dataContext.RoleModulePermissions
				.AsNoTracking()
				.Where(x => x.RoleId == roleId && user.CompanyId == x.CompanyId && x.ModuleId == moduleId)
				.Select(x => x.PermissionVisibilityLevel)
				.FirstOrDefaultAsync();

			if (permission == PermissionVisibilityLevel.OwnerOnly)
			{
				// Owner-only visibility keeps just the reasons linked to at least one group of
				// Admin type.
				queryCustomReason = (q) => q.Where(x => x.ModuleId == moduleId)
					.Include(x => x.CustomClaimReasonGroups).ThenInclude(x => x.Group).Where(x => x.CustomClaimReasonGroups.Any(x => x.Group.Type == ClaimGroupType.Admin));
			}
			else
			{
				// Each GroupId claim must parse as a Guid, or the constructor throws.
				var groupIds = _currentUserService.AsPrincipal().FindAll("GroupId").Select(c => new Guid(c.Value)).ToHashSet();

				// Other visibility levels also admit reasons linked to any of the user's own
				// groups.
				queryCustomReason = (q) => q.Where(x => x.ModuleId == moduleId)
					.Include(x => x.CustomClaimReasonGroups).ThenInclude(x => x.Group).Where(x => x.CustomClaimReasonGroups.Any(x => x.Group.Type == ClaimGroupType.Admin
					|| groupIds.Contains(x.GroupId)));

			}
		}


		// The selector maps the order enum to a key; unrecognised values fall back to Name.
		var customReasons = await _dataContext.CustomClaimReasons
			.AsNoTracking()
			.Where(x => x.ModuleId == moduleId)
			.AsBasePrecise<ClaimConfigurationReason, CustomClaimReason>()
			.GetPage(request, (GetReasonOrderBy x) => x switch
			{
				GetReasonOrderBy.Id => x => x.Id,
				GetReasonOrderBy.Name => x => x.Name,
				GetReasonOrderBy.Label => x => x.Label,
				_ => x => x.Name,
			}, queryCustomReason);


		// The same request is applied here, so each source returns its own page and the combined
		// list can hold up to twice the page size.
		var standardReasons = await _dataContext.ClaimReasons
				.AsNoTracking()
				.Where(x => x.ModuleId == moduleId)
				.AsBasePrecise<ClaimConfigurationReason, ClaimReason>()
				.GetPage(request, (GetReasonOrderBy x) => x switch
				{
					GetReasonOrderBy.Id => x => x.Id,
					GetReasonOrderBy.Name => x => x.Name,
					GetReasonOrderBy.Label => x => x.Label,
					_ => x => x.Name,
				});



		// Custom reasons are added first, then standard ones.
		var datas = new List<GetClaimReasonResponse>();

		var mappedCustomReasons = _mapper.Map<List<GetClaimReasonResponse>>(customReasons.Datas);
		datas.AddRange(mappedCustomReasons);
		var mappedStandardReasons = _mapper.Map<List<GetClaimReasonResponse>>(standardReasons.Datas);
		datas.AddRange(mappedStandardReasons);

		// All paging fields are copied from the standard page except Count, which sums both
		// totals; for example, 4 custom plus 10 standard gives 14.
		var response = new SearchPageResponse<ClaimsReasonsSearchOptions>
		{
			Datas = datas,
			PagableDetail = standardReasons.PagableDetail with
			{
				Count = customReasons.PagableDetail.Count + standardReasons.PagableDetail.Count
			}
		};

		return ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>.Success(response);
	}
}
