/*
 * Carries an uploaded file to import, together with payer type ids, the module id and an optional
 * list of unidentified claim id strings. ValidateAsync stores the ImportFileRequestValidator
 * outcome in ValidationResult.
 */
using cyrelor.Shared;
using MediatR;
using Microsoft.AspNetCore.Http;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.ImportFileRequest;

public class ImportFileRequest : BaseRequestWithValidation
{
    public IFormFile File { get; set; }
    public ICollection<Guid> PayerTypeIdList { get; set; }
    public Guid AppModuleId { get; set; }
    public ICollection<string>? UnIdentifiedClaimIdList { get; set; }

    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ImportFileRequestValidator>(this);
    }
}
