/*
 * Serves a paged, single-field search over MVA claims for the current tenant. The request becomes
 * a page query, and the search term is parsed once into a date, decimal or Guid, depending on
 * which FilterBy field was chosen. A matching Where clause is then picked as a function.
 * ToSearchPageAsync receives that function and the page query, and runs them over claims loaded
 * with their assignments and assigned users. Each claim on the returned page is projected into an
 * MVAClaims row. An empty page becomes a not-found result, and any exception becomes a
 * server-error result.
 */
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using cyrelor.Shared.Messages;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Infrastructure.Services;
using cyrelor.Domain.Repositories;

namespace cyrelor.Application.Services;
public partial class ClaimService : IClaimService, IAppService
{
    public async Task<ApiResult<Shared.Extensions.SearchPageResponse<MVAClaimsSearchOptions>>> GetMVAClaimsByFilter(MVAStatusEnum status, Shared.Extensions.SearchPageRequest<MVAClaimsSearchOptions> request)
    {
        try
        {
            // The page query built here carries the paging and sorting settings. It is applied
            // together with claimFilters in ToSearchPageAsync.
            var query = request.MapToSearchPage<Claim, MVAClaimsSearchOptions>();
            var userId = _currentUser.GetCurrentUser().Id;
            Func<IQueryable<Claim>, IQueryable<Claim>> claimStatus;

            switch (status)
            {
                case MVAStatusEnum.Unassigned:
                    claimStatus  = q => q;
                    break;
                case MVAStatusEnum.Assigned:
                    claimStatus = q => q;
                    break;
                case MVAStatusEnum.Pending:
                    claimStatus = q => q;
                    break;
                case MVAStatusEnum.InReview:
                    claimStatus = q=> q ;
                    break;
                case MVAStatusEnum.Reviewed:
                    claimStatus = q => q ;
                    break;
                default:
                    claimStatus = q => q;
                    break;
            }
            // The term is parsed only when FilterBy is a date field. A term that fails to parse
            // falls back to DateTime.MinValue, so the date filter then matches only claims whose
            // date falls on that day. The time part is dropped so that the comparison is by
            // calendar day.
            var dateSearchTerm = (request.FilterBy == MVAClaimsSearchOptions.DateOfService || request.FilterBy == MVAClaimsSearchOptions.CreatedAt || request.FilterBy == MVAClaimsSearchOptions.AgingFromDate || request.FilterBy == MVAClaimsSearchOptions.AgingToDate)
                ? DateTime.TryParse(request.SearchTerm, out var parsedDate) ? parsedDate.Date : DateTime.MinValue
                : DateTime.MinValue;

            // For example, FilterBy ChargeAmount with the term "150.5" filters on ChargeAmount ==
            // 150.5. A term of "abc" parses to nothing, so it falls back to 0 and matches claims
            // whose ChargeAmount is exactly 0.
            var decimalSearchTerm = (request.FilterBy == MVAClaimsSearchOptions.ChargeAmount ||
                                      request.FilterBy == MVAClaimsSearchOptions.MER ||
                                      request.FilterBy == MVAClaimsSearchOptions.TotalPayment||
                                       request.FilterBy == MVAClaimsSearchOptions.DirectPayment||
                                      request.FilterBy == MVAClaimsSearchOptions.InsuranceBalance)
                ? decimal.TryParse(request.SearchTerm, out var parsedDecimal) ? parsedDecimal : 0
                : 0;
            // An unparsable term falls back to Guid.Empty, and the Guid filters then compare
            // against that value.
            var guidSearchTerm = (request.FilterBy == MVAClaimsSearchOptions.AssignedToId ||
                                     request.FilterBy == MVAClaimsSearchOptions.CreatedById)

                ? Guid.TryParse(request.SearchTerm, out var parsedGuid) ? parsedGuid : Guid.Empty : Guid.Empty;
            // Text fields are matched by substring with Contains, while numeric and date fields
            // are matched by exact equality. Any FilterBy value not listed here, including
            // None-like values, leaves the query unfiltered. AgingFromDate and AgingToDate both
            // compare the creation day for equality, not as a range.
            Func<IQueryable<Claim>, IQueryable<Claim>> claimFilters = request.FilterBy switch
            {
                MVAClaimsSearchOptions.PracticeName => q => q.Where(c => c.PracticeName.Contains(request.SearchTerm)),
                MVAClaimsSearchOptions.DateOfService => q => q.Where(c => c.DateOfService.Value.Date == dateSearchTerm),
                MVAClaimsSearchOptions.AgingFromDate => q => q.Where(c => c.CreatedDate.Value.Date == dateSearchTerm),
                MVAClaimsSearchOptions.AgingToDate => q => q.Where(c => c.CreatedDate.Value.Date == dateSearchTerm),
                MVAClaimsSearchOptions.ChargeAmount => q => q.Where(s => s.ChargeAmount == decimalSearchTerm),
                MVAClaimsSearchOptions.MER => q => q.Where(c => c.MER == decimalSearchTerm),
                MVAClaimsSearchOptions.TotalPayment => q => q.Where(c => c.TotalPayment == decimalSearchTerm),
                        MVAClaimsSearchOptions.DirectPayment => q => q.Where(c => c.DirectPayment == decimalSearchTerm),
                MVAClaimsSearchOptions.InsuranceBalance => q => q.Where(c => c.InsuranceBalance == decimalSearchTerm),
                MVAClaimsSearchOptions.PayerType => q => q.Where(c => c.PayerType.Contains(request.SearchTerm)),
                MVAClaimsSearchOptions.ServiceType => q => q.Where(c => c.ServiceType.Contains(request.SearchTerm)),
                MVAClaimsSearchOptions.AssignedToId => q => q.Where(c => c.ClaimAssignments.Any(a => a.AssignedUser.Id == guidSearchTerm)),
                MVAClaimsSearchOptions.Status => q => q.Where(c => c.Status.Contains(request.SearchTerm)),
                MVAClaimsSearchOptions.StatusCode => q => q.Where(c => c.StatusCode.Contains(request.SearchTerm)),
                MVAClaimsSearchOptions.AssignedToName => q => q.Where(c => c.AssignedMember.Contains(request.SearchTerm)),
                MVAClaimsSearchOptions.CreatedAt => q => q.Where(c => c.CreatedDate.Value.Date == dateSearchTerm),
                MVAClaimsSearchOptions.CreatedById => q => q.Where(c => c.CreatedBy == guidSearchTerm),
                _ => q => q
            };
            // The Include of ClaimAssignments and AssignedUser is what lets the AssignedMember
            // projection below read names from memory. Without it, those collections would not be
            // loaded for the mapping. Only claims of the current tenant whose ClaimType equals "4"
            // are searched.
            var claims = await _context.Claims
            .Include(x => x.ClaimAssignments).ThenInclude(p=>p.AssignedUser)
            .FilterByTenant(_tenantProvider)
            .AsQueryable()
            .Where(c=>c.ClaimType == "4")
            .ApplyDynamicFilter(claimStatus)
            .ToSearchPageAsync(query, claimFilters);


            // A null result and a page with no rows are both reported as not found, not as an
            // empty success.
            if (claims == null || !claims.Data.Any())
            {
                return ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>.ResponseNotFound("No Claims Found!");
            }

            var result = claims.Data.ToList();

            if (!result.Any())
            {
                return ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>.ResponseNotFound("No Claims Found!");
            }

            var totalcliams = result.Count();

            var claimresponse = new List<MVAClaims>();
            foreach (var claim in result)
            {
                // DirectPayment can be searched on but is not copied into the row.
                claimresponse.Add(new MVAClaims
                {
                    Id = claim.Id,
                    ClaimID = claim.ClaimID,
                    PracticeName = claim.PracticeName,
                    DateOfService = claim.DateOfService,
                    CreatedDate = claim.CreatedDate,
                    AgingBucket = claim.AgingBucket,
                    ChargeAmount = claim.ChargeAmount,
                                        MER = claim.MER,
                    TotalPayment = claim.TotalPayment,
                    InsuranceBalance = claim.InsuranceBalance,
                    PayerType = claim.PayerType,
                    ServiceType = claim.ServiceType,
                                      AssignedMember = claim.ClaimAssignments
                      .Where(x => x.Status.ToLower() == "pending" && !x.IsDeleted && x.AppModuleId == claim.AppModuleId)
                     ?.FirstOrDefault()
                         ?.AssignedUser?.FullName ?? string.Empty ,
                    Status = claim.Status,
                    StatusCode = claim.StatusCode,
                    CreatedBy = claim.CreatedBy,
                    UpdatedBy = claim.UpdatedBy,
                    CreatedAt = claim.CreatedAt,
                    UpdatedAt = claim.UpdatedAt,

                });
            }

            var claimResponse = new MVAClaimsResponse
            {
                Claims = claimresponse.ToList(),
               AssignedClaims = 0,
               PendingClaims = 0,
               ResolvedClaims = 0,
               TotalClaims = 0
            };

            // The search page response is built from the paged result, and its Data is then
            // replaced with the mapped response object.
            var response = claims.MapToSearchPageResponse();
            response.Data = claimResponse;
            return ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>.ResponseSuccess(response);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, and the outer message
            // is used otherwise. The error is returned as a result instead of being rethrown.
            return ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }



}
