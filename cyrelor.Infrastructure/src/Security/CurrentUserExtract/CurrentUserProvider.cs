/*
 * Builds a CurrentUser from the claims of the current HTTP request's user, read through
 * IHttpContextAccessor. GetCurrentUser first requires an HttpContext, then, if the principal
 * carries any claims at all, reads ten values, each from the first claim of its type. With no
 * claims it returns null instead of a user.
 */
using System.Security.Claims;
using Throw;
using Microsoft.AspNetCore.Http;
using cyrelor.Domain.Extensions;
namespace cyrelor.Infrastructure.Security.CurrentUserExtract;
public class CurrentUserProvider : ICurrentUserProvider
{
        private readonly IHttpContextAccessor _httpContextAccessor;
        public CurrentUserProvider(IHttpContextAccessor _httpContextAccessor)
        {
            this._httpContextAccessor =_httpContextAccessor;
        }
        
        public CurrentUser GetCurrentUser()
        {
             // Outside a request HttpContext is null and this throws, before any claim is read.
             _httpContextAccessor.HttpContext.ThrowIfNull();
            
             if (CheckForValidClaims()) 
             {
                // Guid.Parse throws if the NameIdentifier claim is absent or not a GUID, so a
                // principal with other claims but no valid id fails here instead of returning
                // null.
                Guid loggedInUserId = Guid.Parse(GetSingleClaimValue(ClaimTypes.NameIdentifier));
                string loggedInUserEmail = GetSingleClaimValue(ClaimTypes.Email);
                // The remaining values come from custom claim types; any that is missing becomes
                // null in the CurrentUser without an error.
                string loggedInUserFullName = GetSingleClaimValue("FullName");
                string loggedInUserName = GetSingleClaimValue("Username");
                string loggedInUserTimeZone = GetSingleClaimValue("Timezone");
                string loggedInUserCurrency = GetSingleClaimValue("Currency");
                string loggedInUserDateFormat = GetSingleClaimValue("DateFormat");
                string loggedInUserTimeFormat = GetSingleClaimValue("TimeFormat");
                string Role = GetSingleClaimValue("RoleName");
                string TenantId = GetSingleClaimValue("TenantId");
                
                return new CurrentUser(loggedInUserId, loggedInUserFullName, loggedInUserEmail,loggedInUserName,loggedInUserTimeZone
                ,loggedInUserCurrency, loggedInUserDateFormat, loggedInUserTimeFormat, Role, TenantId);
             }
               // Reached only when the principal has no claims at all, for example an
               // unauthenticated request.
               return null;
        }

        private List<string> GetClaimValues(string claimType)
        {
            return _httpContextAccessor.HttpContext.User.Claims
                .Where(claim => claim.Type == claimType)
                .Select(claim => claim.Value)
                .ToList();
        }

        /// <summary>
        /// Takes the first claim of the type, so duplicates after it are ignored; returns null when
        /// none matches.
        /// </summary>
        private string GetSingleClaimValue(string claimType)
        {
            IEnumerable<Claim>? claims = _httpContextAccessor.HttpContext.User.Claims;
            Claim? claim = claims?.FirstOrDefault(c => c.Type == claimType);
            return claim?.Value;
        }

        /// <summary>
        /// Passes when the principal has any claim of any type; it does not check that the claims
        /// read later are present.
        /// </summary>
        private bool CheckForValidClaims()
        {
            return _httpContextAccessor.HttpContext.User.Claims.Any();
        }


        
    }
