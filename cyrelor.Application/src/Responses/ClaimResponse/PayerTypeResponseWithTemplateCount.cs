/*
 * Record holding the same payer type fields as PayerTypeResponse plus NumberOfTemplates; it does
 * not derive from BaseResponse, and as a record it compares by value.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public record PayerTypeResponseWithTemplateCount
    {
        public Guid Id { get; init; }
        public string PayerType { get; init; }
        public string CreatedByName { get; init; }
        public Guid? CreatedById { get; init; }
        public DateTime CreatedAt { get; init; }
        public int NumberOfTemplates { get; init; }
    }
}
