/*
 * Carries one claim configuration rule with its detail rows, payer type and audit fields; it
 * derives from BaseResponse, so it can be returned wherever that response type is expected.
 */
using cyrelor.Application.Responses;
using System;
using System.Collections.Generic;

namespace cyrelor.Domain.Dto
{
    public class ClaimConfigurationRuleDto: BaseResponse
    {
        public Guid Id { get; set; }
        public string Rule { get; set; }
        /// <summary>
        /// Starts as an empty list, so a rule with no details never leaves this null.
        /// </summary>
        public ICollection<ClaimConfigurationRuleDetailDto> ClaimConfigurationRuleDetail { get; set; } = new List<ClaimConfigurationRuleDetailDto>();
        public Guid PayerTypeId { get; set; }
        public Guid? CreatedBy { get; set; }
        public string? CreatedByUserName { get; set; }
        public Guid? UpdateById { get; set; }
        public Guid? UpdateBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
