/*
 * Handles sign-in, token refresh, self-registration with a new tenant, account verification, and
 * password reset or set, each returning an ApiResult. Each public method validates its request,
 * loads the user through the DatabaseContext or IUserRepository, changes the user's state, tokens
 * and domain events, and then saves with either IUnitOfWork.CommitAsync or
 * DatabaseContext.SaveChangesAsync. Any exception is logged and turned into a generic server
 * error. Login and refresh tokens are built from GenerateClaims and carry a refresh string.
 * GenerateVerificationToken creates single-purpose tokens with an empty refresh string, and the
 * verification and password flows look these up by their access string, then read the email claim
 * from them.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using OpenAI_API;
using cyrelor.Domain.Entities;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.AuthRequests;
using cyrelor.Application.Requests.AuthRequests.LoginValidator;
using cyrelor.Application.Requests.AuthRequests.RefreshTokenValidator;
using cyrelor.Application.Requests.AuthRequests.RegisterValidator;
using cyrelor.Application.Requests.AuthRequests.AccountVerification;
using cyrelor.Application.Requests.AuthRequests.ForgotPasswordValidator;
using cyrelor.Application.Requests.AuthRequests.ResetPasswordValidator;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.User;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;
using cyrelor.Domain.Entities.UserAggregate.Events.RegisterAccountEvents;
using cyrelor.Domain.Entities.UserAggregate.Events.ResetPasswordEvents;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.AppSettings;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.User;
using cyrelor.Shared.Result;
using ErrorList = cyrelor.Shared.Result.ErrorList;
using cyrelor.Domain.Entities.RolePermissionAggregate;

namespace cyrelor.Application.Services;

/// <summary>
/// The class holds both the repository and unit-of-work pair and the DbContext itself. Some methods
/// save through _uow.CommitAsync and others through _context.SaveChangesAsync, so when editing a
/// method, keep its saves going through the one it already uses.
/// </summary>
public class AuthenticationService : IAuthenticationService, IAppService
{
    private readonly IDateTimeService _dateTimeService;
    private readonly IHashService _hashService;
    private readonly ITokenClaimsService _tokenClaimsService;
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _uow;
    private readonly DatabaseContext _context;
    /// <summary>
    /// Used only in the catch blocks, where it logs the inner exception's message when there is
    /// one, and otherwise the exception's own message.
    /// </summary>
    private readonly ILogger<LocalStorageService> _logger;
    private readonly IAppModuleRepository _appModuleRepository;
    /// <summary>
    /// Used only by AuthenticateAsync, which decrypts the incoming password before validating it.
    /// </summary>
    private readonly DecryptionService _decryptor;
    /// <summary>
    /// Supplies MaximumAttempts and SecondsBlocked, which set the lockout rule applied after a
    /// wrong password.
    /// </summary>
    private readonly AuthOptions _authOptions;

    public AuthenticationService(IOptions<AuthOptions> authOptions, IDateTimeService dateTimeService,
        IHashService hashService, ITokenClaimsService tokenClaimsService,
        IUserRepository _userRepository, IUnitOfWork uow, DatabaseContext context, IFileStorageService fileStorage,
        IConfiguration configuration, IRoleService roleService, ILogger<LocalStorageService> _logger,
        ITenantProvider tenantProvider, IAppModuleRepository appModuleRepository, DecryptionService _decryptor)
    {
        _dateTimeService = dateTimeService;
        _hashService = hashService;
        _tokenClaimsService = tokenClaimsService;
        this._userRepository = _userRepository;
        _uow = uow;
        _context = context;
        this._logger = _logger;
        _appModuleRepository = appModuleRepository;
        this._decryptor = _decryptor;
        // The options value is read once here, so later changes to the options are not seen by
        // this instance.
        _authOptions = authOptions.Value;
    }

    /// <summary>
    /// The checks run in a fixed order: decrypt, validate, load the user, check the role, check
    /// that a password is set, compare the password, and only then check lock and active state. On
    /// success it issues an access and refresh pair, clears the lock and records the last access.
    /// </summary>
    public async Task<ApiResult<TokenResponse>> AuthenticateAsync(LogInRequest request)
    {
        try
        {
            try
            {
                // Decryption changes the request before ValidateAsync runs, so the validator sees
                // the plain password. Any exception thrown by decryption becomes a 400 rather than
                // reaching the outer catch.
                request.DecryptPassword(_decryptor);
            }
            catch (Exception)
            {
                return ApiResult.ResponseBadRequest("Please send password in correct format");
            }
            await request.ValidateAsync();
            if (!request.IsValid)
            {
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
            }

            // Setting and Role are included because GenerateClaims reads their values. Tokens are
            // loaded newest expiry first, so the new token is added to the full list of the user's
            // tokens.
            var user = await _context.Users
                .Include(u => u.Tokens.OrderByDescending(t => t.ExpiresAt))
                .Include(u => u.Setting)
                .Include(u => u.Role)
                .FirstOrDefaultAsync(u => u!.Email.Address == request.Email);

            if (user is null)
            {
                return ApiResult.ResponseNotFound($"We could not find an account associated with the email address '{request.Email}'");
            }
            // An admin-app login requires a role named exactly "Admin". A user with no role passes
            // this check and is refused by the next one.
            if (request.IsAdminApp && user.Role!=null && user.Role.Name != "Admin")
            {
                return ApiResult.ResponseUnauthorized(
                   $"Provided credentials do not have the permission to login to SuperAdmin! Use valid credentials to login.'");
            }
            if (user.Role is null)
            {
                return ApiResult.ResponseUnauthorized(
                   $"You are not assigned any role. Please contact admin.'");
            }
            // An empty hash marks an account whose password was never set. It is caught here,
            // before the comparison.
            if (user.HashedPassword == "")
            {
                return ApiResult.ResponseBadRequest(
                   $"Please set the password of account! Request a resend of activation email from admin!");
            }
            // A wrong password increments the failure count against MaximumAttempts with a block
            // of SecondsBlocked; for example, 300 gives a five-minute TimeSpan. If this increment
            // leaves the user blocked, an AccountLocked event is added. The failure is committed
            // before the 401 is returned.
            if (!_hashService.Compare(request.Password, user!.HashedPassword))
            {
                var blockDuration = TimeSpan.FromSeconds(_authOptions.SecondsBlocked);
                user.IncrementFailures(_dateTimeService, _authOptions.MaximumAttempts, blockDuration);

                if (user.IsBlocked(_dateTimeService))
                {
                    user.AddDomainEvent(new AccountLocked(user));
                }

                _userRepository.Update(user);
                await _uow.CommitAsync();

                return ApiResult.ResponseUnauthorized($"The email or password you entered is incorrect. Please try again.");
            }
            else if (user.IsBlocked(_dateTimeService))
            {
                // This is reached only after the password matched. A wrong password always gets
                // the same 401, whether or not the account is locked or inactive.
                return ApiResult.ResponseForbidden($"Your account is currently locked. Please contact our support team for assistance.");
            }
            else if (!user.IsActive())
            {
                return ApiResult.ResponseForbidden($"Your account is currently inactive. Please check your email to verify your account.");
            }

            var claims = GenerateClaims(user);
            // GenerateAccessToken receives the claims and the value 21600, and returns the token
            // string with its creation and expiry times, which are used for both the stored Token
            // and the response.
            var (accessToken, createdAt, expiresAt) = _tokenClaimsService.GenerateAccessToken(claims, 21600);
            var refreshToken = _tokenClaimsService.GenerateRefreshToken();

            // The stored token keeps both the access and the refresh string. RefreshTokenAsync
            // later finds it by the refresh string alone.
            user.AddToken(new Token(accessToken, refreshToken, createdAt, expiresAt,
                TokenTypeEnum.Access));
            user.ResetLockStatus();
            // The last access time uses DateTime.Now, local time, not _dateTimeService.
            user.SetLastAccess(DateTime.Now);
            _userRepository.Update(user);
            await _uow.CommitAsync();
            return ApiResult<TokenResponse>.ResponseSuccess(
                new TokenResponse(accessToken,
                    createdAt,
                    expiresAt,
                    refreshToken,
                    user.RoleId ?? Guid.NewGuid()));
        }
        catch (Exception e)
        {
            this._logger.LogInformationWithContext(e.InnerException?.Message ?? e.Message);
            return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
        }
    }

    /// <summary>
    /// Finds the user who owns a stored token with the given refresh string. It revokes that token
    /// and adds a new access and refresh pair, so each successful refresh replaces the refresh
    /// string the client holds.
    /// </summary>
    public async Task<ApiResult<TokenResponse>> RefreshTokenAsync(RefreshTokenRequest request)
    {
        try
        {
            await request.ValidateAsync();

            if (!request.IsValid)
            {
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
            }

            // The filtered Include loads only the tokens that match the refresh string, not the
            // user's whole token list. The user is still found through the unfiltered Any in the
            // predicate.
            var user = await _context.Users
                .Include(u => u.Tokens.Where(t => t.Refresh == request.Token))
                .Include(u => u.Setting)
                .Include(u => u.Role)
                .FirstOrDefaultAsync(u => u.Tokens.Any(t => t.Refresh == request.Token));

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized("The provided refresh token is either invalid or expired.");
            }

            var token = user.Tokens.FirstOrDefault(t => t.Refresh == request.Token);

            // The request is refused with 401 when the matching token's IsValid returns false for
            // the current service time.
            if (token?.IsValid(_dateTimeService) == false)
            {
                return ApiResult.ResponseUnauthorized("The provided refresh token is either invalid or expired.");
            }

            var claims = GenerateClaims(user);
            var (accessToken, createdAt, expiresAt) = _tokenClaimsService.GenerateAccessToken(claims, 21600);

            // The old token is revoked at the new token's creation time, so the revocation and the
            // new issue share one timestamp.
            token.Revoke(createdAt);

            var newRefreshToken = _tokenClaimsService.GenerateRefreshToken();

            user.AddToken(new Token(accessToken, newRefreshToken, createdAt, expiresAt,
                TokenTypeEnum.Access));

            _userRepository.Update(user);
            await _uow.CommitAsync();
            return ApiResult<TokenResponse>.ResponseSuccess(
                new TokenResponse(accessToken,
                    createdAt,
                    expiresAt,
                    newRefreshToken,
                    user.RoleId ?? Guid.Empty));
        }
        catch (Exception e)
        {
            this._logger.LogInformationWithContext(e.InnerException?.Message ?? e.Message);
            return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
        }
    }

    /// <summary>
    /// Creates the user and, alongside it, a new tenant with its own Admin and User roles, app
    /// modules, admin permissions and placeholders. The registering user becomes that tenant's
    /// Admin. No token is returned, only a success message.
    /// </summary>
    public async Task<ApiResult<TokenResponse>> RegisterAsync(CustomRegisterRequest request)
{
    try
    {
        await request.ValidateAsync();

        if (!request.IsValid)
        {
            return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
        }

        if (await _userRepository.GetByEmailAsync(new Email(request.Email)) is not null)
        {
            return ApiResult.ResponseConflict($"The email '{request.Email}' has already been taken.");
        }

        // The username uniqueness check strips the spaces from the full name; for example, "Full
        // Name" is checked as "FullName".
        if (await _userRepository.GetByUsernameAsync(new Username(request.FullName.Replace(" ", ""))) is not null)
        {
            return ApiResult.ResponseConflict($"The Name '{request.FullName}' has already been taken.");
        }

        var newUser = new User(
            request.FullName,
            new Email(request.Email),
            _hashService.Hash(request.Password),
            request.Organization,
            "",
            request.PhoneNo);

        // The UserRegistered event and the verification-email event are added before any save, so
        // both travel with the user entity.
        newUser.AddDomainEvent(new UserRegistered(newUser));

        // This adds an EmailValidation token to the new user's tokens, and the event carries that
        // same token.
        var emailVerificationToken = GenerateVerificationToken(newUser, TokenTypeEnum.EmailValidation);
        newUser.AddDomainEvent(new OnRegisterUserVerificationEmailSent(newUser, emailVerificationToken));
        // Create a new tenant
        var tenant = new Tenant
        {
            Name = newUser.FullName,
            Phone = newUser.PhoneNo,
            CreatedAt = DateTime.Now,
            CountryCode= newUser.CountryCode
        };
        // The tenant is saved first so that tenant.Id exists before the roles and the user point
        // to it.
        _context.Tenants.Add(tenant);
        await _context.SaveChangesAsync();
        // Every new tenant gets exactly two roles, "Admin" and "User".
        List<Role> roles = new List<Role>();
        roles.Add(new Role() { Name = "Admin", CreatedAt = DateTime.Now, TenantId = tenant.Id, IsDeleted = false });
        roles.Add(new Role() { Name = "User", CreatedAt = DateTime.Now, TenantId = tenant.Id, IsDeleted = false });
        _context.Roles.AddRange(roles);
        // The roles are saved here so their Ids exist before RoleId is set on the user.
        _context.SaveChanges();
        // The registering user is given the tenant's newly created Admin role.
        newUser.RoleId = roles.FirstOrDefault(p=>p.Name=="Admin").Id;
            // Associate the new user with the tenant
            newUser.TenantId = tenant.Id;
        _context.Users.Add(newUser);
        // The user is saved, with TenantId and RoleId already set, before the module and
        // permission seeding below runs and receives this user's email.
        await _context.SaveChangesAsync();
        // The tenant's app modules are written before the seed calls that link the Admin role and
        // the user to modules.
        await _appModuleRepository.SaveAppModulesDataForNewTenant(tenant.Id);
        // The new Admin role and user get the permissions and module links the seed gives the
        // fixed tenant's admin.
        await DatabaseContextSeed.AddPermissionsForAdminUser(_context, tenant.Id.ToString());
        await DatabaseContextSeed.AddRoleAppModulesForAdminUser(_context, tenant.Id.ToString());
        // The user's email address is passed so the seed can attach app modules to this user.
        await DatabaseContextSeed.AddUserAppModulesForAdminUser(_context, tenant.Id.ToString(), newUser.Email.Address);
        // Appeal templates use the tenant's own placeholders, which only the seed writes (for the
        // fixed tenant): the new tenant gets a copy of that set.
        _context.Placeholders.AddRange(_context.Placeholders.AsNoTracking()
            .Where(p => p.TenantId == Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")).ToList()
            .Select(p => new Domain.Entities.AppealManagement.Placeholder { Name = p.Name, ResolutionProperty = p.ResolutionProperty, TenantId = tenant.Id }));
        // This final commit saves the placeholder copies added just above.
        await _uow.CommitAsync();

        return ApiResult.ResponseSuccess("User registered successfully!");
    }
    catch (Exception e)
    {
        this._logger.LogInformationWithContext(e.InnerException?.Message ?? e.Message);
        return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
    }
}


    /// <summary>
    /// Refuses accounts that are already confirmed. Otherwise it adds a new EmailValidation token
    /// and a verification-email event to the user, then saves.
    /// </summary>
    public async Task<ApiResult> ResendAccountVerificationEmailAsync(ResendAccountVerificationEmailRequest request)
    {
        try
        {
            await request.ValidateAsync();

            if (!request.IsValid)
            {
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
            }

            // The user is tracked by _context, so SaveChangesAsync below stores the new token and
            // the UpdatedAt change.
            var user = await _context.Users.Where(u => u.Email.Address == request.Email).FirstOrDefaultAsync();

            if (user is null)
            {
                return ApiResult.ResponseNotFound($"No account found with the email '{request.Email}'. Please verify your email or sign up for a new account.");
            }

            if (user.Status == UserStatus.Confirmed)
            {
                return ApiResult.ResponseConflict($"Your account has already been verified.");
            }

            var emailVerificationToken = GenerateVerificationToken(user, TokenTypeEnum.EmailValidation);

            user.AddDomainEvent(new OnRegisterUserVerificationEmailSent(user, emailVerificationToken));
            user.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess($"A verification email has been sent to the email address associated with your account. Please check your inbox and follow the instructions to complete the verification process.");
        }
        catch (Exception e)
        {
            this._logger.LogInformationWithContext(e.InnerException?.Message ?? e.Message);
            return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
        }
    }

    /// <summary>
    /// Matches the request token against stored tokens by access string, then parses it to find the
    /// user by its email claim. Non-admin users get default settings; other users raise
    /// AccountVerified.
    /// </summary>
    public async Task<ApiResult<UserVerifyResponse>> VerifyAccountAsync(AccountVerificationRequest request)
    {
        try
        {
            await request.ValidateAsync();
            if (!request.IsValid)
            {
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
            }
            // The lookup uses only the access string; the token type is not part of the filter.
            var token = await _context.Tokens.FirstOrDefaultAsync(t => t.Access == request.Token);
            if (token is null)
            {
                return ApiResult.ResponseUnauthorized(
                    $"The provided refresh token is either invalid or expired.");
            }
            if (!token.IsValid(_dateTimeService))
            {
                return ApiResult.ResponseUnauthorized(
                    $"The provided refresh token is either invalid or expired.");
            }

            var handler = new JwtSecurityTokenHandler();
            // The token string has already been matched to a stored token above. Here it is only
            // parsed to read its claims.
            var jsonToken = handler.ReadJwtToken(request.Token);
            // First throws if the token has no "email" claim, and the outer catch turns that into
            // a 500.
            var userEmail = jsonToken.Claims.First(c => c.Type == "email").Value;
            var userInfo = _context.Users.Include(u=>u.Role).
                Where(u => u.Email.Address == userEmail).FirstOrDefault();
            if (userInfo is null)
            {
                return ApiResult.ResponseNotFound("The email address you provided does not exist in our records. Please ensure you have entered a valid email address.");
            }

            else if (userInfo.Status == UserStatus.Confirmed)
            {
                // An already confirmed account still gets IsPasswordSet, so the client can decide
                // whether to ask for a password.
                return ApiResult<UserVerifyResponse>.ResponseConflict(new UserVerifyResponse()
                {
                    IsPasswordSet = !string.IsNullOrEmpty(userInfo.HashedPassword)
                }, $"Your account has already been verified.");
            }
            // Finds the Admin role of the user's own tenant. SingleOrDefault throws if that tenant
            // has more than one role named "Admin".
            var _adminRole=_context.Roles.Where(r=>r.Name=="Admin" && r.TenantId == userInfo.TenantId).SingleOrDefault();
            userInfo.Status = UserStatus.Confirmed;
            // A user whose role is set and differs from the tenant's Admin role gets a new
            // Setting. The Admin, a user with no role, and a tenant with no Admin role take the
            // else branch and raise AccountVerified instead.
            if (userInfo.RoleId.HasValue && userInfo.RoleId.Value!=Guid.Empty 
                && userInfo.Role!=null && _adminRole!=null && userInfo.Role.Id != _adminRole.Id)
            {
                // Fixed default values for currency, time zone, date format and time format; they
                // are added to the context along with the user.
                var _setting = new Setting("PKR", "Asia/Karachi", "dd/MM/yyyy", "hh:mm tt");
                userInfo.SetSettings(_setting);
                _context.Settings.Add(_setting);
            }
            else
            {
                userInfo.AddDomainEvent(new AccountVerified(userInfo));
            }
            userInfo.UpdatedAt = DateTime.UtcNow;
            _context.Users.Update(userInfo);
            await _context.SaveChangesAsync();
            // IsPasswordSet is false when the hash is null or empty. This is the same case that
            // AuthenticateAsync refuses before comparing passwords.
            return ApiResult<UserVerifyResponse>.ResponseSuccess(new UserVerifyResponse()
            {
                IsPasswordSet= !string.IsNullOrEmpty(userInfo.HashedPassword)
            }, $"Congratulations! Your account has been successfully verified.");
        }
        catch (Exception e)
        {
            this._logger.LogInformationWithContext(e.InnerException?.Message ?? e.Message);
            return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
        }
    }

    /// <summary>
    /// Adds a ResetPassword token to the user and raises PasswordResetRequested carrying that
    /// token, then commits through the unit of work.
    /// </summary>
    public async Task<ApiResult> SendResetPasswordEmailAsync(ForgotPasswordRequest request)
    {
        try
        {
            await request.ValidateAsync();

            if (!request.IsValid)
            {
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
            }
            var user = await _userRepository.GetByEmailAsync(new Email(request.Email));

            if (user is null)
            {
                return ApiResult.ResponseNotFound("The email address you entered does not exist in our records. Please verify and enter a valid email address.");
            }

            var passwordResetToken = GenerateVerificationToken(user, TokenTypeEnum.ResetPassword);
            user.AddDomainEvent(new PasswordResetRequested(user, passwordResetToken));
            _userRepository.Update(user);
            await _uow.CommitAsync();

            return ApiResult.ResponseSuccess(
                $"We've sent an email to '{request.Email}' with instructions to reset your password. Please check your inbox and follow the steps provided.");
        }
        catch (Exception e)
        {
            this._logger.LogInformationWithContext(e.InnerException?.Message ?? e.Message);
            return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
        }
    }

    /// <summary>
    /// Accepts a stored verification token, identifies the user from its email claim, replaces the
    /// password hash, marks the account Confirmed and revokes the token.
    /// </summary>
    public async Task<ApiResult> ResetPasswordAsync(ResetPasswordRequest request)
    {
        try
        {
            await request.ValidateAsync();

            if (!request.IsValid)
            {
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
            }
            // Requiring an empty Refresh string limits the match to tokens made by
            // GenerateVerificationToken, leaving out login tokens, which carry a refresh string.
            var token = await _context.Tokens.FirstOrDefaultAsync(t => t.Access == request.Token && string.IsNullOrEmpty(t.Refresh));
            if (token is null)
            {
                return ApiResult.ResponseUnauthorized(
                    $"The provided refresh token is either invalid or expired.");
            }
            if (!token.IsValid(_dateTimeService))
            {
                return ApiResult.ResponseUnauthorized(
                    $"The provided refresh token is either invalid or expired.");
            }

            var handler = new JwtSecurityTokenHandler();
            var jsonToken = handler.ReadJwtToken(request.Token);
            var userEmail = jsonToken.Claims.First(c => c.Type == "email").Value;
            var user = await _userRepository.GetByEmailAsync(new Email(userEmail));
            if (user is null)
            {
                return ApiResult.ResponseConflict("The email address you entered does not exist in our records. Please verify that you have entered a valid email address.");
            }
            user.SetHashedPassword(_hashService.Hash(request.NewPassword));
            // A successful reset also confirms the account, so a user who never verified their
            // email becomes Confirmed here.
            user.Status = UserStatus.Confirmed;
            user.AddDomainEvent(new PasswordResetSucceeded(user));
            user.UpdatedAt = DateTime.UtcNow;
            // The token is revoked after use at the current UTC time, in the same save as the new
            // password.
            token.Revoke(DateTime.UtcNow);
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess(
                $"Your password has been successfully reset.");
        }
        catch (Exception e)
        {
            this._logger.LogInformationWithContext(e.InnerException?.Message ?? e.Message);
            return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
        }
    }
    /// <summary>
    /// Follows the same token and email steps as ResetPasswordAsync, but only replaces the hash. It
    /// does not change Status or raise an event.
    /// </summary>
    public async Task<ApiResult> SetPasswordAsync(SetPasswordRequest request)
    {
        try
        {
            await request.ValidateAsync();

            if (!request.IsValid)
            {
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
            }
            var token = await _context.Tokens.FirstOrDefaultAsync(t => t.Access == request.Token && string.IsNullOrEmpty(t.Refresh));
            if (token is null)
            {
                return ApiResult.ResponseUnauthorized(
                    $"The provided refresh token is either invalid or expired.");
            }
            if (!token.IsValid(_dateTimeService))
            {
                return ApiResult.ResponseUnauthorized(
                    $"The provided refresh token is either invalid or expired.");
            }

            var handler = new JwtSecurityTokenHandler();
            var jsonToken = handler.ReadJwtToken(request.Token);
            var userEmail = jsonToken.Claims.First(c => c.Type == "email").Value;
            var user = await _userRepository.GetByEmailAsync(new Email(userEmail));
            if (user is null)
            {
                return ApiResult.ResponseConflict("The email address you entered does not exist in our records. Please verify that you have entered a valid email address.");
            }
            user.SetHashedPassword(_hashService.Hash(request.NewPassword));
            user.UpdatedAt = DateTime.UtcNow;
            token.Revoke(DateTime.UtcNow);
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess(
                $"Your password has been successfully set.");
        }
        catch (Exception e)
        {
            this._logger.LogInformationWithContext(e.InnerException?.Message ?? e.Message);
            return ApiResult.ResponseServerError("Server Error Occured! Please try again after some time.");
        }
    }

    #region non-public-members

    /// <summary>
    /// Builds the claims for login and refresh tokens. A fresh Jti is generated on each call, so
    /// each issued token gets its own identifier. Sub holds the full name, while NameIdentifier and
    /// UniqueName both hold the user Id. If Setting or Role is null, the interpolated claims become
    /// empty strings; for example, a user with no Setting gets a "Timezone" claim of "".
    /// </summary>
    private static Claim[] GenerateClaims(User user)
    {
        return new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user!.Id.ToString()!),
            new Claim(JwtRegisteredClaimNames.Email, user.Email.ToString(), ClaimValueTypes.Email),
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N")),
            new Claim(JwtRegisteredClaimNames.UniqueName, user!.Id.ToString()!),
            new Claim(JwtRegisteredClaimNames.Sub, user.FullName, ClaimValueTypes.String),
            new Claim("FullName", user.FullName, ClaimValueTypes.String),
            new Claim("Timezone", $"{user.Setting?.Timezone}", ClaimValueTypes.String),
            new Claim("Currency", $"{user.Setting?.Currency}", ClaimValueTypes.String),
            new Claim("DateFormat", $"{user.Setting?.DateFormat}", ClaimValueTypes.String),
            new Claim("TimeFormat", $"{user.Setting?.TimeFormat}", ClaimValueTypes.String),
            new Claim("Username", user.Username.ToString(), ClaimValueTypes.String),
            new Claim("RoleName", $"{user.Role?.Name}", ClaimValueTypes.String),
            new Claim("TenantId", user.TenantId.ToString(), ClaimValueTypes.String),
        };
    }

    /// <summary>
    /// Builds the smaller claim set for verification tokens: the id, a new Jti and the email.
    /// JwtRegisteredClaimNames.Email is the "email" claim type that the verification and password
    /// methods search for.
    /// </summary>
    private static Claim[] GenerateVerificationClaims(User user)
    {
        return new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user!.Id.ToString()!),
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N")),
            new Claim(JwtRegisteredClaimNames.UniqueName, user!.Id.ToString()!),
            new Claim(JwtRegisteredClaimNames.Email, user.Email.ToString(), ClaimValueTypes.Email),
        };
    }

    /// <summary>
    /// Creates a token with an empty refresh string, passing 5000 to GenerateAccessToken, and adds
    /// it to the user's tokens. The caller must save the user for the token to be stored and later
    /// found by its access string.
    /// </summary>
    public Token GenerateVerificationToken(User user, TokenTypeEnum tokenType)
    {
        var claims = GenerateVerificationClaims(user);

        var (accessToken, createdAt, expiresAt) = _tokenClaimsService.GenerateAccessToken(claims, 5000);

        var token = new Token(accessToken, string.Empty, createdAt, expiresAt, tokenType);
        user.AddToken(token);

        return token;
    }

    #endregion
}
