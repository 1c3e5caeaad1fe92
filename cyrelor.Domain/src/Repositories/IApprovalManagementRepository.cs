/*
 * Saves approval management settings from a collection of DTOs and deletes them per app module;
 * both operations return an int.
 */
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Shared.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories
{
    public interface IApprovalManagementRepository : IAsyncRepository<ApprovalManagement>
    {
        Task<int> SaveApprovalManagement(ICollection<ApprovalManagementDto> approvalManagementDtoList);
        Task<int> DeleteApprovalManagement(Guid appModuleId);
        bool disposing(bool isDisposing);
        bool disposing();
    }
}
