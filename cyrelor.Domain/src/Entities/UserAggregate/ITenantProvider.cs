/*
 * Exposes one method that returns the identifier of the current tenant.
 */
using cyrelor.Shared.Abstractions;
using System;

namespace cyrelor.Domain.Entities.UserAggregate
{
    public interface ITenantProvider : IAppService
    {
        Guid GetCurrentTenantId();
    }
}
