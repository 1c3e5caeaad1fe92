/*
 * Declares five parameterless asynchronous claim-assignment operations, including notifications,
 * leave checks and reassignment after follow-up failure.
 */
using cyrelor.Shared.Abstractions;

namespace cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;

public interface IClaimAssignmentService : IAppService
{
    Task AssignClaims();
    Task SendPerformanceNotification();
    Task CheckForUserLeaves();
    Task SendFollowUpNotification();
    Task AssignOnFollowUpFailure();
}
