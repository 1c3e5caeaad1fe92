/*
 * Reusable named script text for appeals, active by default and tied to its creating user;
 * AppealDetails can point to one.
 */
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Domain.Entities.AppealManagement
{
    public class AppealScript : BaseEntity, IAggregateRoot
    {
        public string ScriptName { get; set; } = string.Empty;
        public string ScriptContent { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;

        public User CreatedBy { get; set; }
        public Guid CreatedById { get; set; }
        public Guid UpdatedById { get; set; }
    }
}
