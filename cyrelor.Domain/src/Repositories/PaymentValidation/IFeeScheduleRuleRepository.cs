/*
 * Declares storage for fee schedule rules on top of the generic async repository, adding reads of
 * all rules or of a chosen set.
 */
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Repositories.PaymentValidation
{
    public interface IFeeScheduleRuleRepository : IAsyncRepository<FeeScheduleRule>
    {
        Task<List<FeeScheduleRule>> GetRulesAsync();
        /// <summary>
        /// Takes several rule identifiers, so callers can fetch a batch in one call.
        /// </summary>
        Task<List<FeeScheduleRule>> GetRulesByIdsAsync(List<Guid> ruleIds);
    }
}
