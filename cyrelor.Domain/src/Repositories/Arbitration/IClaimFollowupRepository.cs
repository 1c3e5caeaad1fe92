/*
 * Extends the generic claim follow-up repository with a create that returns the follow-up and a
 * delete by id that returns a bool.
 */
using cyrelor.Domain.Entities.Arbitration;
using cyrelor.Shared.Abstractions;
using System;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories.Arbitration
{
    public interface IClaimFollowupRepository : IAsyncRepository<ClaimFollowUp>
    {
        Task<ClaimFollowUp> CreateClaimFollowUp(ClaimFollowUp ClaimFollowUp);
        Task<bool> DeleteClaimFollowUp(Guid id);
    }
}
