/*
 * Handles tenant-scoped create, read, update and delete operations for transferred departments and
 * resolutive steps as part of the claim service. Each write method first resolves the caller
 * through the current-user accessor and confirms that this user exists in the current tenant. It
 * then loads the target row under the same tenant filter and changes or removes it through the
 * shared EF Core context. A zero row count from SaveChangesAsync is treated as failure. Outcomes
 * come back as ApiResult values, and exceptions in the write methods become server-error
 * responses.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Claim;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// Replaces only the Department text of an existing transferred department and stamps the
        /// editor id and update time.
        /// </summary>
        public async Task<ApiResult> UpdateTransferredDepartment(UpdateTransferredDepartmentRequest request)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                // The user must exist within the current tenant; a user id from another tenant
                // yields null here and ends the call before the department is looked up.
                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (user is null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // Because of the tenant filter, an id that belongs to another tenant is reported
                // as not found, exactly like an id that does not exist.
                var department = await _context.TransferredDepartments.Where(dept => dept.Id == request.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (department is null)
                {
                    return ApiResult.ResponseNotFound("Department not found for given id");
                }

                department.Department = request.Department;

                department.UpdateById = userInfo.Id;
                // DateTime.Now records server local time, not UTC.
                department.UpdatedAt = DateTime.Now;


                // SaveChangesAsync returns the number of rows written; the tracked department was
                // modified above, so a successful save returns at least 1, and 0 is turned into a
                // not-found style response.
                var row = await _context.SaveChangesAsync();
                if (row == 0)
                {
                    return ApiResult.ResponseNotFound("Department not updated!");
                }

                return ApiResult.ResponseSuccess("Department Updated Successfully!");
            }
            catch (Exception e)
            {
                // Prefers the inner exception message, since EF Core wraps database errors (for
                // example in DbUpdateException) and the inner message carries the provider detail;
                // it falls back to the outer message when there is no inner exception.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Deletes the transferred department with the given id after the same tenant-scoped user
        /// check that the update uses.
        /// </summary>
        public async Task<ApiResult> DeleteDepartment(Guid id)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (user is null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                var department = await _context.TransferredDepartments.Where(dept => dept.Id == id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                if (department is null)
                {
                    return ApiResult.ResponseNotFound("Department not found for given id");
                }

                // Remove only marks the tracked entity as deleted; nothing reaches the database
                // until SaveChangesAsync runs on the next line.
                _context.TransferredDepartments.Remove(department);
                var row = await _context.SaveChangesAsync();
                if (row == 0)
                {
                    return ApiResult.ResponseNotFound("Department not deleted!");
                }

                return ApiResult.ResponseSuccess("Department deleted Successfully!");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Validates the request before any database access, so invalid input returns a bad-request
        /// result carrying the validation errors without touching the context.
        /// </summary>
        public async Task<ApiResult> AddResolutiveStep(AddResolutiveStepRequest request)
        {
            try
            {
                await request.ValidateAsync();

                if (!request.IsValid)
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }

                var userInfo = _currentUser.GetCurrentUser();

                // Unlike the other methods, a missing user here returns a not-found result rather
                // than unauthorized, with the same message.
                var user = await _context.Users.Include(query => query.Setting).
                               Where(query => query.Id == userInfo.Id).
                               FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (user is null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }

                // The new step is tied to the module named in the request and starts with
                // IsDeleted false and the caller recorded as creator; its key and any other
                // columns are not set here.
                var resolutiveStepEntity = new ResolutiveStep
                {
                    Step = request.ResolutiveStep,
                    AppModuleId = request.AppModuleId,
                    CreatedAt = DateTime.Now,
                    CreatedById = userInfo.Id,
                    IsDeleted = false
                };

                // AddAsync only begins tracking the entity as Added; the insert happens in
                // SaveChangesAsync.
                await _context.ResolutiveSteps.AddAsync(resolutiveStepEntity);

                var row = await _context.SaveChangesAsync();
                if (row == 0)
                {
                    return ApiResult.ResponseNotFound("Resolutive Step was not added.");
                }

                return ApiResult.ResponseSuccess("Resolutive Step saved successfully!");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Looks up a step by id, comparing the tenant directly against the current tenant id
        /// instead of going through FilterByTenant. A missing step or one from another tenant
        /// yields a bad-request result. No try/catch wraps this lookup, so its exceptions propagate
        /// to the caller.
        /// </summary>
        public async Task<ApiResult<ResolutiveStep>> GetResolutiveStepById(Guid id)
        {
            var resolutiveStep = _context.ResolutiveSteps.Where(x => x.Id == id && x.TenantId == _tenantProvider.GetCurrentTenantId()).FirstOrDefault();

            if (resolutiveStep is null)
                return ApiResult.ResponseBadRequest("Please provide a valid step id!");

            return ApiResult.ResponseSuccess(resolutiveStep);
        }


        /// <summary>
        /// Replaces the step text of an existing resolutive step and records the editor and local
        /// update time; AppModuleId is left unchanged.
        /// </summary>
        public async Task<ApiResult> UpdateResolutiveStep(UpdateResolutiveStepRequest request)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (user is null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                // Uses the same tenant-scoped lookup as the department update, so a step from
                // another tenant is reported as not found.
                var resolutiveStep = await _context.ResolutiveSteps.Where(step => step.Id == request.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if(resolutiveStep is null)
                {
                    return ApiResult.ResponseNotFound("Resolutive Step not found for given id");
                }

                resolutiveStep.Step = request.ResolutiveStep;

                resolutiveStep.UpdateById = userInfo.Id;
                resolutiveStep.UpdatedAt= DateTime.Now;

                var row = await _context.SaveChangesAsync();
                if (row == 0)
                {
                    return ApiResult.ResponseNotFound("Resolutive Step not updated!");
                }

                return ApiResult.ResponseSuccess("Resolutive Step Updated Successfully!");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }


        /// <summary>
        /// Deletes a resolutive step using the same user check, tenant-scoped lookup, Remove call
        /// and row-count test as DeleteDepartment.
        /// </summary>
        public async Task<ApiResult> DeleteResolutiveStep(Guid id)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (user is null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                var resolutiveStep = await _context.ResolutiveSteps.Where(step=> step.Id == id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                if (resolutiveStep is null)
                {
                    return ApiResult.ResponseNotFound("Resolutive Step not found for given id");
                }

                _context.ResolutiveSteps.Remove(resolutiveStep);
                var row = await _context.SaveChangesAsync();
                if (row == 0)
                {
                    return ApiResult.ResponseNotFound("Resolutive Step not deleted!");
                }

                return ApiResult.ResponseSuccess("Resolutive Step Deleted Successfully!");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }
    }
}
