/*
 * Queries and assigns claims. GetClaimsByFilters narrows the claim query by one chosen field and
 * pages it, and GetClaimsByDateRange returns claims by creation or update date, scoped by the
 * caller's role. Both start from the unit of work's queryable and map entities to ClaimDto through
 * the mapper. AssignClaim updates a claim and its pending ClaimAssignment row, and one
 * CompleteAsync call at its end saves both changes together.
 */
using cyrelor.Shared.Abstractions;
using cyrelor.Infrastructure.Security;
using cyrelor.Infrastructure.Interfaces.InternalInterfaces;
using cyrelor.Application.Interfaces;
using cyrelor.Infrastructure.UnitOfWork.Implementations;
using cyrelor.Infrastructure.UnitOfWork.Interfaces;
using cyrelor.Shared.Extensions;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Response.Wrappers;
using cyrelor.Shared.Response.Wrappers.ReturnTypes;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Domain.Entities.AppModuleAggregate;
using cyrelor.Domain.Entities.Enums;
using cyrelor.Domain.Entities.Contracts;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// Returns one page of claims along with the total count of matches across all pages.
        /// </summary>
        public async Task<Paginatable<ClaimDto>> GetClaimsByFilters(SearchPageRequest<ClaimSearchOptions> request)
        {
            IQueryable<Claim> queryableClaims = await unitOfWork.GetAllAsQueryable();

            // A null SearchTerm, or a SearchBy value with no branch below, leaves the query
            // unfiltered, so every claim is paged.
            if (request.SearchTerm != null)
            {
                if (request.SearchBy == ClaimSearchOptions.AgingBucket)
                {
                    queryableClaims = queryableClaims.Where(t => t.AgingBucket.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.AssignedMember)
                {
                    // Text fields such as AssignedMember, PayerType, PracticeName, ServiceType and
                    // Status match any substring of SearchTerm; the other fields need an exact
                    // Equals match.
                    queryableClaims = queryableClaims.Where(t => t.AssignedMember.Contains(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.ChargeAmount)
                {
                    queryableClaims = queryableClaims.Where(t => t.ChargeAmount.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.ClaimID)
                {
                    queryableClaims = queryableClaims.Where(t => t.ClaimID.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.DateOfService)
                {
                    queryableClaims = queryableClaims.Where(t => t.DateOfService.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.Id)
                {
                    queryableClaims = queryableClaims.Where(t => t.Id.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.InsuranceBalance)
                {
                    queryableClaims = queryableClaims.Where(t => t.InsuranceBalance.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.IsDeleted)
                {
                    queryableClaims = queryableClaims.Where(t => t.IsDeleted.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.MER)
                {
                    queryableClaims = queryableClaims.Where(t => t.MER.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.PayerType)
                {
                    queryableClaims = queryableClaims.Where(t => t.PayerType.Contains(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.PracticeName)
                {
                    queryableClaims = queryableClaims.Where(t => t.PracticeName.Contains(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.ServiceType)
                {
                    queryableClaims = queryableClaims.Where(t => t.ServiceType.Contains(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.Status)
                {
                    queryableClaims = queryableClaims.Where(t => t.Status.Contains(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.PagingStatus)
                {
                    queryableClaims = queryableClaims.Where(t => t.Status.Contains(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.TotalPayment)
                {
                    queryableClaims = queryableClaims.Where(t => t.TotalPayment.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.CreatedBy)
                {
                    queryableClaims = queryableClaims.Where(t => t.CreatedBy.Equals(request.SearchTerm));
                }
                else if (request.SearchBy == ClaimSearchOptions.UpdatedBy)
                {
                    queryableClaims = queryableClaims.Where(t => t.UpdatedBy.Equals(request.SearchTerm));
                }
            }
            // The page is cut from the filtered query, so the data and the count below describe
            // the same rows.
            PaginatableResult<Claim> claims = await queryableClaims.GetPagedEntitiesAsync(request);
            return new Paginatable<ClaimDto>
            {
                Data = mapper.Map<List<ClaimDto>>(claims.Data),
                TotalCount = await queryableClaims.CountAsync(),
                PageNumber = request.PageNumber,
                PageSize = request.PageSize,
                TotalPages = claims.TotalPages,
                NextPage = claims.NextPage,
                PreviousPage = claims.PreviousPage
            };
        }

        /// <summary>
        /// createdAt is compared with the date part of CreatedAt, so it matches only when it holds
        /// midnight. updatedAt is compared with the full UpdatedAt value, time included.
        /// </summary>
        public async Task<List<ClaimDto>> GetClaimsByDateRange(DateTime createdAt, DateTime updatedAt)
        {
            var userInfo = _currentUserService.User();

            IQueryable<Claim> queryableClaims = await unitOfWork.GetAllAsQueryable();

            // A SuperAdmin sees claims from every owner, while an Admin sees only claims whose
            // EntityOwnerInfo equals the admin's CompanyName.
            if (userInfo.Role == AppRoles.SuperAdmin)
            {
                queryableClaims = queryableClaims.Where(t => t.CreatedAt.Date == createdAt || t.UpdatedAt == updatedAt);
            }
            else if (userInfo.Role == AppRoles.Admin)
            {
                queryableClaims = queryableClaims.Where(t => t.EntityOwnerInfo == userInfo.CompanyName && (t.CreatedAt.Date == createdAt || t.UpdatedAt == updatedAt));
            }
            else
            {
                // Any other role gets an exception instead of an empty list.
                throw new Exception("Not Authorized");
            }
            return mapper.Map<List<ClaimDto>>(await queryableClaims.ToListAsync());
        }

        /// <summary>
        /// On success the claim update and the assignment status change are saved together. Any
        /// exception, including a missing claim, becomes a false response with a fixed message, so
        /// the cause is not passed back to the caller.
        /// </summary>
        public async Task<GenericResponse> AssignClaim(AssignClaimRequest request)
        {
            try
            {
                var claim = await GetByIdAsync(request.ClaimId);

                if (claim == null) throw new Exception("claim not found");

                // The fetched claim is mapped back to a Claim entity before the assignee, owner
                // and audit fields are set on it.
                Claim claim1 = mapper.Map<Claim>(claim);
                claim1.SetUpdateDate(DateTime.UtcNow);
                claim1.UpdatedBy = _currentUserService.UserId();
                claim1.AssignedMember = request.AssignedMember;
                claim1.OwnerUserId = request.OwnerUserId;

                _unitOfWork.Repository<Claim>().Update(claim1);

                // This must run before CompleteAsync, because UpdateAssignClaim only stages its
                // change and does not save it.
                await UpdateAssignClaim(claim1);

                await _unitOfWork.CompleteAsync();

                return new GenericResponse(true, "Claim successfully assigned.");
            }
            catch (Exception ex)
            {
                return new GenericResponse(false, "An error occured while processing your request.");
            }
        }

        /// <summary>
        /// Marks the claim's pending assignment as Assigned. The change is saved only when the
        /// caller later calls CompleteAsync.
        /// </summary>
        private async Task UpdateAssignClaim(Claim claim)
        {
            // All assignments are loaded and then filtered in memory. The status check ignores
            // case, and only the first match for this claim and module is changed.
            var assignedClaim = (await _unitOfWork.Repository<ClaimAssignment>().GetAllAsync()).FirstOrDefault(x => x.Status.ToLower() == "pending" && !x.IsDeleted && x.AppModuleId == claim.AppModuleId && x.ClaimId == claim.Id);

            // With no pending assignment the claim update still goes ahead, and no assignment row
            // changes.
            if (assignedClaim == null) return;

            // update the current claim status activity
            assignedClaim.SetUpdateDate(DateTime.UtcNow);
            assignedClaim.Status = "Assigned";
            assignedClaim.UpdatedBy = _currentUserService.UserId();

            _unitOfWork.Repository<ClaimAssignment>().Update(assignedClaim);
        }
    }
}
