/*
 * Sealed, init-only payer type entry built on BaseResponse, holding the creator's id and name;
 * CreatedById is nullable while CreatedAt is not.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public sealed class PayerTypeResponse:BaseResponse
    {        
        public Guid Id { get; init; }
        public string PayerType { get; init; }
        public string CreatedByName { get; init; }
        public Guid? CreatedById { get; init; }
        public DateTime CreatedAt { get; init; }
    }
}
