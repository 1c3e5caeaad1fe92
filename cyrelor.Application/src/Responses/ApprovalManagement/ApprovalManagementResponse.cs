/*
 * Init-only records naming the roles tied to one module: a list of roles plus a single supervisor
 * role.
 */
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Responses.ApprovalManagement;

public record ApprovalManagementResponse
{
    public ICollection<Role> RolesList { get; init; }
    public Role SupervisorRole { get; init; }
    public Guid ModuleId { get; init; }
}

/// <summary>
/// Record equality compares Id and Name by value.
/// </summary>
public record Role
{
    public Guid Id { get; init; }
    public string Name { get; init; }
}
