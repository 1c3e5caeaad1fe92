/*
 * Summarizes a role's daily workload: the role, its assigned modules, the daily claim limit and
 * counts of processed and remaining claims.
 */
using cyrelor.Application.Responses;

namespace cyrelor.Application.Responses.WorkLoadManagement
{
    public sealed class WorkLoadRoleBasedResponse(Guid roleId, string roleName, AssignedModule[] assignedModules, int daily, int processed, int remaining)
    {
        public Guid RoleId { get; set; } = roleId;
        public string? RoleName { get; set; } = roleName;

        public AssignedModule[] AssignedModules { get; set; } = assignedModules;
        public int DailyWorkLoadLimit { get; set; } = daily;
        public int ProcessedClaims { get; set; } = processed;
        /// <summary>
        /// Stored as given, not derived here from DailyWorkLoadLimit minus ProcessedClaims.
        /// </summary>
        public int RemainingClaims { get; set; } = remaining;

    }
}
