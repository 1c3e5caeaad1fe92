/*
 * Implements the rest of the claim service against the EF context, the claim repository, file
 * storage and a chat-completion client. Most queries are scoped with FilterByTenant. Each public
 * method runs inside a try/catch that turns a failure into a server-error ApiResult carrying the
 * inner exception's message, or its own. ToClaimResponse copies a claim's scalar fields into any
 * response type and feeds both the status queues, through ClaimsByStatus, and the exports. Reason,
 * field-value and payer-type members change rows and commit with SaveChangesAsync, while
 * SendBackClaim and the approval members move claims and record history through the repository.
 * GetTabbedClaimsCounts runs DynamicClaimsQuery once per work-queue tab and derives KPI rows from
 * those counts.
 */
using System.Globalization;
using CsvHelper;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OpenAI_API;
using OpenAI_API.Chat;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Claim;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Application.Responses.DownloadFile;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services;

/// <summary>
/// IClaimService members that no part implements, written from their requests, responses and the
/// repository methods they name.
/// </summary>
public partial class ClaimService : IClaimService, IAppService
{
    /// <summary>
    /// The fields every claim response shares, copied from the claim as the queue getters copy them.
    /// </summary>
    private static T ToClaimResponse<T>(Claim x) where T : ClaimResponseBase, new() => new()
    {
        // Only scalar columns are set here. Navigations such as notes, assignments, status or
        // reason keep whatever T's constructor gives them, so a response type that needs them must
        // fill them in after this call. The entity's ChargeID lands in ChargeId.
        Id = x.Id,
        ClaimID = x.ClaimID,
        AgingBucket = x.AgingBucket,
        AssignedMember = x.AssignedMember,
        ChargeAmount = x.ChargeAmount,
        ChargeId = x.ChargeID,
        CreatedAt = x.CreatedAt,
        CreatedBy = x.CreatedBy,
        CreatedDate = x.CreatedDate,
        DateOfService = x.DateOfService,
        InsuranceBalance = x.InsuranceBalance,
        MER = x.MER,
        PatientName = x.PatientName,
        PayerType = x.PayerType,
        PracticeName = x.PracticeName,
        RenderingProvider = x.RenderingProvider,
        ResponsiblePayer = x.ResponsiblePayer,
        ServiceType = x.ServiceType,
        Status = x.Status,
        StatusCode = x.StatusCode,
        TotalPayment = x.TotalPayment,
        UpdatedAt = x.UpdatedAt,
        UpdatedBy = x.UpdatedBy,
        TenantId = x.TenantId,
        IsDeleted = x.IsDeleted
    };

    /// <summary>
    /// The repository call has already been started by the caller. Awaiting it inside the try turns
    /// a fault in that task into a server-error result instead of an exception.
    /// </summary>
    private async Task<ApiResult<ICollection<T>>> ClaimsByStatus<T>(Task<ICollection<Claim>> claimsTask) where T : ClaimResponseBase, new()
    {
        try
        {
            var claims = await claimsTask;
            // A null or empty collection gives not-found, so a success result always carries at
            // least one claim.
            if (claims == null || !claims.Any())
                return ApiResult.ResponseNotFound("No claims Found!");
            // Each claim becomes one T, in the order the repository returned them.
            return ApiResult.ResponseSuccess<ICollection<T>>(claims.Select(ToClaimResponse<T>).ToList());
        }
        catch (Exception ex)
        {
            // Only one level of InnerException is read. A deeper cause's message is not surfaced,
            // and the same pattern repeats in every catch of this class.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// The status number is passed to the repository as given. Which claims each number selects is
    /// decided there.
    /// </summary>
    public Task<ApiResult<ICollection<NSAClaim>>> GetNSAClaims(int nsaClaimStatus)
        => ClaimsByStatus<NSAClaim>(_claimRepository.GetNSAClaims(nsaClaimStatus));

    public Task<ApiResult<ICollection<ApprovalClaim>>> GetApprovalClaims(int approvalClaimStatus)
        => ClaimsByStatus<ApprovalClaim>(_claimRepository.GetApprovalClaims(approvalClaimStatus));

    public Task<ApiResult<ICollection<ClientIntervention>>> GetClientInterventionClaims(int interventionClaimStatus)
        => ClaimsByStatus<ClientIntervention>(_claimRepository.GetClientIntervnetionClaims(interventionClaimStatus));

    /// <summary>
    /// Deletes the tenant's claims of the module and/or rule given; with neither, every claim of
    /// the tenant.
    /// </summary>
    public async Task<ApiResult> DeleteClaims(Guid? appModuleId = null, Guid? ruleId = null)
    {
        try
        {
            // A null filter means that filter is not applied. Both filters given are combined with
            // AND: for example, a module id plus a rule id matches only claims with both. Only ids
            // are fetched, and the list is materialised before any deletion starts.
            var claimIds = await _context.Claims.FilterByTenant(_tenantProvider)
                .Where(c => (appModuleId == null || c.AppModuleId == appModuleId) && (ruleId == null || c.RuleID == ruleId))
                .Select(c => c.Id).ToListAsync();
            // When nothing matches, not-found is returned and nothing is deleted.
            if (claimIds.Count == 0)
                return ApiResult.ResponseNotFound("No Claims Found!");
            // Each id is deleted through the repository one at a time, in the order the query
            // returned them.
            foreach (var id in claimIds)
                await _claimRepository.DeleteClaimAsync(id);
            return ApiResult.ResponseSuccess("Claims deleted successfully.");
        }
        catch (Exception ex)
        {
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// As AddClaimsStatus, on the reasons.
    /// </summary>
    public async Task<ApiResult> AddClaimsReason(ClaimsAddReasonRequest request)
    {
        try
        {
            // Validation runs before any database access. Its errors return as a bad request with
            // the full error list.
            await request.ValidateAsync();
            if (!request.IsValid)
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));

            // The session's user id must match a user of the current tenant. The tenant's copy of
            // that user becomes the reason's creator.
            var userInfo = _currentUser.GetCurrentUser();
            var checkUserInfo = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
            if (checkUserInfo is null)
                return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");

            // CreatedAt uses local time. This is the kind of value the legacy timestamp switch set
            // at startup lets Npgsql store.
            _context.ClaimConfigurationReasons.Add(new ClaimConfigurationReason
            {
                Name = request.ReasonName,
                CreatedAt = DateTime.Now,
                CreatedById = checkUserInfo.Id,
                AppModuleId = request.AppModuleId
            });
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Claim reason saved successfully!");
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    private static ClaimsReasonResponse ToReasonResponse(ClaimConfigurationReason item) => new()
    {
        Id = item.Id,
        Reason = item.Name,
        CreatedById = item.CreatedById,
        Status = item.isActive,
        UpdateBy = item.UpdateById,
        CreatedAt = item.CreatedAt,
        UpdatedAt = item.UpdatedAt
    };

    /// <summary>
    /// As GetClaimsStatuses: the reasons the current user created, on a default page.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>> GetClaimsReasons()
    {
        try
        {
            var userInfo = _currentUser.GetCurrentUser();
            var checkUserInfo = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
            if (checkUserInfo is null)
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

            // A blank request is mapped to get the search defaults, so only the first
            // default-sized page is ever returned.
            var searchPage = new SearchPageRequest<ClaimsReasonsSearchOptions>().MapToSearchPage<ClaimConfigurationReason, ClaimsReasonsSearchOptions>();
            // The reasons are limited to those the session user created, within the tenant.
            var page = await _context.ClaimConfigurationReasons.Where(c => c.CreatedById == userInfo.Id)
                .FilterByTenant(_tenantProvider).ToSearchPageAsync(searchPage);
            var list = page.Data.ToList();
            // An empty page gives not-found rather than a success with no rows.
            if (list.Count == 0)
                return ApiResult.ResponseNotFound("No Reasons Found!");

            // The page metadata such as counts and paging is kept, and its rows are swapped for
            // the mapped responses.
            var response = page.MapToSearchPageResponse();
            response.Data = list.Select(ToReasonResponse).ToList();
            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    public async Task<ApiResult<ClaimsReasonResponse>> GetClaimsReasonById(Guid Id)
    {
        try
        {
            // An empty Guid is rejected before any query is sent.
            if (Id.Equals(Guid.Empty))
                return ApiResult.ResponseBadRequest("Please provide valid Guid!");
            // SingleOrDefaultAsync throws if two rows match. That exception would come back as a
            // server error, but a key match yields at most one row.
            var reason = await _context.ClaimConfigurationReasons.Where(x => x.Id == Id).FilterByTenant(_tenantProvider).SingleOrDefaultAsync();
            if (reason is null)
                return ApiResult.ResponseNotFound("No Reason Found!");
            return ApiResult.ResponseSuccess(ToReasonResponse(reason));
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// As UpdateClaimsStatusStatus, on the reasons (UpdateReasonStatusAsync in
    /// ClaimService.TabCountAndReasonStatus.cs is empty).
    /// </summary>
    public async Task<ApiResult> UpdateClaimsReasonStatus(Guid id, ClaimsReasonStatusEnum IsActive)
    {
        try
        {
            // Only a reason of the current tenant can be changed. Any other id gives not-found.
            var reason = await _context.ClaimConfigurationReasons.Where(r => r.Id == id).FilterByTenant(_tenantProvider).SingleOrDefaultAsync();
            if (reason is null)
                return ApiResult.ResponseNotFound("No Reason Found!");
            // The enum value replaces the current one as given; the caller may set the same status
            // again.
            reason.isActive = IsActive;
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Reason Status Updated Successfully!");
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// Lists the roles of the users who imported claim files on the given day (yyyy-MM-dd).
    /// </summary>
    public async Task<ApiResult<ICollection<ImportedClaimByRoleResponse>>> GetImportedClaimsByRole(string importedDate)
    {
        try
        {
            // Only the exact four-digit-year, two-digit-month, two-digit-day form parses. A value
            // without leading zeros, or with a time part, is a bad request.
            if (!DateTime.TryParseExact(importedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return ApiResult.ResponseBadRequest("Please provide the date as yyyy-MM-dd.");
            // Import history rows are matched by the calendar day of CreatedAt, and rows without
            // an importer are skipped. Distinct on the role id and name means several imports by
            // users of one role give a single row.
            var roles = await _context.ClaimImportedHistory.FilterByTenant(_tenantProvider)
                .Where(h => h.CreatedAt.Date == date.Date && h.ImportedBy != null)
                .Select(h => new { h.ImportedBy.RoleId, Role = h.ImportedBy.Role.Name })
                .Distinct().ToListAsync();
            if (roles.Count == 0)
                return ApiResult.ResponseNotFound("No Imported Claims Found!");
            // ImportedAt echoes the input string rather than a value read from the history rows.
            ICollection<ImportedClaimByRoleResponse> response = roles
                .Select(r => new ImportedClaimByRoleResponse { RoleId = r.RoleId, Role = r.Role, ImportedAt = importedDate }).ToList();
            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// The values of GetFieldValuesByFieldName, grouped by the module they belong to.
    /// </summary>
    public async Task<ApiResult<List<ClaimConfigFieldValueOneModuleResponse>>> GetFieldValuesByFieldNameForAllModules(string fieldName)
    {
        try
        {
            // The field name is compared trimmed and lower-cased on both sides, so " payer type "
            // matches "Payer Type". Values with no module are left out, and IsActive is not
            // checked, so both active and inactive values are returned.
            var fieldValues = await _context.ClaimConfigurationRuleFieldValues
                .FilterByTenant(_tenantProvider).Include(r => r.ClaimConfigurationRuleField).Include(r => r.AppModule)
                .Where(field => field.ClaimConfigurationRuleField.FieldName.Trim().ToLower() == fieldName.Trim().ToLower() && field.ModuleId != null)
                .ToListAsync();
            // The grouping runs in memory after loading, with one group per module id. A module's
            // name comes from the first value's loaded AppModule, and is empty when that
            // navigation is null.
            var response = fieldValues.GroupBy(f => f.ModuleId!.Value).Select(g => new ClaimConfigFieldValueOneModuleResponse
            {
                ModuleId = g.Key,
                ModuleName = g.First().AppModule?.Title ?? string.Empty,
                FieldValues = g.Select(field => new ClaimConfigFieldValueResponse { FieldId = field.FieldId.Value, Id = field.Id, FieldValue = field.FieldValue }).ToList()
            }).ToList();
            // An empty list is still a success here, unlike most lookups in this class.
            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception ex)
        {
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// A signed URL of the stored copy of an imported AR file.
    /// </summary>
    public async Task<ApiResult<DownloadFileResponse>> DownloadImportedFile(string filename)
    {
        try
        {
            // The import record is found by the file name the user uploaded. Its UniqueFileName is
            // the name under which the copy is stored, and without it there is nothing to sign.
            var importedClaim = await _claimRepository.GetImportedClaimByFileName(filename);
            if (importedClaim == null || string.IsNullOrEmpty(importedClaim.UniqueFileName))
                return ApiResult.ResponseNotFound("File not found!");
            dynamic file = await _fileStorage.GetFileUrlAsync(importedClaim.UniqueFileName, 30);
            // A non-200 status from storage is reported as not-found, carrying the storage layer's
            // message.
            if (file.Status != 200)
                return ApiResult.ResponseNotFound((string)file.Message);
            return ApiResult.ResponseSuccess(new DownloadFileResponse { Url = file.Location });
        }
        catch (Exception ex)
        {
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    public async Task<ApiResult> ApprovePendingClaims(ApproveClaimsRequest request)
    {
        try
        {
            // The repository returns a count and a message. The value -1 returns the message
            // alone, 0 prefixes it with "Claims not approved." with no space between them, and any
            // other value, such as 3, is a success.
            var (response, message) = await _claimRepository.ApprovePendingClaims(request.ClaimsIdList);
            if (response == -1)
                return ApiResult.ResponseNotFound(message);
            if (response == 0)
                return ApiResult.ResponseNotFound("Claims not approved." + message);
            return ApiResult.ResponseSuccess("Claims approved successfully.");
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    public async Task<ApiResult> DeclinePendingClaims(DeclineClaimsRequest request)
    {
        try
        {
            // The session user's id is passed as the one declining, together with the note. A zero
            // result from the repository is reported as not-found.
            var response = await _claimRepository.DeclinePendingClaims(request.ClaimsIdList, request.Note, _currentUser.GetCurrentUser().Id);
            if (response == 0)
                return ApiResult.ResponseNotFound("Claims not declined.");
            return ApiResult.ResponseSuccess("Claims declined successfully.");
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    public async Task<ApiResult> UpdateClaimConfigFieldValueStatus(Guid id, bool status)
    {
        try
        {
            // The lookup is by the field value's own id within the tenant. The new flag is stored
            // as given.
            var fieldValue = await _context.ClaimConfigurationRuleFieldValues.Where(f => f.Id == id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
            if (fieldValue is null)
                return ApiResult.ResponseNotFound("No Field Value Found!");
            fieldValue.IsActive = status;
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Field value status updated successfully!");
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// Sends a claim back to the department it was last transferred from: the claim returns to
    /// that module, payer type and division, its assignment there is marked sent back (the
    /// Re-Assigned tab), the transfer is recorded as sent back and the note is added.
    /// </summary>
    public async Task<ApiResult> SendBackClaim(AddClaimNoteRequest request)
    {
        try
        {
            var userInfo = _currentUser.GetCurrentUser();
            // The claim's assignments are loaded with it so the relevant one can be flagged and
            // saved in the same SaveChangesAsync.
            var claim = await _context.Claims.Include(c => c.ClaimAssignments).FilterByTenant(_tenantProvider).FirstOrDefaultAsync(c => c.Id == request.ClaimId);
            if (claim is null)
                return ApiResult.ResponseNotFound("No Claim Found!");
            // The newest transfer not yet sent back is the one being reversed. Rows already
            // flagged IsSentBack are skipped.
            var lastTransfer = await _context.ClaimTransferHistory.FilterByTenant(_tenantProvider)
                .Where(h => h.ClaimId == claim.Id && !h.IsSentBack).OrderByDescending(h => h.CreatedAt).FirstOrDefaultAsync();
            if (lastTransfer is null)
                return ApiResult.ResponseBadRequest("The claim was not transferred from another department.");

            // This is the department the claim leaves, captured before AppModuleId is overwritten
            // below. It falls back to the transfer's destination when the claim has no module, and
            // it becomes the origin of the history row written later.
            var fromDepartmentId = claim.AppModuleId ?? lastTransfer.ToDepartmentId;
            // This picks the newest assignment the claim had in the department it returns to. It
            // searches only the loaded assignments, so with none there, the payer type is left as
            // it is.
            var assignment = claim.ClaimAssignments?.Where(a => a.AppModuleId == lastTransfer.FromDepartmentId).OrderByDescending(a => a.CreatedAt).FirstOrDefault();
            if (assignment != null)
            {
                assignment.IsSentBack = true;
                claim.PayerTypeId = assignment.PayerTypeId;
                // The payer type's text is refreshed from the field value. If no value is found,
                // the previous text is kept.
                claim.PayerType = await _context.ClaimConfigurationRuleFieldValues.Where(p => p.Id == assignment.PayerTypeId).Select(p => p.FieldValue).FirstOrDefaultAsync() ?? claim.PayerType;
            }
            // The claim goes back to the transfer's origin, and the transferred-department marker
            // is cleared.
            claim.AppModuleId = lastTransfer.FromDepartmentId;
            claim.TransferredDepartmentId = null;
            // As approving into "Insurance AR D2" makes a claim d2, going back to D1 makes it d1.
            if (await _context.AppModules.Where(m => m.Id == lastTransfer.FromDepartmentId).Select(m => m.Title).FirstOrDefaultAsync() == "Insurance AR D1")
                claim.PracticeDivision = "d1";
            // The move is committed first. The history row and note are then written as separate
            // repository calls.
            await _context.SaveChangesAsync();

            // The history row runs from the department left to the one returned to, flagged as a
            // send-back.
            await _claimRepository.SaveClaimTransferHistory(claim.Id, fromDepartmentId, lastTransfer.FromDepartmentId, true);
            // A note is added only when the request has non-empty text, and its CreatedAt is in
            // UTC.
            if (!string.IsNullOrEmpty(request.Note))
                await _claimRepository.AddClaimNote(new Note { NoteDetail = request.Note, ClaimId = claim.Id, CreatedById = userInfo.Id, CreatedAt = DateTime.UtcNow });
            return ApiResult.ResponseSuccess("Claim sent back successfully.");
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// Gives the claims the payer type (a value of the module's "Payer Type" field) and the module.
    /// </summary>
    public async Task<ApiResult> AssignPayerTypesToClaims(AssignPayerTypeToClaimRequest request)
    {
        try
        {
            // The payer type is looked up by field-value id within the tenant. Its id and text are
            // both copied onto each claim.
            var payerType = await _context.ClaimConfigurationRuleFieldValues.FilterByTenant(_tenantProvider).FirstOrDefaultAsync(p => p.Id == request.PayerTypeId);
            if (payerType is null)
                return ApiResult.ResponseNotFound("No Payer Type Found!");
            // Requested ids that are not found in the tenant are ignored. Not-found is returned
            // only when none match.
            var claims = await _context.Claims.FilterByTenant(_tenantProvider).Where(c => request.ClaimIds.Contains(c.Id)).ToListAsync();
            if (claims.Count == 0)
                return ApiResult.ResponseNotFound("No Claims Found!");
            foreach (var claim in claims)
            {
                claim.PayerTypeId = payerType.Id;
                claim.PayerType = payerType.FieldValue;
                // Every matched claim is moved to the request's module along with its new payer
                // type.
                claim.AppModuleId = request.AppModuleId;
            }
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Payer type assigned successfully.");
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// The claims as rows of the all-claims list: CSV when the format says so, otherwise XLSX.
    /// </summary>
    public async Task<ApiResult<byte[]>> ExportClaims(ExportClaimsRequest request)
    {
        try
        {
            // Only requested claims of the current tenant are exported. Other ids are dropped
            // silently.
            var claims = await _context.Claims.FilterByTenant(_tenantProvider).Where(c => request.ClaimIdList.Contains(c.Id)).ToListAsync();
            if (claims.Count == 0)
                return ApiResult.ResponseNotFound("No Claims Found!");
            var rows = claims.Select(ToClaimResponse<AllClaims>).ToList();
            // The format is compared case-insensitively, so "CSV" also gives CSV. Null or any
            // other value gives XLSX.
            if (string.Equals(request.format, "csv", StringComparison.OrdinalIgnoreCase))
            {
                using var writer = new StringWriter();
                // The CsvWriter is disposed in its own using before the text is read, so buffered
                // records are flushed. The header row comes from AllClaims' property names.
                using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
                    csv.WriteRecords(rows);
                // Encoding.UTF8.GetBytes adds no byte-order mark.
                return ApiResult.ResponseSuccess(System.Text.Encoding.UTF8.GetBytes(writer.ToString()));
            }
            return ApiResult.ResponseSuccess(ToWorkbook("Claims", rows));
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    public async Task<ApiResult<byte[]>> ExportClaimsFromMER(List<ClaimSnapshotForMER> claims)
    {
        try
        {
            // A null or empty list gives not-found. Otherwise the snapshots are written as given,
            // with no database lookup.
            if (claims == null || claims.Count == 0)
                return ApiResult.ResponseNotFound("No Claims Found!");
            return ApiResult.ResponseSuccess(ToWorkbook("MER Claims", claims));
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    private static byte[] ToWorkbook<T>(string sheetName, IEnumerable<T> rows)
    {
        using var package = new ExcelPackage();
        package.Workbook.Worksheets.Add(sheetName).Cells["A1"].LoadFromCollection(rows, true);
        return package.GetAsByteArray();
    }

    /// <summary>
    /// A summary of the claim and its notes written by the chat model at OpenAI:ApiUrlFormat.
    /// </summary>
    public async Task<ApiResult<string>> GenerateAIBasedClaimSummary(Guid id)
    {
        try
        {
            var claim = await _context.Claims.Include(c => c.Notes).Include(c => c.ClaimConfigurationStatus).Include(c => c.ClaimConfigurationReason)
                .FilterByTenant(_tenantProvider).FirstOrDefaultAsync(c => c.Id == id);
            if (claim is null)
                return ApiResult.ResponseNotFound("No Claim Found!");

            // Notes are listed oldest first, one "- date: text" line each. A null notes collection
            // gives an empty list.
            var notes = (claim.Notes ?? []).OrderBy(n => n.CreatedAt).Select(n => $"- {n.CreatedAt:yyyy-MM-dd}: {n.NoteDetail}");
            // The claim's fields go into one prompt. A status or reason that is not set prints as
            // empty text.
            var claimText = $"Claim {claim.ClaimID} (charge {claim.ChargeID}) for patient {claim.PatientName} at {claim.PracticeName}, " +
                            $"rendering provider {claim.RenderingProvider}, payer {claim.ResponsiblePayer} ({claim.PayerType}), " +
                            $"date of service {claim.DateOfService:yyyy-MM-dd}, charge amount {claim.ChargeAmount}, total payment {claim.TotalPayment}, " +
                            $"insurance balance {claim.InsuranceBalance}, status {claim.ClaimConfigurationStatus?.Name}, reason {claim.ClaimConfigurationReason?.Name}.\n" +
                            "Notes:\n" + string.Join("\n", notes);

            var api = new OpenAIAPI(_configuration["OpenAI:ApiKey"]);
            // The URL format is replaced only when configured, so otherwise the library's default
            // endpoint is used.
            if (!string.IsNullOrEmpty(_configuration["OpenAI:ApiUrlFormat"]))
                api.ApiUrlFormat = _configuration["OpenAI:ApiUrlFormat"];
            var result = await api.Chat.CreateChatCompletionAsync(new ChatRequest
            {
                Model = _configuration["OpenAI:Model"] ?? "gpt-3.5-turbo",
                Messages = new List<ChatMessage>
                {
                    new(ChatMessageRole.System, "You summarize medical insurance claims for accounts receivable staff: what the claim is, where it stands and what was done, in a few sentences."),
                    new(ChatMessageRole.User, claimText)
                }
            });
            // Any null along the path, or blank text, gives a server error. Request failures are
            // caught below like any other exception.
            var summary = result?.Choices?.FirstOrDefault()?.Message?.TextContent;
            if (string.IsNullOrWhiteSpace(summary))
                return ApiResult.ResponseServerError("No summary was generated.");
            return ApiResult.ResponseSuccess<string>(summary);
        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// The name a work-queue tab has as a sub-module (its permission's title).
    /// </summary>
    private static string TabTitle(TabbedClaimSearchOptions tab) => tab switch
    {
        TabbedClaimSearchOptions.AllClaims => "All Claims",
        TabbedClaimSearchOptions.AssignedClaims => "Assigned Claims",
        TabbedClaimSearchOptions.PendingAssignments => "Pending Assignments",
        TabbedClaimSearchOptions.ReAssignedClaims => "Re-Assigned Claims",
        TabbedClaimSearchOptions.PendingApproval => "Pending Approval",
        TabbedClaimSearchOptions.WorkedClaims => "Worked Claims",
        TabbedClaimSearchOptions.PendingClaims => "Pending Claims",
        TabbedClaimSearchOptions.CompletedClaims => "Completed Claims",
        TabbedClaimSearchOptions.TransferredDepartment => "Transferred Department",
        TabbedClaimSearchOptions.ClientIntervention => "Client Intervention",
        TabbedClaimSearchOptions.DeclinedClaims => "Declined Claims",
        TabbedClaimSearchOptions.UnIdentifedClaims => "UnIdentified Claims",
        _ => ""
    };

    /// <summary>
    /// The counts list follows this order. UnIdentifedClaims has a title but is not counted as a
    /// work-queue tab.
    /// </summary>
    private static readonly TabbedClaimSearchOptions[] WorkQueueTabs =
    [
        TabbedClaimSearchOptions.AllClaims, TabbedClaimSearchOptions.AssignedClaims, TabbedClaimSearchOptions.PendingAssignments,
        TabbedClaimSearchOptions.ReAssignedClaims, TabbedClaimSearchOptions.PendingApproval, TabbedClaimSearchOptions.WorkedClaims,
        TabbedClaimSearchOptions.PendingClaims, TabbedClaimSearchOptions.CompletedClaims, TabbedClaimSearchOptions.TransferredDepartment,
        TabbedClaimSearchOptions.ClientIntervention, TabbedClaimSearchOptions.DeclinedClaims
    ];

    /// <summary>
    /// How many claims each work-queue tab of the module (and payer type; every payer type when
    /// allPayerTypes or no payer type is given) holds for the user, as GetDynamicClaims lists them
    /// (Status is the tab's name, e.g. "AssignedClaims"), and the module's KPIs: TotalClaimsKPI,
    /// ImportedClaimsKPI (claims imported into the module), AssignedClaimsKPI, PendingClaimsKPI,
    /// WorkedClaimsKPI (claims users completed in the module) and CompletedClaimsKPI. The division
    /// flags are implied by the module (DynamicClaimsQuery filters D1/D2 itself); visibilityFor
    /// names the permission whose visibility applies ("" for any).
    /// </summary>
    private async Task<List<TabbedClaimCount>> GetTabbedClaimsCounts(CurrentUser userInfo, Guid? payerTypeId, Guid appModuleId,
        bool isDivisionOneModule, bool isDivisionTwoModule, bool allPayerTypes, string visibilityFor)
    {
        // Without a tenant user, an empty list is returned with no tab counts or KPIs.
        var user = await _context.Users.Include(u => u.Role).FilterByTenant(_tenantProvider).FirstOrDefaultAsync(u => u.Id == userInfo.Id);
        var counts = new List<TabbedClaimCount>();
        if (user is null)
            return counts;
        // Visibility is read once and applied to every tab's query.
        var visibilityLevel = await _visibilityLevelService.GetVisibilityAsync(userInfo.Id, visibilityFor, appModuleId);
        // allPayerTypes overrides any given payer type to null, which means no payer-type filter.
        var payerType = allPayerTypes ? null : payerTypeId;

        foreach (var tab in WorkQueueTabs)
        {
            // Each tab builds its own query and runs its own COUNT, giving eleven round trips for
            // the tabs.
            var query = await DynamicClaimsQuery(user, userInfo, visibilityLevel, appModuleId, payerType, tab, null);
            counts.Add(new TabbedClaimCount { Name = TabTitle(tab), Status = tab.ToString(), Count = await query.CountAsync() });
        }

        // Count reads a tab already added above. It is only called for tabs in WorkQueueTabs, so
        // First finds a match.
        int Count(TabbedClaimSearchOptions tab) => counts.First(c => c.Status == tab.ToString()).Count;
        // The imported and worked KPIs count the whole module. They ignore payer type and
        // visibility, unlike the tab-based KPIs.
        var importedClaims = await _context.ImportedClaims.FilterByTenant(_tenantProvider).CountAsync(c => c.AppModuleId == appModuleId);
        var workedClaims = await _context.UserCompletedClaims.FilterByTenant(_tenantProvider).CountAsync(c => c.AppModuleId == appModuleId && c.IsCompleted);
        // Six KPI rows follow the eleven tab rows, giving seventeen entries. Total, assigned,
        // pending and completed repeat the matching tab counts.
        counts.AddRange(
        [
            new TabbedClaimCount { Name = "Total Claims", Status = "TotalClaimsKPI", Count = Count(TabbedClaimSearchOptions.AllClaims) },
            new TabbedClaimCount { Name = "Imported Claims", Status = "ImportedClaimsKPI", Count = importedClaims },
            new TabbedClaimCount { Name = "Assigned Claims", Status = "AssignedClaimsKPI", Count = Count(TabbedClaimSearchOptions.AssignedClaims) },
            new TabbedClaimCount { Name = "Pending Claims", Status = "PendingClaimsKPI", Count = Count(TabbedClaimSearchOptions.PendingClaims) },
            new TabbedClaimCount { Name = "Worked Claims", Status = "WorkedClaimsKPI", Count = workedClaims },
            new TabbedClaimCount { Name = "Completed Claims", Status = "CompletedClaimsKPI", Count = Count(TabbedClaimSearchOptions.CompletedClaims) },
        ]);
        return counts;
    }

    /// <summary>
    /// The user's visibility level on the tab (PermissionVisibilityLevel as a number).
    /// </summary>
    private async Task<int?> GetTabbedClaimUserType(Guid appModuleId, TabbedClaimSearchOptions tab, CurrentUser userInfo)
        => (int)await _visibilityLevelService.GetVisibilityAsync(userInfo.Id, TabTitle(tab), appModuleId);
}
