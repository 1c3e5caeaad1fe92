/*
 * Declares a single upload operation that takes one appeal document request and returns an
 * ApiResult typed with the plural documents request.
 */
using cyrelor.Application.Requests.AppealManagement;
using cyrelor.Application.Requests.AppealManagement.AppealDocument;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.AppealManagement
{
    public interface IAppealDocumentService : IAppService
    {
        Task<ApiResult<CreateAppealDocumentsRequest>> UploadAppealDocument(CreateAppealDocumentRequest request);
    }
}
