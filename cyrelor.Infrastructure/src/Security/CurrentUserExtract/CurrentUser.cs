/*
 * Carries a user's identity, display preferences, role name and tenant id as one immutable value.
 */
using System;

namespace cyrelor.Infrastructure.Security.CurrentUserExtract
{
  public record CurrentUser(
   Guid Id,
   string fullName,
   string Email,
   string Username,
   string Timezone,
   string Currency,
   string DateFormat,
   string TimeFormat, 
   string RoleName,
   string TenantId);
}
