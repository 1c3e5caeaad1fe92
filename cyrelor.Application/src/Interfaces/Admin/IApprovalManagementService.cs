/*
 * Declares the admin contract for approval management: records are saved as a batch list, read per
 * module id and deleted by an app module id, each call returning an ApiResult.
 */
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Responses.ApprovalManagement;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.Admin
{
    public interface IApprovalManagementService : IAppService
    {
        Task<ApiResult> SaveApprovalManagement(CreateApprovalManagementRequestList request);
        Task<ApiResult<List<ApprovalManagementResponse>>> GetApprovalManagementByModule(Guid moduleId);
        Task<ApiResult> DeleteApprovalManagement(Guid appModuleId);
    }
}
