/*
 * Groups configured field values by module. Each value record is init-only, while the module
 * record's properties stay settable.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public record ClaimConfigFieldValueResponse
    {
        public Guid Id { get; init; }
        public Guid FieldId { get; init; }
        public string FieldValue { get; init; } = null!;
    }

    public record ClaimConfigFieldValueOneModuleResponse
    {
        public Guid ModuleId { get; set; }
        public string ModuleName { get; set; } = null!;
        public List<ClaimConfigFieldValueResponse>? FieldValues { get; set; }
    }
}
