/*
 * Declares four asynchronous email notifications about a user's claims: low efficiency, high
 * efficiency, a single-claim follow-up with a note, and a user on leave.
 */
namespace cyrelor.Infrastructure.BackgroundJobs.EmailNotifications;

public interface IEmailNotificationPublisher
{
    Task NotifyLowEfficiency(string email, CancellationToken cancellationToken, string userName,
        string userEmail, List<int> claimIds);

    Task NotifyHighEfficiency(string email, CancellationToken cancellationToken, string userName,
        string userEmail, List<int> claimIds);

    Task NotifyFollowUp(string email, CancellationToken cancellationToken, string userName,
        string userEmail, int claimId, string noteDetail);
    
    /// <summary>
    /// Unlike the other three, this one takes a supervisor name before the recipient email.
    /// </summary>
    Task NotifyUserOnLeave(string supervisorname, string email, CancellationToken cancellationToken, string userName,
        string userEmail, List<int> claimIds);
}
