/*
 * Handles claim configuration rule field values and field names, keeps a list of transferred
 * departments with a filtered, paged search, and works out a claim's payment status label. Every
 * public method except the department search first reads the session user and loads that user's
 * row within the current tenant, and stops with an error response when the row is missing. Writes
 * go through _claimRepository, whose integer result the method turns into an ApiResult. The
 * department search instead queries _context directly, applying the tenant filter, then the
 * caller's visibility level, then the chosen search filter and paging.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Claim;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{
    /// <summary>
    /// Validates the request, loads the caller with their role, and builds a new, not deleted field
    /// value owned by the caller. The repository's integer result picks the response: 0 gives 404
    /// "not saved", -1 gives 409 "already exists", and any other value is a success. The success
    /// message depends on IsAddingPayerTypeValue.
    /// </summary>
    public async Task<ApiResult> AddFieldValue(AddClaimConfigurationRuleFieldValueRequest request)
    {
        // ValidateAsync has to run before IsValid and ValidationResult are read, because it is
        // what fills them in.
        await request.ValidateAsync();

        if (!request.IsValid)
            return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));

        var userInfo = _currentUser.GetCurrentUser();
        var getUser = await _context.Users.Include(u => u.Role).FilterByTenant(_tenantProvider)
                                          .FirstOrDefaultAsync(query => query.Id == userInfo.Id);

        // A session whose user id has no row in this tenant is answered with 401, before any data
        // is written.
        if (getUser is null)
            return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

        var newEntry = new ClaimConfigurationRuleFieldValue()
        {
            CreatedAt = DateTime.Now,
            FieldValue = request.FieldValue,
            FieldId = request?.FieldId,
            ModuleId = request?.ModuleId,
            IsDeleted = false,
            CreatedById = userInfo.Id
        };

        // ModuleId must be present here, since .Value is read from it directly. The caller's
        // RoleId and an empty Guid list are passed on with the payer-type flag.
        int res = await _claimRepository.AddFieldValue(newEntry, request.ModuleId!.Value, request.IsAddingPayerTypeValue, getUser.RoleId, new List<Guid>());

        string message = string.Empty;
        if (res == 0)
            return ApiResult.ResponseNotFound("Claim configuration rule field value not saved.");
        else if (res == -1)
            return ApiResult.ResponseConflict("value already exists.");
        else if (request.IsAddingPayerTypeValue)
            message = "Payer type added successfully.";
        else
            message = "Claim configuration rule field value saved successfully.";
        return ApiResult.ResponseSuccess(message);
    }

    /// <summary>
    /// Takes no request object and does no validation. It only checks the session user and then
    /// forwards the update, with null as the last argument. A repository result of 0 is reported as
    /// 404, and any other value as success.
    /// </summary>
    public async Task<ApiResult> UpdateFieldValue(Guid id, Guid? fieldId, string fieldValue)
    {
        var userInfo = _currentUser.GetCurrentUser();
        var getUser = await _context.Users.FilterByTenant(_tenantProvider)
                                          .FirstOrDefaultAsync(query => query.Id == userInfo.Id);

        if (getUser is null)
            return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

        int result = await _claimRepository.UpdateFieldValue(id, fieldId, fieldValue, null);

        if (result == 0)
            return ApiResult.ResponseNotFound("Payer type value not found.");
        return ApiResult.ResponseSuccess("Payer Type Updated Successfully.");
    }

    /// <summary>
    /// Returns success whatever the repository count is, and puts that count into the message. For
    /// example, a count of 0 gives "0 Claim Configuration Rule Field were removed."
    /// </summary>
    public async Task<ApiResult> DeleteFieldNames(Guid id)
    {
        var userInfo = _currentUser.GetCurrentUser();
        var getUser = await _context.Users.FilterByTenant(_tenantProvider)
                                          .FirstOrDefaultAsync(query => query.Id == userInfo.Id);

        if (getUser is null)
            return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

        var result = await _claimRepository.DeleteFieldNames(id);
        return ApiResult.ResponseSuccess($"{result} Claim Configuration Rule Field were removed.");
    }

    public async Task<ApiResult> DeleteFieldValue(Guid id)
    {
        var userInfo = _currentUser.GetCurrentUser();
        var getUser = await _context.Users.FilterByTenant(_tenantProvider)
                                          .FirstOrDefaultAsync(query => query.Id == userInfo.Id);

        if (getUser is null)
            return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

        // A result of 0 means nothing was deleted, and that is reported as 404 rather than
        // success.
        int result = await _claimRepository.DeleteFieldValue(id);
        if (result == 0)
            return ApiResult.ResponseNotFound("Unable to delete Claim Configuration Rule Field Value.");

        return ApiResult.ResponseSuccess($"Claim Configuration Rule Field Value were removed.");
    }

    /// <summary>
    /// Runs its checks in order and returns the first label that matches. If none matches, it
    /// returns an empty string, for example when some payment exists but MER is not reached and a
    /// service line is unpaid without any line having a positive payment.
    /// </summary>
    private string DetermineClaimStatus(Claim claim)
    {
        var payableStatus = string.Empty;

        // Adds the patient and insurance balances together, so "Paid" needs both balances to be
        // zero.
        var totalInsuranceBalance = claim.PatientBalance + claim.InsuranceBalance;
        var totalPayment = claim.PatientPayment + claim.InsurancePayment;

        // "Partially Paid" needs at least one line with zero payment and at least one line with a
        // positive payment. For example, lines paid 0 and 50 give "Partially Paid" whatever the
        // totals are.
        if (claim.ServiceLines.Any(p => p.TotalPayment == 0))
        {

            if (claim.ServiceLines.Any(p => p.TotalPayment > 0))
            {
                payableStatus = "Partially Paid";
                return payableStatus;
            }
        }

        // Example: payments of 30 and 50 give 80, which is below an MER of 100. If every line has
        // a non-zero payment, the result is "Under-Paid".
        if (totalPayment > 0 && totalPayment < claim.MER 
            && claim.ServiceLines.All(p => p.TotalPayment != 0))
        {
            payableStatus = "Under-Paid";
            return payableStatus;
        }

        // Example: a total of 100 against an MER of 100, with both balances at 0, gives "Paid".
        // Any remaining balance stops this match.
        if (totalPayment >= claim.MER && totalInsuranceBalance == 0)
        {
            payableStatus = "Paid";
            return payableStatus;
        }

        // Only the insurance balance is checked here, not the patient balance.
        if (totalPayment == 0 && claim.InsuranceBalance > 0)
        {
            payableStatus = "Un-Paid";
        }

        return payableStatus;

    }

    /// <summary>
    /// Any exception raised during validation, the user lookup or the save becomes a server-error
    /// response. A missing session user gives 404 here, where the other methods give 401.
    /// </summary>
    public async Task<ApiResult> AddTransferredDepartment(AddTransferredDepartmentRequest request)
    {
        try
        {
            await request.ValidateAsync();

            if (!request.IsValid)
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));

            var userInfo = _currentUser.GetCurrentUser();

            var getUser = await _context.Users.Include(u => u.Setting).FilterByTenant(_tenantProvider)
                                              .FirstOrDefaultAsync(query => query.Id == userInfo.Id);

            if (getUser is null)
                return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");


            var newEntry = new TransferredDepartment()
            {
                Department = request.Department,
                CreatedAt = DateTime.Now,
                CreatedById = userInfo.Id,
                IsDeleted = false,
            };

            var result = await _claimRepository.AddTransferredDepartment(newEntry);
            if (result == 0)
            {
                return ApiResult.ResponseNotFound("Department was not added.");
            }
            return ApiResult.ResponseSuccess("Transferred department saved successfully!");
        }
        catch (Exception ex)
        {
            // Uses the inner exception's message first, so a wrapped failure such as a database
            // update error shows its underlying cause.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// Builds the search page from the request, picks a text or date filter from FilterBy, limits
    /// rows by the caller's visibility, and maps the page of entities to response objects.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<TransferredDepartmentSearchOptions>>> GetTransferredDepartmentsByFilter(SearchPageRequest<TransferredDepartmentSearchOptions> request)
    {
        try
        {
            var searchPage = request.MapToSearchPage<TransferredDepartment, TransferredDepartmentSearchOptions>();
            var currentUser = _currentUser.GetCurrentUser();
            var userId = currentUser.Id;

            // The search term is only parsed when filtering by Date, and its time part is dropped.
            // Text that cannot be parsed becomes DateTime.MinValue, which the date filter then
            // compares against.
            DateTime dateSearchTerm = request.FilterBy == TransferredDepartmentSearchOptions.Date && DateTime.TryParse(request.SearchTerm, out var d) ? d.Date : DateTime.MinValue;

            // This filter is handed to ToSearchPageAsync and is not applied here. Department does
            // a substring match, and any other option leaves the query as it is.
            Func<IQueryable<TransferredDepartment>, IQueryable<TransferredDepartment>> filter = request.FilterBy switch
            {
                TransferredDepartmentSearchOptions.Department => (IQueryable<TransferredDepartment> q) => q.Where(r => r.Department.Contains(request.SearchTerm)),
                TransferredDepartmentSearchOptions.Date => (IQueryable<TransferredDepartment> q) => q.Where(r => r.CreatedAt.Date == dateSearchTerm.Date),
                _ => (IQueryable<TransferredDepartment> q) => q
            };

            var visibilityLevel = await _visibilityLevelService.GetVisibilityAsync(userId, "Transferred Department",
                                                                    appModuleId: null, payerTypeId: null, specificSubModuleId: null);
            // Only SelfOnly narrows the rows, to those the caller created. All and every other
            // level leave the query unchanged.
            Func<IQueryable<TransferredDepartment>, IQueryable<TransferredDepartment>> visibilityFilter = visibilityLevel switch
            {
                PermissionVisibilityLevel.All => q => q,
                PermissionVisibilityLevel.SelfOnly => q => q.Where(r => r.CreatedById == userId),
                _ => q => q
            };

            // CreatedBy is included so the creator's unique name can be mapped below.
            var transferredDepartmentNames = await _context.TransferredDepartments.Include(t => t.CreatedBy).FilterByTenant(_tenantProvider)
                                                                  .ApplyDynamicFilter(visibilityFilter)
                                                                  .AsQueryable().ToSearchPageAsync(searchPage, filter);

            // Both a null result and an empty page are reported as 404, not as an empty success.
            if (transferredDepartmentNames is null || !transferredDepartmentNames.Data.Any())
                return ApiResult.ResponseNotFound("No Departments Found!");

            var results = transferredDepartmentNames.Data.ToList();

            if (!results.Any())
                return ApiResult.ResponseNotFound("No Departments Found!");

            var totalCount = results.Count();

            var items = new List<TransferredDepartmentResponse>();
            foreach (var i in results)
            {
                // Copies each entity field by field into a response, including the preformatted
                // created and updated date strings.
                items.Add(new TransferredDepartmentResponse()
                {
                    Id = i.Id,
                    Department = i.Department,
                    CreatedById = i?.CreatedById ?? null,
                    CreatedByName = i?.CreatedBy?.Username?.UniqueName ?? null,
                    UpdatedById = i?.UpdateById ?? null,
                    CreatedAt = i.CreatedAt,
                    UpdatedAt = i.UpdatedAt,
                    CreatedAtFormatted = i.CreatedAtFormatted,
                    CreatedAtDateOnlyFormatted = i.CreatedAtDateOnlyFormatted,
                    CreatedAtTimeOnlyFormatted = i.CreatedAtTimeOnlyFormatted,
                    UpdatedAtFormatted = i.UpdatedAtFormatted,
                    UpdatedAtDateOnlyFormatted = i.UpdatedAtDateOnlyFormatted,
                    UpdatedAtTimeOnlyFormatted = i.UpdatedAtTimeOnlyFormatted
                });
            }
            // Keeps the paging data from the search result and replaces its Data with the mapped
            // responses.
            var pagedResponse = transferredDepartmentNames.MapToSearchPageResponse();
            pagedResponse.Data = items;

            return ApiResult<ApiResult>.ResponseSuccess(pagedResponse);
        }
        catch (Exception ex)
        {
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
   
}
