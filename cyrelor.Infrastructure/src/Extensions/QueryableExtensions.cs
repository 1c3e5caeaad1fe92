using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Infrastructure.Extensions;

public static class QueryableExtensions
{
    /// <summary>
    /// Keeps the rows of the current request's tenant.
    /// </summary>
    public static IQueryable<T> FilterByTenant<T>(this IQueryable<T> query, ITenantProvider tenantProvider)
        where T : BaseEntity
    {
        var tenantId = tenantProvider.GetCurrentTenantId();
        return query.Where(e => e.TenantId == tenantId);
    }
}
