/*
 * Returns one page of claims for the client intervention view, wrapped in an ApiResult. The
 * current user is first confirmed against the tenant-scoped Users table. A request-driven filter
 * is then built, and the claim query is narrowed by role and pending assignment before being paged
 * through ToSearchPageAsync. Each claim on the page is copied into a ClientIntervention row, and
 * the rows are placed inside the paged response. Failures are reported as unauthorized, not found
 * or server-error results rather than thrown.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.PatientAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Application.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ClaimAssignment = cyrelor.Domain.Entities.ClaimAggregate.ClaimAssignment;
using cyrelor.Application.Responses.ClaimResponse;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// The status and request.FilterBy both choose lambdas that are handed to the query
        /// extensions, so filtering happens in the database query rather than in memory.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetClientInterventionClaims(SearchPageRequest<ClaimSearchOptions> request, ClientInterventionStatusEnum status)
        {
            try
            {
                var pagedData = request.MapToSearchPage<Claim, ClaimSearchOptions>();

                // The user from the current session is looked up in the database restricted to the
                // current tenant. A user whose Id is not found under this tenant gets an
                // unauthorized result.
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if(user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // Every arm, including the default, returns the query unchanged. The status
                // argument therefore does not narrow the results when ApplyDynamicFilter runs it.
                Func<IQueryable<Claim>, IQueryable<Claim>> statusFilter = status switch
                {
                    ClientInterventionStatusEnum.Scheduled => (IQueryable<Claim> q) => q,
                    ClientInterventionStatusEnum.Pending => (IQueryable<Claim> q) => q,
                    ClientInterventionStatusEnum.InReview => (IQueryable<Claim> q) => q,
                    ClientInterventionStatusEnum.Completed => (IQueryable<Claim> q) => q,
                    _ => (IQueryable<Claim> q) => q
                };

                var userId = userInfo.Id;
                DateTime date;
                // If SearchTerm parses, its time of day is dropped. If it does not parse, TryParse
                // leaves date as DateTime.MinValue, so both values become that day. Both variables
                // are computed whatever FilterBy is.
                var createdAt = DateTime.TryParse(request.SearchTerm,out date) ? date.Date : date.Date;
                var updatedAt = DateTime.TryParse(request.SearchTerm,out date) ? date.Date : date.Date;

                // Only CreatedDate and LastActionDate add a condition, and each matches a one-day
                // window. For example, a term parsed at 14:30 gives createdAt at midnight of that
                // day, and the condition keeps CreatedAt from that midnight up to, but not
                // including, the next midnight. Any other option passes the query through
                // unchanged.
                Func<IQueryable<Claim>, IQueryable<Claim>> filter = request.FilterBy switch
                {
                    ClaimSearchOptions.None => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ClaimId => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ClaimStatus => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.Priority => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.CreatedDate => (IQueryable<Claim> q) => q.Where(x => x.CreatedAt >= createdAt && x.CreatedAt < createdAt.AddDays(1)),
                    ClaimSearchOptions.LastActionDate => (IQueryable<Claim> q) => q.Where(x => x.UpdatedAt >= updatedAt && x.UpdatedAt < updatedAt.AddDays(1)),
                    ClaimSearchOptions.PatientDOB => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.BillingModel => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.PatientLastName => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.PatientFirstName => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.PatientMemberID => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.FinancialClass => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ProviderPIN => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.AssignmentType => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.AssignmentStatus => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.AssignmentDate => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.AssignmentTargetDate => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.Assignee => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.AssignedOrg => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ClaimNumber => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ClaimControlNumber => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ClaimType => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.Modifiers => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.OtherProcedures => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ChargeAmount => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.AllowedAmount => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.InsuranceBalance => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.TotalPayment => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.SubmissionDate => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.DenialCode => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ResolutionDate => (IQueryable<Claim> q) => q,
                    ClaimSearchOptions.ReOpenReason => (IQueryable<Claim> q) => q,
                    _ => (IQueryable<Claim> q) => q
                };

                // Role and assignment status are compared in lower case. An "admin" role sees
                // every claim in the tenant. Any other role sees only claims that have at least
                // one assignment with status "pending" whose AssignedUserId is the current user.
                // ClaimAssignments are included so they are loaded with each claim.
                var claims = await _context.Claims.Include(clm => clm.ClaimAssignments)
                .Where(x => (userInfo.RoleName.ToLower() != "admin"
                    && x.ClaimAssignments!.Any(a => a.Status.ToLower() == "pending" && a.AssignedUserId == userInfo.Id)) || userInfo.RoleName.ToLower() == "admin")
                .FilterByTenant(_tenantProvider)
                .AsQueryable()
                .ApplyDynamicFilter(statusFilter)
                .ToSearchPageAsync(pagedData, filter);
                // An empty page is reported as not found rather than as an empty success. This
                // also applies to a page number past the last result.
                if (claims is null || claims!.Data.Any() == false)
                {
                    return ApiResult.ResponseNotFound("No claims Found!");
                }
                var claimsResult = new List<ClientIntervention>();
                // Only the fields listed below are copied. Assignments and other loaded data are
                // not carried into the response rows.
                foreach (var claim in claims.Data.ToList())
                {
                    claimsResult.Add(new ClientIntervention
                    {
                        AgingBucket = claim.AgingBucket,
                        AssignedMember = claim.AssignedMember,
                        ChargeAmount = claim.ChargeAmount,
                        ClaimID = claim.ClaimID,
                        CreatedAt = claim.CreatedAt,
                        CreatedBy = claim.CreatedBy,
                        CreatedDate = claim.CreatedDate,
                        DateOfService = claim.DateOfService,
                        Id = claim.Id,
                        InsuranceBalance = claim.InsuranceBalance,
                        MER = claim.MER,
                        PayerType = claim.PayerType,
                        PracticeName = claim.PracticeName,
                        ServiceType = claim.ServiceType,
                        Status = claim.Status,
                        StatusCode = claim.StatusCode,
                        TotalPayment = claim.TotalPayment,
                        UpdatedAt = claim.UpdatedAt,
                        UpdatedBy = claim.UpdatedBy,
                        IsDeleted = claim.IsDeleted
                    });
                }
                // TotalClaims is the total match count across all pages, not just the rows on this
                // page. Requested, Reported and Completed are set to zero.
                var clientInterventionResult = new ClientInterventionResponse
                {
                    Claims = claimsResult.ToList(),
                    Requested = 0,
                    Reported = 0,
                    Completed = 0,
                    TotalClaims = claims.TotalCount,
                };
                // The paging metadata comes from the search result. Its Data is then replaced by
                // the ClientInterventionResponse, so callers receive the projected rows together
                // with the totals.
                var response = claims.MapToSearchPageResponse();
                response.Data = clientInterventionResult;
                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception ex)
            {
                // Any exception becomes a server-error result carrying the inner exception's
                // message when one exists, otherwise the outer message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
