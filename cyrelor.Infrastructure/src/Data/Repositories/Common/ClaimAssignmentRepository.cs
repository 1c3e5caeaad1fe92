/*
 * Serves paged searches over the current tenant's claim assignments by turning the request's
 * FilterBy choice and SearchTerm text into one query filter. The search term is parsed into a
 * typed value only for the chosen option. That value is captured by a lambda, which
 * ToSearchPageAsync applies along with the page spec built from the request. Dispose only marks
 * the instance as disposed.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Data.Repositories.Common
{
    public class ClaimAssignmentRepository : IClaimAssignmentRepository
    {
        private DatabaseContext _context;
        private readonly ITenantProvider _tenantProvider;
        /// <summary>
        /// The first Dispose call sets this flag, so later calls do nothing more.
        /// </summary>
        private bool disposedValue;
        public ClaimAssignmentRepository(DatabaseContext context, ITenantProvider tenantProvider)
        {
            _context = context;
            _tenantProvider = tenantProvider;
        }

        public void Add(ClaimAssignment entity)
        {
            throw new NotImplementedException();
        }

        public void AddRange(IEnumerable<ClaimAssignment> entities)
        {
            throw new NotImplementedException();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public Task<ClaimAssignment?> GetByIdAsync(Guid id, bool readOnly = false)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds the page spec from the request, picks a filter from FilterBy, and runs the paged
        /// query over the current tenant's assignments.
        /// </summary>
        public async Task<SearchPage<ClaimAssignment, ClaimAssignmentSearchOptions>> GetClaimAssignments(SearchPageRequest<ClaimAssignmentSearchOptions> request)
        {
            var specification = request.MapToSearchPage<ClaimAssignment, ClaimAssignmentSearchOptions>();
            DateTime searchDate;
            // These typed values keep their defaults unless their option is chosen. The filter
            // lambdas below capture them, so they must be assigned before the query runs.
            DateTime normalizedSearchDate = default;
            Guid ImportedBy = Guid.Empty;
            decimal amount = 0;
            if (request.FilterBy == ClaimAssignmentSearchOptions.Date)
            {
                // A term that cannot be parsed falls back to default(DateTime), so the filter then
                // matches assignments created on that default date rather than failing.
                var parsed = DateTime.TryParse(request.SearchTerm, out searchDate) ? searchDate : default;
                normalizedSearchDate = parsed.Date; // ignore time
            }

            if (request.FilterBy == ClaimAssignmentSearchOptions.Amount)
            {
                // The term is parsed with the current culture, and on failure amount stays 0, so
                // the search matches claims whose charge amount is zero. For example, "125.50" and
                // "125.5" both give 125.5 and match the same claims.
                decimal.TryParse(request.SearchTerm, out amount);
            }

            if (request.FilterBy == ClaimAssignmentSearchOptions.ImportedBy)
            {

                // A term that is not a valid Guid becomes Guid.Empty, which matches only
                // assignments whose ImportedBy is empty.
                ImportedBy = Guid.TryParse(request.SearchTerm, out var userNameGuidFilter)
                            ? userNameGuidFilter
                            : Guid.Empty;
            }
            Func<IQueryable<ClaimAssignment>, IQueryable<ClaimAssignment>> searchTermFilter;
            switch (request.FilterBy)
            {
                case ClaimAssignmentSearchOptions.Amount:
                    searchTermFilter = q => q.Where(c => c.Claim.ChargeAmount == amount);
                    break;
                case ClaimAssignmentSearchOptions.ImportedBy:
                    searchTermFilter = q => q.Where(c => c.ImportedBy == ImportedBy);

                    break;
                case ClaimAssignmentSearchOptions.Date:
                    // Both sides are reduced to their date part, so a term with a time of day
                    // still matches every assignment created on that day.
                    searchTermFilter = q => q.Where(c => c.CreatedAt.Date == normalizedSearchDate);
                    break;
                default:
                    // Any other FilterBy value leaves the query unchanged, so the search term is
                    // ignored.
                    searchTermFilter = q => q;
                    break;
            }

            // The tenant filter narrows the base set first, so the page spec and the search filter
            // only ever see the current tenant's rows.
            return await _context.ClaimAssignments
                .FilterByTenant(_tenantProvider)
                .ToSearchPageAsync(specification, searchTermFilter);
        }

        public void Remove(ClaimAssignment entity)
        {
            throw new NotImplementedException();
        }

        public void RemoveRange(IEnumerable<ClaimAssignment> entities)
        {
            throw new NotImplementedException();
        }

        public void Update(ClaimAssignment entity)
        {
            throw new NotImplementedException();
        }

        public void UpdateRange(IEnumerable<ClaimAssignment> entities)
        {
            throw new NotImplementedException();
        }
    }
}
