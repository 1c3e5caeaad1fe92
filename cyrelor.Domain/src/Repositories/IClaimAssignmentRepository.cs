/*
 * Adds a paged, searchable listing of claim assignments; the request carries
 * ClaimAssignmentSearchOptions, and the result is a page typed by both the assignment and those
 * options.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories
{
    public interface IClaimAssignmentRepository:IAsyncRepository<ClaimAssignment>
    {
        Task<SearchPage<ClaimAssignment, ClaimAssignmentSearchOptions>> GetClaimAssignments(SearchPageRequest<ClaimAssignmentSearchOptions> request);
    }
}
