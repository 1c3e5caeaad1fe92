/*
 * Stores and reads workload management rules for a tenant: it adds one rule or many, reads them as
 * WorkLoadManagementDto by tenant, role or id, switches a rule's status, deletes and updates.
 * GetWorkLoadManagementRoleBased returns a paged, searchable per-role view for a tenant,
 * optionally bounded by start and end dates.
 */
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories
{
    public interface IWorkloadRepository : IAsyncRepository<WorkLoadManagementRule>
    {
        Task<int> AddWorkLoadRulesAsync(List<WorkLoadManagementRule> workloadManagementList, Guid tenantId);
        Task<int> AddSingleWorkLoadRuleAsync(WorkLoadManagementRule workloadManagement, Guid tenantId);
        Task<List<WorkLoadManagementDto>> GetWorkLoadManagement(Guid tenantId);
        Task<WorkLoadManagementDto> GetWorkLoadManagementByRoleId(Guid roleId);
        Task<WorkLoadManagementDto> GetWorkLoadManagementById(Guid id);
        Task<bool> UpdateWorkLoadRuleStatus(Guid id, bool status);

        Task<bool> DeleteWorkloadRule(Guid id);
        Task<bool> UpdateWorkLoadManagementRule(WorkLoadManagementRule workLoadManagementRule, Guid tenantId);

        /// <summary>
        /// The dates arrive as optional strings rather than DateTime values, so their format is
        /// fixed by whatever parses them.
        /// </summary>
        Task<SearchPageResponse<WorkLoadSearchOptions>> GetWorkLoadManagementRoleBased(Guid tenantId, SearchPageRequest<WorkLoadSearchOptions> request,
          string? startDate = null, string? endDate = null);
    }
}
