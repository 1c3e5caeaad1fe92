/*
 * Exercises the account and role services against the program shared by the "program" test
 * collection. Each test first makes its own user and tenant through the SignIn helpers, so the
 * tests do not depend on each other's data. Services come from scopes opened with program.Scope; a
 * scope given claims acts as that signed-in user, and one without acts as an anonymous caller.
 * Mail is found by recipient address and subject, and the tokens the product mails are taken from
 * those messages and fed back into the services.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.AuthRequests.AccountVerification;
using cyrelor.Application.Requests.AuthRequests.ForgotPasswordValidator;
using cyrelor.Application.Requests.AuthRequests.RefreshTokenValidator;
using cyrelor.Application.Requests.AuthRequests.ResetPasswordValidator;
using cyrelor.Application.Requests.Role;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.User;
using cyrelor.Shared.Result;

namespace cyrelor.Tests;

/// <summary>Register, verify, log in, refresh, reset and set passwords, roles.</summary>
[Collection("program")]
public class AccountTests(ProgramFixture program)
{
    /// <summary>
    /// Throws when the service is not registered, so a missing registration fails the test at this
    /// call rather than as a null later on.
    /// </summary>
    private static T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Registering_makes_a_tenant_with_its_roles_admin_and_modules_and_mails_welcome_and_verification()
    {
        // Registration returns only the address; the user, tenant and roles are then read back
        // from the database through a fresh scope.
        var email = await SignIn.Register(program);
        await using var scope = program.Scope();
        var context = Get<DatabaseContext>(scope);
        var user = await context.Users.Include(u => u.Role).SingleAsync(u => u.Email.Address == email);
        var tenant = await context.Tenants.SingleAsync(t => t.Id == user.TenantId);

        Assert.Equal(user.FullName, tenant.Name);
        Assert.Equal("Admin", user.Role.Name);
        Assert.Equal(["Admin", "User"], await context.Roles.Where(r => r.TenantId == tenant.Id).Select(r => r.Name).OrderBy(n => n).ToListAsync());
        // Every new tenant gets its own 53 application modules, each row carrying the tenant's id.
        Assert.Equal(53, await context.AppModules.CountAsync(m => m.TenantId == tenant.Id));
        // As the seed does for the fixed tenant's admin: rights on every module, links to the 12 main ones.
        Assert.Equal((53, 12, 12), (await context.Permissions.CountAsync(p => p.RoleId == user.RoleId),
            await context.RoleAppModules.CountAsync(r => r.RoleId == user.RoleId), await context.UserAppModules.CountAsync(u => u.UserId == user.Id)));
        // A new account stays inactive until it is verified, which is why the next test's first
        // login is refused.
        Assert.Equal(UserStatus.InActive, user.Status);
        Assert.NotNull(await SignIn.Mail(email, "Welcome On Board"));
        Assert.NotEmpty(SignIn.Token(await SignIn.Mail(email, "Account Verification")));
        // The same e-mail again is refused.
        var again = await Get<IAuthenticationService>(scope).RegisterAsync(new(user.FullName + " b", email, SignIn.Password, SignIn.Password, "Org", "+1 555 0100"));
        // A duplicate address gives Conflict, which is a different status from a validation
        // failure.
        Assert.Equal(ResultStatus.Conflict, again.Status);
    }

    [Fact]
    public async Task The_emailed_token_verifies_the_account_and_a_resend_mails_a_new_one()
    {
        var email = await SignIn.Register(program);
        await using var scope = program.Scope();
        var auth = Get<IAuthenticationService>(scope);
        // Unverified, the account can't log in.
        Assert.Equal(ResultStatus.Forbidden, (await SignIn.Login(program, email, SignIn.Password)).Status);

        // Resending adds a second verification mail, so the count below is the registration mail
        // plus this one.
        Assert.True((await auth.ResendAccountVerificationEmailAsync(new() { Email = email })).IsSuccess);
        Assert.Equal(2, SignIn.Mails(email, "Account Verification").Count());
        var token = SignIn.Token(await SignIn.Mail(email, "Account Verification"));

        var verified = await auth.VerifyAccountAsync(new AccountVerificationRequest { Token = token });
        Assert.True(verified.IsSuccess, verified.Message);
        // Registration supplied a password, so verification reports one as already set.
        Assert.True(verified.Value.IsPasswordSet);
        Assert.NotNull(await SignIn.Mail(email, "Account Verified"));
        // Again: a conflict that says so and still tells whether a password is set.
        var again = await auth.VerifyAccountAsync(new AccountVerificationRequest { Token = token });
        Assert.Equal((ResultStatus.Conflict, "Your account has already been verified.", true), (again.Status, again.Message, again.Value.IsPasswordSet));
        // Once verified, a resend is refused with Conflict, and an unknown token gives
        // Unauthorized rather than NotFound.
        Assert.Equal(ResultStatus.Conflict, (await auth.ResendAccountVerificationEmailAsync(new() { Email = email })).Status);
        Assert.Equal(ResultStatus.Unauthorized, (await auth.VerifyAccountAsync(new AccountVerificationRequest { Token = "unknown" })).Status);
    }

    [Fact]
    public async Task Login_gives_claims_the_providers_read_and_wrong_passwords_lock_the_account()
    {
        var (claims, email) = await SignIn.NewTenant(program);
        // A scope opened with the new admin's claims is what the current-user and tenant providers
        // read from.
        await using (var scope = program.Scope(claims))
        {
            var user = await Get<DatabaseContext>(scope).Users.Include(u => u.Role).SingleAsync(u => u.Email.Address == email);
            var current = Get<ICurrentUserProvider>(scope).GetCurrentUser();
            Assert.Equal((user.Id, email, "Admin"), (current.Id, current.Email, current.RoleName));
            Assert.Equal(user.TenantId, Get<ITenantProvider>(scope).GetCurrentTenantId());
        }

        var token = await SignIn.Login(program, email, SignIn.Password);
        Assert.NotEmpty(token.Value.RefreshToken);
        // The access token lives for 21600 seconds, which is six hours.
        Assert.Equal(21600, token.Value.ExpiresIn);

        // The loop runs for i = 1 to 4, so there are four failures; the counter then reads 4 and
        // no lock mail has been sent. The fifth failure below is the one that locks the account.
        for (var i = 1; i < 5; i++)
            Assert.Equal(ResultStatus.Unauthorized, (await SignIn.Login(program, email, "Wrong@123")).Status);
        await using (var check = program.Scope())
            Assert.Equal(4, (await Get<DatabaseContext>(check).Users.SingleAsync(u => u.Email.Address == email)).AccessFailuresCount);
        Assert.Empty(SignIn.Mails(email, "Account Locked"));
        Assert.Equal(ResultStatus.Unauthorized, (await SignIn.Login(program, email, "Wrong@123")).Status);
        Assert.NotNull(await SignIn.Mail(email, "Account Locked"));
        // Locked: even the right password is refused.
        Assert.Equal(ResultStatus.Forbidden, (await SignIn.Login(program, email, SignIn.Password)).Status);
        await using var anonymous = program.Scope();
        // A plain string sent as the password is refused as a bad request rather than as a wrong
        // password. This is the only call here that bypasses SignIn.Login.
        Assert.Equal(ResultStatus.BadRequest, (await Get<IAuthenticationService>(anonymous).AuthenticateAsync(new(email, "not encrypted"))).Status);
    }

    [Fact]
    public async Task A_refresh_token_gives_a_new_pair_once_and_an_unknown_one_is_refused()
    {
        var (_, email) = await SignIn.NewTenant(program);
        var first = (await SignIn.Login(program, email, SignIn.Password)).Value;
        // Refreshing needs no claims, so an anonymous scope is enough.
        await using var anonymous = program.Scope();
        var auth = Get<IAuthenticationService>(anonymous);

        var second = await auth.RefreshTokenAsync(new RefreshTokenRequest(first.RefreshToken));
        Assert.True(second.IsSuccess, second.Message);
        // The refresh token is rotated, and the old one gives Unauthorized afterwards, so each
        // refresh token works only once.
        Assert.NotEqual(first.RefreshToken, second.Value.RefreshToken);
        // The refreshed access token still carries the tenant and role claims that the providers
        // read.
        var refreshed = SignIn.Claims(program, second.Value.AccessToken);
        Assert.Contains(refreshed, c => c.Type == "TenantId");
        Assert.Contains(refreshed, c => c.Type == "RoleName" && c.Value == "Admin");

        Assert.Equal(ResultStatus.Unauthorized, (await auth.RefreshTokenAsync(new RefreshTokenRequest(first.RefreshToken))).Status);
        Assert.Equal(ResultStatus.Unauthorized, (await auth.RefreshTokenAsync(new RefreshTokenRequest("unknown"))).Status);
    }

    [Fact]
    public async Task A_forgotten_password_is_reset_with_the_mailed_token()
    {
        var (claims, email) = await SignIn.NewTenant(program);
        await using (var admin = program.Scope(claims))
        {
            var auth = Get<IAuthenticationService>(admin);
            Assert.True((await auth.SendResetPasswordEmailAsync(new ForgotPasswordRequest { Email = email })).IsSuccess);
            var token = SignIn.Token(await SignIn.Mail(email, "Password Reset Request"));
            var reset = new ResetPasswordRequest { Token = token, NewPassword = "Newer@123", ConfirmPassword = "Newer@123" };
            Assert.True((await auth.ResetPasswordAsync(reset)).IsSuccess);
            Assert.NotNull(await SignIn.Mail(email, "Password Reset Successfully!"));
            // The same reset token is refused a second time.
            Assert.Equal(ResultStatus.Unauthorized, (await auth.ResetPasswordAsync(reset)).Status);
        }
        // After the reset, the original password no longer logs in.
        Assert.Equal(ResultStatus.Unauthorized, (await SignIn.Login(program, email, SignIn.Password)).Status);
    }

    [Fact]
    public async Task Roles_are_created_updated_listed_found_and_deleted_with_their_modules()
    {
        var (claims, email) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var roles = Get<IRoleService>(scope);
        // These are the tenant's first three main modules by Index. The role is created with the
        // first two, and the update then swaps them for the second and third.
        var modules = await Get<DatabaseContext>(scope).AppModules.Where(m => m.TenantId == Get<ITenantProvider>(scope).GetCurrentTenantId() && m.IsMainModule)
            .OrderBy(m => m.Index).Take(3).ToListAsync();

        var created = await roles.CreateRole(new CreateRoleRequest { Name = "Coder", PerDayClaimCapacity = 20, AssignedModuleIds = [modules[0].Id, modules[1].Id] });
        Assert.True(created.IsSuccess, created.Message);
        var id = created.Value.Id;
        // PerDayClaimCapacityedAt is the field that carries the capacity given as
        // PerDayClaimCapacity.
        Assert.Equal((20, 2), (created.Value.PerDayClaimCapacityedAt, created.Value.AssignedModules.Length));

        // A one-character name fails validation, and the role is left unchanged.
        Assert.Equal(ResultStatus.BadRequest, (await roles.UpdateRole(new UpdateRoleRequest { Id = id, Name = "C" })).Status);
        var updated = await roles.UpdateRole(new UpdateRoleRequest { Id = id, Name = "Senior Coder", PerDayClaimCapacity = 30, AssignedModuleIds = [modules[1].Id, modules[2].Id] });
        Assert.True(updated.IsSuccess, updated.Message);
        var role = (await roles.GetRoleById(id)).Value;
        Assert.Equal(("Senior Coder", 30), (role.Name, role.PerDayClaimCapacityedAt));
        // Both sides are ordered so that the check does not depend on the order in which the
        // modules come back.
        Assert.Equal(new[] { modules[1].Id, modules[2].Id }.Order(), role.AssignedModules.Select(m => m.Id!.Value).Order());
        // The daily capacity the claim assignment reads: one per module of the role.
        var capacities = Get<DatabaseContext>(scope).PerDayCapacities.AsNoTracking().Where(p => p.RoleId == id);
        Assert.Equal(new[] { (modules[1].Id, 30), (modules[2].Id, 30) }.Order(), (await capacities.ToListAsync()).Select(p => (p.AppModuleId, p.Capacity)).Order());

        // Lists hide the Admin role.
        Assert.Equal(["Senior Coder", "User"], (await roles.GetRoles()).Value.Select(r => r.Name));
        Assert.Equal([id], (await roles.GetRolesByModuleId(modules[2].Id)).Value.Select(r => r.Id));
        // The first module was dropped by the update, so no role is found for it.
        Assert.Empty((await roles.GetRolesByModuleId(modules[0].Id)).Value);
        Assert.Equal(["Senior Coder", "User"], (await roles.GetRolesForDDL()).Value.Select(r => r.Name));

        // Refused while a user holds it.
        var adminRoleId = await Get<DatabaseContext>(scope).Users.Where(u => u.Email.Address == email).Select(u => u.RoleId!.Value).SingleAsync();
        // The admin's own role is still held by that user, so the delete is refused.
        Assert.Equal(ResultStatus.Conflict, (await roles.DeleteRole(adminRoleId)).Status);
        Assert.True((await roles.DeleteRole(id)).IsSuccess);
        // After the delete, the role cannot be found by its id.
        Assert.Equal(ResultStatus.NotFound, (await roles.GetRoleById(id)).Status);
        Assert.False(await capacities.AnyAsync());
    }
}
