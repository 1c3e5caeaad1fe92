/*
 * Holds one role's permission on a module item (view, create, update, delete and import flags plus
 * a visibility level) and validates it. ValidateAsync passes the object to LazyValidator with
 * PermissionVMRequestValidator and stores the result in ValidationResult. The validator requires
 * the main module, sub module, sub module item and role ids to be non-empty Guids and leaves every
 * flag unchecked.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Messages;
using System;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Permission;

public class PermissionVM : BaseRequestWithValidation
{
    public Guid Id { get; set; } = Guid.Empty;
    public Guid MainModuleId { get; set; }
    public Guid SubModuleId { get; set; }
    public Guid SubModuleItemId { get; set; }
    public Guid RoleId { get; set; }
    /// <summary>
    /// New instances default to viewable and Visible, while the other flags start false.
    /// </summary>
    public bool IsView { get; set; } = true;
    public PermissionVisibilityLevel VisibilityLevel { get; set; } = PermissionVisibilityLevel.Visible;
    public bool IsCreate { get; set; }
    public bool IsUpdate { get; set; }
    public bool IsDelete { get; set; }
    public bool IsImport { get; set; }
    public bool IsTab { get; set; }
    public bool IsClaimRelated { get; set; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<PermissionVMRequestValidator>(this);
    }
}

public class PermissionVMRequestValidator : AbstractValidator<PermissionVM>
{
    public PermissionVMRequestValidator()
    {
        RuleFor(req => req.MainModuleId)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("main module id");

        RuleFor(req => req.SubModuleId)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("sub module id");

        RuleFor(req => req.SubModuleItemId)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("sub module item id");

        RuleFor(req => req.RoleId)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("role id");
    }
}
