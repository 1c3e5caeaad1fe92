/*
 * Groups role permissions under one sub-module name; the list starts null unless set.
 */
namespace cyrelor.Application.Responses.Permission;

public class PermissionsBySubModule
{
    public string ModuleName { get; set; } = null!;
    public List<PermissionByRole> Permissions { get; set; }

}
