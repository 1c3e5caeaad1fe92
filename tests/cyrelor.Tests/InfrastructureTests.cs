/*
 * Checks services that need no tenant data, then the seeded admin and modules, and finally the
 * upload and email validation attributes. The hash service must match exact text, and the token
 * service must write the given claims and a lifetime in seconds into a JWT. The user and module
 * repositories run in a scope signed in as the seeded admin. The attributes run directly through
 * GetValidationResult, and their error texts are compared word for word. Png makes real PNG images
 * whose size and file name can be set separately.
 */
using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Claim = System.Security.Claims.Claim;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Domain.Interfaces;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using cyrelor.Infrastructure.ValidationAttributes;

namespace cyrelor.Tests;

[Collection("program")]
public class InfrastructureTests(ProgramFixture program)
{
    /// <summary>
    /// Seeded role id; the main modules returned for it must match the seed tenant's active main
    /// modules.
    /// </summary>
    private static readonly Guid AdminRoleId = Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A");

    private static Claim[] User(Guid userId, Guid tenantId) =>
        [new(ClaimTypes.NameIdentifier, userId.ToString()), new("TenantId", tenantId.ToString())];

    [Fact]
    public async Task A_password_hash_compares_to_its_text_and_a_token_carries_its_claims_and_lifetime()
    {
        await using var scope = program.Scope();
        var hashes = scope.ServiceProvider.GetRequiredService<IHashService>();
        var tokens = scope.ServiceProvider.GetRequiredService<ITokenClaimsService>();

        var hash = hashes.Hash("Pa55word!");
        Assert.True(hashes.Compare("Pa55word!", hash));
        // Changing only the first letter's case fails the comparison, so the check is
        // case-sensitive.
        Assert.False(hashes.Compare("pa55word!", hash));

        // The second argument is the lifetime in seconds: 5000 seconds after createdAt is the
        // expected expiry.
        var (token, createdAt, expiresAt) = tokens.GenerateAccessToken([new("TenantId", "t-1"), new("RoleName", "Admin")], 5000);
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
        Assert.Equal("t-1", jwt.Claims.Single(c => c.Type == "TenantId").Value);
        Assert.Equal("Admin", jwt.Claims.Single(c => c.Type == "RoleName").Value);
        Assert.Equal(createdAt.AddSeconds(5000), expiresAt);
        // A JWT's exp holds whole seconds, so ValidTo may differ from expiresAt by up to one
        // second.
        Assert.Equal(expiresAt, jwt.ValidTo, TimeSpan.FromSeconds(1));
        // Two calls give different refresh tokens.
        Assert.NotEqual(tokens.GenerateRefreshToken(), tokens.GenerateRefreshToken());
    }

    [Fact]
    public async Task The_repositories_find_the_seeded_admin_and_the_main_modules_of_its_role()
    {
        await using var scope = program.Scope(User(ProgramFixture.SeedAdminId, ProgramFixture.SeedTenantId));
        var users = scope.ServiceProvider.GetRequiredService<IUserRepository>();
        var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

        Assert.Equal(ProgramFixture.SeedAdminId, (await users.GetByEmailAsync(new Email("admin@yopmail.com")))!.Id);
        // Username is built with a leading space, and the lookup still returns the seeded admin.
        Assert.Equal(ProgramFixture.SeedAdminId, (await users.GetByUsernameAsync(new Username(" Admin")))!.Id);
        Assert.True(await users.CheckIfEmailExistsAsync(new Email("admin@yopmail.com")));
        Assert.False(await users.CheckIfEmailExistsAsync(new Email("nobody@yopmail.com")));

        var modules = await scope.ServiceProvider.GetRequiredService<IAppModuleRepository>().GetMainModulesByRoleId(AdminRoleId);
        // The expected list is queried directly: the seed tenant's active main modules ordered by
        // Index, which the repository result must match in that order.
        var expected = await context.AppModules
            .Where(m => m.TenantId == ProgramFixture.SeedTenantId && m.IsMainModule && m.IsActive)
            .OrderBy(m => m.Index).Select(m => m.Id).ToListAsync();
        // Guards against a vacuous pass, where both lists are empty and compare equal.
        Assert.NotEmpty(expected);
        Assert.Equal(expected, modules.Select(m => m.Id));
    }

    [Fact]
    public async Task The_validation_attributes_accept_a_good_upload_and_refuse_what_their_rules_refuse()
    {
        await using var scope = program.Scope();
        // The context carries the scope's services; the email attribute uses them to check stored
        // users, as the taken address below shows.
        var context = new ValidationContext(new object(), scope.ServiceProvider, null);
        // GetValidationResult returns null for a valid value, so Error yields null on success and
        // the message otherwise.
        string? Error(ValidationAttribute attribute, object? value) => attribute.GetValidationResult(value, context)?.ErrorMessage;

        // The uppercase ".PNG" passes the ".png" list, so the extension check ignores case.
        var image = Png("face.PNG", 2, 2);
        Assert.Null(Error(new FileSizeAttribute(1048576), image));
        Assert.Null(Error(new AllowedFileExtensionsAttribute([".png", ".jpg"]), image));
        Assert.Null(Error(new ImageDimensionsAttribute { Width = 2, Height = 2 }, image));
        Assert.Null(Error(new EmailExistsAttribute(), "someone.new@yopmail.com"));

        // 1,048,577 bytes is one byte over the 1,048,576 limit, which the attribute reports as 1
        // MB.
        var large = new FormFile(new MemoryStream(new byte[1048577]), 0, 1048577, "file", "large.png");
        Assert.Equal("The file size cannot exceed 1 MB.", Error(new FileSizeAttribute(1048576), large));
        // The content is a real PNG, but its name ends in .gif, so the refusal comes from the file
        // name alone.
        Assert.Equal("Only the following file types are allowed: .png, .jpg.", Error(new AllowedFileExtensionsAttribute([".png", ".jpg"]), Png("face.gif", 2, 2)));
        Assert.Equal("Image dimensions must be 2x2 pixels.", Error(new ImageDimensionsAttribute { Width = 2, Height = 2 }, Png("face.png", 3, 2)));
        // The same zero-filled file cannot be decoded as an image, so the dimension attribute
        // reports that instead of a size mismatch.
        Assert.Equal("The file is not a valid image.", Error(new ImageDimensionsAttribute { Width = 2, Height = 2 }, large));
        Assert.Equal("The email `admin@yopmail.com` has already been taken. Please try again with a different email.",
            Error(new EmailExistsAttribute(), "admin@yopmail.com"));
    }

    private static FormFile Png(string name, int width, int height)
    {
        var stream = new MemoryStream();
        // The image is disposed once it is saved; the stream stays open for the FormFile, which
        // covers all of its bytes.
        using (var image = new Image<Rgba32>(width, height)) image.SaveAsPng(stream);
        return new FormFile(stream, 0, stream.Length, "file", name);
    }
}
