/*
 * Response shapes for the app-module tree. CompleteSubModulesResponse nests one parent
 * ModulesResponse together with its child ModulesResponse entries. MainModuleDDLResponse is a bare
 * Id/Name pair, and MainModulesResponse adds colours and flags. The types hold data only.
 */
using System;

namespace cyrelor.Application.Responses.AppModule;
public class CompleteSubModulesResponse : BaseResponse
{
    public ModulesResponse SubModule { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null until a caller assigns it.
    /// </summary>
    public List<ModulesResponse> SubModuleItems { get; set; }

}
public class MainModuleDDLResponse : BaseResponse
{
    public Guid Id { get; set; }
    public string Name { get; set; }
}
public class MainModulesResponse : BaseResponse
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
    public string PrimaryColor { get; set; }
    public string SecondaryColor { get; set; }
    public string PrimaryLight { get; set; }
    public bool ChildsInTabs { get; set; }
    public bool Status { get; set; }
}
public class ModulesResponse : BaseResponse       
{
    public bool IsDeleted { get; set; }
    public int Index { get; set; }
    public bool ChildsInTabs { get; set; }
    /// <summary>
    /// Each new instance gets a fresh random Guid, so an unset Id is never Guid.Empty. Overwrite it
    /// when mapping an existing module, or the response will carry an identifier that matches
    /// nothing stored.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public Guid PayerTypeId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public bool Status { get; set; }
    public bool IsTab { get; set; }
    public bool IsClaimRelated { get; set; }
}
