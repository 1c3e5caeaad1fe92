/*
 * Declares MER calculation overloaded for ClaimSnapshotForMER and Claim lists. Each overload takes
 * the claims and rule ids and returns a list of the same type.
 */
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Application.Interfaces.MERCalculation
{
    public interface IMERCalculationService : IAppService
    {
        Task<List<ClaimSnapshotForMER>> CalculateMerAsync(List<ClaimSnapshotForMER> claims, List<Guid> ruleIds);
        Task<List<Claim>> CalculateMerAsync(List<Claim> claims, List<Guid> ruleIds);
    }
}
