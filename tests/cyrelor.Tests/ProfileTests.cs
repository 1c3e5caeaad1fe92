/*
 * Integration tests of role permissions, the signed-in user's profile and one-time passcodes, run
 * against the shared program fixture. Each profile or permission test registers a fresh tenant
 * through SignIn and resolves services from a scope whose HttpContext carries that admin's claims;
 * the passcode test uses a scope with no claims. Grant saves permissions on the first sub-modules
 * of one main module and returns their titles, which the tests then look for in what the services
 * read back. Outcomes are checked by each ApiResult's Status or IsSuccess and its Value, and mails
 * are found by reading the saved message files.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.OTP;
using cyrelor.Application.Requests.Permission;
using cyrelor.Application.Requests.Profile;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Result;

namespace cyrelor.Tests;

/// <summary>Role permissions, the signed-in user's profile, one-time passcodes.</summary>
[Collection("program")]
public class ProfileTests(ProgramFixture program)
{
    /// <summary>
    /// Services come from the scope passed in, so they see the claims that program.Scope put on
    /// that scope's HttpContext.
    /// </summary>
    private static T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Saves a permission on each of the first sub-modules of Insurance AR D1 for the role.</summary>
    private static async Task<(Guid MainModuleId, string[] SubModules)> Grant(AsyncServiceScope scope, Guid roleId, int count)
    {
        var context = Get<DatabaseContext>(scope);
        var tenantId = Get<ITenantProvider>(scope).GetCurrentTenantId();
        // SingleAsync throws unless the tenant has exactly one module with this title, so each new
        // tenant's seed must create exactly one.
        var main = await context.AppModules.SingleAsync(m => m.TenantId == tenantId && m.Title == "Insurance AR D1");
        // Children are taken in Index order; if fewer than count exist, fewer are granted and
        // fewer titles come back.
        var subs = await context.AppModules.Where(m => m.ParentId == main.Id).OrderBy(m => m.Index).Take(count).ToListAsync();
        // The sub-module's id is sent as both SubModuleId and SubModuleItemId, and IsUpdate is the
        // only flag set; with count 2 this saves two rows.
        var saved = await Get<IPermissionService>(scope).SavePermissions(new PermissionsRequest
        {
            permissions = subs.Select(s => new PermissionVM { MainModuleId = main.Id, SubModuleId = s.Id, SubModuleItemId = s.Id, RoleId = roleId, IsUpdate = true }).ToList()
        });
        Assert.True(saved.IsSuccess, saved.Message);
        // Titles are returned in the same Index order, which the first test compares directly with
        // the order of the groups read back.
        return (main.Id, subs.Select(s => s.Title).ToArray());
    }

    [Fact]
    public async Task A_roles_permissions_are_saved_and_read_back_per_sub_module()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var permissions = Get<IPermissionService>(scope);
        var tenantId = Get<ITenantProvider>(scope).GetCurrentTenantId();
        // Each tenant has its own "User" role, so the query filters by tenant as well as by name.
        var roleId = (await Get<DatabaseContext>(scope).Roles.SingleAsync(r => r.TenantId == tenantId && r.Name == "User")).Id;

        var (mainId, subs) = await Grant(scope, roleId, 2);
        var request = new PermissionsByRoleRequest { mainModuleId = mainId, roleId = roleId };
        var read = (await permissions.GetPermissionsByRole(request)).Value;
        // The comparison is ordered, so the service must return exactly the two granted
        // sub-modules, in Index order.
        Assert.Equal(subs, read.Select(g => g.ModuleName));
        var first = read[0].Permissions.Single();
        // Only IsUpdate was sent, yet the stored row reads back with IsView true and visibility
        // All, so the service fills those in.
        Assert.Equal((true, true, false, PermissionVisibilityLevel.All), (first.IsView, first.IsUpdate, first.IsCreate, first.VisibilityLevel));

        // A row with its Id is overwritten, not added.
        first.IsCreate = true;
        // first still carries the Id the read returned, which is what makes the next save an
        // overwrite.
        first.VisibilityLevel = PermissionVisibilityLevel.Self;
        Assert.True((await permissions.SavePermissions(new PermissionsRequest { permissions = [first] })).IsSuccess);
        var again = (await permissions.GetPermissionsByRole(request)).Value[0].Permissions.Single();
        Assert.Equal((first.Id, true, PermissionVisibilityLevel.Self), (again.Id, again.IsCreate, again.VisibilityLevel));

        // A row with only a main module id and no role or sub-module is refused as a bad request.
        Assert.Equal(ResultStatus.BadRequest, (await permissions.SavePermissions(new PermissionsRequest { permissions = [new PermissionVM { MainModuleId = mainId }] })).Status);
        // A main module id that does not exist gives NotFound rather than an empty list.
        Assert.Equal(ResultStatus.NotFound, (await permissions.GetPermissionsByRole(new PermissionsByRoleRequest { mainModuleId = Guid.NewGuid(), roleId = roleId })).Status);
    }

    [Fact]
    public async Task The_signed_in_user_views_and_changes_their_profile_password_picture_and_email_and_deletes_it()
    {
        var (claims, email) = await SignIn.NewTenant(program);
        // This block ends before the sign-in with the new e-mail and password, and the deletion
        // below uses a fresh scope.
        await using (var scope = program.Scope(claims))
        {
            var profiles = Get<IProfileService>(scope);
            var admin = await Get<DatabaseContext>(scope).Users.SingleAsync(u => u.Email.Address == email);
            // RoleId is nullable on the entity; a new tenant's admin is expected to have one.
            var (_, subs) = await Grant(scope, admin.RoleId!.Value, 1);

            var profile = (await profiles.GetProfile()).Value;
            Assert.Equal((email, "Admin", admin.FullName), (profile.Email, profile.RoleName, profile.FullName));
            // Registration gave the admin's role rights on every module; the saved one is among them.
            var main = Assert.Single(profile.AllPermissions, m => m.MainModuleName == "Insurance AR D1");
            Assert.Contains(subs[0], main.Permissions.Select(p => p.ModuleName));

            // The request's PhoneNo comes back in the response's Phone property.
            var updated = (await profiles.UpdateProfile(new ProfileUpdateRequest { FullName = "Ann Lee", Organization = "Clinic", PhoneNo = "555 0199" })).Value;
            Assert.Equal(("Ann Lee", "Clinic", "555 0199"), (updated.FullName, updated.Organization, updated.Phone));

            // A wrong old password is refused even when the new password and its confirmation
            // match.
            Assert.Equal(ResultStatus.BadRequest, (await profiles.ChangePassword(new ProfileChangePasswordRequest { OldPassword = "Wrong@123", NewPassword = "Newer@123", ConfirmPassword = "Newer@123" })).Status);
            Assert.True((await profiles.ChangePassword(new ProfileChangePasswordRequest { OldPassword = SignIn.Password, NewPassword = "Newer@123", ConfirmPassword = "Newer@123" })).IsSuccess);
            Assert.NotNull(await SignIn.Mail(email, "Password Changed"));
            Assert.True((await profiles.ValidatePassword(new ProfileValidatePasswordRequest { CurrentPassword = "Newer@123" })).IsSuccess);
            // After the change, the registration password no longer validates.
            Assert.Equal(ResultStatus.BadRequest, (await profiles.ValidatePassword(new ProfileValidatePasswordRequest { CurrentPassword = SignIn.Password })).Status);

            // The request's attributes run first, as model validation would run them.
            var bytes = "not really a png"u8.ToArray();
            // Headers is given a dictionary because FormFile stores ContentType in its headers.
            var picture = new ProfilePictureUpdateRequest { ProfileImage = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "ProfileImage", "face.png") { Headers = new HeaderDictionary(), ContentType = "image/png" } };
            var errors = new List<ValidationResult>();
            // errors is shared across calls and keeps growing; the assertion message shows what
            // has collected so far.
            bool Valid(object request) => Validator.TryValidateObject(request, new ValidationContext(request), errors, true);
            Assert.True(Valid(picture), string.Join("; ", errors));
            var withPicture = (await profiles.UpdateProfilePicture(picture)).Value;
            // The returned ProfileImage is a URL that must be downloadable, and it must serve
            // exactly the uploaded bytes.
            Assert.Equal(bytes, await new HttpClient().GetByteArrayAsync(withPicture.ProfileImage));
            // A .gif file fails the request's validation attributes before the service is ever
            // called.
            Assert.False(Valid(new ProfilePictureUpdateRequest { ProfileImage = new FormFile(Stream.Null, 0, 0, "ProfileImage", "face.gif") }));

            // An address another account already uses gives Conflict.
            Assert.Equal(ResultStatus.Conflict, (await profiles.UpdateEmail(new ProfileUpdateEmailRequest { NewEmail = "admin@yopmail.com" })).Status);
            Assert.True((await profiles.UpdateEmail(new ProfileUpdateEmailRequest { NewEmail = "new-" + email })).IsSuccess);
        }
        // Logging in with the new address and new password shows both changes were stored; the
        // claims it returns are not used.
        await SignIn.As(program, "new-" + email, "Newer@123");

        // The claims issued before the changes still reach the service for the deletion.
        await using (var scope = program.Scope(claims))
        {
            Assert.True((await Get<IProfileService>(scope).DeleteProfile()).IsSuccess);
            // With the same claims, the deleted profile can no longer be read and the result is
            // Unauthorized.
            Assert.Equal(ResultStatus.Unauthorized, (await Get<IProfileService>(scope).GetProfile()).Status);
        }
    }

    [Fact]
    public async Task A_mailed_passcode_verifies_once_and_wrong_used_expired_or_overtried_codes_are_refused()
    {
        // Sending and verifying passcodes need no signed-in user.
        await using var scope = program.Scope();
        var otps = Get<IOTPService>(scope);
        // Each Send sets to to a new address, and Verify defaults to the most recent one.
        var to = "";
        async Task<(Guid Id, string Code)> Send()
        {
            to = $"otp-{Guid.NewGuid():N}@cyrelor.test";
            var sent = await otps.SendOTP(new SendOTPRequest { Email = to, Channel = OTPChannels.Email, OTPFor = OTPFor.ProfileChangePassword });
            Assert.True(sent.IsSuccess, sent.Message);
            // The code is the first run of six digits in the mail's HTML body.
            return (sent.Value.OTPId, Regex.Match((await SignIn.Mail(to, "Your One-Time Passcode")).HtmlBody, @"\d{6}").Value);
        }
        VerifyOTPRequest Verify(Guid id, string code, string? email = null) => new() { OTPId = id, Code = code, Email = email ?? to, Channel = OTPChannels.Email, OTPFor = OTPFor.ProfileChangePassword };

        var (id, code) = await Send();
        // wrong is chosen so that it always differs from the real code.
        var wrong = code == "000000" ? "111111" : "000000";
        // The code is good only for the address it was sent to.
        Assert.Equal(ResultStatus.NotFound, (await otps.VerifyOTP(Verify(id, code, "other@cyrelor.test"))).Status);
        Assert.Equal(ResultStatus.BadRequest, (await otps.VerifyOTP(Verify(id, wrong))).Status);
        var verified = await otps.VerifyOTP(Verify(id, code));
        // Verified is a string, so it is compared with "True".
        Assert.Equal(("True", OTPChannels.Email), (verified.Value.Verified, verified.Value.Channel));
        // A code that has already been verified cannot be used a second time.
        Assert.Equal(ResultStatus.BadRequest, (await otps.VerifyOTP(Verify(id, code))).Status);

        // Three wrong tries use a code up.
        (id, code) = await Send();
        // After three wrong tries, the correct code is refused as well.
        for (var i = 0; i < 3; i++) await otps.VerifyOTP(Verify(id, wrong));
        Assert.Equal(ResultStatus.BadRequest, (await otps.VerifyOTP(Verify(id, code))).Status);

        (id, code) = await Send();
        var context = Get<DatabaseContext>(scope);
        (await context.OTP.SingleAsync(o => o.Id == id)).ExpiryTime = DateTime.UtcNow.AddMinutes(-1);
        await context.SaveChangesAsync();
        Assert.Equal(ResultStatus.BadRequest, (await otps.VerifyOTP(Verify(id, code))).Status);

        // No sender exists for WhatsApp: the code is only stored.
        var stored = await otps.SendOTP(new SendOTPRequest { PhoneNumber = "+1 555 0101", Channel = OTPChannels.WhatsApp, OTPFor = OTPFor.TwoFactorAuthenticationOTP });
        Assert.True(stored.IsSuccess, stored.Message);
        // An e-mail-channel request with no e-mail address is refused.
        Assert.Equal(ResultStatus.BadRequest, (await otps.SendOTP(new SendOTPRequest { Channel = OTPChannels.Email, OTPFor = OTPFor.ProfileChangePassword })).Status);
    }
}
