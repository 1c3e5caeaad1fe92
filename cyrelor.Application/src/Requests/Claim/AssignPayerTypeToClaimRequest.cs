/*
 * Binds one payer type and one module to apply to a list of claim ids, with no validation.
 */
using System.Collections.Generic;

namespace cyrelor.Application.Requests.Claim
{
    public class AssignPayerTypeToClaimRequest
    {
        public List<Guid> ClaimIds { get; set; }
        public Guid PayerTypeId { get; set; }
        public Guid AppModuleId { get; set; }
    }
}
