/*
 * Two MediatR request types that carry an uploaded file plus rule, app module and fee-schedule
 * choices. One imports insurance AR claims; the other runs MER calculation on the claims parsed
 * from a file.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Application.Responses.PaymentValidation.MERCalculation;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Command
{
    public class ImportInsuranceARFileCommand : IRequest<ApiResult<ImportClaimsResponse>>
    {
        public IFormFile File { get; set; }
        public Guid RuleID { get; set; }
        public Guid AppModuleId { get; set; }
        public ICollection<Guid> PayerTyeIdList { get; set; }
        /// <summary>
        /// When this list is non-empty, the import handler swaps the payer types it sends to the
        /// parser for a fixed one-element list.
        /// </summary>
        public ICollection<string>? UnIdentifiedClaimIdList { get; set; }
        /// <summary>
        /// A null or empty list makes the import handler skip MER calculation entirely.
        /// </summary>
        public List<Guid>? FeeScheduleRuleIds { get; set; }
    }
    public class ImportMERCalculationCommand : IRequest<ApiResult<FileUploadResponse>>
    {
        public IFormFile File { get; set; }
        public Guid AppModuleId { get; set; }
        public Guid RuleID { get; set; }
        public List<Guid> FeeScheduleRuleIds { get; set; }
    }
}
