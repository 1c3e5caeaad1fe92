/*
 * Minimal role id and name pair, fixed at construction, for compact listings.
 */
namespace cyrelor.Application.Responses.Role;

public sealed class RoleResponseForDDL : BaseResponse
{
    public RoleResponseForDDL(Guid id, string name)
    {
        Id = id;
        Name = name;
    }
    public Guid Id { get; }
    public string? Name { get; }
   

   
}
