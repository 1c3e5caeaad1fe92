/*
 * Manages claim configuration rule fields and their values for the current tenant, plus the
 * payer-type links attached to a value: an app module whose PayerTypeId equals the value's Id, the
 * users assigned to it through UserPayerTypes, and the role permissions on that module. Reads go
 * through FilterByTenant with _tenantProvider, while writes go to the shared _dbContext and call
 * SaveChangesAsync themselves, often several times per method, so earlier steps stay saved if a
 * later one fails. UpdateFieldValue renames a value and its app module, then passes the user list
 * to AssignPayerTypeToUsers. DeleteFieldValue removes dependents in a fixed order before removing
 * the value. Rule search runs raw SQL and pages the rows in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using static cyrelor.Shared.Enums.OrderByEnums;
using Microsoft.Extensions.Logging;
namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository
    {
        /// <summary>
        /// Returns every field of the given module that the current tenant can see; an unknown
        /// module yields an empty list, not null.
        /// </summary>
        public async Task<List<ClaimConfigurationRuleField>> GetFieldNamesList(Guid moduleId)
        {
            return await _dbContext.ClaimConfigurationRuleFields.FilterByTenant(_tenantProvider).Where(p => p.ModuleId == moduleId).ToListAsync();
        }
        /// <summary>
        /// Uses the same filter as GetFieldNamesList, so both return the same rows for the same
        /// module id.
        /// </summary>
        public async Task<List<ClaimConfigurationRuleField>> GetFieldNamesListByModuleId(Guid id)
        {
            return await _dbContext.ClaimConfigurationRuleFields.FilterByTenant(_tenantProvider).Where(x => x.ModuleId == id).ToListAsync();
        }
        /// <summary>
        /// Returns only values that match both the field id and the module id, so a field id paired
        /// with another module's id gives an empty list.
        /// </summary>
        public async Task<List<ClaimConfigurationRuleFieldValue>> GetFieldValues(Guid id, Guid moduleId) => await _dbContext.ClaimConfigurationRuleFieldValues.FilterByTenant(_tenantProvider).Where(p => p.FieldId == id && p.ModuleId == moduleId).ToListAsync();
        /// <summary>
        /// Gets the claim configuration rules.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>PageResponse</returns>
        public async Task<ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>> GetClaimConfigurationRules(Guid appModuleId, SearchPageRequest<ClaimsRulesSearchOptions> request = null, Guid? ruleId = null, Guid? userId = null, SegregationRulesOrderBy orderBy = SegregationRulesOrderBy.CreatedAt, bool orderByDesc = true)
        {
            // {0} takes the quoted module id, and {1} takes either a quoted user id or NULL. With
            // NULL, every rule of the module is returned; otherwise only global rules (UserId
            // null) and that user's rules are returned. The three CASE columns map 1 to true and 2
            // to false, and any other stored value to NULL. Each STUFF(... FOR XML PATH('')) joins
            // values with ', ' and strips the first character, so 'A' and 'B' become ' A, B' with
            // a leading space. The child value uses TOP 1, so at most one value appears there.
            const string template = @"Select * From 
                                               (Select ccr.Id,ccrf.FieldName as RuleParentFieldName, 
                                                (Select FieldName From ClaimConfigurationRuleFields 
                                                       Where Id=ccr.SetFieldId) as RuleChildFieldName,
                                                Case SetPayerGroups when 1 THEN CAST('true' As bit) when 2 THEN CAST('false' As bit) END As SetPayerGroups,
                                                Case SetDateType when 1 THEN CAST('true' As bit) when 2 THEN CAST('false' As bit) END As SetDateType,
                                                Case IsAutoAssigned when 1 THEN CAST('true' As bit) when 2 THEN CAST('false' As bit) END As IsAutoAssigned,ccr.CreatedAt,
                                                Stuff(
                                                (Select ', ' + e.FieldValue From ClaimConfigurationRuleFieldValues as  e Where Id in ( 
                                                Select ClaimConfigurationRuleFieldValueId From WorkLoadManagementRuleDetails As s where s.WorkloadRuleId=ccr.Id) For XML PATH('')
                                                ),1,1,'') as RuleParentFieldValue,
                                                Stuff((Select ', ' +e.FieldValue From ClaimConfigurationRuleFieldValues as e Where Id in(
                                                Select ClaimConfigurationRuleFieldValueId From WorkLoadManagementRuleDetails As s where s.WorkloadRuleId=ccr.Id
                                                ) For XML PATH('')),1,1,'') as RuleParentFieldValue,
                                                Stuff((Select ', '+e.FieldValue From ClaimConfigurationRuleFieldValues as e where Id in
                                                  (Select Top 1 ClaimConfigurationRuleFieldValueId from WorkLoadManagementDetails As w Where w.WorkloadRuleId=ccr.Id)
                                                for XML PATH('')),1,1,'') As RuleChildFieldValue,
																									    Case When UserId IS NOT NULL THEN (Select FirstName+' '+SurName From Users where Id=ccr.UserId)
																										Else 'Global' END as UserGroup,
                                                Case WHEN SetFieldId is not null THEN (Select Count(*) From WorkLoadManagementDetails Where WorkloadRuleId=ccr.Id) Else (Select Count(*) From WorkLoadManagementRuleDetails Where WorkloadRuleId=ccr.Id) END as RuleCount,ccr.formulae
                                                From ClaimConfigurationRules as ccr
                                                Inner Join ClaimConfigurationRuleFields as ccrf On ccrf.Id=ccr.SetConfigurationFieldId
                                                Where ccr.ModuleId={0} and ({1} IS NULL Or ccr.UserId IS NULL or ccr.UserId={1})) tblData";

            // The whole result set is loaded before paging, and the inner join drops rules whose
            // SetConfigurationFieldId has no matching field. RuleCount counts
            // WorkLoadManagementDetails rows when SetFieldId is set and
            // WorkLoadManagementRuleDetails rows otherwise. UserGroup shows the user's first name
            // and surname, or 'Global'.
            var totalItems = await _dbContext.Database.ExecuteAndLoadObjectsAsync<ClaimsRulesSearchOptions>(string.Format(template, string.Concat("'", appModuleId, "'"), userId.HasValue ? string.Concat("'", userId, "'") : "NULL"));
            // A null request falls back to page 1 with 10 rows per page.
            if (request == null)
            {
                request = new SearchPageRequest<ClaimsRulesSearchOptions>();
                request.CurrentPage = 1;
                request.PageSize = 10;
            }
            // For example, CurrentPage 3 with PageSize 10 skips 20 rows and takes rows 21 to 30; a
            // page past the end yields an empty Data list.
            var skip = (request.CurrentPage - 1) * request.PageSize;
            // TotalPages rounds up: 25 rows at PageSize 10 give 2.5, so 3 pages; zero rows give 0
            // pages.
            var response = new SearchPageResponse<ClaimsRulesSearchOptions>
            {
                Data = totalItems.Skip(skip).Take(request.PageSize).ToList(),
                TotalRecords = totalItems.Count,
                TotalPages = (int)Math.Ceiling((decimal)(totalItems.Count) / request.PageSize),
                CurrentPage = request.CurrentPage,
                PageSize = request.PageSize
            };
            // No failure result is built here; exceptions from the query propagate to the caller.
            return ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>
                .Success(response);
        }
        /// <summary>
        /// Gets the claim Configuration field detail.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="appModuleid">app module</param>
        /// <returns>List<ClaimConfigurationRuleField></returns>
        public async Task<List<ClaimConfigurationRuleField>> GetClaimConfigurationFieldDetail(string fieldName, Guid appModuleid)
        {
            // Because && binds tighter than ||, a field name that is blank after trimming matches
            // every field of the tenant in every module, not only appModuleid. Otherwise the name
            // is compared trimmed and case-insensitively within that module. Each field comes back
            // with its values loaded.
            return await _dbContext.ClaimConfigurationRuleFields.FilterByTenant(_tenantProvider).Include(configFieldValue => configFieldValue.ClaimConfigurationRuleFieldValues).Where(c => fieldName.Trim() == string.Empty || c.FieldName.ToLower().Trim() == fieldName.ToLower().Trim() && c.ModuleId == appModuleid).ToListAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Adds the field names.
        /// </summary>
        /// <param name="claimConfigurationRuleField">claim Configuration RuleField.</param>
        /// <returns>Task<int></returns>
        public async Task<int> AddFieldNames(ClaimConfigurationRuleField claimConfigurationRuleField)
        {
            // The result stays 0 when the name already exists; otherwise it is the count from
            // SaveChangesAsync.
            int isSaveChanges = 0;
            // The duplicate check trims and lowercases both names and is scoped to the same module
            // and tenant, so ' Payer ' and 'payer' collide within one module but not across
            // modules.
            if (!await _dbContext.ClaimConfigurationRuleFields.FilterByTenant(_tenantProvider).AnyAsync(p => p.FieldName.Trim().ToLower() == claimConfigurationRuleField.FieldName.Trim().ToLower()
             && claimConfigurationRuleField.ModuleId == p.ModuleId).ConfigureAwait(false))
            {
                await _dbContext.ClaimConfigurationRuleFields.AddAsync(claimConfigurationRuleField).ConfigureAwait(false);
                isSaveChanges = await _dbContext.SaveChangesAsync().ConfigureAwait(false);
            }
            return isSaveChanges;
        }
        /// <summary>
        /// Updates the field names.
        /// </summary>
        /// <param name="claimConfigurationRuleField">claim Configuration Rule Field.</param>
        /// <returns>Task<int></returns>
        public async Task<int> UpdateFieldNames(ClaimConfigurationRuleField claimConfigurationRuleField)
        {
            int isSaveChanges = 0;
            // The field is looked up by Id within the tenant; a missing id returns 0 with nothing
            // saved.
            var fieldName = _dbContext.ClaimConfigurationRuleFields.FilterByTenant(_tenantProvider).Where(p => p.Id == claimConfigurationRuleField.Id).FirstOrDefault();

            if (fieldName != null)
            {
                // Only the name and UpdatedAt are copied from the argument, and no duplicate-name
                // check runs here, unlike in AddFieldNames.
                fieldName.FieldName = claimConfigurationRuleField.FieldName;
                fieldName.UpdatedAt = claimConfigurationRuleField.UpdatedAt;
                isSaveChanges = await _dbContext.SaveChangesAsync().ConfigureAwait(false);
            }
            return isSaveChanges;
        }

        /// <summary>
        /// Replaces the users and role permissions attached to a payer type, where payerTypeId is a
        /// field value Id linked to an app module through its PayerTypeId. Returns true on success
        /// and false on a null list, an empty id or any exception; saves made before an exception
        /// stay in place.
        /// </summary>
        private async Task<bool> AssignPayerTypeToUsers(Guid payerTypeId, List<Guid> userIdList)
        {
            bool bResult = false;
            if (userIdList == null ||  payerTypeId == Guid.Empty)
            {
                return bResult;
            }

            try
            {
                // A non-empty list triggers a full replace, while an empty list only clears the
                // existing assignments in the else branch.
                if (userIdList.Count > 0)
                {

                    var assignedPayerTypes = await _dbContext.UserPayerTypes.Where(p => p.PayerTypeId == payerTypeId).ToListAsync();
                    
                    _dbContext.UserPayerTypes.RemoveRange(assignedPayerTypes);

                    // The app module is the one whose PayerTypeId equals this payer type; when
                    // none exists, no permissions are removed.
                    var appmodules = _dbContext.AppModules.FirstOrDefault(a => a.PayerTypeId == payerTypeId);

                    if(appmodules != null)
                    {
                        var appNodulePermissions = await _dbContext.Permissions.Where(p => p.AppModuleId == appmodules.Id).ToListAsync();
                        _dbContext.Permissions.RemoveRange(appNodulePermissions);
                    }
                                        
                    // The removals are committed before the new rows are added, so the new set
                    // replaces the old one rather than merging with it.
                    await _dbContext.SaveChangesAsync();

                    List<UserPayerType> usePayerList = new List<UserPayerType>();
                    // Adds one row per entry of the list, each stamped with the current UTC time.
                    foreach (Guid userId in userIdList)
                    {
                        usePayerList.Add(new UserPayerType { CreatedAt = DateTime.UtcNow, PayerTypeId = payerTypeId, UserId = userId, IsDeleted = false });
                    }
                    await _dbContext.UserPayerTypes.AddRangeAsync(usePayerList);
                    await _dbContext.SaveChangesAsync();

                   // One view-only permission is added per distinct role of the listed users, so
                   // several users sharing a role add a single row; users without a role add none.
                   var assignedUserList = _dbContext.Users.Where(p => userIdList.Contains(p.Id) && p.RoleId != null).Select(p=>p.RoleId).Distinct().ToList();
                    List<Permission> permissions = new List<Permission>();
                    foreach (var item in assignedUserList)
                    {
                        permissions.Add(new Permission { 
                            IsView = true, IsCreate=false, IsUpdate = false, IsDelete=false, IsImport=false,
                            VisibilityLevel = PermissionVisibilityLevel.Same,
                            RoleId  = item.Value,
                            AppModuleId = appmodules.Id,
                            TenantId = Guid.TryParse( _tenantProvider.GetCurrentTenantId().ToString(), out var tenantId) ? tenantId : Guid.Empty
                        } );
                    }

                    // The save is skipped when no listed user has a role, so no empty save is
                    // issued.
                    if (permissions.Count > 0)
                    {
                        _dbContext.Permissions.AddRange(permissions);
                        await _dbContext.SaveChangesAsync(); 
                    }
                   
                }
                else // remove all payertype assignment
                {  
                    // This branch removes only user assignments and leaves the permissions on the
                    // linked app module as they are.
                    var assignedPayerTypes = await _dbContext.UserPayerTypes.Where(p => p.PayerTypeId == payerTypeId).ToListAsync();
                    _dbContext.UserPayerTypes.RemoveRange(assignedPayerTypes);
                    await _dbContext.SaveChangesAsync();
                }
                bResult = true;
            }
            catch (Exception ex)
            {
                // The exception is not logged, so the caller only sees false.
                bResult = false;
            }

            return bResult;
        }
        /// <summary>
        /// Updates the field value.
        /// </summary>
        /// <param name="id">id.</param>
        /// <param name="fieldId">field Id.</param>
        /// <param name="fieldValue">field value.</param>
        /// <param name="userIdList">User id list.</param>
        /// <returns>Task<int></returns>
        public async Task<int> UpdateFieldValue(Guid id, Guid? fieldId, string fieldValue, List<Guid> userIdList)
        {
            int isSaveChanges = 0;
            
            // A value id not found for the tenant returns 0 and touches nothing else.
            var configurationRuleFieldValue = _dbContext.ClaimConfigurationRuleFieldValues.FilterByTenant(_tenantProvider).Where(p => p.Id == id).FirstOrDefault();
            if (configurationRuleFieldValue != null)
            {
                configurationRuleFieldValue.FieldValue = fieldValue;
                // UpdatedAt is set from the server clock, not supplied by the caller.
                configurationRuleFieldValue.UpdatedAt = DateTime.UtcNow;
                // An app module tied to this value keeps its Title in step with the value text;
                // values without a module skip this step.
                var existingAppModule = _dbContext.AppModules.Where(x => x.PayerTypeId == configurationRuleFieldValue.Id).FirstOrDefault();
                if (existingAppModule != null)
                {
                    existingAppModule.Title = fieldValue;
                    _dbContext.AppModules.Update(existingAppModule);
                }
                // The returned count covers only this save. The payer-type reassignment runs after
                // it, and a failed reassignment returns 0. A null user list leaves assignments
                // unchanged.
                isSaveChanges = await _dbContext.SaveChangesAsync().ConfigureAwait(false);

                //Add user payer types as well
                if (userIdList != null && !await AssignPayerTypeToUsers(configurationRuleFieldValue.Id, userIdList)) isSaveChanges = 0;
            }
            return isSaveChanges;
        }
        /// <summary>
        /// Deletes the field names.
        /// </summary>
        /// <param name="claimConfigurationRuleFieldID">claim Configuration RuleField ID.</param>
        /// <returns>Task<int></returns>
        public async Task<int> DeleteFieldNames(Guid claimConfigurationRuleFieldID)
        {
            var result = 0;
            try
            {
                // The values are loaded and tracked with the field, so EF Core applies the model's
                // delete behaviour to them in the same SaveChangesAsync call.
                var claimconfigfields = await _dbContext.ClaimConfigurationRuleFields
               .Include(c => c.ClaimConfigurationRuleFieldValues)
               .Where(clm => clm.Id == claimConfigurationRuleFieldID)
               .FilterByTenant(_tenantProvider).FirstOrDefaultAsync().ConfigureAwait(false);

                if (claimconfigfields != null)
                {
                    _dbContext.ClaimConfigurationRuleFields.Remove(claimconfigfields);
                    result = await _dbContext.SaveChangesAsync();
                }
            }
            catch(Exception ex)
            {
                // Failures are logged at information level, preferring the inner exception's
                // message, and 0 is returned instead of rethrowing.
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Deletes the field value.
        /// </summary>
        /// <param name="claimConfigurationRuleFieldValueId">claim Configuration Rule Field ValueId.</param>
        /// <returns>Task<int></returns>
        public async Task<int> DeleteFieldValue(Guid claimConfigurationRuleFieldValueId)
        {
            var result = 0;
            try
            {
                // An unknown id returns 0 without deleting anything.
                var claimConfigFieldValue = await _dbContext.ClaimConfigurationRuleFieldValues.Where(clm => clm.Id == claimConfigurationRuleFieldValueId).FilterByTenant(_tenantProvider).FirstOrDefaultAsync().ConfigureAwait(false);
                if (claimConfigFieldValue != null)
                {
                    // Dependents are removed in order: the linked app module and its permissions,
                    // then rule details, then user assignments, and only then the value itself;
                    // each step saves separately.
                    var fieldConfigId = await _dbContext.AppModules.FirstOrDefaultAsync(p => p.PayerTypeId == claimConfigurationRuleFieldValueId);
                    var appModule = fieldConfigId;
                    if(appModule != null)
                    {
                        var appmodulePermissions = await _dbContext.Permissions.Where(p => p.AppModuleId == appModule.Id).ToListAsync();

                        _dbContext.Permissions.RemoveRange(appmodulePermissions);
                        _dbContext.AppModules.Remove(appModule);
                        await _dbContext.SaveChangesAsync();
                    }

                    //After Deleting PayertypeValue We need to delete rules associated with it
                    var ruleDetails = await _dbContext.WorkLoadManagementRuleDetails.Where(rule => rule.ClaimConfigurationRuleFieldValueId == claimConfigurationRuleFieldValueId).ToListAsync();
                    if (ruleDetails.Count > 0)
                    {
                        _dbContext.WorkLoadManagementRuleDetails.RemoveRange(ruleDetails);
                        await _dbContext.SaveChangesAsync();
                    }

                    var userPayerTypes = await _dbContext.UserPayerTypes.Where(p => p.PayerTypeId == claimConfigurationRuleFieldValueId).ToListAsync();

                    if (userPayerTypes != null && userPayerTypes.Count > 0)
                    {
                        _dbContext.UserPayerTypes.RemoveRange(userPayerTypes);
                        result = await _dbContext.SaveChangesAsync();
                    }

                    // The returned count comes from this last save only, so the counts of earlier
                    // deletions are not included.
                    _dbContext.ClaimConfigurationRuleFieldValues.Remove(claimConfigFieldValue);
                    result = await _dbContext.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                // As in DeleteFieldNames, errors are logged and not rethrown, and deletions saved
                // before the failure remain in place.
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
            }
            return result;
        }
    }
}
