/*
 * Holds the input for changing an existing app module, picked by Id, with the create request's
 * fields except its timestamps.
 */
namespace cyrelor.Application.Requests.Admin.AppModule
{
    public class UpdateAppModuleRequest
    {
        public Guid Id { get; set; }
        public int Index { get; set; }
        public string? PrimaryColor { get; set; }
        public string? SecondaryColor { get; set; }
        public string? PrimaryLight { get; set; }
        public bool ChildsInTabs { get; set; }
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Guid.Empty stands for no parent, as in the create request.
        /// </summary>
        public Guid ParentId { get; set; } = Guid.Empty;
        public bool IsMainModule { get; set; } = true;
        public Guid RuleId { get; set; } = Guid.Empty;
        public bool Status { get; set; } = true;
        public Guid PayerTypeId { get; set; } = Guid.Empty;
    }
}
