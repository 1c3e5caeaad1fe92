/*
 * Holds the input for a new app module, which DomainToResponseMapper maps onto AppModule, pairing
 * the fields it doesn't configure by matching names.
 */
namespace cyrelor.Application.Requests.Admin.AppModule
{
    public class CreateAppModuleRequest
    {
        public int Index { get; set; }
        public string? PrimaryColor { get; set; }
        public string? SecondaryColor { get; set; }
        public string? PrimaryLight { get; set; }
        public bool ChildsInTabs { get; set; }
        public string Title { get; set; } = string.Empty;
        public Guid ParentId { get; set; } = Guid.Empty;
        public bool IsMainModule { get; set; } = true;
        public Guid RuleId { get; set; } = Guid.Empty;
        /// <summary>
        /// Defaults to true, so a new module ends up active unless the caller sends false.
        /// </summary>
        public bool Status { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public Guid PayerTypeId { get; set; }
    }
}
