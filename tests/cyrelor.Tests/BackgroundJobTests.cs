/*
 * Tests the program's scheduled claim jobs and notification mails by running them as the program
 * does, from a scope made on the root services with no user claims. JobWorld builds a fresh tenant
 * for each test through the program's own context and role service, so tests in the shared
 * "program" collection don't see each other's users or claims. Each test seeds claims and
 * assignments, back-dates timestamps with ExecuteUpdateAsync where a job looks at age, runs a job
 * or starts a second worker instance, then reads the database from a new scope. Mail polls the
 * folder of saved .eml files until a matching message appears.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Role;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.BackgroundJobs;
using cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Reminders.BackgroundServices;
using cyrelor.Shared.Enums.User;
using Claim = cyrelor.Domain.Entities.ClaimAggregate.Claim;
using SecurityClaim = System.Security.Claims.Claim;

namespace cyrelor.Tests;

/// <summary>
/// A tenant of its own made through the program's context: a module, a role with a per-day
/// capacity, users handling the "Commercial" payer type and a workload rule giving that payer
/// type's claims to the role.
/// </summary>
public sealed class JobWorld
{
    public Tenant Tenant = new() { Name = "Jobs" };
    public AppModule Module = new() { Title = "Jobs AR" };
    public Role Role = new() { Name = "Biller" };
    public ClaimConfigurationRuleFieldValue PayerType = new() { Id = Guid.NewGuid(), FieldValue = "Commercial" };
    public List<User> Users = [];
    /// <summary>
    /// Tenant id plus the first user as the caller; read it only after Users is filled, since an
    /// empty list makes Users[0] throw.
    /// </summary>
    public SecurityClaim[] Claims => [new("TenantId", Tenant.Id.ToString()), new(System.Security.Claims.ClaimTypes.NameIdentifier, Users[0].Id.ToString())];

    public static async Task<JobWorld> Make(ProgramFixture program, int users = 2, int capacity = 2)
    {
        var w = new JobWorld();
        // Users are named "Biller 1", "Biller 2" and so on; the mail assertions below match on
        // these exact names.
        w.Users = Enumerable.Range(1, users).Select(i => NewUser($"Biller {i}", w.Role)).ToList();
        var field = new ClaimConfigurationRuleField { Id = Guid.NewGuid(), FieldName = "Payer Type", ModuleId = w.Module.Id };
        w.PayerType.FieldId = field.Id;
        w.PayerType.ModuleId = w.Module.Id;
        // An active rule tying the role to the module; its single detail matches the "Payer Type"
        // field against the Commercial value, which is how claims with PayerTypeId set to that
        // value are meant to reach this role.
        var rule = new WorkLoadManagementRule { Id = Guid.NewGuid(), Role = w.Role, AppModuleId = w.Module.Id, IsActive = true, CreatedByID = w.Users[0].Id, RuleName = "Commercial" };
        rule.WorkLoadManagementRuleDetails.Add(new WorkLoadManagementRuleDetail
        {
            Id = Guid.NewGuid(), ClaimConfigurationRuleFieldId = field.Id, ClaimConfigurationRuleFieldValueId = w.PayerType.Id,
            Operation = "equals", LogicalOperator = "equals", CreatedByID = w.Users[0].Id
        });
        await w.Save(program, db =>
        {
            db.AddRange(w.Tenant, w.Module, w.Role, field, w.PayerType, rule);
            db.Users.AddRange(w.Users);
            // Each user is linked to the Commercial payer type in this tenant, so all of them are
            // candidates for those claims.
            db.UserPayerTypes.AddRange(w.Users.Select(u => new UserPayerType { UserId = u.Id, PayerTypeId = w.PayerType.Id, TenantId = w.Tenant.Id }));
        });
        // The role's module and daily capacity are saved through the role service.
        await using var scope = program.Scope(w.Claims);
        // Capacity and module go through UpdateRole rather than straight into the context; a
        // failed result stops the test here with the service's message.
        var saved = await scope.ServiceProvider.GetRequiredService<IRoleService>()
            .UpdateRole(new UpdateRoleRequest { Id = w.Role.Id, Name = w.Role.Name, PerDayClaimCapacity = capacity, AssignedModuleIds = [w.Module.Id] });
        Assert.True(saved.IsSuccess, saved.Message);
        return w;
    }

    /// <summary>An active user of the role who was in today.</summary>
    public static User NewUser(string name, Role role) => new()
    {
        FullName = name, Email = new Email($"{Guid.NewGuid():N}@jobs.test"), Username = new Username(Guid.NewGuid().ToString("N")),
        Status = UserStatus.Active, Role = role, LastAccessAt = DateTime.UtcNow
    };

    /// <summary>Adds through the program's context in a scope of this tenant and saves.</summary>
    public async Task Save(ProgramFixture program, Action<DatabaseContext> add)
    {
        // Only the tenant claim is given, so entities are saved in a scope carrying this tenant's
        // id.
        await using var scope = program.Scope(new SecurityClaim("TenantId", Tenant.Id.ToString()));
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        add(db);
        await db.SaveChangesAsync();
    }

    /// <summary>A pending claim of this module and payer type (the required text columns empty).</summary>
    public Claim NewClaim(int claimId)
    {
        var claim = new Claim();
        // Every writable string property is set to an empty string first, so required text columns
        // are not null; the fields set after this override the ones the jobs read.
        foreach (var p in typeof(Claim).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
            p.SetValue(claim, "");
        claim.ClaimID = claimId;
        claim.PayerType = "Commercial";
        claim.PayerTypeId = PayerType.Id;
        claim.AppModuleId = Module.Id;
        claim.InsuranceBalance = 120;
        // Date of service is claimId − 100 days from today, so smaller ids are older: claim 3 is
        // 97 days back and claim 5 is 95, which fixes the oldest-first order the assignment test
        // expects.
        claim.DateOfService = DateTime.UtcNow.Date.AddDays(claimId - 100);
        return claim;
    }

    public static async Task Until(Func<Task<bool>> done, int seconds)
    {
        // Calls done first; while it is false, asserts the deadline has not passed and waits half
        // a second, so a timeout fails with "Timed out" instead of hanging.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(500))
            Assert.True(DateTime.UtcNow < end, "Timed out");
    }
}

/// <summary>The mails the SMTP stand-in keeps as .eml files.</summary>
public static class Mail
{
    /// <summary>
    /// Taken from STANDINS_DATA when set, otherwise under /tmp; it is read once when the class is
    /// first used.
    /// </summary>
    private static readonly string Folder = Path.Combine(Environment.GetEnvironmentVariable("STANDINS_DATA") ?? "/tmp/cyrelor-standins", "mail");

    public static async Task<MimeMessage> To(string address, string subject, DateTime? since = null, string? about = null)
    {
        // With no since, files written in the last ten minutes are searched, which can also match
        // mails from earlier tests; callers pass their start time to exclude those.
        since ??= DateTime.UtcNow.AddMinutes(-10);
        // Rescans the folder every 250 ms for up to 30 seconds, loading each recent file again on
        // every pass.
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; await Task.Delay(250))
            foreach (var file in new DirectoryInfo(Folder).EnumerateFiles("*.eml").Where(f => f.LastWriteTimeUtc >= since))
            {
                var message = MimeMessage.Load(file.FullName);
                // A match needs the address among the To mailboxes, the exact subject and, when
                // about is given, that text somewhere in the HTML body.
                if (message.To.Mailboxes.Any(m => m.Address == address) && message.Subject == subject && (about == null || message.HtmlBody.Contains(about)))
                    return message;
            }
        throw new Xunit.Sdk.XunitException($"No mail \"{subject}\" to {address}");
    }
}

/// <summary>The scheduled jobs, each as the program runs it: from its own scope, outside a request.</summary>
[Collection("program")]
public class BackgroundJobTests(ProgramFixture program)
{
    /// <summary>
    /// No claims are given, unlike program.Scope, so the job sees no request user or tenant.
    /// </summary>
    private IServiceScope JobScope() => program.Factory.Services.CreateScope();

    [Fact]
    public async Task Rule_based_assignment_gives_pending_claims_to_the_least_loaded_user_under_capacity()
    {
        var w = await JobWorld.Make(program, users: 2, capacity: 2);
        // Tuple deconstruction picks the first user as the one at capacity and the second as the
        // only one with room.
        var (busy, free) = (w.Users[0], w.Users[1]);
        // The first user already holds two pending claims today: the capacity.
        var held = new[] { w.NewClaim(1), w.NewClaim(2) };
        var pending = new[] { w.NewClaim(3), w.NewClaim(4), w.NewClaim(5) };
        await w.Save(program, db =>
        {
            db.Claims.AddRange(held.Concat(pending));
            // Two pending assignments for today already fill the first user's capacity of 2.
            db.ClaimAssignments.AddRange(held.Select(c => new ClaimAssignment { Claim = c, AssignedUserId = busy.Id, AppModuleId = w.Module.Id, TenantId = w.Tenant.Id }));
        });

        using (var scope = JobScope())
            await scope.ServiceProvider.GetRequiredService<IClaimAssignmentService>().AssignClaims();

        using var check = JobScope();
        var db = check.ServiceProvider.GetRequiredService<DatabaseContext>();
        var ids = pending.Select(c => c.Id).ToList();
        var given = await db.ClaimAssignments.Where(a => ids.Contains(a.ClaimId)).ToListAsync();
        // Oldest dates of service first, up to the free user's capacity; the user at capacity gets none.
        Assert.Equal(new[] { pending[0].Id, pending[1].Id }.Order(), given.Select(a => a.ClaimId).Order());
        Assert.All(given, a => Assert.Equal((free.Id, "Pending"), (a.AssignedUserId!.Value, a.Status)));
        // The job is expected to log a RecurringClaimAssignment row whose ClaimIds text names the
        // assigned claim; SingleAsync also fails if more than one such row exists.
        var run = await db.BackgroundJobs.Where(j => j.JobName == "RecurringClaimAssignment" && j.ClaimIds!.Contains(pending[0].Id.ToString())).SingleAsync();
        Assert.True(run.IsSucceeded);
    }

    /// <summary>A supervisor whose role approves the work of the world's role.</summary>
    private static async Task<User> Supervisor(ProgramFixture program, JobWorld w)
    {
        var supervisorRole = new Role { Name = "Supervisor" };
        var supervisor = new User { FullName = "Sue Pervisor", Email = new Email($"{Guid.NewGuid():N}@jobs.test"), Username = new Username(Guid.NewGuid().ToString("N")), Status = UserStatus.Active, Role = supervisorRole };
        await w.Save(program, db =>
        {
            db.AddRange(supervisorRole, supervisor);
            // Ties the supervisor role to the world's role in this module, which is where the
            // notification tests look for the supervisor's mails.
            db.ApprovalManagements.Add(new ApprovalManagement { RoleId = w.Role.Id, SupervisorRole = supervisorRole, AppModuleId = w.Module.Id, CreatedById = w.Users[0].Id, UpdatedById = w.Users[0].Id });
        });
        return supervisor;
    }

    [Fact]
    public async Task Performance_and_follow_up_notifications_mail_the_filled_templates_and_mark_the_follow_up_sent()
    {
        // Capacity 1 makes two completions above capacity for the first user; the second user has
        // a waiting claim and the third none.
        var w = await JobWorld.Make(program, users: 3, capacity: 1);
        var (user, slow, idle) = (w.Users[0], w.Users[1], w.Users[2]);
        var supervisor = await Supervisor(program, w);
        var done = new[] { w.NewClaim(71), w.NewClaim(72) };
        var followed = w.NewClaim(73);
        // Follow-up dated now for claim 73, with the note the mail is expected to quote.
        var followUp = new ClaimFollowUpAssignment { Claim = followed, FollowUpUserId = user.Id, FollowUpDate = DateTime.UtcNow, NoteDetail = "Call the payer" };
        var waiting = new ClaimAssignment { Claim = w.NewClaim(74), AssignedUserId = slow.Id, AppModuleId = w.Module.Id, TenantId = w.Tenant.Id };
        await w.Save(program, db =>
        {
            db.AddRange(followUp, waiting);
            // Two claims completed in the last day against a role capacity of one.
            db.ClaimAssignments.AddRange(done.Select(c => new ClaimAssignment { Claim = c, AssignedUserId = user.Id, AppModuleId = w.Module.Id, Status = "Completed", TenantId = w.Tenant.Id }));
        });

        using (var scope = JobScope())
        {
            // The second user's claim has been waiting for two days; the third user holds none.
            await scope.ServiceProvider.GetRequiredService<DatabaseContext>().ClaimAssignments.Where(a => a.Id == waiting.Id)
                .ExecuteUpdateAsync(a => a.SetProperty(x => x.CreatedAt, DateTime.UtcNow.AddDays(-2)));
            var jobs = scope.ServiceProvider.GetRequiredService<IClaimAssignmentService>();
            // Both jobs run in the same scope, performance first; the assertions below don't
            // depend on their order.
            await jobs.SendPerformanceNotification();
            await jobs.SendFollowUpNotification();
        }

        var high = (await Mail.To(supervisor.Email.Address, "High Efficiency Notification")).HtmlBody;
        Assert.Contains($"Biller 1 ({user.Email.Address}) completed these claims: ", high);
        Assert.Contains("71", high);
        Assert.Contains("72", high);
        var low = (await Mail.To(supervisor.Email.Address, "Low Efficiency Notification")).HtmlBody;
        Assert.Contains($"Hello Biller 2 ({slow.Email.Address}), you have 1 pending claims: 74.", low);
        // Checks every low-efficiency mail to the supervisor, not only the first, so a user with
        // no pending claims must not appear in any of them.
        Assert.DoesNotContain(SignIn.Mails(supervisor.Email.Address, "Low Efficiency Notification"), m => m.HtmlBody.Contains(idle.Email.Address));
        var due = (await Mail.To(user.Email.Address, "Follow Up Notification")).HtmlBody;
        Assert.Contains($"Hello Biller 1 ({user.Email.Address}), claim 73 is due", due);
        Assert.Contains("Notes: Call the payer", due);
        // The ampersand is expected HTML-encoded and the space in "Biller 1" URL-encoded, since
        // the link sits in the HTML body.
        Assert.Contains("http://127.0.0.1:4200/insuranceARD1/ar-management/all-claims?pageNo=1&amp;searchTerm=Biller%201", due);
        using var check = JobScope();
        var sent = await check.ServiceProvider.GetRequiredService<DatabaseContext>().ClaimFollowUpAssignments.SingleAsync(f => f.Id == followUp.Id);
        // Sending is expected to flag the follow-up as sent and start its watch with a timestamp.
        Assert.True(sent.IsFollowUpSent && sent.InWatch && sent.WatchStartedAt != null);
    }

    [Fact]
    public async Task A_watched_follow_up_without_activity_is_reassigned()
    {
        var w = await JobWorld.Make(program, users: 2, capacity: 5);
        var claim = w.NewClaim(81);
        // The follow-up is already in watch, started an hour ago.
        var followUp = new ClaimFollowUpAssignment { Claim = claim, FollowUpUserId = w.Users[0].Id, FollowUpDate = DateTime.UtcNow, NoteDetail = "Chase", InWatch = true, WatchStartedAt = DateTime.UtcNow.AddHours(-1) };
        await w.Save(program, db =>
        {
            db.AddRange(claim, followUp);
            db.ClaimAssignments.Add(new ClaimAssignment { Claim = claim, AssignedUserId = w.Users[0].Id, AppModuleId = w.Module.Id, TenantId = w.Tenant.Id });
        });
        using (var scope = JobScope())
        {
            // Nothing has happened on it for an hour.
            await scope.ServiceProvider.GetRequiredService<DatabaseContext>().ClaimFollowUpAssignments.Where(f => f.Id == followUp.Id)
                .ExecuteUpdateAsync(f => f.SetProperty(x => x.CreatedAt, DateTime.UtcNow.AddHours(-1)));
            await scope.ServiceProvider.GetRequiredService<IClaimAssignmentService>().AssignOnFollowUpFailure();
        }

        using var check = JobScope();
        var db = check.ServiceProvider.GetRequiredService<DatabaseContext>();
        var assignees = await db.ClaimAssignments.Where(a => a.ClaimId == claim.Id).OrderBy(a => a.CreatedAt).Select(a => a.AssignedUserId).ToListAsync();
        // Ordered by creation, the original assignment to the first user comes before a new one to
        // the second.
        Assert.Equal([w.Users[0].Id, w.Users[1].Id], assignees);
        var watch = await db.ClaimFollowUpAssignments.SingleAsync(f => f.Id == followUp.Id);
        // Reassigning is expected to end the watch and clear its start time.
        Assert.False(watch.InWatch);
        Assert.Null(watch.WatchStartedAt);
    }

    [Fact]
    public async Task The_worker_started_with_the_program_runs_the_due_assignment_for_a_tenant_with_a_time_zone()
    {
        var w = await JobWorld.Make(program, users: 2, capacity: 5);
        var claim = w.NewClaim(91);
        // Settings are per user; the time zone furthest ahead makes the 15-minute job due for this
        // tenant whichever tenant ran it last.
        await w.Save(program, db =>
        {
            db.Claims.Add(claim);
            // Etc/GMT-14 uses the POSIX sign, so it is UTC+14, the zone furthest ahead.
            db.Settings.AddRange(w.Users.Select(u => new Setting("USD", "Etc/GMT-14", "MM/dd/yyyy", "hh:mm tt") { UserId = u.Id }));
        });

        using var scope = JobScope();
        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        // Nothing here runs the job; the worker started with the program must do it within 60
        // seconds.
        await JobWorld.Until(() => db.ClaimAssignments.AnyAsync(a => a.ClaimId == claim.Id), 60);
        Assert.True(await db.BackgroundJobs.AnyAsync(j => j.JobName == "RecurringClaimAssignment" && j.IsSucceeded && j.ClaimIds!.Contains(claim.Id.ToString())));
    }

    [Fact]
    public async Task The_worker_runs_the_daily_leave_notice_listing_each_absent_users_own_claims()
    {
        var w = await JobWorld.Make(program, users: 2);
        var supervisor = await Supervisor(program, w);
        var claims = new[] { w.NewClaim(9001), w.NewClaim(9002), w.NewClaim(9003) };
        // A time zone where it is now noon: the daily jobs are due.
        var hour = DateTime.UtcNow.Hour;
        // POSIX sign again: at 15:00 UTC this gives "Etc/GMT+3", which is UTC−3 and so 12:00; at
        // 09:00 UTC it gives "Etc/GMT-3", UTC+3, also 12:00.
        var zone = $"Etc/GMT{(hour > 12 ? "+" : "-")}{Math.Abs(12 - hour)}";
        await w.Save(program, db =>
        {
            // i % 2 gives claims 9001 and 9003 (i = 0 and 2) to the first user and 9002 to the
            // second.
            db.ClaimAssignments.AddRange(claims.Select((c, i) => new ClaimAssignment { Claim = c, AssignedUserId = w.Users[i % 2].Id, AppModuleId = w.Module.Id, TenantId = w.Tenant.Id }));
            db.Settings.AddRange(w.Users.Select(u => new Setting("USD", zone, "MM/dd/yyyy", "hh:mm tt") { UserId = u.Id }));
        });
        using (var scope = JobScope())
            // Neither biller has been in for three days.
            await scope.ServiceProvider.GetRequiredService<DatabaseContext>().Users.Where(u => u.RoleId == w.Role.Id)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.LastAccessAt, DateTime.UtcNow.AddDays(-3)));

        // A second instance of the program's worker: its schedule has run nothing yet.
        var started = DateTime.UtcNow;
        // Built from the root services with its dependencies resolved there; the using disposes it
        // at the end of the test.
        using var worker = ActivatorUtilities.CreateInstance<Worker>(program.Factory.Services);
        await worker.StartAsync(CancellationToken.None);
        // Finds this user's leave mail written since the worker started, takes the text between
        // "holds these claims: " and the next full stop, splits it on ", " and sorts it so the
        // order of the list doesn't matter.
        async Task<string[]> Listed(User user) => (await Mail.To(supervisor.Email.Address, "User Leave Notification", started, user.Email.Address)).HtmlBody
            .Split("holds these claims: ")[1].Split('.')[0].Split(", ").Order().ToArray();
        Assert.Equal(["9001", "9003"], await Listed(w.Users[0]));
        Assert.Equal(["9002"], await Listed(w.Users[1]));
        // The worker is stopped only after both mails are found; a failed assertion skips this
        // line, leaving disposal to the using.
        await worker.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task The_hourly_marketing_mail_reaches_every_user()
    {
        var w = await JobWorld.Make(program, users: 2);

        // A second instance of the program's service: its timer fires at once, as the program's
        // did at start, before these users existed.
        var started = DateTime.UtcNow;
        // Started after the users exist, so the run it makes at start covers them.
        using var service = ActivatorUtilities.CreateInstance<EmailBackgroundService>(program.Factory.Services);
        await service.StartAsync(CancellationToken.None);
        foreach (var user in w.Users)
            Assert.Contains("Explore cyrelor", (await Mail.To(user.Email.Address, "Marketing - cyrelor", started)).HtmlBody);
        await service.StopAsync(CancellationToken.None);
    }
}
