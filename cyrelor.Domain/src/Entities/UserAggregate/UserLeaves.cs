/*
 * Records one leave request for a user. NumberOfDays is stored as given rather than worked out
 * from the dates, and Status is free text starting as "Pending".
 */
using System;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.UserAggregate;

public class UserLeaves : BaseEntity, IAggregateRoot
{
    public Guid UserId { get; set; }
    public User User { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int NumberOfDays { get; set; }
    public bool IsHalfLeave { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
}
