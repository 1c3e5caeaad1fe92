/*
 * Builds one page of per-user claim assignment counts for a single day in the current tenant, plus
 * totals for the claims of one imported file. The day's assignments are grouped into rows in the
 * database and paged, then the file's imported claim ids are matched against assignments to split
 * them into assigned and unassigned. Both results go into one response, and any exception becomes
 * a server error result.
 */
using System.Globalization;
using AutoMapper;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.EntityFrameworkCore;
using MediatR;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using OfficeOpenXml;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {

        public async Task<ApiResult<SearchPageResponse<AssignedClaimsByUserSearchOptions>>> GetAssignedClaimsByUser(SearchPageRequest<AssignedClaimsByUserSearchOptions> request, string? assignedDate, Guid importedById,  string? fileName, CancellationToken cancellationToken = default)
        {
            try
            {
                // Paging settings come from the request; they are applied by ToSearchPageAsync
                // together with the filter below.
                var searchPageQueryable = request.MapToSearchPage<AssignedClaimByUserDto, AssignedClaimsByUserSearchOptions>();
                var currentUserId = _currentUser.GetCurrentUser().Id;
                var tenantId = _tenantProvider.GetCurrentTenantId();
                // Each option, and any other value, maps to a function that returns the query
                // unchanged, so FilterBy does not narrow the rows.
                Func<IQueryable<AssignedClaimByUserDto>, IQueryable<AssignedClaimByUserDto>> filter = request.FilterBy switch
                {
                    AssignedClaimsByUserSearchOptions.WorkPercentage => q => q,
                    AssignedClaimsByUserSearchOptions.WorkedClaimsCount => q => q,
                    AssignedClaimsByUserSearchOptions.ID => q => q,
                    AssignedClaimsByUserSearchOptions.PendingClaimsCount => q => q,
                    AssignedClaimsByUserSearchOptions.AssignedClaimsCount => q => q,
                    _ => q => q
                };

                // Matches the day assignedDate names, written yyyy-MM-dd (the form SQL Server gives
                // a date as text); text of another form matches nothing.
                DateTime? assignedDay = DateTime.TryParseExact(assignedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;
                // When assignedDate is null or not in the expected form, assignedDay is null and
                // no row matches, so the method ends with not found.
                var searchDateQuery = _context.ClaimAssignments.Where(ic => ic.TenantId == tenantId && ic.CreatedAt.Date == assignedDay);


                // One row per assigned user and day. WorkedClaimsCount counts completed claims
                // created by that user on the chosen day, across all tenants.
                var searchResult = await searchDateQuery
                        .GroupBy(ic => new
                        {
                            AssignedUserId = ic.AssignedUserId,
                            AssignedUserName = ic.AssignedUser.Username.UniqueName,
                            CreatedDate = ic.CreatedAt.Date
                        })
                        .Select(g => new AssignedClaimByUserDto
                        {
                            AssignedAt = g.Key.CreatedDate.ToString("yyyy-MM-dd"),
                            AssignedUserId = g.Key.AssignedUserId,
                            AssignedUserName = g.Key.AssignedUserName,
                            AssignedClaimsCount = g.Count(),
                            PendingClaimsCount = 0,
                            WorkedClaimsCount = _context
                            .UserCompletedClaims.Count(p => p.IsCompleted && p.CreatedById == g.Key.AssignedUserId && p.CreatedAt.Date == g.Key.CreatedDate)
                        }).AsQueryable().ToSearchPageAsync(searchPageQueryable, filter);


                // A day with no assignment rows returns not found before the imported-file queries
                // run.
                if (searchResult == null || !searchResult.Data.Any())

                    return ApiResult.ResponseNotFound("Assigned Claims not Found!")!;


                // The imported claims are matched to this day by their creation date, alongside
                // file name, importer and tenant.
                var date = assignedDate.ToDateTime();
                 // Only the ids are loaded; they feed the Contains filter below and the total
                 // count.
                 var importedClaimsList = await _context.ImportedClaims
                                .Where(ic => ic.ImportedFileName == fileName && ic.ImportedByID == importedById && ic.TenantId == _tenantProvider.GetCurrentTenantId() && ic.CreatedAt.Date == date.Date)
                                .Select(p => p.ImportedClaimId)
                                .ToListAsync();

                // Counts distinct assigned claims, so a claim assigned more than once adds one.
                var importedClaims = await _context.ClaimAssignments
                    .Where(p => importedClaimsList.Contains(p.ClaimId))
                    .Select(p => p.ClaimId)
                    .Distinct()
                     .ToListAsync();

                var resutleList = searchResult.Data.ToList();


                var response = new AssignedClaimsByUserResponses();

                // Each grouped row is copied field by field into the response; PendingClaimsCount
                // is always 0 because the query sets it so.
                foreach (var p in resutleList)
                {
                  

                    response.AssignedClaimsByUserResponseList.Add(new AssignedClaimsByUserResponse
                    {                        
                        AssignedAt = p.AssignedAt,
                        AssignedClaimsCount = p.AssignedClaimsCount,
                        AssignedUserId = p.AssignedUserId,
                        AssignedUserName = p.AssignedUserName,
                        PendingClaimsCount = p.PendingClaimsCount,
                        WorkedClaimsCount = p.WorkedClaimsCount
                    });

                }


                // Unassigned is the file's claim count minus its distinct assigned claims: 10
                // imported ids with 7 assigned gives 3 unassigned.
                response.ImportedClaimsCount = new ImportClaimCounts
                {
                    AssignedClaims = importedClaims.Count,
                    TotalClaims = importedClaimsList.Count,

                    UnAssignedClaims = importedClaimsList.Count - importedClaims.Count,
                };


                // The response is built from the paged result, then its Data is replaced with the
                // per-user rows and import counts.
                var searchPageResponse = searchResult.MapToSearchPageResponse<AssignedClaimByUserDto, AssignedClaimsByUserSearchOptions>();
                searchPageResponse.Data = response;


                return ApiResult.ResponseSuccess(searchPageResponse);
            }
            catch (Exception e)
            {

                // The inner exception's message is preferred when there is one, since it usually
                // carries the database error; otherwise the outer message is returned.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }
    }
}
