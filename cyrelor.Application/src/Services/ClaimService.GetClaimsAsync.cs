/*
 * Pages through one module's claims. GetClaimsAsync builds a query specification from the search
 * option, tracking, a creation-date range and a source split, and sets it as both the count and
 * the page predicate. It then picks the ordering and passes the request to SearchAsync, which adds
 * the comma-separated filter and has the claim repository fill the page into that same request
 * object.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Domain.Entities.AppModuleAggregate.ValueObjects;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.ClaimAggregate.ValueObjects;
using cyrelor.Domain.IPersistance;
using cyrelor.Shared;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Dtos;
using cyrelor.Shared.Dtos.ApplicationClaim;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Helpers;
using cyrelor.Shared.Models;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    public partial class ClaimService
        : IClaimService, IAppService
    {

        private ICurrentUser _currentUser { get; }

        /// <summary>
        /// Keeps the injected current user for the service's other members.
        /// </summary>
        public ClaimService(ICurrentUser currentUser)
        {
            _currentUser = currentUser;
        }

        public async Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetClaimsAsync(
          SearchPageRequest<AllClaimsSearchOptions> request,
          Guid appModuleId,
          string? startDate,
          string? endDate,
          ClaimsOrderBy orderBy, bool orderByDesc,
          ArbitrationClaimsEnum? source)
        {
            // Only the CurrentNumberOrJudicialNumber option filters, matching the claim Id;
            // Guid.Parse throws when FilterValue is not a GUID. Every other option adds no filter.
            Expression<Func<Claim, bool>>? filterByOption = request.FilterByOption switch
            {
                AllClaimsSearchOptions.CurrentNumberOrJudicialNumber => x =>
                    x.Id == Guid.Parse(request.FilterValue!),
                _ => null
            };

            // Every option maps to AsTracking, so the loaded claims are change-tracked.
            Func<IQueryable<Claim>, IQueryable<Claim>>? applyAsTrackingList = request.FilterByOption switch
            {
                _ => x => x.AsTracking()
            };

            var searchRequest = new SearchPage<Claim, AllClaimsSearchOptions>(request, filterByOption,
                includes: null,
                applyAsTrackingList: applyAsTrackingList);
            Func<IQueryable<Claim>, IQueryable<Claim>> specification = searchRequest.GetSpecification();
            // The creation-date range and, in the arbitration module, the source narrow the rows
            // too, as in AllClaims: a date that does not parse sets no limit on its side.
            var sDate = DateTime.TryParse(startDate, out var sD) ? sD.Date : DateTime.MinValue;
            // A parsed end day is moved to its last tick, 23:59:59.9999999, so claims created at
            // any time on that day still match.
            var eDate = DateTime.TryParse(endDate, out var eD) ? eD.Date.AddDays(1).AddTicks(-1) : DateTime.MaxValue;
            // Only for this fixed module id are the imported claim ids loaded into memory, before
            // the main query runs; for any other module the list stays null and the source check
            // is skipped.
            var arbitrationImportedIds = appModuleId == Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7")
                ? _context.ImportedClaims.Where(c => c.AppModuleId == appModuleId).Select(c => c.ImportedClaimId).ToList() : null;
            // The copy is needed because the lambda below reads the variable when it runs;
            // capturing specification itself would make it call itself endlessly.
            var optionSpecification = specification;
            // With source Arbitration only imported ids are kept; with any other source, null
            // included, only claims that were not imported are kept.
            specification = q => optionSpecification(q).Where(x => x.CreatedAt >= sDate && x.CreatedAt <= eDate
                && (arbitrationImportedIds == null || arbitrationImportedIds.Contains(x.Id) == (source == ArbitrationClaimsEnum.Arbitration)));

            // The count and the page use the same filter, so the total matches the rows that are
            // paged.
            searchRequest.CountPredicate = specification;
            searchRequest.Predicate = specification;
            searchRequest.OrderByDesc = orderByDesc;
            // Any value other than RegDoneDate orders by Id.
            searchRequest.OrderByOptions = orderBy switch
            {
                ClaimsOrderBy.RegDoneDate => x => x.MainCase!.RegistrationDate!.Value,
                ClaimsOrderBy._Id => x => x.Id,
                _ => x => x.Id
            };

            var result = await SearchAsync(searchRequest);

            return ApiResult.ResponseSuccess(result.MapToSearchPageResponse());
        }


        private async Task<SearchPage<Claim, AllClaimsSearchOptions>> SearchAsync(
    SearchPage<Claim, AllClaimsSearchOptions> request)
        {
            // Both predicates get the comma-separated filter, so the count stays consistent with
            // the page.
            request.Predicate = request.Predicate.CombineCommaSeparatedFilter(request.FilterByOption);
            request.CountPredicate = request.CountPredicate.CombineCommaSeparatedFilter(request.FilterByOption);

            // The repository writes its results into the request, which is then returned as the
            // result.
            await _claimRepository.GetPaginationByAsync(request);
            return request;
        }
    }
}
