/*
 * Reads the current tenant from the "TenantId" claim of the request's user. It returns the default
 * Guid when there is no HTTP context, no such claim, or a value that does not parse as a Guid.
 */
using Microsoft.AspNetCore.Http;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.UserAggregate;

public class TenantProvider : ITenantProvider, IAppService
{
    private readonly IHttpContextAccessor _accessor;

    public TenantProvider(IHttpContextAccessor accessor)
    {
        _accessor = accessor;
    }

    public Guid GetCurrentTenantId()
    {
        var tenantIdClaim = _accessor?.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "TenantId")?.Value;

        Guid.TryParse(tenantIdClaim, out var tenantId);

        return tenantId;
    }
}
