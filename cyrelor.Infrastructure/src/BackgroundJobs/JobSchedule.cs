using cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;

namespace cyrelor.Infrastructure.BackgroundJobs;

/// <summary>
/// One job of the Worker: what it runs, at which local time of day (none: whenever the interval
/// has passed), how often, and when it last succeeded.
/// </summary>
public class JobSchedule
{
    public string Name { get; set; } = string.Empty;
    public TimeSpan? TimeOfDay { get; set; }
    public TimeSpan Interval { get; set; }
    public Func<IClaimAssignmentService, Task> Action { get; set; } = _ => Task.CompletedTask;
    public DateTime? LastRun { get; set; }
}
