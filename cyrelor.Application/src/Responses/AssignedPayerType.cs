/*
 * Pairs a payer type's id and name for embedding in user responses.
 */
namespace cyrelor.Application.Responses
{
    public sealed class AssignedPayerType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
