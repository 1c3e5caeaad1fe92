/*
 * Runs a hosted polling loop that fires claim-assignment and notification jobs according to each
 * tenant's local clock. Every 30 seconds it reads one time zone per tenant from the settings
 * table, converts the current UTC time into that zone, and walks the fixed schedule list for that
 * tenant. A job runs once its interval since LastRun has passed. Jobs with a time of day also need
 * the tenant's clock to be within twelve hours after that time. Each run resolves
 * IClaimAssignmentService in its own DI scope, and LastRun lives on the shared schedule objects,
 * so every tenant reads and writes it.
 */
using cyrelor.Domain;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;
using cyrelor.Infrastructure.Data.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace cyrelor.Infrastructure.BackgroundJobs;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Built once in the constructor; afterwards only each entry's LastRun changes, for as long as
    /// the hosted service lives.
    /// </summary>
    private readonly List<JobSchedule> _jobSchedules;

    public Worker(ILogger<Worker> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;

        _jobSchedules = new List<JobSchedule>
        {
            new()
            {
                // A null TimeOfDay makes the job eligible at any hour, limited only by its
                // 15-minute interval.
                Name = "RecurringClaimAssignment",
                TimeOfDay = null,
                Interval = TimeSpan.FromMinutes(15),
                Action = service => service.AssignClaims()
            },
            new()
            {
                Name = "PerformanceNotification",
                TimeOfDay = TimeSpan.FromHours(8),
                Interval = TimeSpan.FromDays(1),
                Action = service => service.SendPerformanceNotification()
            },
            new()
            {
                Name = "FollowUpNotification",
                TimeOfDay = TimeSpan.FromHours(8),
                Interval = TimeSpan.FromDays(1),
                Action = service => service.SendFollowUpNotification()
            },
            new()
            {
                Name = "UserLeavesNotification",
                TimeOfDay = TimeSpan.FromHours(8),
                Interval = TimeSpan.FromDays(1),
                Action = service => service.CheckForUserLeaves()
            },
            new()
            {
                Name = "AssignOnFollowUpFailure",
                TimeOfDay = TimeSpan.FromHours(8).Add(TimeSpan.FromMinutes(33)),
                Interval = TimeSpan.FromDays(1),
                Action = service => service.AssignOnFollowUpFailure()
            }
        };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failure here, such as in the settings query or a time zone lookup error not caught
            // below, ends the rest of this pass for every tenant and not just one.
            try
            {
                var tenantsWithTime = await GetTenantTimeZonesAsync(stoppingToken);

                foreach (var (tenantId, timeZoneId) in tenantsWithTime)
                {
                    var tenantTime = await GetTenantCurrentTimeAsync(timeZoneId);
                    await ProcessJobsForTenantAsync(tenantId, tenantTime, stoppingToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing background jobs");
            }
            // Stopping cancels this delay, which throws OperationCanceledException and ends the
            // method. Errors inside a pass are only logged, so the next pass still runs.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }
    private async Task ProcessJobsForTenantAsync(Guid tenantId, DateTime tenantTime, CancellationToken stoppingToken)
    {
        foreach (var job in _jobSchedules)
        {
            // LastRun was written in whichever tenant's local time last ran the job, while
            // tenantTime is this tenant's time. For example, a LastRun of 08:00:10 with a one-day
            // interval skips the job until 08:00:10 the next day.
            if (job.LastRun.HasValue && tenantTime < job.LastRun.Value.Add(job.Interval))
                continue;

            bool shouldRun = false;

            if (job.TimeOfDay.HasValue)
            {
                var tenantTimeOfDay = tenantTime.TimeOfDay;
                var scheduledTime = job.TimeOfDay.Value;
                // The window spans twelve hours: 08:00 to 20:00 for most daily jobs and 08:33 to
                // 20:33 for AssignOnFollowUpFailure. At 21:00 the job is outside the window, so a
                // day that misses the window is not caught up after it closes.
                var windowEnd = job.TimeOfDay.Value.Add(TimeSpan.FromHours(12));

                shouldRun = tenantTimeOfDay >= scheduledTime &&
                            tenantTimeOfDay < windowEnd;
            }
            else
            {
                shouldRun = true;
            }

            if (shouldRun)
            {
                _logger.LogInformation(
                    "Running job {JobName} for tenant {TenantId} at {Time}",
                    job.Name, tenantId, tenantTime);

                // A fresh scope for each run limits the scoped service and its dependencies to one
                // job and disposes them afterwards.
                using var scope = _serviceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IClaimAssignmentService>();

                try
                {
                    await job.Action(service);
                    // Set only on success, so a failed job is retried on the next pass, about 30
                    // seconds later, while it is still eligible.
                    job.LastRun = tenantTime;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to execute job {JobName} for tenant {TenantId}",
                        job.Name, tenantId);
                }
            }
        }
    }

    private async Task<Dictionary<Guid, string>> GetTenantTimeZonesAsync(CancellationToken stoppingToken)
    {
        using var scope = _serviceProvider.CreateScope();
        // Min picks the smallest time zone string by the database's ordering, which keeps the same
        // choice from pass to pass.
        var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

        // Settings rows with an empty tenant id are left out. Settings are per user, so a tenant
        // with several takes one of their time zones.
        return await dbContext.Settings.AsNoTracking()
            .Where(s => s.TenantId != Guid.Empty)
            .GroupBy(s => s.TenantId).Select(g => new { TenantId = g.Key, Timezone = g.Min(s => s.Timezone) })
            .ToDictionaryAsync(
                s => s.TenantId,
                s => s.Timezone,
                stoppingToken);
    }

    /// <summary>
    /// Unknown ids fall back to UTC. Other lookup exceptions, such as the one for a null id, are
    /// not caught here and reach the loop in ExecuteAsync.
    /// </summary>
    private Task<DateTime> GetTenantCurrentTimeAsync(string timeZoneId)
    {
        try
        {
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            return Task.FromResult(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone));
        }
        catch (TimeZoneNotFoundException)
        {
            _logger.LogWarning("Invalid timezone {TimeZoneId}, falling back to UTC", timeZoneId);
            return Task.FromResult(DateTime.UtcNow);
        }
    }
}
