/*
 * Provides a generic data-access layer over one entity set of the database context, used as a base
 * class whose lookups derived repositories can override. Queries take a readOnly flag that
 * switches to untracked results, and lookups by Guid build their id predicate with
 * GetIdExpression. Write methods only stage changes: nothing here calls SaveChanges, so a caller
 * must save the context afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq.Expressions;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using Ardalis.GuardClauses;
using System.Linq;

namespace cyrelor.Infrastructure.Data.Repositories.Common
{
    public class EfRepository<T> : IAsyncRepository<T> where T : class, IAggregateRoot
    {
        private readonly DatabaseContext _dbContext;

        public EfRepository(DatabaseContext dbContext)
        {
            _dbContext = dbContext;
        }

        protected DbSet<T> DbSet => _dbContext.Set<T>();

        /// <summary>
        /// When readOnly is true, the entity comes back untracked, so later edits to it are not
        /// saved unless it is attached again. When it is false, the entity stays tracked for a
        /// following save.
        /// </summary>
        public virtual async Task<T?> GetByIdAsync(Guid id, bool readOnly = false)
        {
            return await (readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>())
                .FirstOrDefaultAsync(GetIdExpression(id));
        }

        public async Task<IEnumerable<T>> GetAllAsync(bool readOnly = false)
        {
            return await (readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>())
                .ToListAsync();
        }

        public async Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate, bool readOnly = false)
        {
            return await (readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>())
                .Where(predicate)
                .ToListAsync();
        }

        public async Task<T> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate, bool readOnly = false)
        {
            return await (readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>())
                .FirstOrDefaultAsync(predicate);
        }

        public async Task<bool> AnyAsync(Expression<Func<T, bool>> predicate, bool readOnly = false)
        {
            return await (readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>())
                .AnyAsync(predicate);
        }

        public void Add(T entity)
        {
            _dbContext.Set<T>().Add(entity);
        }

        public void AddRange(IEnumerable<T> entities)
        {
            _dbContext.Set<T>().AddRange(entities);
        }

        /// <summary>
        /// The entity is staged before the method returns, so the returned task is already
        /// complete.
        /// </summary>
        public async Task AddAsync(T entity)
        {
            _dbContext.Set<T>().Add(entity);
        }

        public Task AddRangeAsync(IEnumerable<T> entities)
        {
            _dbContext.Set<T>().AddRangeAsync(entities);
            return Task.CompletedTask;
        }

        public void Update(T entity)
        {
            _dbContext.Set<T>().Update(entity);
        }

        public void UpdateRange(IEnumerable<T> entities)
        {
            _dbContext.Set<T>().UpdateRange(entities);
        }

        public void Remove(T entity)
        {
            _dbContext.Set<T>().Remove(entity);
        }

        public void RemoveRange(IEnumerable<T> entities)
        {
            _dbContext.Set<T>().RemoveRange(entities);
        }

        /// <summary>
        /// A null predicate counts every row of the set.
        /// </summary>
        public async Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null, bool readOnly = false)
        {
            var query = readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>();
            return predicate == null
                ? await query.CountAsync()
                : await query.CountAsync(predicate);
        }

        /// <summary>
        /// This disposes the context itself, so any other repository or service given the same
        /// context instance can no longer use it.
        /// </summary>
        public void Dispose()
        {
            _dbContext.Dispose();
        }

        public async Task<(int, string)> ExecuteSqlRawAsync(string sql, params object[] parameters)
        {
            // Returns the affected-row count reported by the database together with the SQL text
            // as passed in; the parameters are handed to EF Core unchanged.
            var result = await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters);
            return (result, sql);
        }

        public Task<double?> GetAverageAsync(string columnName, Expression<Func<T, bool>>? predicate = null, bool readOnly = false)
        {
            // The query runs synchronously on a thread-pool thread; only the named column is
            // selected, as a nullable double, and the average is taken in memory.
            return Task.Run(() =>
            {
                var query = readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>();

                var filteredQuery = predicate == null ? query : query.Where(predicate);

                var values = filteredQuery
                    .Select(entity => EF.Property<double?>(entity, columnName))
                    .ToList();

                // No rows gives null. Otherwise Average skips null values: for example, 2, null
                // and 4 give 3, and a list of only nulls gives null.
                return values.Count == 0 ? null : values.Average();
            });
        }

        // Helper expression for Id comparison. Override in derived classes if needed.
        public Expression<Func<T, bool>> GetIdExpression(Guid id)
        {
            // Try to find an "Id" property using reflection
            var param = Expression.Parameter(typeof(T), "e");
            // Builds e => e.Id == id; Expression.Property throws if T has no Id member, and
            // Expression.Equal throws if that member's type cannot be compared with a Guid.
            var property = Expression.Property(param, "Id");
            var constant = Expression.Constant(id);
            var equal = Expression.Equal(property, constant);
            return Expression.Lambda<Func<T, bool>>(equal, param);
        }

        /// <summary>
        /// Runs the same id lookup as the base GetByIdAsync and loads no related entities.
        /// </summary>
        public async Task<T?> GetDependenciesAsync(Guid id, bool readOnly = false)
        {
            var query = readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>();
            return await query.FirstOrDefaultAsync(GetIdExpression(id));
        }

        public virtual async Task<IEnumerable<T>> GetWithFilterAndProjectionAsync(
            string? filter,
            IEnumerable<string>? columnsName,
            BaseEnumerableSpecification<T> specification,
            bool readOnly = false
        )
        {
            var query = readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>();
            // Filtering, projection and the specification are all handled by
            // ProjectToDynamicAsync; only the tracking choice is made here.
            return await query.ProjectToDynamicAsync(filter, columnsName, specification);
        }

        public virtual async Task<T?> GetWithFilterAndProjectionAsync(Guid id, string? filter, IEnumerable<string>? columnsName, bool readOnly = false)
        {
            var query = readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>();
            return await query.ProjectToDynamicAndExecuteFirstOrDefaultAsync(GetIdExpression(id), filter, columnsName);
        }

        public virtual async Task<T?> GetWithFilterAsync(Guid id, string? filter, bool readOnly = false)
        {
            var query = readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>();
            // The whole entity is loaded first, and FilterProperties then runs in memory on the
            // result; a missing id returns null without calling it.
            var entity = await query.FirstOrDefaultAsync(GetIdExpression(id));

            if (entity == null)
            {
                return null;
            }

            return entity.FilterProperties(filter);
        }

        public virtual async Task<IEnumerable<T>> GetWithFilterAsync(string? filter, BaseEnumerableSpecification<T> specification, bool readOnly = false)
        {
            var query = readOnly ? _dbContext.Set<T>().AsNoTracking() : _dbContext.Set<T>();
            var dataQuery = specification.Evaluate(query.AsQueryable());
            var data = await dataQuery.ToListAsync();
            // Select is lazy here, so FilterProperties runs on each element every time the
            // returned sequence is enumerated, not when this method completes.
            return data.Select(e => e.FilterProperties(filter));
        }
    }

}
