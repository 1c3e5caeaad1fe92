using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using MimeKit;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.AuthRequests.AccountVerification;
using cyrelor.Application.Requests.AuthRequests.LoginValidator;
using cyrelor.Application.Requests.AuthRequests.RegisterValidator;
using cyrelor.Shared.Result;

namespace cyrelor.Tests;

/// <summary>
/// Signs in as the web layer would: a fresh tenant is registered and verified with the e-mailed
/// token, its admin logs in with the password encrypted for DecryptionService, and the access
/// token's claims come back for program.Scope(claims). (The scope is made by the test itself: the
/// request's HttpContext lives in an AsyncLocal, which an awaited helper can't hand back.)
/// </summary>
public static class SignIn
{
    public const string Password = "Secret@123";

    /// <summary>Registers, verifies and logs in a new tenant's admin; returns its claims and e-mail.</summary>
    public static async Task<(Claim[] Claims, string Email)> NewTenant(ProgramFixture program)
    {
        var email = await Register(program);
        await using (var scope = program.Scope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<IAuthenticationService>()
                .VerifyAccountAsync(new AccountVerificationRequest { Token = Token(await Mail(email, "Account Verification")) })).IsSuccess);
        return (await As(program, email), email);
    }

    public static async Task<string> Register(ProgramFixture program)
    {
        var id = Guid.NewGuid().ToString("N")[..10];
        var email = $"admin-{id}@cyrelor.test";
        await using var scope = program.Scope();
        var result = await scope.ServiceProvider.GetRequiredService<IAuthenticationService>()
            .RegisterAsync(new CustomRegisterRequest($"Org {id}", email, Password, Password, "Org " + id, "+1 555 0100"));
        Assert.True(result.IsSuccess, result.Message);
        return email;
    }

    /// <summary>Logs in; returns the access token's claims.</summary>
    public static async Task<Claim[]> As(ProgramFixture program, string email, string password = Password)
    {
        var token = await Login(program, email, password);
        Assert.True(token.IsSuccess, token.Message);
        return Claims(program, token.Value.AccessToken);
    }

    public static async Task<ApiResult<cyrelor.Application.Responses.TokenResponse>> Login(ProgramFixture program, string email, string password)
    {
        await using var scope = program.Scope();
        return await scope.ServiceProvider.GetRequiredService<IAuthenticationService>()
            .AuthenticateAsync(new LogInRequest(email, Encrypt(program, password)));
    }

    /// <summary>"hex IV:base64 cipher", AES-CBC under the Encryption:Key setting.</summary>
    public static string Encrypt(ProgramFixture program, string plain)
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(Config(program)["Encryption:Key"]!);
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
        return $"{Convert.ToHexString(aes.IV)}:{Convert.ToBase64String(cipher)}";
    }

    /// <summary>The token's claims as a JWT bearer handler gives them (default inbound mapping).</summary>
    public static Claim[] Claims(ProgramFixture program, string accessToken)
    {
        var jwt = Config(program).GetSection("JwtOptions");
        var principal = new JwtSecurityTokenHandler().ValidateToken(accessToken, new TokenValidationParameters
        {
            ValidIssuer = jwt["Issuer"],
            ValidAudience = jwt["Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Secret"]!))
        }, out _);
        return principal.Claims.ToArray();
    }

    /// <summary>The newest mail to this address with this subject, waited for up to 5 seconds.</summary>
    public static async Task<MimeMessage> Mail(string to, string subject)
    {
        for (var i = 0; i < 50; i++, await Task.Delay(100))
        {
            var found = Mails(to, subject).FirstOrDefault();
            if (found != null) return found;
        }
        throw new Xunit.Sdk.XunitException($"No mail '{subject}' to {to}");
    }

    /// <summary>Mails to this address with this subject, newest first.</summary>
    public static IEnumerable<MimeMessage> Mails(string to, string subject) =>
        Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("STANDINS_DATA") ?? "/tmp/cyrelor-standins", "mail"), "*.eml")
            .Where(f => File.ReadAllText(f).Contains(to)).OrderByDescending(File.GetLastWriteTimeUtc)
            .Select(f => MimeMessage.Load(f)).Where(m => m.Subject == subject);

    /// <summary>The token a verification or reset mail carries.</summary>
    public static string Token(MimeMessage mail) => Regex.Match(mail.HtmlBody, @"token: ([\w\-\.]+)").Groups[1].Value;

    private static IConfiguration Config(ProgramFixture program) => program.Factory.Services.GetRequiredService<IConfiguration>();
}
