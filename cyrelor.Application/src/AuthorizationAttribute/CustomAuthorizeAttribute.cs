/*
 * Checks roles for MVC actions as an attribute. A request without an authenticated user gets 401.
 * Otherwise the user id is read from the NameIdentifier claim, and the user is loaded through an
 * IUserService taken from the request's services. The request passes only when the stored role
 * exactly matches one of the constructor's roles. Each failure sets context.Result, which ends the
 * request before the action runs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using System;
using System.Linq;
using System.Security.Claims;

namespace cyrelor.Application.AuthorizationAttribute
{
    public class CustomAuthorizeAttribute : AuthorizeAttribute, IAuthorizationFilter
    {
        private readonly string[] _requiredRoles;

        public CustomAuthorizeAttribute(params string[] roles)
        {
            _requiredRoles = roles;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var user = context.HttpContext.User;

            if (!user.Identity.IsAuthenticated)
            {
                context.Result = new UnauthorizedResult();
                return;
            }
            var userIdClaim = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

            if (string.IsNullOrEmpty(userIdClaim))
            {
                context.Result = new ForbidResult();
                return;
            }

            // Get User by Id from Service
            var userService = context.HttpContext.RequestServices.GetRequiredService<IUserService>();
            // A claim that is not a valid Guid is looked up as Guid.Empty instead of being
            // rejected here. Reading .Result waits on the lookup synchronously.
            var response = userService.GetUserById(Guid.TryParse(userIdClaim, out var userId) ? userId : Guid.Empty).Result;
            if (response == null || response.Value == null)
            {
                // A missing user returns 500 rather than 403.
                context.Result = new JsonResult(new { Error = "Error on Auth", Message = "Some Error Occured" }) { StatusCode = 500 };
                return;
            }

            var userRole = response.Value?.Role ?? string.Empty;

            // Matching requires the stored role to equal a required role exactly, so a required
            // "Admin" does not pass a role of "SuperAdmin". An empty role list always forbids.
            if (!_requiredRoles.Any(requiredRole => string.Equals(userRole, requiredRole, StringComparison.Ordinal)))
            {
                // With roles "Admin" and "Manager" the message reads "Requires roles: Admin,
                // Manager".
                context.Result = new JsonResult(new { Error = "Forbidden", Message = "Requires roles: " + string.Join(", ", _requiredRoles) }) { StatusCode = 403 };
            }
        }
    }
}
