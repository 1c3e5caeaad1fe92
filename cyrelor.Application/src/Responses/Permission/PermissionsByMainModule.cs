/*
 * Groups sub-module permission lists under one main module name; the list starts null.
 */
namespace cyrelor.Application.Responses.Permission;

public class PermissionsByMainModule
{
    public string MainModuleName { get; set; } = null!;
    public List<PermissionsBySubModule> Permissions { get; set; }
}
