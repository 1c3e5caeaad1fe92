/*
 * Serves paged, filtered claim lists as DTOs. Three methods limit claims to those with a pending
 * assignment for one user, and one searches every claim. Each method builds an untracked EF Core
 * query and narrows it by at most one search option. The first three can also apply a date range.
 * PaginationHelper then sorts and pages the query, and AutoMapper turns the page into ClaimDto
 * objects. The methods share only the injected context and mapper, and no call order is needed
 * between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Models;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities;
using cyrelor.Infrastructure.EF;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Infrastructure.Repository;
using cyrelor.Shared.Abstractions;
using Microsoft.EntityFrameworkCore;
using cyrelor.Shared.Constants;
using MediatR;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
namespace cyrelor.Application.Services
{
    /// <summary>
    /// The primary constructor captures the injected services. dbContext is the source of every
    /// query here, and mapper turns Claim entities into ClaimDto objects.
    /// </summary>
    public class ClaimService(ApplicationDbContext dbContext,
        IMapper mapper, IMediator mediator
        
        ) : IClaimService, IAppService
    {
        /// <summary>
        /// Returns one page of claims that have a pending assignment for userId. Rows can be
        /// narrowed by one text search option and one inclusive date range.
        /// </summary>
        public SearchPageResult<ClaimDto> SearchUserAssignedClaims(SearchPageRequest<AllClaimsSearchOptions> request, Guid userId)
        {
            // The filtered Include loads only the pending assignments of each claim, while the
            // Where keeps only claims that have a pending assignment for userId. Both use ToLower,
            // so "Pending" and "PENDING" also match. AsNoTracking keeps the results out of the
            // change tracker, since they are only read and mapped.
            IQueryable<Claim> claims = dbContext.Claims
        .Include(c => c.Charge)
        .ThenInclude(t => t.ClientInfo)
        .Include(claim => claim.ClaimAssignments.Where(x => x.Status.ToLower() == "pending"))
        .Where(claim =>
            claim.ClaimAssignments.Any(x =>
                x.Status.ToLower() == "pending" &&
                x.AssignedUserId == userId))
                .AsNoTracking();

            // Only the first matching option is applied, and any other option leaves the query
            // without a text filter. ClaimStatus and ClaimState both search Status. TotalPayment,
            // CreatedBy and UpdatedBy are compared as text, so the term "50" matches any payment
            // whose text form contains those digits, such as 150 or 50.25.
            if (request.SearchOption == AllClaimsSearchOptions.PracticeName)
                claims = claims.Where(t => t.Charge.ClientInfo.PracticeName.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.ServiceType)
                claims = claims.Where(t => t.ServiceType.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.ClaimStatus)
                claims = claims.Where(t => t.Status.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.ClaimState)
                claims = claims.Where(t => t.Status.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.TotalPayment)
                claims = claims.Where(t => t.TotalPayment.ToString().Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.CreatedBy)
                claims = claims.Where(t => t.CreatedBy.ToString().Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.UpdatedBy)
                claims = claims.Where(t => t.UpdatedBy.ToString().Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.StatusCode)
                claims = claims.Where(t => t.StatusCode.Contains(request.SearchTerm));

            // The range is applied only when both bounds are present. A request with just a start
            // or just an end date gets no date filter.
            if (request.DateSearch != null && request.DateSearch.StartDate != null && request.DateSearch.EndDate != null)
            {
                DateTime StartDate = (DateTime)request.DateSearch.StartDate;
                DateTime EndDate = (DateTime)request.DateSearch.EndDate;
                // The comparison uses calendar days, so both ends are inclusive. A claim stamped
                // late on the end day still matches. Any DateOption that is not listed falls back
                // to date of service.
                switch (request.DateOption)
                {
                    case DateOption.DateOfService:
                        claims = claims.Where(t => t.DateOfService != null && t.DateOfService.HasValue && t.DateOfService.Value.Date >= StartDate.Date && t.DateOfService.Value.Date <= EndDate.Date);
                        break;
                    case DateOption.ImportedDate:
                        // CreatedAt needs no null test, unlike DateOfService and UpdatedAt, which
                        // are checked with HasValue before .Value is read.
                        claims = claims.Where(t => t.CreatedAt.Date >= StartDate.Date && t.CreatedAt.Date <= EndDate.Date);
                        break;
                    case DateOption.UpdatedDate:
                        claims = claims.Where(t => t.UpdatedAt != null && t.UpdatedAt.HasValue && t.UpdatedAt.Value.Date >= StartDate.Date && t.UpdatedAt.Value.Date <= EndDate.Date);
                        break;
                    default: claims = claims.Where(t => t.DateOfService != null && t.DateOfService.HasValue && t.DateOfService.Value.Date >= StartDate.Date && t.DateOfService.Value.Date <= EndDate.Date);
                        break;

                }

            }
            // Sorting and paging are delegated to the helper, which executes the query. Its page
            // of entities, page index and total count are copied into the result.
            var entityResult = PaginationHelper<Claim>.ApplySortingAndPagination(claims, request);

            var claimsResult = new SearchPageResult<ClaimDto>();
            // Only the entity list goes through AutoMapper. The paging fields are copied by hand.
            claimsResult.Entities = mapper.Map<List<ClaimDto>>(entityResult.Entities);
            claimsResult.PageIndex = entityResult.PageIndex;
            claimsResult.TotalCount = entityResult.TotalCount;

            return claimsResult;
        }

        /// <summary>
        /// Like SearchUserAssignedClaims, but the pending assignment must also belong to one fixed
        /// app module. The Charge graph is not loaded, so PracticeName is matched against the
        /// claim's own column. The options offered differ as well: PayerType and AssignedMember are
        /// added, while ClaimStatus, TotalPayment, CreatedBy and UpdatedBy have no effect here.
        /// </summary>
        public SearchPageResult<ClaimDto> GetAllModifiedClaimsById(Guid userId, SearchPageRequest<AllClaimsSearchOptions> request)
        {
            // A fixed module id, compared with AppModuleId on each assignment. The same literal
            // appears in GetByIdPendingSpecificWorkingUser.
            var appModuleId = Guid.Parse("A1E1F3D2-4B5A-4F6D-8E1C-9C2E3B0F2A11");

            IQueryable<Claim> claims = dbContext.Claims
        .Include(c => c.ClaimAssignments
            .Where(x => x.Status.ToLower() == "pending"))
        .Where(claim => claim.ClaimAssignments.Any(x =>
                                                    x.Status.ToLower() == "pending" &&
                                                    x.AppModuleId == appModuleId &&
                                                    x.AssignedUserId == userId))
        .AsNoTracking();
            // One option at most narrows the query, using a substring match on the search term. An
            // unlisted option returns the assigned claims unfiltered.
            if (request.SearchOption == AllClaimsSearchOptions.PracticeName)
                claims = claims.Where(c => c.PracticeName.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.PayerType)
                claims = claims.Where(c => c.PayerType.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.ServiceType)
                claims = claims.Where(c => c.ServiceType.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.AssignedMember)
                claims = claims.Where(c => c.AssignedMember.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.ClaimState)
                claims = claims.Where(c => c.Status.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.StatusCode)
                claims = claims.Where(c => c.StatusCode.Contains(request.SearchTerm));

            // The date range follows the same rules as in SearchUserAssignedClaims. It needs both
            // bounds, compares calendar days inclusively, and falls back to date of service for an
            // unknown option.
            if (request.DateSearch != null && request.DateSearch.StartDate != null && request.DateSearch.EndDate != null)
            {
                DateTime StartDate = (DateTime)request.DateSearch.StartDate;
                DateTime EndDate = (DateTime)request.DateSearch.EndDate;
                switch (request.DateOption)
                {
                    case DateOption.DateOfService:
                        claims = claims.Where(t => t.DateOfService != null && t.DateOfService.HasValue && t.DateOfService.Value.Date >= StartDate.Date && t.DateOfService.Value.Date <= EndDate.Date);
                        break;
                    case DateOption.ImportedDate:
                        claims = claims.Where(t => t.CreatedAt.Date >= StartDate.Date && t.CreatedAt.Date <= EndDate.Date);
                        break;
                    case DateOption.UpdatedDate:
                        claims = claims.Where(t => t.UpdatedAt != null && t.UpdatedAt.HasValue && t.UpdatedAt.Value.Date >= StartDate.Date && t.UpdatedAt.Value.Date <= EndDate.Date);
                        break;
                    default: claims = claims.Where(t => t.DateOfService != null && t.DateOfService.HasValue && t.DateOfService.Value.Date >= StartDate.Date && t.DateOfService.Value.Date <= EndDate.Date);
                        break;

                }
            }

            // Paging, counting and mapping match the other searches, so callers get the same
            // result shape.
            var entityResult = PaginationHelper<Claim>.ApplySortingAndPagination(claims, request);

            var claimsResult = new SearchPageResult<ClaimDto>();
            claimsResult.Entities = mapper.Map<List<ClaimDto>>(entityResult.Entities);
            claimsResult.PageIndex = entityResult.PageIndex;
            claimsResult.TotalCount = entityResult.TotalCount;

            return claimsResult;
        }
        /// <summary>
        /// Combines the Charge and ClientInfo includes and search options of
        /// SearchUserAssignedClaims with the module restriction of GetAllModifiedClaimsById. The
        /// user is taken from roleId.Value. Each returned DTO is also flagged when it is assigned
        /// to that user.
        /// </summary>
        public SearchPageResult<ClaimDto> GetByIdPendingSpecificWorkingUser(SearchPageRequest<AllClaimsSearchOptions> request, Guidstr roleId)
        {
            // The same fixed module id as in GetAllModifiedClaimsById, so both methods see the
            // same module's assignments.
            var appModuleId = Guid.Parse("A1E1F3D2-4B5A-4F6D-8E1C-9C2E3B0F2A11");

            IQueryable<Claim> claims = dbContext.Claims
                .Include(t => t.Charge)
                .ThenInclude(t => t.ClientInfo)
                .Include(t => t.ClaimAssignments
                .Where(x => x.Status.ToLower() == "pending"))
        .Where(claim => claim.ClaimAssignments.Any(x =>
                                                   x.Status.ToLower() == "pending" &&
                                                   x.AppModuleId == appModuleId &&
                                                   x.AssignedUserId == roleId.Value))
        .AsNoTracking();

            // The option handling is the same as in SearchUserAssignedClaims. PracticeName goes
            // through Charge.ClientInfo, which is why those navigations are included above.
            if (request.SearchOption == AllClaimsSearchOptions.PracticeName)
                claims = claims.Where(t => t.Charge.ClientInfo.PracticeName.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.ServiceType)
                claims = claims.Where(t => t.ServiceType.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.ClaimStatus)
                claims = claims.Where(t => t.Status.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.ClaimState)
                claims = claims.Where(t => t.Status.Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.TotalPayment)
                claims = claims.Where(t => t.TotalPayment.ToString().Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.CreatedBy)
                claims = claims.Where(t => t.CreatedBy.ToString().Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.UpdatedBy)
                claims = claims.Where(t => t.UpdatedBy.ToString().Contains(request.SearchTerm));
            else if (request.SearchOption == AllClaimsSearchOptions.StatusCode)
                claims = claims.Where(t => t.StatusCode.Contains(request.SearchTerm));

            // The date range needs both bounds and compares calendar days inclusively. An unknown
            // DateOption uses date of service.
            if (request.DateSearch != null && request.DateSearch.StartDate != null && request.DateSearch.EndDate != null)
            {
                DateTime StartDate = (DateTime)request.DateSearch.StartDate;
                DateTime EndDate = (DateTime)request.DateSearch.EndDate;
                switch (request.DateOption)
                {
                    case DateOption.DateOfService:
                        claims = claims.Where(t => t.DateOfService != null && t.DateOfService.HasValue && t.DateOfService.Value.Date >= StartDate.Date && t.DateOfService.Value.Date <= EndDate.Date);
                        break;
                    case DateOption.ImportedDate:
                        claims = claims.Where(t => t.CreatedAt.Date >= StartDate.Date && t.CreatedAt.Date <= EndDate.Date);
                        break;
                    case DateOption.UpdatedDate:
                        claims = claims.Where(t => t.UpdatedAt != null && t.UpdatedAt.HasValue && t.UpdatedAt.Value.Date >= StartDate.Date && t.UpdatedAt.Value.Date <= EndDate.Date);
                        break;
                    default: claims = claims.Where(t => t.DateOfService != null && t.DateOfService.HasValue && t.DateOfService.Value.Date >= StartDate.Date && t.DateOfService.Value.Date <= EndDate.Date);
                        break;

                }
            }

            var entityResult = PaginationHelper<Claim>.ApplySortingAndPagination(claims, request);

            var claimsResult = new SearchPageResult<ClaimDto>();
            claimsResult.Entities = mapper.Map<List<ClaimDto>>(entityResult.Entities);

            // This runs in memory after paging, so it only touches the DTOs on the current page.
            // The assignments it can see are the ones loaded through the pending-only Include and
            // carried over by the mapper.
            foreach (var item in claimsResult.Entities)
            {
                // The flag is true when any of the item's assignments is Active and assigned to
                // roleId.Value. An item whose assignments are all inactive gets false, even though
                // the query selected it through a pending assignment.
                item.IsBelong2Me = item.ClaimAssignments.Where(x => x.ClaimId == item.Id).Any(t => t.Active && (t.AssignedUserId == roleId.Value));
            }

            // The paging fields are copied after the loop. The loop changes only the mapped
            // entities, not the counts.
            claimsResult.PageIndex = entityResult.PageIndex;
            claimsResult.TotalCount = entityResult.TotalCount;

            return claimsResult;
        }

        /// <summary>
        /// Searches all claims with no assignment restriction. Most options parse SearchTerm into a
        /// typed value and compare it for equality. If the term cannot be parsed, the Parse call
        /// throws, for example a FormatException, and the error reaches the caller before any query
        /// runs. A null term skips every option except VisitDate.
        /// </summary>
        public SearchPageResult<ClaimDto> SearchAll(SearchPageRequest<AllClaimsSearchOptions> request)
        {
            IQueryable<Claim> claims = dbContext.Claims.Include(t => t.Charge).ThenInclude(t => t.ClientInfo)
                                                            .AsNoTracking();

            if (request.SearchOption == AllClaimsSearchOptions.DateOfService && request.SearchTerm != null)
            {
                // This is an exact DateTime equality. A term holding only a day parses to
                // midnight, so it matches only claims stored at exactly midnight of that day.
                DateTime dateSearchTerm = DateTime.Parse(request.SearchTerm);
                claims = claims.Where(c => c.DateOfService == dateSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.CreatedDate && request.SearchTerm != null)
            {
                DateTime dateSearchTerm = DateTime.Parse(request.SearchTerm);
                claims = claims.Where(c => c.CreatedDate == dateSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.AgingBucket && request.SearchTerm != null)
            {
                // The term is parsed as an int and then widened to decimal. "30" becomes 30m,
                // while "30.5" makes int.Parse throw.
                decimal decimalSearchTerm = int.Parse(request.SearchTerm);
                claims = claims.Where(c => c.AgingBucket == decimalSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.ChargeAmount && request.SearchTerm != null)
            {
                decimal decimalSearchTerm = decimal.Parse(request.SearchTerm);
                claims = claims.Where(c => c.ChargeAmount == decimalSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.ChargeID && request.SearchTerm != null)
            {
                // The parsed decimal is turned back into text for a substring match on ChargeID.
                // "0012" becomes "12", which matches ids such as 120 or 312. decimal keeps its
                // scale, so "12.0" is searched as "12.0".
                decimal decimalSearchTerm = decimal.Parse(request.SearchTerm);
                claims = claims.Where(c => c.ChargeID.ToString().Contains(decimalSearchTerm.ToString()));
            }
            else if (request.SearchOption == AllClaimsSearchOptions.MER && request.SearchTerm != null)
            {
                // As with AgingBucket, only whole numbers are accepted here. Any fractional term
                // throws.
                decimal decimalSearchTerm = int.Parse(request.SearchTerm);
                claims = claims.Where(c => c.MER == decimalSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.TotalPayment && request.SearchTerm != null)
            {
                decimal decimalSearchTerm = decimal.Parse(request.SearchTerm);
                claims = claims.Where(c => c.TotalPayment == decimalSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.PendingBalance && request.SearchTerm != null)
            {
                // The PendingBalance option compares the term against InsuranceBalance.
                decimal decimalSearchTerm = decimal.Parse(request.SearchTerm);
                claims = claims.Where(c => c.InsuranceBalance == decimalSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.CreatedBy && request.SearchTerm != null)
            {
                Guid guidSearchTerm = Guid.Parse(request.SearchTerm);
                claims = claims.Where(c => c.CreatedBy == guidSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.UpdatedBy && request.SearchTerm != null)
            {
                Guid guidSearchTerm = Guid.Parse(request.SearchTerm);
                claims = claims.Where(c => c.UpdatedBy == guidSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.ImporteDate && request.SearchTerm != null)
            {
                DateTime dateSearchTerm = DateTime.Parse(request.SearchTerm);
                // The ImporteDate option matches CreatedAt exactly, including the time of day.
                claims = claims.Where(c => c.CreatedAt == dateSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.UpdatedDate && request.SearchTerm != null)
            {
                DateTime dateSearchTerm = DateTime.Parse(request.SearchTerm);
                claims = claims.Where(c => c.UpdatedAt == dateSearchTerm);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.VisitDate && request.DateSearch != null)
            {
                // When DateSearch lacks a bound, that bound defaults to the current local time. A
                // search term of the form start<-D->end overrides the bounds below.
                DateTime sDate = request.DateSearch.StartDate != null ? (DateTime)request.DateSearch.StartDate : DateTime.Now;
                DateTime eDate = request.DateSearch.EndDate != null ? (DateTime)request.DateSearch.EndDate : DateTime.Now;

                // With a null SearchTerm, stringDate is null. Indexing it then throws inside the
                // try, and the defaults are kept.
                var stringDate = request.SearchTerm?.Split(new string[] { "<-D->" }, StringSplitOptions.None);
                // The parses run in order. If the first part parses but the second fails or is
                // missing, sDate already holds the term's start while eDate keeps its default.
                // Every exception is swallowed, so a bad term never fails the request.
                try
                {
                    sDate = DateTime.Parse(stringDate[0]);
                    eDate = DateTime.Parse(stringDate[1]);
                }
                catch { }
                // Unlike the other date filters, this compares full timestamps, not calendar days.
                // An end bound at midnight therefore leaves out the rest of that day.
                claims = claims.Where(c => c.CreatedDate >= sDate && c.CreatedDate <= eDate);
            }
            else if (request.SearchOption == AllClaimsSearchOptions.MyClaims && request.SearchTerm != null)
            {
                // Here SearchTerm holds a user id. The filter keeps claims with a pending
                // assignment for that user and adds no module restriction. The assignments
                // themselves are not included in the query.
                Guid userId = Guid.Parse(request.SearchTerm);
                claims = claims.Where(x => x.ClaimAssignments.Any(x => x.Status.ToLower() == "pending" &&
                                                                    x.AssignedUserId == userId));
            }

            // Paging and mapping are the same as in the assigned searches. With no option matched,
            // this returns a page of all claims.
            var entityResult = PaginationHelper<Claim>.ApplySortingAndPagination(claims, request);

            var claimsResult = new SearchPageResult<ClaimDto>();
            claimsResult.Entities = mapper.Map<List<ClaimDto>>(entityResult.Entities);
            claimsResult.PageIndex = entityResult.PageIndex;
            claimsResult.TotalCount = entityResult.TotalCount;

            return claimsResult;
        }
    }
}
