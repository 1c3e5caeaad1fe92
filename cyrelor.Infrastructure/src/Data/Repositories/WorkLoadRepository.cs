/*
 * Stores, reads and reports on workload management rules and their detail rows through the Entity
 * Framework context, keeping every rule query inside one tenant. Writes that take more than one
 * step run inside an execution strategy that wraps an explicit transaction, so a failure rolls
 * back everything that step did. Some methods take the tenant id from the caller, and the rest
 * read it from the tenant provider. The current user id is captured once in the constructor and
 * stamped as UpdatedByID on edits. The generic add, update and remove members of IAsyncRepository
 * throw, so changes go through the rule-specific methods.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public class WorkLoadRepository : IWorkloadRepository
    {
        private DatabaseContext _context;
        /// <summary>
        /// Supplies the tenant filter for the methods that take no tenantId argument, read at each
        /// query rather than once.
        /// </summary>
        private ITenantProvider _tenantProvider;
        private bool _disposedValue;
        /// <summary>
        /// Read once per repository instance; Guid.Empty means no current user was resolved at
        /// construction.
        /// </summary>
        private Guid _currentUserId;

        public WorkLoadRepository(DatabaseContext context, ILogger<Infrastructure.CloudStorage.LocalStorageService> logger, ITenantProvider tenantProvider, ICurrentUserProvider currentUserProvider)
        {
            _context = context;
            _tenantProvider = tenantProvider;
            // A missing current user does not fail construction; it leaves Guid.Empty, which
            // UpdateWorkLoadManagementRule checks for.
            _currentUserId = currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Replaces the whole rule set of one tenant: every existing rule of that tenant is
        /// hard-deleted, soft-deleted ones included, and then the given list is inserted. An empty
        /// list leaves the tenant with no rules and returns 0.
        /// </summary>
        public async Task<int> AddWorkLoadRulesAsync(List<WorkLoadManagementRule> workloadManagementList, Guid tenantId)
        {
            int rowsEffected = 0;
            // EF Core requires a user transaction to run inside the execution strategy when a
            // retrying strategy is configured, and a retry replays this whole delegate.
            await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                using var transaction = await _context.Database.BeginTransactionAsync();
                try
                {
                    // The details are loaded with Include so the RemoveRange on the next lines can
                    // reach them; without that, only the rules would be marked for deletion.
                    var items = await _context.WorkLoadManagementRules.Include(p => p.WorkLoadManagementRuleDetails).Where(p => p.TenantId == tenantId).ToListAsync();
                    // Deletes don't cascade in this model: the details go first, with their rules.
                    _context.WorkLoadManagementRuleDetails.RemoveRange(items.SelectMany(p => p.WorkLoadManagementRuleDetails));
                    _context.WorkLoadManagementRules.RemoveRange(items);
                    // The deletes are saved before the inserts, but both saves share one
                    // transaction, so a failed insert also restores the deleted rows.
                    await _context.SaveChangesAsync();
                    await _context.WorkLoadManagementRules.AddRangeAsync(workloadManagementList);
                    // Only this second save sets the return value, so the count covers the
                    // inserted rules and any detail rows attached to them, not the deletions.
                    rowsEffected = await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
                catch (Exception ex)
                {
                    // The rollback runs before rethrowing, so the caller sees the original
                    // exception and the tenant keeps its previous rules.
                    await transaction.RollbackAsync();
                    throw;
                }
            });
            return rowsEffected;
        }

        /// <summary>
        /// Inserts one rule, together with any detail entities already attached to it, and returns
        /// the number of rows that SaveChanges wrote.
        /// </summary>
        public async Task<int> AddSingleWorkLoadRuleAsync(WorkLoadManagementRule workloadManagement, Guid tenantId)
        {
            int rowsEffected = 0;
            await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                using var transaction = await _context.Database.BeginTransactionAsync();

                try
                {
                    await _context.WorkLoadManagementRules.AddAsync(workloadManagement);
                    rowsEffected = await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
                catch (Exception ex)
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            });
            return rowsEffected;
        }

        /// <summary>
        /// Returns every rule of the tenant that is not soft-deleted, with its detail rows and the
        /// names of their fields. All of it is projected to DTOs inside a single database query.
        /// </summary>
        public async Task<List<WorkLoadManagementDto>> GetWorkLoadManagement(Guid tenantId)
        {
            return await _context.WorkLoadManagementRules
                .Include(p => p.WorkLoadManagementRuleDetails).ThenInclude(x => x.ClaimConfigurationRuleField)
                .Include(p => p.WorkLoadManagementRuleDetails).ThenInclude(p => p.ClaimConfigurationRuleFieldValue)
                .Include(x => x.CreatedBy)
                .Where(p => p.TenantId == tenantId && !p.IsDeleted)
                .Select(obj => new WorkLoadManagementDto
                {
                    CreatedAt = obj.CreatedAt,
                    CreatedByID = obj.CreatedByID,
                    Id = obj.Id,
                    NetWork = _context.PracticeDivisions.Select(p => p.Network).FirstOrDefault(),
                    AppModuleId = obj.AppModuleId,
                    RoleId = obj.RoleId,
                    RoleName = _context.Roles.Where(p => p.Id == obj.RoleId).Select(p => p.Name).FirstOrDefault(),
                    UpdatedAt = obj.UpdatedAt,
                    UpdatedByID = obj.UpdatedByID,
                    CreatedByName = obj.CreatedBy.FullName,
                    RuleName = obj.RuleName,
                    IsActive = obj.IsActive,
                    WorkLoadManagementRuleDetails = obj.WorkLoadManagementRuleDetails.Select(detail => new WorkLoadManagementRuleDetailsDto
                    {
                        ClaimConfigurationRuleField = new EmbeddedValueDto
                        {
                            Id = detail.ClaimConfigurationRuleField.Id,
                            Value = detail.ClaimConfigurationRuleField.FieldName
                        },
                        ClaimConfigurationRuleFieldValue = detail.ClaimConfigurationRuleFieldValue == null ? null : new EmbeddedValueDto
                        {
                            Id = detail.ClaimConfigurationRuleFieldValue.Id,
                            Value = detail.ClaimConfigurationRuleFieldValue.FieldValue
                        },
                        ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                        ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
                        Operation = detail.Operation,
                        LogicalOperator = detail.LogicalOperator,
                        DisplayOrder = detail.DisplayOrder,
                        CreatedByID = detail.CreatedByID,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedByID = detail.UpdatedByID,
                        UpdatedAt = detail.UpdatedAt
                    }).ToList()
                }).ToListAsync();
        }

        /// <summary>
        /// Builds one page of roles, each with its daily claim capacity, the claims it processed
        /// and the claims it still has left, counted within a date window.
        /// </summary>
        public async Task<SearchPageResponse<WorkLoadSearchOptions>> GetWorkLoadManagementRoleBased(Guid tenantId,
            SearchPageRequest<WorkLoadSearchOptions> request, string? startDate = null, string? endDate = null)
        {
            var searchPageRequest = request.MapToSearchPage<Role, WorkLoadSearchOptions>();
            var sDate = DateTime.MinValue;
            var eDate = DateTime.MinValue;

            // The caller's dates are used only when both are given. A date that fails to parse
            // becomes DateTime.MinValue, and an unparsable end date therefore matches no claims,
            // because nothing is earlier than MinValue. An end date with no time part parses to
            // midnight, so claims later that day fall outside the window.
            if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
            {
                sDate = DateTime.TryParse(startDate, out var s) ? s : DateTime.MinValue;
                eDate = DateTime.TryParse(endDate, out var e) ? e : DateTime.MinValue;
            }
            else
            {
                // With no dates given, the window is the current UTC day, from midnight up to one
                // tick before the next midnight.
                sDate = DateTime.UtcNow.Date;
                eDate = sDate.AddDays(1).AddTicks(-1);
            }

            // The filter applies the search term to the role name or to the titles of the role's
            // assigned modules. None and any unknown option leave the query unfiltered.
            Func<IQueryable<Role>, IQueryable<Role>> filterExp = request.FilterBy switch
            {
                WorkLoadSearchOptions.None => q => q,
                WorkLoadSearchOptions.RoleName => q => q.Where(t => t.Name.Contains(request.SearchTerm)),
                WorkLoadSearchOptions.AppModuleName => q => q.Where(t => t.AssignedRoleAppModules != null && t.AssignedRoleAppModules.Any(r => r.AppModule.Title.Contains(request.SearchTerm))),
                _ => q => q
            };

            // 1) load completed‐claims grouped by roleId
            var claimsQuery = _context.UserCompletedClaims
                .Where(uc =>
                    uc.IsCompleted &&
                    uc.CreatedAt >= sDate &&
                    uc.CreatedAt < eDate &&
                    !uc.IsDeleted)
                .GroupBy(uc => uc.RoleId)
                .Select(g => new { RoleId = g.Key, Count = g.Count() });

            var claimCountsDict = await claimsQuery
                .ToDictionaryAsync(x => x.RoleId, x => x.Count);

            // 2) run your paged search for roles
            var result = await _context.Roles
                .Where(r => r.TenantId == tenantId && r.AssignedRoleAppModules != null && r.Name.ToLower().Trim() != "admin")
                .AsQueryable()
                .ToSearchPageAsync(searchPageRequest, filterExp);

            // A missing or empty page returns a fresh response with no data, skipping the per-role
            // counting queries.
            if (result == null || !result.Data.Any())
                return new SearchPageResponse<WorkLoadSearchOptions>();

            // 3) project to your DTO + embed claim counts
            var data = await result.Data
                .Select(r => new WorkLoadManagementRoleBasedDto
                {
                    RoleId = r.Id,
                    RoleName = r.Name,
                    AssignedModules = r.AssignedRoleAppModules
                        .Select(r => new AssignedModule
                        {
                            Id = r.AppModule.Id,
                            Name = r.AppModule.Title
                        })
                        .ToArray(),
                    DailyWorkLoadLimit = (r.PerDayClaimCapcacity ?? 0)
                                         * (_context.Users.Where(u => u.RoleId == r.Id).Count() > 0
                                            ? _context.Users.Where(u => u.RoleId == r.Id).Count()
                                            : 1),
                    ProcessedClaims = _context.UserCompletedClaims
                        .Count(uc =>
                            uc.RoleId == r.Id &&
                            uc.IsCompleted &&
                            uc.CreatedAt >= sDate &&
                            uc.CreatedAt < eDate),
                    RemainingClaims = r.PerDayClaimCapcacity.HasValue
                        ? r.PerDayClaimCapcacity.Value * (_context.Users.Where(u => u.RoleId == r.Id).Count() > 0 ? _context.Users.Where(u => u.RoleId == r.Id).Count() : 1) - _context.UserCompletedClaims
                            .Count(uc => uc.RoleId == r.Id &&
                                uc.IsCompleted &&
                                uc.CreatedAt >= sDate &&
                                uc.CreatedAt < eDate)
                        : 0
                })
                .ToListAsync();

            // The paging metadata comes from the role search, and its data is replaced by the
            // projected DTOs.
            var resultPage = result.MapToSearchPageResponse();
            resultPage.Data = data;
            return resultPage;
        }

        Task<WorkLoadManagementRule> IAsyncRepository<WorkLoadManagementRule>.GetByIdAsync(Guid id, bool readOnly)
        {
            // The entity is read without change tracking. The result is null when the id is
            // unknown or the rule belongs to a different tenant than the current one.
            return _context.WorkLoadManagementRules.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id && p.TenantId == _tenantProvider.GetCurrentTenantId());
        }

        /// <summary>
        /// Only the disposed flag is set here; the injected context is not disposed by this class.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This and the following generic members throw NotSupportedException, so a caller holding
        /// the IAsyncRepository interface cannot add, update or remove rules through it.
        /// </summary>
        void IAsyncRepository<WorkLoadManagementRule>.Add(WorkLoadManagementRule entity)
        {
            throw new NotSupportedException();
        }

        void IAsyncRepository<WorkLoadManagementRule>.AddRange(IEnumerable<WorkLoadManagementRule> entities)
        {
            throw new NotSupportedException();
        }

        void IAsyncRepository<WorkLoadManagementRule>.Remove(WorkLoadManagementRule entity)
        {
            throw new NotSupportedException();
        }

        void IAsyncRepository<WorkLoadManagementRule>.RemoveRange(IEnumerable<WorkLoadManagementRule> entities)
        {
            throw new NotSupportedException();
        }

        void IAsyncRepository<WorkLoadManagementRule>.Update(WorkLoadManagementRule entity)
        {
            throw new NotSupportedException();
        }

        void IAsyncRepository<WorkLoadManagementRule>.UpdateRange(IEnumerable<WorkLoadManagementRule> entities)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the live rule of the given role in the current tenant, or null when there is
        /// none. Unlike GetWorkLoadManagement, its details carry field ids but no embedded field
        /// names.
        /// </summary>
        public async Task<WorkLoadManagementDto> GetWorkLoadManagementByRoleId(Guid roleId)
        {
            return _context.WorkLoadManagementRules
                .Where(p => p.RoleId == roleId && !p.IsDeleted && p.TenantId == _tenantProvider.GetCurrentTenantId())
                .Select(obj => new WorkLoadManagementDto
                {
                    CreatedAt = obj.CreatedAt,
                    CreatedByID = obj.CreatedByID,
                    Id = obj.Id,
                    NetWork = _context.PracticeDivisions.Select(p => p.Network).FirstOrDefault(),
                    AppModuleId = obj.AppModuleId,
                    RoleId = obj.RoleId,
                    RoleName = _context.Roles.Where(p => p.Id == obj.RoleId).Select(p => p.Name).FirstOrDefault(),
                    UpdatedAt = obj.UpdatedAt,
                    UpdatedByID = obj.UpdatedByID,
                    CreatedByName = obj.CreatedBy.FullName,
                    RuleName = obj.RuleName,
                    IsActive = obj.IsActive,
                    WorkLoadManagementRuleDetails = obj.WorkLoadManagementRuleDetails.Select(detail => new WorkLoadManagementRuleDetailsDto
                    {
                        ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                        ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId.Value,
                        Operation = detail.Operation,
                        LogicalOperator = detail.LogicalOperator,
                        DisplayOrder = detail.DisplayOrder,
                        CreatedByID = detail.CreatedByID,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedByID = detail.UpdatedByID,
                        UpdatedAt = detail.UpdatedAt
                    }).ToList(),
                    CreatedAtFormatted = obj.CreatedAtFormatted,
                    UpdatedAtFormatted = obj.UpdatedAtFormatted,
                    CreatedAtTimeOnlyFormatted = obj.CreatedAtTimeOnlyFormatted,
                    CreatedAtDateOnlyFormatted = obj.CreatedAtDateOnlyFormatted,
                    UpdatedAtTimeOnlyFormatted = obj.UpdatedAtTimeOnlyFormatted,
                    UpdatedAtDateOnlyFormatted = obj.UpdatedAtDateOnlyFormatted
                }).FirstOrDefault();
        }

        /// <summary>
        /// Returns false without saving when the id is not found in the current tenant. Otherwise
        /// only IsActive changes, on the tracked entity.
        /// </summary>
        public async Task<bool> UpdateWorkLoadRuleStatus(Guid id, bool status)
        {
            var entity = await _context.WorkLoadManagementRules.FirstOrDefaultAsync(p => p.Id == id && p.TenantId == _tenantProvider.GetCurrentTenantId());
            if (entity != null)
            {
                entity.IsActive = status;
                _context.WorkLoadManagementRules.Update(entity);
                await _context.SaveChangesAsync();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The detail DTOs here include their Id, min and max range values and the other field
        /// value. The Id is what UpdateWorkLoadManagementRule matches incoming details on, so a
        /// client that edits this result and sends it back keeps its existing rows.
        /// </summary>
        public async Task<WorkLoadManagementDto> GetWorkLoadManagementById(Guid id)
        {
            return _context.WorkLoadManagementRules
                .Where(p => p.Id == id && !p.IsDeleted && p.TenantId == _tenantProvider.GetCurrentTenantId())
                .Select(obj => new WorkLoadManagementDto
                {
                    CreatedAt = obj.CreatedAt,
                    CreatedByID = obj.CreatedByID,
                    Id = obj.Id,
                    NetWork = _context.PracticeDivisions.Select(p => p.Network).FirstOrDefault(),
                    AppModuleId = obj.AppModuleId,
                    RoleId = obj.RoleId,
                    RoleName = _context.Roles.Where(p => p.Id == obj.RoleId).Select(p => p.Name).FirstOrDefault(),
                    UpdatedAt = obj.UpdatedAt,
                    UpdatedByID = obj.UpdatedByID,
                    CreatedByName = obj.CreatedBy.FullName,
                    RuleName = obj.RuleName,
                    IsActive = obj.IsActive,

                    WorkLoadManagementRuleDetails = obj.WorkLoadManagementRuleDetails.Select(detail => new WorkLoadManagementRuleDetailsDto
                    {
                        Id = detail.Id,
                        ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
                        ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId.Value,
                        Operation = detail.Operation,
                        LogicalOperator = detail.LogicalOperator,
                        DisplayOrder = detail.DisplayOrder,
                        CreatedByID = detail.CreatedByID,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedByID = detail.UpdatedByID,
                        UpdatedAt = detail.UpdatedAt,
                        MinRangeValue = detail.MinRangeValue,
                        MaxRangeValue = detail.MaxRangeValue,
                        OtherFieldValue = detail.OtherFieldValue
                    }).ToList(),
                    CreatedAtFormatted = obj.CreatedAtFormatted,
                    UpdatedAtFormatted = obj.UpdatedAtFormatted,
                    CreatedAtTimeOnlyFormatted = obj.CreatedAtTimeOnlyFormatted,
                    CreatedAtDateOnlyFormatted = obj.CreatedAtDateOnlyFormatted,
                    UpdatedAtTimeOnlyFormatted = obj.UpdatedAtTimeOnlyFormatted,
                    UpdatedAtDateOnlyFormatted = obj.UpdatedAtDateOnlyFormatted
                }).FirstOrDefault();
        }

        /// <summary>
        /// This is a soft delete: the rule and all of its loaded details are flagged IsDeleted, and
        /// a single SaveChanges writes both. The rows stay in the table, and the read methods
        /// filter the rule out by its IsDeleted flag.
        /// </summary>
        public async Task<bool> DeleteWorkloadRule(Guid id)
        {
            var entity = await _context.WorkLoadManagementRules.Include(p => p.WorkLoadManagementRuleDetails).FirstOrDefaultAsync(p => p.Id == id && p.TenantId == _tenantProvider.GetCurrentTenantId());
            if (entity != null)
            {
                entity.IsDeleted = true;
                _context.WorkLoadManagementRules.Update(entity);
                foreach (var detail in entity.WorkLoadManagementRuleDetails)
                {
                    detail.IsDeleted = true;
                }
                _context.WorkLoadManagementRuleDetails.UpdateRange(entity.WorkLoadManagementRuleDetails);
                await _context.SaveChangesAsync();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Merges the incoming rule into the stored one, matching details by Id. For example, with
        /// stored details A, B and C and incoming details A (edited) and D (new id), A is updated,
        /// D is added under this rule, and B and C are removed. IsActive is left unchanged;
        /// UpdateWorkLoadRuleStatus is the method that sets it.
        /// </summary>
        public async Task<bool> UpdateWorkLoadManagementRule(WorkLoadManagementRule workLoadManagementRule, Guid tenantId)
        {
            // The stored details are loaded and tracked here, before the transaction starts. The
            // comparisons below work against this snapshot.
            var existingEntity = await _context.WorkLoadManagementRules.Where(x => x.Id == workLoadManagementRule.Id && x.TenantId == tenantId).Include(x => x.WorkLoadManagementRuleDetails).FirstOrDefaultAsync();
            if (existingEntity != null)
            {
                
                await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
                {
                    using var transaction = await _context.Database.BeginTransactionAsync();
                    try
                    {
                        foreach (var item in workLoadManagementRule.WorkLoadManagementRuleDetails)
                        {
                            // A detail whose Id has no stored match, including an empty Guid,
                            // takes the else branch and is inserted as a new row.
                            var existingDetail = existingEntity.WorkLoadManagementRuleDetails.Where(x => x.Id == item.Id).FirstOrDefault();
                            if (existingDetail != null)
                            {
                                existingDetail.ClaimConfigurationRuleFieldValueId = item.ClaimConfigurationRuleFieldValueId;
                                existingDetail.ClaimConfigurationRuleFieldId = item.ClaimConfigurationRuleFieldId;
                                existingDetail.Operation = item.Operation;
                                existingDetail.LogicalOperator = item.LogicalOperator;
                                existingDetail.DisplayOrder = item.DisplayOrder;
                                existingDetail.UpdatedAt = DateTime.UtcNow;
                                // The detail is stamped with the current user, or with the
                                // incoming detail's own UpdatedByID when no current user was
                                // resolved.
                                existingDetail.UpdatedByID = _currentUserId == Guid.Empty ? item.UpdatedByID : _currentUserId;
                                existingDetail.MinRangeValue = item.MinRangeValue;
                                existingDetail.MaxRangeValue = item.MaxRangeValue;
                                existingDetail.OtherFieldValue = item.OtherFieldValue;
                                _context.WorkLoadManagementRuleDetails.Update(existingDetail);
                            }
                            else
                            {
                                // The new detail is linked to the stored rule's id, so it attaches
                                // to the right rule even if the incoming rule object was never
                                // tracked.
                                item.WorkLoadManagementRuleId = existingEntity.Id;
                                _context.WorkLoadManagementRuleDetails.Add(item);
                            }
                        }

                        // Any stored detail that is missing from the incoming list is
                        // hard-deleted, so a caller that sends an empty detail list clears all
                        // details of the rule.
                        var updatedDetailIds = workLoadManagementRule.WorkLoadManagementRuleDetails.Select(x => x.Id).ToList();
                        foreach (var detail in existingEntity.WorkLoadManagementRuleDetails)
                        {
                            if (!updatedDetailIds.Contains(detail.Id))
                            {
                                _context.WorkLoadManagementRuleDetails.Remove(detail);
                            }
                        }

                        existingEntity.RoleId = workLoadManagementRule.RoleId;
                        existingEntity.AppModuleId = workLoadManagementRule.AppModuleId;
                        existingEntity.RuleName = workLoadManagementRule.RuleName;
                        existingEntity.UpdatedAt = DateTime.UtcNow;
                        existingEntity.UpdatedByID = _currentUserId;
                        _context.WorkLoadManagementRules.Update(existingEntity);
                        // One SaveChanges writes the detail updates, inserts and deletes together
                        // with the rule's own fields. The transaction makes them succeed or fail
                        // as one unit.
                        await _context.SaveChangesAsync();
                        await transaction.CommitAsync();
                    }
                    catch (Exception ex)
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                });
                // True is returned only after the commit, since any failure is rethrown after
                // rollback. False means no rule with that id exists for the given tenant.
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
