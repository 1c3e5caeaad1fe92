using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace cyrelor.Infrastructure.Extensions;

public static class DatabaseFacadeExtensions
{
    /// <summary>
    /// Runs the SQL as given and loads every row it returns.
    /// </summary>
    public static Task<List<T>> ExecuteAndLoadObjectsAsync<T>(this DatabaseFacade database, string sql)
        => database.SqlQueryRaw<T>(sql).ToListAsync();
}
