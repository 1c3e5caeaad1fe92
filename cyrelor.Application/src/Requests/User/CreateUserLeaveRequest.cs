/*
 * Holds the data for recording a user's leave and has no validation of its own; Reason defaults to
 * an empty string, not null.
 */
using System;

namespace cyrelor.Application.Requests.User
{
    public class CreateUserLeaveRequest
    {
        public Guid UserId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int NumberOfDays { get; set; }
        public bool IsHalfLeave { get; set; }
        public string Reason { get; set; } = string.Empty;

    }
}
