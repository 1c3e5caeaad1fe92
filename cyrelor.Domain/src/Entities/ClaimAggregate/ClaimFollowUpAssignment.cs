/*
 * Schedules a follow-up on a claim: note text, follow-up date and alert days, the user to follow
 * up, and flags for whether it was sent and whether the claim is being watched.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ClaimFollowUpAssignment : BaseEntity, IAggregateRoot, IAuditableEntity
{
    public string NoteDetail { get; set; }
    [ForeignKey("Id")]
    public Guid? ClaimId { get; set; }
    public Claim Claim { get; set; }
    [ForeignKey("Id")]
    public Guid? NoteId { get; set; }
    public int? FollowUpAlertDays { get; set; }
    public DateTime FollowUpDate { get; set; }
    public User FollowUpUser { get; set; }
    [ForeignKey("Id")]
    public Guid? FollowUpUserId { get; set; }
    public Guid? CreatedById { get; set; }
    public Guid? UpdateById { get; set; }
    public bool IsFollowUpSent { get; set; }
    public bool InWatch { get; set; }
    /// <summary>
    /// Nullable, so a record not in watch can leave it unset; nothing here clears it when InWatch
    /// changes.
    /// </summary>
    public DateTime? WatchStartedAt { get; set; }
}
