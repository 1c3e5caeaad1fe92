using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace cyrelor.Infrastructure.Data.Repositories.Common
{
    /// <summary>
    /// The filtering, ordering and paging a caller hands to EfRepository; Evaluate applies it to
    /// the query before any rows are read.
    /// </summary>
    public abstract class BaseEnumerableSpecification<T>
    {
        public abstract IQueryable<T> Evaluate(IQueryable<T> query);
    }

    /// <summary>
    /// Projections of EfRepository's GetWithFilter* methods: columns and filter name the properties
    /// (filter comma-separated) that stay set; the others are left at their defaults. No names keep
    /// every property.
    /// </summary>
    public static class ProjectionExtensions
    {
        public static async Task<IEnumerable<T>> ProjectToDynamicAsync<T>(this IQueryable<T> query, string? filter,
            IEnumerable<string>? columnsName, BaseEnumerableSpecification<T> specification) where T : class
        {
            var data = await specification.Evaluate(query).ToListAsync();
            return data.Select(e => e.KeepProperties(columnsName).FilterProperties(filter)).ToList();
        }

        public static async Task<T?> ProjectToDynamicAndExecuteFirstOrDefaultAsync<T>(this IQueryable<T> query,
            Expression<Func<T, bool>> predicate, string? filter, IEnumerable<string>? columnsName) where T : class
        {
            var entity = await query.FirstOrDefaultAsync(predicate);
            return entity?.KeepProperties(columnsName).FilterProperties(filter);
        }

        public static T FilterProperties<T>(this T entity, string? filter) where T : class
            => entity.KeepProperties(filter?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        private static T KeepProperties<T>(this T entity, IEnumerable<string>? names) where T : class
        {
            if (names == null || !names.Any()) return entity;
            var copy = (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite && names.Contains(p.Name, StringComparer.OrdinalIgnoreCase)))
                property.SetValue(copy, property.GetValue(entity));
            return copy;
        }
    }
}
