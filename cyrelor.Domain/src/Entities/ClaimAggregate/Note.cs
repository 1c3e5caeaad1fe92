/*
 * Holds a free-text note on a claim, with nullable claim, creator and updater keys and the
 * creating user.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class Note: BaseEntity, IAggregateRoot
{
    public string NoteDetail { get; set; }
    public Guid? ClaimId { get; set; }
    public Guid? CreatedById { get; set; }
    public Guid? UpdateById { get; set; }
    public User? CreatedByUser { get; set; }

}
