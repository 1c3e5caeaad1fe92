/*
 * Manages fee schedule rules. It creates them, soft-deletes them, fetches one by id, searches them
 * a page at a time, updates a rule together with its RVU bundling-logic children, toggles whether
 * a rule is active, and builds id/value lists for dropdowns. Each lookup by id goes through
 * GetRuleForTenantAsync, which rejects rules outside the current tenant, and the list queries
 * apply FilterByTenant. Some writes go through the repository, while UpdateFeeScheduleRule works
 * on the DatabaseContext directly and saves it once at the end.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces.PaymentValidation;
using cyrelor.Application.Requests.PaymentValidation.FeeScheduleRule;
using cyrelor.Application.Responses.PaymentValidation.FeeScheduleResponse;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories.PaymentValidation;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services.PaymentValidation
{
    /// <summary>
    /// Service behind IFeeScheduleRuleService. It combines a repository with direct EF Core queries
    /// on the same kind of entity.
    /// </summary>
    public class FeeScheduleRuleService : IFeeScheduleRuleService
    {
        private readonly IFeeScheduleRuleRepository _feeScheduleRuleRepository;
        /// <summary>
        /// Used for tenant checks, search and dropdown queries, and for tracking the child-row
        /// changes in UpdateFeeScheduleRule.
        /// </summary>
        DatabaseContext _context;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly ITenantProvider _tenantProvider;

        public FeeScheduleRuleService(IFeeScheduleRuleRepository feeScheduleRuleRepository,
            DatabaseContext context,
            ICurrentUserProvider currentUserProvider,
            ITenantProvider tenantProvider)
        {
            _feeScheduleRuleRepository = feeScheduleRuleRepository;
            _context = context;
            _currentUserProvider = currentUserProvider;
            _tenantProvider = tenantProvider;
        }
        public async Task<ApiResult<FeeScheduleRule>> AddFeeScheduleRule(CreateFeeScheduleRuleRequest request)
        {
            // Audit fields are filled here. If there is no current user, CreatedById falls back to
            // Guid.Empty, and CreatedAt uses local time. The child bundling rows are built without
            // RuleId and are tied to the rule only through the RVUBundlingLogics collection.
            var rule = new FeeScheduleRule
            {
                Rulename = request.Rulename,
                PayerTypeId = request.PayerTypeId,
                StateId = request.StateId,
                MinZipValue = request.MinZipValue,
                MaxZipValue = request.MaxZipValue,
                IsPayerTypeSelected = request.IsPayerTypeSelected,
                IsStateSelected = request.IsStateSelected,
                IsZipSelected = request.IsZipSelected,
                FeeScheduleId = request.FeeScheduleId,
                IsModifierSelected = request.IsModifierSelected,
                ModifierId = request.ModifierId,
                AppModuleId = request.AppModuleId,
                Percentile = request.Percentile,
                CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                CreatedAt = DateTime.Now,
                UpdatedById = null,
                UpdatedAt = null,
                RVUBundlingLogics = request.RVUBundlingLogics.Select(b => new FeeScheduleRVUBundlingLogic
                {
                    LogicId = b.LogicId,
                    IsSelected= b.IsSelected
                }).ToList()
            };

            // The entity handed to the repository is also the payload of the success result.
            _feeScheduleRuleRepository.Add(rule);
            return ApiResult.ResponseSuccess(rule, "Rule Added Successfully.");
        }

        /// <summary>
        /// The rule is first loaded by id. A second query then checks that the same id passes the
        /// current tenant filter. In both the not-found case and the other-tenant case it returns
        /// null, so callers cannot tell them apart and report both with the same message.
        /// </summary>
        private async Task<FeeScheduleRule?> GetRuleForTenantAsync(Guid id)
        {
            var rule = await _feeScheduleRuleRepository.GetByIdAsync(id);
            if (rule == null || !await _context.FeeScheduleRules.FilterByTenant(_tenantProvider).AnyAsync(r => r.Id == id))
            {
                return null;
            }
            return rule;
        }

        public async Task<ApiResult<bool>> DeleteFeeScheduleRule(Guid id)
        {
            var rule = await GetRuleForTenantAsync(id);
            if (rule == null)
            {
                return ApiResult.ResponseBadRequest("Rule not found for the id specified!");
            }
            // This is a soft delete: the row stays, and the search and dropdown queries skip rows
            // that have IsDeleted set.
            rule.IsDeleted = true;
            _feeScheduleRuleRepository.Update(rule);
            return ApiResult.ResponseSuccess("Rule Deleted Successfully.");
        }

        public async Task<ApiResult<FeeScheduleRule>> GetFeeScheduleRuleById(Guid id)
        {
            var rule = await GetRuleForTenantAsync(id);
            if (rule == null)
            {
                return ApiResult.ResponseBadRequest("Rule not found for the id specified!");
            }
            // The rule is returned directly and turned into an ApiResult by conversion, not
            // through ResponseSuccess.
            return rule;
        }

        public async Task<ApiResult<SearchPageResponse<FeeScheduleRuleSearchOptions>>> GetFeeScheduleRulesByFilter(SearchPageRequest<FeeScheduleRuleSearchOptions> request, Guid appModuleId, GetMerFeeRulesOrderBy orderBy, bool orderByDesc = true)
        {
            try
            {
                var searchPage = request.MapToSearchPage<FeeScheduleRule, FeeScheduleRuleSearchOptions>();
                var user = _currentUserProvider.GetCurrentUser().Id;

                // A date range is parsed from SearchTerm only when filtering by Date. For every
                // other filter a full MinValue to MaxValue range is used, which is never read.
                var (StartDate, EndDate) = request.FilterBy != FeeScheduleRuleSearchOptions.Date ? (DateTime.MinValue, DateTime.MaxValue) : IAppService.ParseDateRange(request.SearchTerm!);

                // Picks one filter to apply on top of the base query. For example, FilterBy Name
                // with SearchTerm "Knee" keeps only rules whose Rulename contains "Knee". Any
                // option not listed leaves the query unchanged.
                Func<IQueryable<FeeScheduleRule>, IQueryable<FeeScheduleRule>> predicate = request.FilterBy switch
                {
                    FeeScheduleRuleSearchOptions.Name => q => q.Where(r => r.Rulename.Contains(request.SearchTerm!)),
                    FeeScheduleRuleSearchOptions.Date => q => q.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date),
                    FeeScheduleRuleSearchOptions.CreatedBy => q => q.Where(r => r.CreatedBy.Username.UniqueName.Contains(request.SearchTerm!)),
                    _ => q => q,
                };

                // The base query keeps non-deleted rules of the given module in the current
                // tenant. It includes CreatedBy so that sorting and mapping can read the creator's
                // UniqueName.
                IQueryable<FeeScheduleRule> mer = _context.FeeScheduleRules.Where(fs => !fs.IsDeleted && fs.AppModuleId == appModuleId).Include(x => x.CreatedBy).FilterByTenant(_tenantProvider).AsQueryable();

                // When orderBy is None, this method adds no ordering of its own.
                if (orderBy != GetMerFeeRulesOrderBy.None)
                {
                    // orderByDesc defaults to true. For example, Date with the default sorts
                    // newest CreatedAt first, and IsActive with the default puts active rules
                    // before inactive ones.
                    mer = orderBy switch
                    {
                        GetMerFeeRulesOrderBy.Name => orderByDesc ? mer.OrderByDescending(u => u.Rulename) : mer.OrderBy(u => u.Rulename),
                        GetMerFeeRulesOrderBy.Date => orderByDesc ? mer.OrderByDescending(u => u.CreatedAt) : mer.OrderBy(u => u.CreatedAt),
                        GetMerFeeRulesOrderBy.CreatedBy => orderByDesc ? mer.OrderByDescending(u => u.CreatedBy.Username.UniqueName) : mer.OrderBy(u => u.CreatedBy.Username.UniqueName),
                        GetMerFeeRulesOrderBy.IsActive => orderByDesc ? mer.OrderByDescending(u => u.IsActive) : mer.OrderBy(u => u.IsActive),
                        _ => mer,
                    };
                }

                // The paging settings and the chosen filter are both passed to ToSearchPageAsync,
                // which produces the page.
                SearchPage<FeeScheduleRule, FeeScheduleRuleSearchOptions>? mers = await mer.ToSearchPageAsync(searchPage, predicate);

                // An empty page is reported as not found, not as a successful empty list.
                if (mers == null || !mers.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Fee Schedules Found!");
                }

                List<FeeScheduleRule> merList = mers.Data.ToList();

                if (!merList.Any())
                {
                    return ApiResult.ResponseNotFound("No Fee Schedules Found!");
                }

                int count = merList.Count();

                var feeSchedules = new List<FeeScheduleRuleResponse>();

                // Each rule is mapped to a response row. A missing CreatedBy becomes an empty
                // creator name.
                foreach (FeeScheduleRule? mer2 in merList)
                {
                    feeSchedules.Add(new FeeScheduleRuleResponse
                    (
                       mer2.Id,
                       mer2.Rulename,
                       mer2.CreatedAt,
                       mer2.CreatedBy?.Username.UniqueName ?? string.Empty,
                       mer2.IsActive,
                       mer2.CreatedAtFormatted,
                       mer2.UpdatedAtFormatted,
                       mer2.CreatedAtTimeOnlyFormatted,
                       mer2.CreatedAtDateOnlyFormatted,
                       mer2.UpdatedAtTimeOnlyFormatted,
                       mer2.UpdatedAtDateOnlyFormatted
                    ));
                }

                // The paging metadata comes from the entity page. Its Data is then replaced with
                // the mapped response rows.
                SearchPageResponse<FeeScheduleRuleSearchOptions> response = mers.MapToSearchPageResponse<FeeScheduleRule, FeeScheduleRuleSearchOptions>();

                response.Data = feeSchedules;

                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred when there is one, because wrapping
                // exceptions often carry the more specific cause there.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        public Task<ApiResult<List<EmbeddedValueDto>>> GetFeeScheduleRulesForDDL()
        {
            // Lists only rules that are active and not deleted in the current tenant. The query
            // runs synchronously through ToList and is then wrapped in a completed Task.
            return Task.FromResult(ApiResult.ResponseSuccess(_context.FeeScheduleRules.Where(t => t.IsDeleted == false && t.IsActive == true).FilterByTenant(_tenantProvider).Select(t => new EmbeddedValueDto
            {
                Id = t.Id,
                Value = t.Rulename
            }).ToList()));
        }

        public Task<ApiResult<List<EmbeddedValueDto>>> GetStatesForDDL()
        {
            // Returns every state without filtering or ordering.
            return Task.FromResult(ApiResult.ResponseSuccess(_context.States.Select(t => new EmbeddedValueDto
            {
                Id = t.Id,
                Value = t.Name
            }).ToList()));
        }

        public Task<ApiResult<List<EmbeddedValueDto>>> GetBundlingLogicsForDDL()
        {
            // Returns the non-deleted bundling logics in SortOrder, so the dropdown follows that
            // order.
            return Task.FromResult(ApiResult.ResponseSuccess(_context.RVUBundlingLogics.Where(t => t.IsDeleted == false).OrderBy(t => t.SortOrder).Select(t => new EmbeddedValueDto
            {
                Id = t.Id,
                Value = t.Text
            }).ToList()));
        }

        public async Task<ApiResult<bool>> UpdateFeeScheduleRule(UpdateFeeScheduleRuleRequest request)
        {
            // The request's Id is the one that must pass the tenant check before any field is
            // changed.
            var rule = await GetRuleForTenantAsync(request.Id);

            if (rule == null)
            {
                return ApiResult.ResponseBadRequest("Rule not found for the id specified!");
            }

            rule.Rulename = request.Rulename;
            rule.PayerTypeId = request.PayerTypeId;
            rule.StateId = request.StateId;
            rule.MinZipValue = request.MinZipValue;
            rule.MaxZipValue = request.MaxZipValue;
            rule.IsPayerTypeSelected = request.IsPayerTypeSelected;
            rule.IsStateSelected = request.IsStateSelected;
            rule.IsZipSelected = request.IsZipSelected;
            rule.FeeScheduleId = request.FeeScheduleId;
            rule.IsModifierSelected = request.IsModifierSelected;
            rule.ModifierId = request.ModifierId;
            rule.Percentile = request.Percentile;
            // This marks the rule as modified in the context. Nothing is written until
            // SaveChangesAsync below.
            _context.FeeScheduleRules.Update(rule);


            // Get IDs of bundling logics in the request
            var requestIds = request.RVUBundlingLogics.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToList();

            // Get bundling logics in the DB that are NOT in the request
            var idsToDelete = rule.RVUBundlingLogics.Where(x => !requestIds.Contains(x.Id)).ToList();

            // Remove them from context
            _context.FeeScheduleRVUBundlingLogics.RemoveRange(idsToDelete);

            // Each incoming item either updates the child with the same Id or is added as a new
            // child. Only children already in rule.RVUBundlingLogics can be matched or removed.
            // Example: the stored children are A and B, and the request sends A plus one item with
            // an empty Id. Then requestIds is [A], B is removed, A gets its new IsSelected value,
            // and a new row is created.
            foreach (var item in request.RVUBundlingLogics)
            {
                // An item with an empty Id, or with an Id not found among the rule's children,
                // falls through to the add branch.
                var existing = rule.RVUBundlingLogics.FirstOrDefault(l => l.Id == item.Id);
                if (existing != null)
                {
                    // Update flag
                    existing.IsSelected = item.IsSelected;
                    _context.FeeScheduleRVUBundlingLogics.Update(existing);
                }
                else
                {
                    // Add new
                    var newLogic = new FeeScheduleRVUBundlingLogic
                    {
                        RuleId = rule.Id,
                        LogicId = item.LogicId,
                        IsSelected = item.IsSelected
                    };
                    // The new row is linked to the rule through RuleId, not through the rule's
                    // collection.
                    _context.FeeScheduleRVUBundlingLogics.Add(newLogic);
                }
            }

            // This one save commits the rule fields together with all the child removals, updates
            // and additions.
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Rule Updated Successfully.");
        }

        public async Task<ApiResult<bool>> UpdateFeeScheduleRuleStatus(Guid id, bool status)
        {
            // The status toggle needs the same tenant check as update and delete.
            var rule = await GetRuleForTenantAsync(id);

            if (rule == null)
            {
                return ApiResult.ResponseBadRequest("Rule not found for the id specified!");
            }

            // Only IsActive is changed here. The other fields and the audit fields are left as
            // they are.
            rule.IsActive = status;
            _feeScheduleRuleRepository.Update(rule);
            return ApiResult.ResponseSuccess("Rule Deleted Successfully.");
        }
    }
}
