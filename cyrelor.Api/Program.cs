/*
 * Configures the web host by registering settings, infrastructure, application services and a
 * cache chosen by configuration. It then creates and seeds the database before serving requests.
 */
using cyrelor.Application;
using cyrelor.Infrastructure;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared;

// The code writes DateTime.Now and unspecified dates into timestamp columns.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);

builder.Services.ConfigureAppSettings();
builder.Services.AddHttpContextAccessor();
builder.Services.AddInfrastructure(builder.Configuration, builder.Environment.IsProduction());
builder.Services.AddApplication();
// When InMemoryOptions:Cache is true, the in-memory cache and its service are registered. When it
// is false or absent, the distributed memory cache is used instead.
if (builder.Configuration.GetValue<bool>("InMemoryOptions:Cache"))
    builder.Services.AddMemoryCache().AddMemoryCacheService();
else
    builder.Services.AddDistributedMemoryCache().AddDistributedCacheService();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
    await context.Database.EnsureCreatedAsync();
    await context.EnsureSeedDataAsync();
}

app.Run();

public partial class Program;
