/*
 * Run record for a background job: start and optional completion time, success flag, error text
 * and how many claims it assigned.
 */
namespace cyrelor.Domain.Entities.BackgroundJob
{
    public class BackgroundJob
    {
        public Guid Id { get; set; }

        public string JobName { get; set; }

        public int? ClaimAssignments { get; set; }

        /// <summary>
        /// Holds the related claim ids together in one string.
        /// </summary>
        public string? ClaimIds { get; set; }

        public DateTime StartedAt { get; set; }

        public DateTime? CompletedAt { get; set; }

        public bool IsSucceeded { get; set; }

        public string? ErrorMessage { get; set; }
    }
}
