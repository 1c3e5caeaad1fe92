/*
 * Adds a claim-rule field value to a module after a case-insensitive duplicate check, and for
 * payer-type values also builds the menu entry and access rights around it. On the payer-type path
 * it first makes sure a "Payer Type" field exists. After the value is saved, it adds a child menu
 * module, full-right permissions for the admin role and for the roles of the selected users, and
 * one link per selected user. Each step calls SaveChangesAsync on its own, so later steps can use
 * keys made by earlier ones, and nothing saved before a failure is undone.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Enums;

using cyrelor.Shared.Enums.RolePermission;

namespace cyrelor.Infrastructure.Data.Repositories;

public partial class ClaimRepository : IClaimRepository

{
    /// <summary>
    /// Saves the value unless its text already exists in the value's module, and returns the number
    /// of rows saved or -1 for a duplicate. For payer types it also creates a menu module, grants
    /// permissions to it, and links it to users, and returns 0 when one of these steps fails.
    /// </summary>
    public async Task<int> AddFieldValue(ClaimConfigurationRuleFieldValue claimConfigurationRuleFieldValue, Guid moduleId, bool isAddingPayerTypeValue = false, Guid? roleId = null, List<Guid> userIdList = null)
    {
        var field = _context.ClaimConfigurationRuleFields.FilterByTenant(_currentTenantService).FirstOrDefault(p => claimConfigurationRuleFieldValue.FieldId == p.Id && moduleId == p.ModuleId);

        // The field is matched by its trimmed, lower-cased name, so " payer TYPE " also matches.
        // When no such field exists, one is created and saved first, so that its generated Id can
        // be copied into the value's FieldId.
        if (isAddingPayerTypeValue)
        {
            var payerTypeField = _context.ClaimConfigurationRuleFields.FilterByTenant(_currentTenantService).FirstOrDefault(p => p.FieldName.Trim().ToLower() == "payer type" && moduleId == p.ModuleId);

            if (payerTypeField == null)
            {

                var payerTypeNewField = new ClaimConfigurationRuleField()
                {
                    FieldName = "Payer Type",
                    CreatedAt = DateTime.UtcNow,
                    IsDeleted = false,
                    ModuleId = moduleId
                };

                await _context.ClaimConfigurationRuleFields.AddAsync(payerTypeNewField);
                await _context.SaveChangesAsync();
                claimConfigurationRuleFieldValue.FieldId = payerTypeNewField.Id;
            }
            else
            {
                claimConfigurationRuleFieldValue.FieldId = payerTypeField.Id;
            }
        }

        // The match ignores case and looks in the module stored on the value itself, not in the
        // moduleId argument; "Medicaid" and "medicaid" count as duplicates. Only the number of
        // matches is used.
        var isExist = await _context.ClaimConfigurationRuleFieldValues
                .Where(val =>
                val.FieldValue.ToLower() == claimConfigurationRuleFieldValue.FieldValue.ToLower()
                && val.ModuleId == claimConfigurationRuleFieldValue.ModuleId)
                .ToListAsync();


        var result = 0;
        if (isExist.Count == 0)
        {
            await _context.ClaimConfigurationRuleFieldValues.AddAsync(claimConfigurationRuleFieldValue);
            result = await _context.SaveChangesAsync();

            // Runs only when the insert wrote rows, because the module and the user links below
            // refer to the saved value's Id.
            if (result > 0 && isAddingPayerTypeValue)
            {
                // Any failure while adding the module, permissions or user links is logged and
                // returns 0. The field value stays saved.
                try
                {
                    // The new module is placed after its siblings: with three modules already
                    // under moduleId, its Index becomes 4.
                    var count = _context.AppModules.FilterByTenant(_currentTenantService).Where(m => m.ParentId == moduleId).Count();

                    // The new module goes under the "Workflows" child of moduleId that has index
                    // 2; when no such module is found, ParentId stays null.
                    var parentId = await _context.AppModules.FirstOrDefaultAsync(p => p.ParentId == moduleId && p.Title == "Workflows" && p.Index == 2);
                    var module = new AppModule()
                    {
                        Title = claimConfigurationRuleFieldValue.FieldValue,
                        ParentId = parentId?.Id,
                        IsMainModule = false,
                        GroupName = string.Empty,
                        PrimaryColor = "",
                        SecondaryColor = "",
                        PrimaryLight = "",
                        Index = count + 1,
                        PayerTypeId = claimConfigurationRuleFieldValue.Id
                    };


                    await _context.AppModules.AddAsync(module);
                    await _context.SaveChangesAsync();


                    // The loop below keeps only the module just added, so the admin role gets
                    // exactly one permission row, on the new payer-type module.
                    var list = _context.AppModules.Where(a => a.TenantId == _currentTenantService.GetCurrentTenantId()).ToList();


                    // When the tenant has no role named Admin, the admin permission is stored with
                    // Guid.Empty as its RoleId. TenantId on every row also falls back to
                    // Guid.Empty when the current tenant id's text does not parse as a Guid.
                    var adminRoleId = _context.Roles.FilterByTenant(_currentTenantService).Where(r => r.Name == "Admin")?.Select(r => r.Id).FirstOrDefault();

                    List<Permission> permissionList = new List<Permission>();
                    // Gives the admin role full rights on the new payer-type module.
                    foreach (var id in list.Where(id => id.Id == module.Id))
                    {
                        //if user add a new payer type then assign root , parents and payers type permission to admin
                        permissionList.Add(new Permission()
                        {
                            IsView = true,
                            IsCreate = true,
                            IsUpdate = true,
                            IsDelete = true,
                            IsImport = true,
                            VisibilityLevel = PermissionVisibilityLevel.Global,
                            RoleId = adminRoleId ?? Guid.Empty,
                            AppModuleId = id.Id,
                            TenantId = Guid.TryParse(_currentTenantService.GetCurrentTenantId().ToString(), out Guid TenantId) ? TenantId : Guid.Empty
                        });

                    }

                    //get the roles of the selected users
                    var adminUserIds = _context.Users.Where(p => userIdList.Contains(p.Id) && p.RoleId != null).Select(p => p.RoleId).Distinct().ToList();

                    //for those roles only the new payer type will be assigned
                    if (adminUserIds.Any())
                    {

                        // Each distinct role among the selected users gets one full-right Global
                        // row on the new module. If the admin role is also one of these roles, it
                        // ends up with a second row.
                        foreach (var id in adminUserIds)
                        {
                            permissionList.Add(new Permission()
                            {
                                IsView = true,
                                IsCreate = true,
                                IsUpdate = true,
                                IsDelete = true,
                                IsImport = true,
                                VisibilityLevel = PermissionVisibilityLevel.Global,
                                RoleId = id.Value,
                                AppModuleId = module.Id,
                                TenantId = Guid.TryParse(_currentTenantService.GetCurrentTenantId().ToString(), out Guid TenantId) ? TenantId : Guid.Empty
                            });

                        }
                    }
                    // All the permission rows, admin and user roles alike, are written in a single
                    // save.
                    _context.Permissions.AddRange(permissionList);
                    await _context.SaveChangesAsync();


                    //assign payer type to the selected users
                    if (userIdList.Count > 0)
                    {
                        List<UserPayerType> userPayerTypeList = new List<UserPayerType>();
                        // Makes one link per entry in userIdList, so a repeated id gives repeated
                        // links. With a null list an exception is thrown before this point, it is
                        // caught below, and the method returns 0.
                        foreach (var id in userIdList)
                        {
                            userPayerTypeList.Add(new UserPayerType()
                            {
                                CreatedAt = DateTime.UtcNow,
                                PayerTypeId = claimConfigurationRuleFieldValue.Id,
                                UserId = id,
                                IsDeleted = false
                            });
                        }

                        await _context.UserPayerTypes.AddRangeAsync(userPayerTypeList);
                        await _context.SaveChangesAsync();

                    }
                }
                catch (Exception ex)
                {
                    // Logs the inner exception's message when there is one, otherwise the outer
                    // message. The module and any permissions saved before the failure stay in the
                    // database.
                    _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
                    result = 0;
                }
            }

            // On success this is the row count from the value insert alone; the module, permission
            // and link rows are not counted.
            return result;
        }
        else
            return -1;
    }
}
