/*
 * Generic repository that adds a whole T in one call and saves through a separate
 * SaveChangesAsync.
 */
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories
{
    public interface IInsuranceARRepository<T> where T : class
    {
        Task AddRangeAsync(T records);
        Task SaveChangesAsync();
    
    }
}
