/*
 * Integration tests of what a tenant admin does with users and teams, and of
 * CustomAuthorizeAttribute. Each test registers its own tenant through SignIn and works in a scope
 * carrying that admin's claims. The user test follows one pair of users from creation through
 * update, paged search, verification, password setting, status change, leave and deletion,
 * checking the service results, the stored rows and the mail files along the way. The team test
 * creates, searches, updates and deletes a team. The attribute test runs OnAuthorization on a
 * hand-built filter context and then renames the role in the database to check exact name
 * matching.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using cyrelor.Application.AuthorizationAttribute;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.AuthRequests.AccountVerification;
using cyrelor.Application.Requests.AuthRequests.ResetPasswordValidator;
using cyrelor.Application.Requests.Team;
using cyrelor.Application.Requests.User;
using cyrelor.Application.Responses.Team;
using cyrelor.Application.Responses.User;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.User;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Tests;

/// <summary>Users a tenant admin adds, teams, and the role attribute.</summary>
[Collection("program")]
public class UserTests(ProgramFixture program)
{
    /// <summary>
    /// Services are resolved from the given scope, so they see the claims set on that scope's
    /// HttpContext.
    /// </summary>
    private static T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// The designation, country code and phone number are fixed, team and payer-type lists are
    /// empty, and only the name, e-mail, role and modules vary.
    /// </summary>
    private static CreateUserRequest NewUser(string name, string email, Guid roleId, params Guid[] moduleIds) => new()
    {
        UserName = name, Email = email, RoleID = roleId, Designation = "Biller", CountryCode = "+1", PhoneNumber = "555 0101",
        AssignedModuleIds = moduleIds, TeamsIds = [], AssignedPayerTypeIds = []
    };

    [Fact]
    public async Task An_admin_adds_users_who_are_mailed_listed_found_updated_verified_deactivated_and_deleted()
    {
        var (claims, email) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var users = Get<IUserService>(scope);
        var context = Get<DatabaseContext>(scope);
        var tenantId = Get<ITenantProvider>(scope).GetCurrentTenantId();
        var roleId = (await context.Roles.SingleAsync(r => r.TenantId == tenantId && r.Name == "User")).Id;
        // The test needs at least two main modules so a user can be moved from the first to the
        // second.
        var modules = await context.AppModules.Where(m => m.TenantId == tenantId && m.IsMainModule).OrderBy(m => m.Index).Take(2).ToListAsync();
        // Both e-mails contain this eight-character id, so a search on it matches exactly these
        // two users.
        var id = Guid.NewGuid().ToString("N")[..8];
        string jane = $"jane-{id}@cyrelor.test", john = $"john-{id}@cyrelor.test";

        var created = await users.CreateUser(NewUser("Jane Roe", jane, roleId, modules[0].Id));
        Assert.True(created.IsSuccess, created.Message);
        // The user name is derived from the display name, lowercased with spaces removed ("Jane
        // Roe" gives "janeroe"), and no password is set yet.
        Assert.Equal(("janeroe", "User", modules[0].Title, false), (created.Value.UserName, created.Value.Role, created.Value.AssignedModules.Single().Name, created.Value.IsPasswordSet));
        Assert.NotNull(await SignIn.Mail(jane, "User Added Successfully!"));
        // The admin gets a mail as well, and it names the new user.
        Assert.Contains("Jane Roe", (await SignIn.Mail(email, "User Added Successfully!")).HtmlBody);
        // This verification token is kept and used later to verify the account and set its
        // password.
        var token = SignIn.Token(await SignIn.Mail(jane, "Account Verification"));
        // A second user with an e-mail already in use gives Conflict.
        Assert.Equal(ResultStatus.Conflict, (await users.CreateUser(NewUser("Jane Again", jane, roleId, modules[0].Id))).Status);
        var johnId = (await users.CreateUser(NewUser("John Roe", john, roleId, modules[0].Id))).Value.Id;

        var updated = await users.UpdateUser(new UpdateUserRequest { Id = created.Value.Id, UserName = "Jane Doe", Email = jane, RoleID = roleId, Designation = "Coder", CountryCode = "+44", PhoneNumber = "555 0102", AssignedModuleIds = [modules[1].Id] });
        Assert.True(updated.IsSuccess, updated.Message);
        Assert.Equal(("janedoe", "Coder", modules[1].Title), (updated.Value.UserName, updated.Value.Designation, updated.Value.AssignedModules.Single().Name));
        // The same update without designation, country code and modules is refused.
        Assert.Equal(ResultStatus.BadRequest, (await users.UpdateUser(new UpdateUserRequest { Id = created.Value.Id, UserName = "Jane Doe", Email = jane, RoleID = roleId, PhoneNumber = "555 0102" })).Status);

        // The list hides the admin; searched by e-mail, one a page, sorted by role.
        var page = await users.GetAllUsers(new SearchPageRequest<UserSearchOptions> { FilterBy = UserSearchOptions.ByEmail, SearchTerm = id, PageSize = 1, CurrentPage = 2 }, OrderByEnums.GetAllUsersOrderBy.Role, false);
        Assert.True(page.IsSuccess, page.Message);
        Assert.Equal((2, 2, 2), (page.Value.TotalCount, page.Value.TotalPages, page.Value.CurrentPage));
        Assert.Single((List<UserResponse>)page.Value.Data);
        // Default paging and no ordering; the matching user names are joined with commas for
        // comparison.
        async Task<string> Found(UserSearchOptions by, string term) => string.Join(",", ((List<UserResponse>)(await users.GetAllUsers(new() { FilterBy = by, SearchTerm = term }, OrderByEnums.GetAllUsersOrderBy.None, false)).Value.Data).Select(u => u.UserName));
        // The user-name search ignores case ("JANED" finds janedoe), and the display-name search
        // matches "john r" in "John Roe".
        Assert.Equal(("janedoe", "johnroe"), (await Found(UserSearchOptions.ByUserName, "JANED"), await Found(UserSearchOptions.ByDisplayName, "john r")));
        // The dropdown list counts three users: the admin as well as the two new ones.
        Assert.Equal(3, (await users.GetAllUsersForDDL()).Value.Count);
        Assert.Equal("User", (await users.GetUserByRoleId(roleId)).Value.Role);

        Assert.True((await users.ResendAccountVerificationEmailAsync(new ResendVerificationEmailRequest { Email = jane })).IsSuccess);
        // The resend produced a second verification mail, so two are now stored for this address.
        Assert.Equal(2, SignIn.Mails(jane, "Account Verification").Count());
        // Not active before a password is set.
        Assert.Equal(ResultStatus.BadRequest, (await users.UpdateUserStatus(true, created.Value.Id)).Status);
        // Verifying and setting a password are done without claims, as a user would do from the
        // mailed link.
        await using (var anonymous = program.Scope())
        {
            var auth = Get<IAuthenticationService>(anonymous);
            Assert.True((await auth.VerifyAccountAsync(new AccountVerificationRequest { Token = token })).IsSuccess);
            Assert.True((await auth.SetPasswordAsync(new SetPasswordRequest { Token = token, NewPassword = "Jane@1234", ConfirmPassword = "Jane@1234" })).IsSuccess);
        }
        await using (var next = program.Scope(claims))
            Assert.True((await Get<IUserService>(next).UpdateUserStatus(false, created.Value.Id)).IsSuccess);
        // AsNoTracking makes EF read the stored row instead of returning an entity this scope's
        // context may already track with older values.
        Assert.Equal(UserStatus.InActive, (await context.Users.AsNoTracking().SingleAsync(u => u.Id == created.Value.Id)).Status);
        Assert.True((await users.GetUserById(created.Value.Id)).Value.IsPasswordSet);

        // The leave runs from 2 to 5 March and both ends count, so it is four days.
        Assert.True((await users.UpdateUserLeaves(new CreateUserLeaveRequest { UserId = johnId, StartDate = new DateTime(2026, 3, 2), EndDate = new DateTime(2026, 3, 5), Reason = "Away" })).IsSuccess);
        Assert.Equal(4, (await context.UserLeaves.SingleAsync(l => l.UserId == johnId)).NumberOfDays);

        Assert.True((await users.DeleteUser(johnId)).IsSuccess);
        // A deleted user can no longer be fetched by id.
        Assert.Equal(ResultStatus.NotFound, (await users.GetUserById(johnId)).Status);
        var byRole = (await users.GetUserByRoleId(roleId)).Value;
        // Only Jane is left in the role, carrying the country code and phone number from her
        // update and her password flag.
        Assert.Equal(("+44", "555 0102", true), (byRole.CountryCode, byRole.PhoneNumber, byRole.IsPasswordSet));
    }

    [Fact]
    public async Task Teams_are_created_listed_updated_and_deleted_by_their_creator()
    {
        var (claims, email) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var teams = Get<ITeamService>(scope);
        var context = Get<DatabaseContext>(scope);
        var tenantId = Get<ITenantProvider>(scope).GetCurrentTenantId();
        var admin = await context.Users.SingleAsync(u => u.Email.Address == email);
        var adminId = admin.Id;
        var modules = await context.AppModules.Where(m => m.TenantId == tenantId && m.IsMainModule).OrderBy(m => m.Index).Take(2).ToListAsync();

        // The admin is the only member, so the team has a user that exists in this tenant.
        Assert.True((await teams.CreateTeam(new CreateTeamRequest { TeamName = "North", UserIds = [adminId], ModuleIds = [modules[0].Id] })).IsSuccess);
        // A team whose only member id matches no user gives Conflict.
        Assert.Equal(ResultStatus.Conflict, (await teams.CreateTeam(new CreateTeamRequest { TeamName = "South", UserIds = [Guid.NewGuid()], ModuleIds = [modules[0].Id] })).Status);
        var id = (await teams.GetTeamsForDDL()).Value.Single(t => t.Name == "North").Id;

        // The update renames the team and replaces its module with the second one.
        Assert.True((await teams.UpdateTeam(new UpdateTeamRequest { Id = id, TeamName = "North East", UserIds = [adminId], ModuleIds = [modules[1].Id] })).IsSuccess);
        // Searching by name for "East" finds the renamed team.
        var page = await teams.GetTeams(new SearchPageRequest<TeamSearchOptions> { FilterBy = TeamSearchOptions.name, SearchTerm = "East" });
        var team = Assert.Single((List<TeamResponse>)page.Value.Data);
        Assert.Equal(("North East", modules[1].Title, admin.FullName), (team.Name, team.TeamModules.Single().ModuleName, team.TeamUsers.Single().FullName));
        Assert.Equal(adminId, (await teams.GetTeamById(id)).Value.TeamUsers.Single().Id);

        Assert.True((await teams.DeleteTeam(id)).IsSuccess);
        // After deletion the tenant has no teams, and an empty dropdown list is reported as
        // NotFound.
        Assert.Equal(ResultStatus.NotFound, (await teams.GetTeamsForDDL()).Status);
    }

    [Fact]
    public async Task The_role_attribute_lets_a_user_with_the_role_through_and_refuses_another()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        // Each call builds a fresh filter context on the scope's HttpContext, which holds the
        // admin's claims, with no filters attached.
        AuthorizationFilterContext Request() => new(new ActionContext(Get<IHttpContextAccessor>(scope).HttpContext!, new RouteData(), new ActionDescriptor()), []);

        var allowed = Request();
        new CustomAuthorizeAttribute("Admin").OnAuthorization(allowed);
        // A null Result means the filter let the request through.
        Assert.Null(allowed.Result);

        var refused = Request();
        new CustomAuthorizeAttribute("Manager").OnAuthorization(refused);
        // A refusal sets a JsonResult with status code 403.
        Assert.Equal(403, Assert.IsType<JsonResult>(refused.Result).StatusCode);

        // A role whose name merely contains the required one is refused.
        var tenantId = Get<ITenantProvider>(scope).GetCurrentTenantId();
        // ExecuteUpdateAsync writes straight to the database; the claims still name the old role,
        // so the refusal below shows that the attribute checks the role's current name and
        // requires an exact match.
        await Get<DatabaseContext>(scope).Roles.Where(r => r.TenantId == tenantId && r.Name == "Admin").ExecuteUpdateAsync(s => s.SetProperty(r => r.Name, "SuperAdmin"));
        var superAdmin = Request();
        new CustomAuthorizeAttribute("Admin").OnAuthorization(superAdmin);
        Assert.Equal(403, Assert.IsType<JsonResult>(superAdmin.Result).StatusCode);
    }
}
