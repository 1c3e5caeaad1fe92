/*
 * Query input pairing a main module id with a role id.
 */
using System;

namespace cyrelor.Application.Requests.Permission
{
    public class PermissionsByRoleRequest
    {
        public Guid mainModuleId { get; set; }
        public Guid roleId { get; set; }
    }
}
