/*
 * Lists the claim configuration rules a user may see in one app module, as a page built by
 * ApplyAsync. The permission repository first returns the user's visibility level for the
 * SegClaimsRules permission and the View pattern. A switch then picks one filter for that level:
 * rules tied to the user's own files, rules tied to branches of related users, rules on files
 * created by or assigned to users in the same organization, or every rule that has a file. Each
 * arm passes its filtered query and the search request to ApplyAsync, and the resulting page is
 * turned into a response wrapped in a successful ApiResult.
 */
using System.Linq.Expressions;
using System.Net.Mail;
using Ardalis.GuardClauses;
using MailKit.Security;
using MediatR;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain;
using cyrelor.Domain.Constants;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.ClinicAggregate;
using cyrelor.Domain.Entities.ContactUsAggregate;
using cyrelor.Domain.Entities.FileManagerAggregate;
using cyrelor.Domain.Entities.IdentityData;
using cyrelor.Domain.Entities.LocalizationAggregate;
using cyrelor.Domain.Entities.NotificationAggregate;
using cyrelor.Domain.Entities.RolePermissions;
using cyrelor.Domain.Entities.SubscriptionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UtilityData;
using cyrelor.Domain.Exceptions;
using cyrelor.Domain.result;
using cyrelor.Domain.Services;
using cyrelor.Domain.Services.Identity;
using cyrelor.Domain.Services.SubscriptionService;
using cyrelor.Domain.Specifications;
using cyrelor.Infrastructure.Data.Configurations;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Domain.Repositories;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;


namespace cyrelor.Infrastructure.Data.Repositories;

public partial class ClaimRepository : IClaimRepository, IAsyncRepository<Claim>, IRepository, IDisposable
{
    /// <summary>
    /// appModuleId and userId only drive the permission lookup and the per-level filters, while
    /// paging and search options come from request.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>> GetClaimRules(
    SearchPageRequest<ClaimsRulesSearchOptions> request
    , Guid? userId, Guid appModuleId,
     SegregationRulesOrderBy orderBy = SegregationRulesOrderBy.FullName,
     bool orderByDesc = true
    , CancellationToken cancellationToken = default)
    {
        // First, determine visibility level and fetch data

            var permissionLevel = await permissionRepository.GetPermissionVisibilityLevel(PermissionIdentifiers.SegClaimsRules,PatternIdentifiers.View, appModuleId, userId);

            // Every switch arm assigns this page, and the default arm covers any unmatched level,
            // so it is always set before the response is built.
            SearchPage<ClaimConfigurationRule, ClaimsRulesSearchOptions>? claimsRules;

            // Only the self arm sets this to include File, so the other levels pass null to
            // ApplyAsync.
            Func<IQueryable<ClaimConfigurationRule>, IQueryable<ClaimConfigurationRule>>? includeExpr = null;

            // The when guards send a null userId to the default arm for every level. For example,
            // a branch-level caller with no userId sees every rule that has a file.
            switch (permissionLevel)
            {
                case PermissionVisibilityLevel.self when userId is not null:
                    includeExpr = (c) => c.Include(x => x.File);
                    // Ids of rules whose file this user created; AllFiles rules below are matched
                    // on their CreatorId being this user.
                    var createdByEmployeeRuleIds = await context.ClaimConfigurationRules
                        .AsNoTracking()
                        .Where(r => r.File != null && r.File.CreatedById == userId)
                        .Select(r => r.Id)
                        .ToListAsync(cancellationToken);

                    // Each alternative requires a non-null File, so rules without a file never
                    // appear. AllFiles rules match on the rule's own CreatorId, not on the file's
                    // creator.
                    var rulesForEmployeeList = await context.ClaimConfigurationRules
                        .AsNoTracking()
                        .Where(r => r.File != null && r.File.CreatedById == userId
                        || r.File != null && r.File.AssignedToUserId == userId
                        || r.File != null && r.AllFiles == true && r.CreatorId == userId)
                        .ApplyAsync(request, includeExpr, x => x.ClaimConfigurationRuleDto, cancellationToken);
                    claimsRules = rulesForEmployeeList;
                    break;

                case PermissionVisibilityLevel.branch when userId is not null:
                    // The requester's own record is needed for its ParentId, which picks the
                    // sibling users whose branches count.
                    var admin = await repositoryFactory.Repository<ApplicationUser>().Query(x =>
                    x.Id == userId, tracking: false)
                        .FirstOrDefaultAsync();
                    // Guard.Against.Null throws if no user has this id, so the query below never
                    // dereferences a missing admin.
                    Guard.Against.Null(admin);

                    // These are the branches of users whose parent is the requester.
                    var branchesAdmin = await repositoryFactory.Repository<ApplicationUser>().Query(x => x.ParentId == userId,
                        x => x.Branch).Select(x => x.Branch).ToListAsync();
                    // When admin.ParentId is null this matches only the user itself.
                    var branchesEmployee = await repositoryFactory.Repository<ApplicationUser>().Query(x => x.ParentId == admin.ParentId && (admin.ParentId != null || x.Id == admin.Id),
                        x => x.Branch).Select(x => x.Branch).ToListAsync();
                    // The list may now hold the same branch twice. Contains in the filter below is
                    // unaffected by duplicates.
                    branchesEmployee.AddRange(branchesAdmin);

                    // File rules match on the file's BranchId, and AllFiles rules match on the
                    // rule's own BranchId.
                    var rulesForBranchList = await context.ClaimConfigurationRules
                        .AsNoTracking()
                        .Where(r => r.File != null && r.File.BranchId != null && branchesEmployee.Select(c=>c!.Id).Contains(r.File.BranchId.Value)
                        || r.File != null && r.AllFiles == true && branchesEmployee.Select(c=>c!.Id).Contains(r.BranchId.Value) )
                        .ApplyAsync(request, includeExpr, x => x.ClaimConfigurationRuleDto, cancellationToken);
                    claimsRules = rulesForBranchList;
                    break;

                case PermissionVisibilityLevel.organization when userId is not null:
                    // The requester's record supplies both its own id and its ParentId for the
                    // organization lookup.
                    var employee = await repositoryFactory.Repository<ApplicationUser>().Query(x =>
                        x.Id == userId, tracking: false)
                        .FirstOrDefaultAsync();
                    // Throws when the requester's id matches no user.
                    Guard.Against.Null(employee);

                    // Only users whose UserType is one of these four display values can anchor an
                    // organization.
                    var orgEntityTypes = new[] {
                        ApplicationUserType_Employee.DisplayValue,
                        ApplicationUserType_PropertyOwner.DisplayValue,
                        ApplicationUserType_Tenant.DisplayValue,
                        ApplicationUserType_AssociationWorker.DisplayValue
                    };

                    // Despite the name, this holds the requester and the requester's parent when
                    // their type is one of the four organization types, not only admins.
                    var admins = await repositoryFactory.Repository<ApplicationUser>().Query(x =>
                        (x.Id == employee.Id || x.Id == employee.ParentId) &&
                        !string.IsNullOrEmpty(x.UserType) && orgEntityTypes.Contains(x.UserType), tracking: false)
                        .Select(x => x.Id)
                        .ToArrayAsync(cancellationToken);

                    // The set holds users whose parent is an anchor, plus the anchors themselves.
                    // Example: if employee E has parent P and both carry a listed type, the set
                    // holds E, P and every child of E or P.
                    var employeesInTheSameOrg = await repositoryFactory.Repository<ApplicationUser>().Query(x =>
                        x.ParentId != null && admins.Contains(x.ParentId.Value) ||
                        (!string.IsNullOrEmpty(x.UserType) && orgEntityTypes.Contains(x.UserType) && admins.Contains(x.Id)),
                        tracking: false)
                        .Select(x => x.Id)
                        .ToListAsync(cancellationToken);

                    // A rule is included when its file was created by, or is assigned to, anyone
                    // in that set. A null AssignedToUserId is checked first, so Value is only read
                    // when present.
                    var rulesForOrganisationList = await context.ClaimConfigurationRules
                        .AsNoTracking()
                        .Where(r => (r.File != null && employeesInTheSameOrg.Contains(r.File.CreatedById))
                                    || r.File != null &&
                                    r.File.AssignedToUserId != null &&
                                    employeesInTheSameOrg.Contains(r.File.AssignedToUserId.Value))
                        .ApplyAsync(request, includeExpr, x => x.ClaimConfigurationRuleDto, cancellationToken);
                    claimsRules = rulesForOrganisationList;
                    break;

                default:
                    // This arm covers levels with no filter of their own. The only condition is
                    // that the rule has a file.
                    var rulesForAllList = await context.ClaimConfigurationRules
                       .AsNoTracking()
                       .Where(r => r.File != null)
                       .ApplyAsync(request, includeExpr, x => x.ClaimConfigurationRuleDto, cancellationToken);
                    claimsRules = rulesForAllList;
                    break;
            }

            var orderedClaimsRuleList = request.Select switch
            {
                ClaimsRulesSearchOptions.All => await claimsRules.Results.OrderByOrDescending(orderBy, orderByDesc).ToListAsync(cancellationToken),
                _ => await claimsRules.Results.OrderByOrDescending(orderBy, orderByDesc).Take(request.RowsPerPage).ToListAsync(cancellationToken)
            };

            // The response is built from the page that ApplyAsync returned. It is always reported
            // as success, because missing users throw earlier instead of producing a failed
            // result.
            var response = ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>.Success(claimsRules.ToResponse());
           
        return response;
    }
    
}
