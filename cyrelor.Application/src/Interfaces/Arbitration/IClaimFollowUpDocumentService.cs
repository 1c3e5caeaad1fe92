/*
 * Declares one operation that uploads a claim follow-up document from the request and returns a
 * response describing the upload, wrapped in ApiResult.
 */
using cyrelor.Application.Requests.Arbitration;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.Arbitration
{
    public interface IClaimFollowUpDocumentService : IAppService
    {
        Task<ApiResult<CreateClaimFollowUpDocumentResponse>> UploadClaimFollowUpDocument(CreateClaimFollowUpDocumentRequest doc);
    }
}
