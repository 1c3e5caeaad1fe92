using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace cyrelor.Tests;

/// <summary>
/// One program for the whole run, started by WebApplicationFactory on a database of its own that
/// is dropped at the end.
/// </summary>
public sealed class ProgramFixture : IAsyncLifetime
{
    public static readonly Guid SeedTenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A");
    public static readonly Guid SeedAdminId = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8");

    private readonly NpgsqlConnectionStringBuilder _database = new(
        Environment.GetEnvironmentVariable("ConnectionStrings__Database")
        ?? "Host=127.0.0.1;Port=5432;Database=cyrelor;Username=cyrelor;Password=cyrelor")
    {
        Database = "cyrelor_test_" + Guid.NewGuid().ToString("N")[..12]
    };

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public Task InitializeAsync()
    {
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            builder.UseSetting("ConnectionStrings:Database", _database.ConnectionString));
        // Building the host runs the start: schema and seed.
        _ = Factory.Services;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A scope of the program's container in which the request's user holds these claims, as the
    /// web layer would set them.
    /// </summary>
    public AsyncServiceScope Scope(params Claim[] claims)
    {
        var scope = Factory.Services.CreateAsyncScope();
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(claims, claims.Length > 0 ? "Bearer" : null)),
            RequestServices = scope.ServiceProvider
        };
        return scope;
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        var admin = new NpgsqlConnectionStringBuilder(_database.ConnectionString) { Database = "postgres" };
        await using var connection = new NpgsqlConnection(admin.ConnectionString);
        await connection.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database.Database}\" WITH (FORCE)", connection);
        await drop.ExecuteNonQueryAsync();
    }
}

[CollectionDefinition("program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}
