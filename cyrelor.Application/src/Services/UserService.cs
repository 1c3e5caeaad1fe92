/*
 * Creates, edits, soft-deletes, activates and re-verifies users, and records their leaves, all
 * through the EF Core DatabaseContext. Most lookups pass through FilterByTenant with the tenant
 * provider, so a user of another tenant is reported as not found. Notifications are attached to
 * entities as domain events before SaveChangesAsync runs. Create and update finish by reloading
 * the stored user through GetUserById. Every method except UpdateUserLeaves turns a thrown
 * exception into a server-error result, preferring the inner exception's message.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.User;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.User;
using cyrelor.Application.Responses.User;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.ValueObjects;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.Events.UserEvents;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;

namespace cyrelor.Application.Services;

public partial class UserService : IUserService, IAppService
{
     /// <summary>
     /// Supplies the caller's identity; CreateUser and UpdateUserStatus use it to require a
     /// logged-in session.
     /// </summary>
     private readonly ICurrentUserProvider _currentUser;
     private readonly DatabaseContext _context;

     private readonly IAuthenticationService _authenticationService;

     /// <summary>
     /// Feeds FilterByTenant, which limits the user lookups below to the caller's tenant.
     /// </summary>
     private readonly ITenantProvider _tenantProvider;

     public UserService(ICurrentUserProvider currentUser, DatabaseContext context, IAuthenticationService authenticationService, ITenantProvider tenantProvider)
     {
          _currentUser = currentUser;
          _context = context;
          _authenticationService = authenticationService;
          _tenantProvider = tenantProvider;
     }

     /// <summary>
     /// Adds a user to the caller's tenant with no password: the user is welcomed, the admin told,
     /// and a verification mail sent whose token later verifies the account and sets the password.
     /// </summary>
     public async Task<ApiResult<UserResponse>> CreateUser(CreateUserRequest request)
     {
          try
          {
               // Validation runs before any database access, so an invalid request returns a
               // bad-request error list without touching the context.
               await request.ValidateAsync();
               if (!request.IsValid)
               {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
               }

               var currentUser = _currentUser.GetCurrentUser();
               // The caller is reloaded within its tenant, and the new user inherits this record's
               // organization and tenant. If the record is not found, the result is unauthorized.
               var admin = await _context.Users.Where(query => query.Id == currentUser.Id).FilterByTenant(_tenantProvider)
                    .FirstOrDefaultAsync();
               if (admin is null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

               // A stored user with the same email address ends the call with a conflict before
               // anything is added.
               if (await _context.Users.AnyAsync(u => u.Email.Address == request.Email))
                    return ApiResult.ResponseConflict($"The email '{request.Email}' has already been taken.");

               // The empty third argument leaves the new user without a password, and a null
               // country code is stored as an empty string.
               var user = new User(request.UserName, new Email(request.Email), "", admin.Organization, request.CountryCode ?? "", request.PhoneNumber)
               {
                    Designation = request.Designation ?? "",
                    RoleId = request.RoleID,
                    TenantId = admin.TenantId
               };
               _context.Users.Add(user);
               // The link rows copy user.Id and user.TenantId, so they are built only after the
               // tenant has been set above.
               AddUserLinks(user, request.TeamsIds, request.AssignedModuleIds, request.AssignedPayerTypeIds);

               // The token is created before saving and carried inside the verification event.
               var confirmationToken = _authenticationService.GenerateVerificationToken(user, TokenTypeEnum.VerifyEmail);
               user.AddDomainEvent(new UserAdded(user));
               user.AddDomainEvent(new UserVerificationEmailSent(user, confirmationToken));
               admin.AddDomainEvent(new ToAdmin_UserAdded(admin, user));
               // A single save stores the user, its links and the three queued events together.
               await _context.SaveChangesAsync();

               return await GetUserById(user.Id);
          }
          catch (Exception err)
          {
               return ApiResult.ResponseServerError(err.InnerException?.Message ?? err.Message);
          }
     }

     /// <summary>
     /// Overwrites the user's details and replaces its modules, payer types and team with those of
     /// the request.
     /// </summary>
     public async Task<ApiResult<UserResponse>> UpdateUser(UpdateUserRequest request)
     {
          try
          {
               await request.ValidateAsync();
               if (!request.IsValid)
               {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
               }

               // The link collections are loaded here because they are cleared further down.
               var user = await _context.Users.Where(query => query.Id == request.Id).FilterByTenant(_tenantProvider)
                    .Include(u => u.UserTeams).Include(u => u.UserAppModules).Include(u => u.UserPayerTypes)
                    .FirstOrDefaultAsync();
               if (user is null)
                    return ApiResult.ResponseNotFound("User not found!");

               // The user's own row is excluded, so resubmitting its current email is not treated
               // as a conflict.
               if (await _context.Users.AnyAsync(u => u.Id != user.Id && u.Email.Address == request.Email))
                    return ApiResult.ResponseConflict($"The email '{request.Email}' has already been taken.");

               user.SetFullName(request.UserName);
               // The username is the full name with its spaces removed; for example, "Ann Lee"
               // becomes "AnnLee".
               user.SetUsername(request.UserName.Replace(" ", ""));
               user.SetEmail(request.Email);
               user.SetDesignation(request.Designation ?? "");
               user.SetPhohneNo(request.PhoneNumber);
               user.CountryCode = request.CountryCode ?? "";
               user.RoleId = request.RoleID;
               // Team rows are only flagged as deleted, while module and payer-type rows are
               // removed outright.
               foreach (var userTeam in user.UserTeams)
                    userTeam.IsDeleted = true;
               _context.UserAppModules.RemoveRange(user.UserAppModules);
               _context.UserPayerTypes.RemoveRange(user.UserPayerTypes);
               // The cleared links are saved here, and the new ones are added and saved in a
               // second round.
               await _context.SaveChangesAsync();

               // The request carries a single team; Guid.Empty means no team, and any other id
               // becomes a one-element array.
               AddUserLinks(user, request.TeamId == Guid.Empty ? null : [request.TeamId], request.AssignedModuleIds, request.AssignedPayerTypeIds);
               await _context.SaveChangesAsync();

               return await GetUserById(user.Id);
          }
          catch (Exception err)
          {
               return ApiResult.ResponseServerError(err.InnerException?.Message ?? err.Message);
          }
     }

     /// <summary>
     /// Soft-deletes a user of the caller's tenant.
     /// </summary>
     public async Task<ApiResult> DeleteUser(Guid roleID)
     {
          try
          {
               // The roleID argument is matched against the user's Id.
               var user = await _context.Users.Where(query => query.Id == roleID).FilterByTenant(_tenantProvider)
                    .FirstOrDefaultAsync();
               if (user is null)
                    return ApiResult.ResponseNotFound("User not found!");

               // This is a soft delete: the row stays and only its IsDeleted flag is set.
               user.IsDeleted = true;
               await _context.SaveChangesAsync();

               return ApiResult.ResponseSuccess("User Deleted Successfully!");
          }
          catch (Exception err)
          {
               return ApiResult.ResponseServerError(err.InnerException?.Message ?? err.Message);
          }
     }

     public async Task<ApiResult> UpdateUserStatus(bool isActive, Guid userId)
     {
          try
          {
               var currentUser = _currentUser.GetCurrentUser();

               if (currentUser is null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

               var user = await _context.Users.Where(query => query.Id == userId).FilterByTenant(_tenantProvider)
                    .FirstOrDefaultAsync();
               if (user is null)
                    return ApiResult.ResponseNotFound("User not found!");

               // An empty hashed password marks a user who has not finished registration, and such
               // a user's status cannot be changed.
               if (string.IsNullOrEmpty(user.HashedPassword))
               {
                    return ApiResult.ResponseBadRequest("User has not completed the registration yet! you can not change status at this time!");
               }

               // Passing true sets Active and false sets InActive.
               user.Status = isActive ? UserStatus.Active : UserStatus.InActive;
               _context.Users.Update(user);
               await _context.SaveChangesAsync();

               return ApiResult.ResponseSuccess("User Status Changed Successfully!");
          }
          catch (Exception err)
          {
               return ApiResult.ResponseServerError(err.InnerException?.Message ?? err.Message);
          }
     }

     public async Task<ApiResult> ResendAccountVerificationEmailAsync(ResendVerificationEmailRequest request)
     {
          try
          {
               await request.ValidateAsync();
               if (!request.IsValid)
               {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
               }

               // The account is found by email address within the caller's tenant.
               var user = await _context.Users.Where(u => u.Email.Address == request.Email).FilterByTenant(_tenantProvider)                                            
                    .FirstOrDefaultAsync();
               if (user is null)
               {
                    return ApiResult.ResponseNotFound(
                        $"No account found with the email '{request.Email}'. Please verify your email or sign up for a new account.");
               }

               // An Active status counts as already verified, so no new mail is queued.
               if (user.Status == UserStatus.Active)
               {
                    return ApiResult.ResponseConflict("Your account has already been verified.");
               }
               // Each call issues a fresh token.
               var confirmationToken = _authenticationService.GenerateVerificationToken(user, TokenTypeEnum.VerifyEmail);
          
                user.AddDomainEvent(new UserVerificationEmailSent(user, confirmationToken));
               // The UTC timestamp is set on the same save that stores the queued event.
               user.UpdatedAt = DateTime.UtcNow;

               await _context.SaveChangesAsync();
          
               return ApiResult.ResponseSuccess("A verification email has been sent to the email address associated with selected account. Please ask customer to check their inbox and follow the instructions to complete the verification process.");
          }
          catch (Exception err)
          {
               return ApiResult.ResponseServerError(err.InnerException?.Message ?? err.Message);
          }
     }

     public async Task<ApiResult> UpdateUserLeaves(CreateUserLeaveRequest request)
     {
          var user = await _context.Users.Where(query => query.Id == request.UserId).FilterByTenant(_tenantProvider)
               .FirstOrDefaultAsync();
          if (user is null)
               return ApiResult.ResponseNotFound("User not found!");

          UserLeaves userLeaves = new()
          {
               UserId = request.UserId,
               StartDate = request.StartDate,
               EndDate = request.EndDate,
               NumberOfDays = (request.EndDate.Date - request.StartDate.Date).Days + 1,
               Reason = request.Reason,
               Status = "",
               IsHalfLeave = request.IsHalfLeave
          };

          _context.UserLeaves.Add(userLeaves);
          await _context.SaveChangesAsync();

          return ApiResult.ResponseSuccess("Leave request has been successfully submitted.");
     }

     /// <summary>
     /// Adds the user's team, module and payer-type rows in the user's tenant.
     /// </summary>
     private void AddUserLinks(User user, Guid[]? teamIds, Guid[]? moduleIds, Guid[]? payerTypeIds)
     {
          // A null array is treated as empty, and Distinct removes repeated ids, so [a, a, b]
          // produces two rows. Each row takes the user's tenant.
          _context.UserTeams.AddRange((teamIds ?? []).Distinct().Select(id => new UserTeam { UserId = user.Id, TeamId = id, TenantId = user.TenantId }));
          _context.UserAppModules.AddRange((moduleIds ?? []).Distinct().Select(id => new UserAppModule { UserId = user.Id, AppModuleId = id, TenantId = user.TenantId }));
          _context.UserPayerTypes.AddRange((payerTypeIds ?? []).Distinct().Select(id => new UserPayerType { UserId = user.Id, PayerTypeId = id, TenantId = user.TenantId }));
     }
}
