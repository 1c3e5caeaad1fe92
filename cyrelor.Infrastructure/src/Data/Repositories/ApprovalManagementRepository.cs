/*
 * Replaces the approval rules stored for one app module with a new set built from DTOs, and can
 * delete a module's rules outright. SaveApprovalManagement takes the module from the first DTO and
 * marks that module's existing rows for removal. It then expands each DTO into one row per role
 * and commits removals and inserts in one SaveChangesAsync call. The generic repository
 * operations, reachable only through the interface, throw NotSupportedException. The dispose
 * members only set a shared flag.
 */
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace cyrelor.Infrastructure.Data.Repositories;


public class ApprovalManagementRepository : IApprovalManagementRepository
{
    private DatabaseContext _dbContext;
    private readonly ILogger<LocalStorageService>? _logger;
    private readonly Guid _currentUserId;
    #region Constructor

    public ApprovalManagementRepository(DatabaseContext context, ILogger<LocalStorageService> logger, ITenantProvider tenantProvider, ICurrentUserProvider currentUserProvider)
    {
        _dbContext = context;
        _logger = logger;
        // Read once when the repository is built; becomes Guid.Empty when the provider returns no
        // user.
        _currentUserId = currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty;

    }
    #endregion

    /// <summary>
    /// Returns the count of deleted plus inserted rows. Example: module M has 3 stored rows and
    /// gets two DTOs, one with roles [A, B] and supervisor S, one with no supervisor. That gives 3
    /// deletes plus 2 inserts, so 5.
    /// </summary>
    public async Task<int> SaveApprovalManagement(ICollection<ApprovalManagementDto> approvalManagementDtoList)
    {
        int rowsAffected = 0;
        var approvalManagementList = new List<ApprovalManagement>();
        bool pendingDelete = false;
        try
        {
            if (approvalManagementDtoList.Any())
            {
                // Only the first DTO's AppModuleId chooses which rows are replaced; every DTO
                // still inserts under its own AppModuleId.
                var existingApprovalMgts = await _dbContext.ApprovalManagements
                    .Where(p => p.AppModuleId == approvalManagementDtoList.FirstOrDefault()!.AppModuleId)
                    .ToListAsync();
                if (existingApprovalMgts.Any() == true)
                {
                    _dbContext.ApprovalManagements.RemoveRange(existingApprovalMgts);
                    // The delete is committed together with the inserts in a single save below.
                    pendingDelete = true;
                }
                foreach (var m in approvalManagementDtoList)
                {
                    // A DTO without roles or without a supervisor adds nothing. If every DTO is
                    // skipped but old rows existed, the save below still runs and the module is
                    // left with no rules.
                    if (m.RoleIdList != null && m.RoleIdList.Count > 0)
                    {
                        if (m.SupervisorRoleId != null)
                        {
                            foreach (var item in m.RoleIdList)
                            {
                                // Each role id in the list, duplicates included, yields its own
                                // row sharing the DTO's supervisor, module and creator.
                                approvalManagementList.Add(new()
                                {
                                    RoleId = item,
                                    SupervisorRoleId = m.SupervisorRoleId.Value,
                                    AppModuleId = m.AppModuleId,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedById = m.CreatedById,
                                });
                            }

                        }
                    }
                }

            }
            // An empty DTO list reaches here with nothing queried or tracked, so 0 is returned
            // without saving.
            if (approvalManagementList.Count > 0 || pendingDelete)
            {
                await _dbContext.ApprovalManagements.AddRangeAsync(approvalManagementList);
                // Deletes and inserts are saved together, so the result counts both.
                rowsAffected = await _dbContext.SaveChangesAsync();

            }
        }
        catch (Exception ex)
        {
            // Errors are swallowed and only the message is logged; nothing is saved and the caller
            // sees 0.
            _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
        }
        return rowsAffected;
    }
    /// <summary>
    /// Removes every row of the module and returns the deleted count. It returns 0 without saving
    /// when none exist, and unlike the save method, exceptions reach the caller.
    /// </summary>
    public async Task<int> DeleteApprovalManagement(Guid appModuleId)
    {
        int rowsAffected = 0;
        var existingApprovalMgts = await _dbContext.ApprovalManagements.Where(x=>x.AppModuleId == appModuleId).ToListAsync();
        if (existingApprovalMgts.Any() == true)
        {
            _dbContext.ApprovalManagements.RemoveRange(existingApprovalMgts);
            rowsAffected = await _dbContext.SaveChangesAsync();
        }
        return rowsAffected;
    }
    /// <summary>
    /// Explicit interface implementation: the member is hidden on the class itself, and calls made
    /// through IAsyncRepository throw.
    /// </summary>
    void IAsyncRepository<ApprovalManagement>.Add(ApprovalManagement entity)
    {
        throw new NotSupportedException();
    }

    void IAsyncRepository<ApprovalManagement>.AddRange(IEnumerable<ApprovalManagement> entities)
    {
        throw new NotSupportedException();
    }

    #region Disposable

    /// <summary>
    /// Shared by Dispose(bool), Dispose() and disposing(); each one only sets it, and the context
    /// is not disposed here.
    /// </summary>
    bool disposedValue;
    public void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            disposedValue = true;
        }
    }


    Task<ApprovalManagement> IAsyncRepository<ApprovalManagement>.GetByIdAsync(Guid id, bool readOnly)
    {
        throw new NotSupportedException();
    }

    void IAsyncRepository<ApprovalManagement>.Remove(ApprovalManagement entity)
    {
        throw new NotSupportedException();
    }

    void IAsyncRepository<ApprovalManagement>.RemoveRange(IEnumerable<ApprovalManagement> entities)
    {
        throw new NotSupportedException();
    }

    void IAsyncRepository<ApprovalManagement>.Update(ApprovalManagement entity)
    {
        throw new NotSupportedException();
    }

    void IAsyncRepository<ApprovalManagement>.UpdateRange(IEnumerable<ApprovalManagement> entities)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Calls through IApprovalManagementRepository throw, while the public parameterless
    /// disposing() below sets the flag instead.
    /// </summary>
    bool IApprovalManagementRepository.disposing(bool isDisposing)
    {
        throw new NotSupportedException();
    }

    public void Dispose()
    {
        if (!disposedValue)
        {
            disposedValue = true;
        }
    }
    /// <summary>
    /// Sets the flag if needed and so returns true on every call.
    /// </summary>
    public bool disposing()
    {
        if (!disposedValue)
        {
            disposedValue = true;
        }
        return disposedValue;
    }
    #endregion
}
