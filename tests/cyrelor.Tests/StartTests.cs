/*
 * Checks what the program's start leaves in the database: the seed tenant, its admin and their
 * modules, and the reference data. It then checks what a save does, acting as the seed admin: it
 * stamps the tenant, writes audit rows, formats dates and soft-deletes. Finally it publishes an
 * entity's domain events through the program's mediator. The seed ids come from ProgramFixture, so
 * no sign-in is needed.
 */
using System.Globalization;
using System.Security.Claims;
using Claim = System.Security.Claims.Claim;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;
using cyrelor.Infrastructure.Data.Context;

namespace cyrelor.Tests;

[Collection("program")]
public class StartTests(ProgramFixture program)
{
    /// <summary>
    /// These two claims are all a scope needs to act as the seed admin in the seed tenant.
    /// </summary>
    private static Claim[] SeedAdmin() =>
    [
        new(ClaimTypes.NameIdentifier, ProgramFixture.SeedAdminId.ToString()),
        new("TenantId", ProgramFixture.SeedTenantId.ToString())
    ];

    [Fact]
    public async Task The_start_creates_the_schema_and_loads_the_seed()
    {
        await using var scope = program.Scope();
        var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        var tenant = ProgramFixture.SeedTenantId;

        var admin = await context.Users.Include(u => u.Role).SingleAsync(u => u.Email.Address == "admin@yopmail.com");
        Assert.Equal(ProgramFixture.SeedAdminId, admin.Id);
        Assert.Equal("Admin", admin.Role.Name);
        Assert.True(await context.Settings.AnyAsync(s => s.UserId == admin.Id));

        var modules = await context.AppModules.Where(m => m.TenantId == tenant).ToListAsync();
        var mainModules = modules.Where(m => m.IsMainModule).ToList();
        Assert.Contains(mainModules, m => m.Title == "Appeals Processing");
        Assert.Contains(modules, m => m.Title == "All Claims" && m.ParentId == Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8"));
        // Every module gets an admin permission; main modules are linked to the role and the user.
        Assert.Equal(modules.Count, await context.Permissions.CountAsync(p => p.RoleId == admin.RoleId));
        Assert.Equal(mainModules.Count, await context.RoleAppModules.CountAsync(r => r.RoleId == admin.RoleId));
        Assert.Equal(mainModules.Count, await context.UserAppModules.CountAsync(u => u.UserId == admin.Id));

        // States and bundling logics are counted over the whole table, not per tenant, so these
        // counts hold only while no test adds to them.
        Assert.Equal(52, await context.States.CountAsync());
        Assert.Equal(5, await context.RVUBundlingLogics.CountAsync());
        Assert.Equal(7, await context.Placeholders.CountAsync(p => p.TenantId == tenant));
        Assert.True(await context.ClaimsConfigurationStatus.AnyAsync());
        // Resolutive steps are seeded for Insurance AR D1 and for MVA Arbitration & Litigation.
        foreach (var module in new[] { "2665FD8E-59F3-4B56-B991-5510A85C64D8", "C8B24B21-4116-48D7-AFA6-9E9E086A78B7" })
            Assert.True(await context.ResolutiveSteps.AnyAsync(s => s.AppModuleId == Guid.Parse(module)));
    }

    [Fact]
    public async Task A_save_stamps_the_tenant_writes_an_audit_row_formats_dates_and_soft_deletes()
    {
        // The scope's TenantId claim is what the save is expected to stamp onto the new row.
        await using var scope = program.Scope(SeedAdmin());
        var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

        var status = new ClaimConfigurationStatus { Name = "Audited " + Guid.NewGuid() };
        context.ClaimsConfigurationStatus.Add(status);
        await context.SaveChangesAsync();

        // The test never sets TenantId; only the save can have filled it.
        Assert.Equal(ProgramFixture.SeedTenantId, status.TenantId);
        Assert.True(await context.AuditLogs.AnyAsync(a => a.EntityId == status.Id.ToString() && a.Action == "Added"));
        // The seed's admin settings: America/New_York, MM/dd/yyyy and hh:mm tt.
        var local = TimeZoneInfo.ConvertTimeFromUtc(status.CreatedAt, TimeZoneInfo.FindSystemTimeZoneById("America/New_York"));
        Assert.Equal(local.ToString("MM/dd/yyyy"), status.CreatedAtDateOnlyFormatted);
        // The time part follows the admin's hh:mm tt format, so only its shape is checked, not its
        // value.
        Assert.True(DateTime.TryParseExact(status.CreatedAtFormatted, "MM/dd/yyyy hh:mm tt", CultureInfo.CurrentCulture, DateTimeStyles.None, out _));

        // A synchronous save stamps the change as an async one does.
        status.Name += " renamed";
        context.SaveChanges();
        Assert.NotNull(status.UpdatedAt);

        // Deleting is a flag and a save: the row stays, the default query filter hides it, and
        // IgnoreQueryFilters still finds it.
        status.IsDeleted = true;
        await context.SaveChangesAsync();
        context.ChangeTracker.Clear();

        Assert.False(await context.ClaimsConfigurationStatus.AnyAsync(s => s.Id == status.Id));
        Assert.True(await context.ClaimsConfigurationStatus.IgnoreQueryFilters().AnyAsync(s => s.Id == status.Id));
        // The rename and the delete flag are both updates, logged with the action Modified.
        Assert.True(await context.AuditLogs.AnyAsync(a => a.EntityId == status.Id.ToString() && a.Action == "Modified"));
    }

    [Fact]
    public async Task A_domain_event_is_published_through_the_programs_mediator_on_save()
    {
        var published = new List<AccountVerified>();
        // The derived factory adds a recording handler to a host of its own; await using disposes
        // that host at the end of the test.
        await using var factory = program.Factory.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
            services.AddSingleton<INotificationHandler<AccountVerified>>(new RecordingHandler(published))));
        await using var scope = factory.Services.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

        var admin = await context.Users.SingleAsync(u => u.Id == ProgramFixture.SeedAdminId);
        admin.AddDomainEvent(new AccountVerified(admin));
        await context.SaveChangesAsync();

        Assert.Single(published, e => e.User.Id == admin.Id);
        // After SaveChangesAsync publishes the events, it also empties the entity's list, as this
        // assertion requires.
        Assert.Empty(admin.DomainEvents);
    }

    /// <summary>
    /// Appends each notification to the list the test passed in, so the test can count what the
    /// mediator delivered.
    /// </summary>
    private sealed class RecordingHandler(List<AccountVerified> published) : INotificationHandler<AccountVerified>
    {
        public Task Handle(AccountVerified notification, CancellationToken cancellationToken)
        {
            published.Add(notification);
            return Task.CompletedTask;
        }
    }
}
