/*
 * Extends the permission view model with the names of its sub-module and sub-module item; both
 * start null until assigned.
 */
using cyrelor.Application.Requests.Permission;
using cyrelor.Domain.Entities.RolePermissionAggregate;

namespace cyrelor.Application.Responses.Permission;

public class PermissionByRole : PermissionVM
{
    public string SubModuleItemName { get; set; } = null!;
    public string SubModuleName { get; set; } = null!;
}
