/*
 * Stores and reads payment-validation fee schedule rules, and scopes reads to the current tenant
 * through FilterByTenant. Add and Update save immediately. GetRulesAsync returns each rule of the
 * tenant with its fee schedule, state, bundling logic and modifier. GetRulesByIdsAsync does the
 * same for a given set of ids and also loads the payer type.
 */
using Ardalis.GuardClauses;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Repositories.PaymentValidation;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Data.Repositories.PaymentValidation
{
    public class FeeScheduleRuleRepository : IFeeScheduleRuleRepository
    {
        private DatabaseContext _context;
        private bool disposedValue;
        /// <summary>
        /// This is passed to FilterByTenant on each read, so rules are limited to the current
        /// tenant.
        /// </summary>
        private ITenantProvider? _tenantProvider;
        public FeeScheduleRuleRepository(DatabaseContext context, IWorkloadRepository workloadRepository, ILogger<LocalStorageService> logger, ITenantProvider tenantProvider, IVisibilityLevelService _visibilityLevelService, ICurrentUserProvider _currentUserProvider)
        {
            this._context = context;
            _tenantProvider = tenantProvider;

        }

        public void Add(FeeScheduleRule entity)
        {
            // The save is immediate and includes any other pending changes tracked by the same
            // context.
            _context.FeeScheduleRules.Add(entity);
            _context.SaveChanges();
        }

        public void AddRange(IEnumerable<FeeScheduleRule> entities)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Loads the rule with its bundling logic, or returns null when no row of the current tenant has this id.
        /// </summary>
        public async Task<FeeScheduleRule?> GetByIdAsync(Guid id, bool readOnly = false)
            => await _context.FeeScheduleRules
                .Include(x => x.RVUBundlingLogics)
                .FilterByTenant(_tenantProvider)
                .FirstOrDefaultAsync(x => x.Id == id);

        public void Remove(FeeScheduleRule entity)
        {
            throw new NotImplementedException();
        }

        public void RemoveRange(IEnumerable<FeeScheduleRule> entities)
        {
            throw new NotImplementedException();
        }

        public void Update(FeeScheduleRule entity)
        {
            _context.FeeScheduleRules.Update(entity);
            // As with Add, changes are written at once rather than left for the caller to batch.
            _context.SaveChanges();
        }

        public void UpdateRange(IEnumerable<FeeScheduleRule> entities)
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

        public async Task<List<FeeScheduleRule>> GetRulesAsync()
        {
            // The whole tenant's rule set is loaded with four navigations and no paging or
            // ordering, so the result grows with the number of rules.
            return await _context.FeeScheduleRules
                .Include(x => x.FeeSchedule)
                .Include(x => x.State)
                .Include(x => x.RVUBundlingLogics)
                .Include(x => x.Modifier)
                .FilterByTenant(_tenantProvider)
                .ToListAsync();
        }
        public async Task<List<FeeScheduleRule>> GetRulesByIdsAsync(List<Guid> ruleIds)
        {
            // Contains on the id list becomes a set-membership test in the query. Ids with no
            // matching rule are simply absent, duplicate ids do not repeat rows, and an empty list
            // gives an empty result.
            return await _context.FeeScheduleRules
                .Include(x => x.FeeSchedule)
                .Include(x => x.State)
                .Include(x => x.RVUBundlingLogics)
                .Include(x => x.Modifier)
                .Include(x => x.PayerType)
                .Where(x => ruleIds.Contains(x.Id))
                .FilterByTenant(_tenantProvider)
                .ToListAsync();
        }
    }
}
