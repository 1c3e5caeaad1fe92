/*
 * Groups several role ids with one optional supervisor role inside an app module, and records who
 * created the setup.
 */
namespace cyrelor.Domain.Dto
{
    public class ApprovalManagementDto
    {
        public ICollection<Guid> RoleIdList { get; set; } = new List<Guid>();
        public Guid? SupervisorRoleId { get; set; }
        public Guid AppModuleId { get; set; }
        public Guid CreatedById { get; set; }
    }
}
