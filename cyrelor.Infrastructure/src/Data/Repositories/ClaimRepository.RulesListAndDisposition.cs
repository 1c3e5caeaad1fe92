/*
 * Builds a paged list of claim rule rows and applies a disposition to a single claim.
 * GetPaginatedClaimsRulesListAsync left-joins each claim to its incoming clauses, article files,
 * validation template, claim template and clause validations, and projects every combination into
 * a flat ClaimsRulesSearchOptions row. It then filters, sorts and pages those rows through the
 * shared _context. ApplyClaimDispositionAsync loads a tenant-scoped claim and rewrites its status
 * fields inside a transaction run by the EF execution strategy. It records an ApprovalManagement
 * entry for the acting user, with one child entry per id from GetSameRoleEmployees, and returns
 * the save count and any completion reject text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.Common;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Shared.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository, IAsyncRepository<Claim>, IRepository, IDisposable
    {
        public async Task<ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>> GetPaginatedClaimsRulesListAsync(
            ClaimsRulesSearchOptions options)
        {
            // A null options object is replaced with defaults. The same instance is later returned
            // as Options in the response, so it carries TotalItemCount and PagesCount back to the
            // caller.
            options ??= new ClaimsRulesSearchOptions();

            // The three flags are copied to locals and then set to null on options, so they act
            // only through the explicit Where clauses below, and the returned Options shows them
            // as null. A null or false UnclassifiedOnly or RemainingOnly counts as off.
            var onlyApprovedTemplate = options.OnlyApprovedTemplate;
            var unclassifiedOnly     = options.UnclassifiedOnly == true;
            var remainingOnly        = options.RemainingOnly    == true;
            options.OnlyApprovedTemplate = null;
            options.UnclassifiedOnly     = null;
            options.RemainingOnly        = null;

            try
            {
                // Every join is a left join through DefaultIfEmpty, so a claim with no match still
                // yields a row with null parts. The result has one row per combination: a claim
                // with two IncomingClauses rows, each with one matching ClauseValidation, gives
                // two rows. Article files are matched on the ClaimId of the first
                // IncomingClauseArticleFile in each mapping. Clause validations are matched on the
                // claim and claim template pair, and their times are formatted as fixed-width
                // strings, so text order equals time order.
                var query = from claim in _context.Claims
                            from clauses in _context.Set<IncomingClauses>().Where(condition => claim.Id == condition.ClaimId).DefaultIfEmpty()
                            join articleFiles in _context.Set<ArticleFileMapping>().Include(a => a.IncomingClauseArticleFile).AsEnumerable() on claim.Id equals articleFiles.IncomingClauseArticleFile.FirstOrDefault().ClaimId into articleFilesGroup
                            from file in articleFilesGroup.DefaultIfEmpty()
                            from incomingClauseValidationTemplate in _context.Set<IncomingClauseValidationTemplate>().Where(condition => condition.Id == clauses.IncomingClauseValidationTemplateId).DefaultIfEmpty()
                            from claimTemplate in _context.Set<ClaimTemplate>().Where(condition => condition.Id == incomingClauseValidationTemplate.ClaimTemplateId).DefaultIfEmpty()
                            join clauseValidations in _context.Set<ClauseValidation>().AsEnumerable() on new { ClaimId = claim.Id, ClaimTemplateId = claimTemplate.Id }
                                                                                                   equals new { ClaimId = (Guid)clauseValidations.ClaimId, ClaimTemplateId = clauseValidations.ClaimTemplateId } into clauseValidationGroup
                            from clauseValidation in clauseValidationGroup.Select(r => new
                            {
                                r.ClaimTemplateId,
                                r.ClaimId,
                                r.Id,
                                ClaimTemplateName = claimTemplate == null ? string.Empty : claimTemplate.Name,
                                r.IdentifiedByExpert,
                                r.IdentifiedByAnalyst,
                                r.ExpertClauseValidationType,
                                r.AnalystClauseValidationType,
                                r.ValidatedByIdentification,
                                r.ClauseValidationTypeKeywords,
                                ValidationTime = r.CreatedTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"),
                                ModifiedTime = r.ModifiedTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"),
                            }).DefaultIfEmpty()
                            select new ClaimsRulesSearchOptions
                            {
                                // With no validation template, the serial status falls back to the
                                // name of AttachedSerialStatus.Undefined, while the governance
                                // texts fall back to empty strings.
                                AttachedSerialStatus = incomingClauseValidationTemplate != null
                                ? incomingClauseValidationTemplate.AttachedSerialStatus.ToString()
                                : AttachedSerialStatus.Undefined.ToString(),

                                LegalGovernanceStatus = incomingClauseValidationTemplate != null
                                ? incomingClauseValidationTemplate.LegalGovernanceStatus.ToString()
                                : string.Empty,

                                LegalGovernance = incomingClauseValidationTemplate != null
                                ? incomingClauseValidationTemplate.LegalGovernance
                                : string.Empty,

                                IdentifiedByExpert = clauseValidation.IdentifiedByExpert,
                                IdentifiedByAnalyst = clauseValidation.IdentifiedByAnalyst,
                                ExpertClauseValidationType = clauseValidation.ExpertClauseValidationType,
                                AnalystClauseValidationType = clauseValidation.AnalystClauseValidationType,
                                ValidatedByIdentification = clauseValidation.ValidatedByIdentification,
                                ClauseValidationTypeKeywords = clauseValidation.ClauseValidationTypeKeywords,

                                ValidationTime = clauseValidation.ValidationTime,
                                ModifiedTime = clauseValidation.ModifiedTime,

                                ClaimTemplateId = clauseValidation.ClaimTemplateId,

                                ClaimId = claim.Id,
                                ClaimNo = claim.ClaimNo,
                                IncomingClausesId = clauses != null ? (Guid?)clauses.Id : null,
                                ArticleClaimFileId = file != null ? (Guid?)file.Id : null,
                                ClaimTemplateName = claimTemplate != null ? claimTemplate.Name : string.Empty,
                                SerialNumber = clauses != null ? clauses.SerialNumber : string.Empty,
                                IncomingVersion = clauses != null ? clauses.IncomingVersionName : string.Empty,
                                Source = clauses != null ? clauses.Source : string.Empty,
                                LegalGovernanceFile = file != null ? file.UploadedFileName : string.Empty,
                            };

                // Exclude claims with no incoming clauses.
                query = query.Where(q => q.IncomingClausesId != Guid.Empty &&
                                         q.IncomingClausesId != null &&
                                         q.IncomingClausesId.HasValue);

                // RemainingOnly only
                if (remainingOnly)
                {
                    // Rows without a matching ClauseValidation carry a null ModifiedTime, so this
                    // keeps only clauses not yet validated. RemainingOnly takes precedence: when
                    // it and UnclassifiedOnly are both set, only this filter applies.
                    query = query.Where(q => q.ModifiedTime == null || q.ModifiedTime == string.Empty);
                }
                else if (unclassifiedOnly)
                {
                    // Exclude claims that already have a ClauseValidation with identification
                    query = query.Where(q => string.IsNullOrEmpty(q.IdentifiedByExpert) &&
                                             string.IsNullOrEmpty(q.IdentifiedByAnalyst));
                }

                // Only an explicit true applies this filter. It keeps rows whose claim has an
                // approved LegalGovernance with a VersionNumber equal to the row's
                // IncomingVersion. Any approved one matches when IncomingVersion is null.
                if (onlyApprovedTemplate == true)
                {
                    query = query.Where(q =>
                        _context.Set<LegalGovernance>().Any(z =>
                            z.ClaimId == q.ClaimId
                            && z.IsApproved
                            && (q.IncomingVersion == null || q.IncomingVersion == z.VersionNumber)));
                }

                // An empty sort name or "claimNo" maps to the property name "ClaimNo". Any other
                // value goes to EF.Property unchanged, so it must match a ClaimsRulesSearchOptions
                // property name exactly. For example, "SerialNumber" sorts by serial number, while
                // "serialNumber" does not match it.
                var orderClause = string.IsNullOrEmpty(options.SortColumnName) || options.SortColumnName == "claimNo"
                    ? nameof(ClaimsRulesSearchOptions.ClaimNo)
                    : options.SortColumnName!;
                // Any direction other than Desc, including an unset one, sorts ascending.
                var orderDirection = options.SortDirection == SortDirection.Desc ? SortDirection.Desc : SortDirection.Asc;

                // The query returned by ToFiltered is the base for both the count and the page
                // fetch below, so both see the same rows.
                var filteredOptions = options.ToFiltered(query);

                // A PerPage of zero or less skips paging entirely.
                if (options.PerPage <= 0)
                {
                    // PerPage <= 0 returns everything in a single response
                    var allLists = await (orderDirection == SortDirection.Desc
                            ? filteredOptions.OrderByDescending(q => EF.Property<object>(q, orderClause))
                            : filteredOptions.OrderBy(q => EF.Property<object>(q, orderClause)))
                        .AsNoTracking()
                        .ToListAsync();

                    // In the unpaged case, PagesCount is reported as 0 and TotalItemCount is the
                    // number of rows actually loaded.
                    options.PagesCount = 0;
                    options.TotalItemCount = allLists.Count;

                    return ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>.Success(new SearchPageResponse<ClaimsRulesSearchOptions>
                    {
                        Options = options,
                        List = allLists
                    });
                }

                // The count runs on the filtered, unsorted query before the page is fetched. The
                // page then skips options.Skip rows and takes PerPage rows, in the chosen sort
                // order.
                options.Calculate = true;
                var totalCount = await filteredOptions.CountAsync();
                options.TotalItemCount = totalCount;

                // Both branches sort through EF.Property by the resolved column name, so ordering
                // happens in the query before Skip and Take.
                var lists = await (orderDirection == SortDirection.Desc
                        ? filteredOptions.OrderByDescending(q => EF.Property<object>(q, orderClause))
                        : filteredOptions.OrderBy(q => EF.Property<object>(q, orderClause)))
                    .Skip(options.Skip)
                    .Take(options.PerPage)
                    .AsNoTracking()
                    .ToListAsync();

                // The paged response returns the same options instance with TotalItemCount set
                // from the count query.
                return ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>.Success(new SearchPageResponse<ClaimsRulesSearchOptions>
                {
                    Options = options,
                    List = lists
                });
            }
            catch (Exception ex)
            {
                // Every exception is logged here and turned into an internal server error result,
                // so this method reports failures through ApiResult rather than throwing.
                _logger.LogError(ex, "Operation failed.");
                return ApiResult<SearchPageResponse<ClaimsRulesSearchOptions>>.ErrorInternalServerExceptionResult(_localizer, ex);
            }
        }

        /// <summary>
        /// The id names the claim to change. claimConfigurationStatusId is cast to Guid in both
        /// branches, so a null value fails inside the transaction and rolls it back. effect is the
        /// row count from the first SaveChangesAsync, and rejectReasonText is null unless a
        /// completion reason is found.
        /// </summary>
        public async Task<(int effect, string rejectReasonText)> ApplyClaimDispositionAsync(
               Guid id, Guid? transferredDepartmentId, Guid currentUserId,
               Guid? claimConfigurationStatusId, Guid? claimConfigurationReasonId,
               Guid? resolutiveStepId, int? followUpAlertDays, Guid? actionAbleStepId,
               Guid appModuleId, string? note, string? remarks,
               bool isCompleted = false, Guid roleId = default)
        {
            // An empty appModuleId selects the module with a fixed name. Otherwise the module is
            // looked up by id. Only its Id and Name are used later.
            var appModule = appModuleId == Guid.Empty
                ? await _context.AppModules.AsNoTracking().FirstOrDefaultAsync(a => a.Name == "Pending-for-defining-discount")
                : await _context.AppModules.AsNoTracking().FirstOrDefaultAsync(a => a.Id == appModuleId);

            // This variable is captured by the transaction lambdas below, which may set it before
            // returning it in the tuple.
            string rejectReasonText = null;

            // The contract branch is chosen when the status equals the one named "Pending" and
            // actionAbleStepId equals the step named "Pending for third completion". Note that
            // actionAbleStepId is only compared here, while resolutiveStepId is the value stored
            // on the claim.
            if (claimConfigurationStatusId == _context.ClaimConfigurationStatuses.FirstOrDefault(s => s.Name == "Pending").Id
                && actionAbleStepId == _context.ResolutiveSteps.FirstOrDefault(s => s.Name == "Pending for third completion").Id)
            {
                // The execution strategy owns the whole operation, so a retry reruns the lambda
                // from the start. The state string is passed in, but the lambda reads id from the
                // closure instead.
                var strategy = _context.Database.CreateExecutionStrategy();
                var result = await strategy.ExecuteAsync<string, (int effect, string rejectReasonText)>(
                    state: id.ToString(),
                    operation: async (_, state, ct) =>
                    {
                        // The transaction is opened inside the operation, so each retry attempt
                        // gets a fresh one.
                        using var dbContextTransaction = await _context.Database.BeginTransactionAsync();
                        try
                        {
                            // The claim is loaded by id and current tenant without AsNoTracking.
                            // Later property changes are therefore tracked for SaveChangesAsync.
                            // Only the claim of the first joined row is kept.
                            var selectedClaim = (from claim in _context.Claims
                                                 join completionRejectReason in _context.Set<CompletionRejectReason>().AsEnumerable()
                                                 on claim.Id equals completionRejectReason.ClaimId into completionRejectedReasonGroup
                                                 from completionRejectReason in completionRejectedReasonGroup.DefaultIfEmpty()
                                                 where claim.Id == id && claim.TenantId == _tenantProvider.GetCurrentTenantId()
                                                 select new
                                                 {
                                                     claim,
                                                     completionRejectReason
                                                 }).FirstOrDefault().claim;

                            // This second query matches by id alone and keeps the first row's
                            // reject reason together with its completion reason.
                            var completionRejectedReasonInfo = (from claim in _context.Claims
                                                          join completionRejectReason in _context.Set<CompletionRejectReason>().AsEnumerable()
                                                          on claim.Id equals completionRejectReason.ClaimId into completionRejectedReasonGroup
                                                          from completionRejectReason in completionRejectedReasonGroup.DefaultIfEmpty()
                                                          join completionReason in _context.Set<CompletionReason>().AsEnumerable()
                                                          on completionRejectReason.CompletionReasonId equals completionReason.Id into completionReasonGroup
                                                          from completionReason in completionReasonGroup.DefaultIfEmpty()
                                                          where claim.Id == id
                                                          select new
                                                          {
                                                              claim,
                                                              completionRejectReason,
                                                              completionReason
                                                          }).FirstOrDefault();

                            // A reject text is returned only when both the reject record and its
                            // linked CompletionReason exist.
                            if (completionRejectedReasonInfo?.completionRejectReason != null &&
                                completionRejectedReasonInfo?.completionReason != null)
                            {
                                rejectReasonText = completionRejectedReasonInfo.completionReason.TextTemplate;
                            }

                            // Claims in this branch are marked as contracted.
                            selectedClaim.AppModuleId = appModule.Id;
                            selectedClaim.IsCompleted = isCompleted;
                            selectedClaim.IsContracted = true;

                            // The current display price agreement values are copied into the
                            // contract price fields.
                            selectedClaim.ContractPriceAmount = selectedClaim?.DisplayPriceAgreementAmount;
                            selectedClaim.ContractPriceDate = selectedClaim?.DisplayPriceAgreementDate;
                            selectedClaim.ContractPriceSource = selectedClaim?.DisplayPriceAgreementSource;
                            selectedClaim.ContractPriceText = selectedClaim?.DisplayPriceAgreementText;
                            selectedClaim.ContractPriceType = selectedClaim?.DisplayPriceAgreementType;

                            // This cast needs a non-null status id. In this branch, that is
                            // guaranteed by the equality check above.
                            selectedClaim.ClaimConfigurationStatusId = (Guid)claimConfigurationStatusId;
                            selectedClaim.ResolutiveStepId = resolutiveStepId;
                            selectedClaim.TransferredDepartmentId = transferredDepartmentId;

                            // The difference is computed before ReclaimedAmount is reset below, so
                            // this step must run first. For example, a price of 1000 and a
                            // reclaimed amount of 200 give 800, and then the reclaimed amount
                            // becomes 0. A null ReclaimedAmount gives a null difference.
                            selectedClaim.DifferenceAmounts = selectedClaim.PriceAgreementAmount - selectedClaim?.ReclaimedAmount;
                            selectedClaim.DifferenceAmountsDate = selectedClaim.PriceAgreementDate;
                            selectedClaim.DifferenceAmountsSource = selectedClaim.PriceAgreementSource;
                            selectedClaim.DifferenceAmountsText = selectedClaim.PriceAgreementText;
                            selectedClaim.DifferenceAmountsType = selectedClaim.PriceAgreementType;

                            // After the difference is taken, all reclaimed fields are cleared.
                            selectedClaim.ReclaimedAmount = 0;
                            selectedClaim.ReclaimedAmountDate = null;
                            selectedClaim.ReclaimedAmountSource = null;
                            selectedClaim.ReclaimedAmountText = null;
                            selectedClaim.ReclaimedAmountType = null;

                            // Optional arguments overwrite a claim field only when supplied. The
                            // reason date is stamped with local time.
                            if (claimConfigurationReasonId != null)
                            {
                                selectedClaim.ClaimConfigurationReasonId = (Guid)claimConfigurationReasonId;
                                selectedClaim.SelectedClaimConfigurationReasonDate = DateTime.Now;
                            }

                            if (followUpAlertDays != null)
                            {
                                selectedClaim.FollowUpAlertDays = (int)followUpAlertDays;
                            }

                            // This finds the acting user's newest earlier approval entry. It must
                            // run before the new entry is added below, or it could see the new
                            // one.
                            var approvalManagement = await _context.Set<ApprovalManagement>()
                                 .Include(a => a.ApprovingEmployee).ThenInclude(e => e.Role)
                                 .Where(a => a.CreatedBy == currentUserId).OrderByDescending(a => a.CreatedTime).AsNoTracking().FirstOrDefaultAsync();

                            // The label is built as "step (role title)"; for example, step
                            // "Review" with role title "Manager" gives "Review (Manager)". With no
                            // earlier entry, it becomes "- (" plus the title of the BaseUser role
                            // plus ")".
                            if (approvalManagement != null)
                                selectedClaim.PreviousApprovingResponsibleRoleName = approvalManagement.ResolveStep + " (" + approvalManagement.ApprovingEmployee.Role.Title + ")";
                            else
                            {
                                var role = await _context.Roles.Include(a => a.Office).Where(r => r.Name == "BaseUser").FirstOrDefaultAsync();
                                selectedClaim.PreviousApprovingResponsibleRoleName = "-" + " (" + role.Title + ")";
                            }

                            // The step name is null when resolutiveStepId is null or matches no
                            // step.
                            var resolutiveStepName = await _context.ResolutiveSteps.Where(r => r.Id == resolutiveStepId).OrderByDescending(a => a.CreatedTime)
                                .Select(a => a.Name).FirstOrDefaultAsync();
                            // DisplayingChanges stores the claim as JSON after all the edits above
                            // but before UpdatedBy is set.
                            approvalManagement = new ApprovalManagement
                            {
                                ApprovingEmployeeId = currentUserId,
                                DisplayingChanges = JsonSerializer.Serialize(selectedClaim),
                                ResolveStepId = resolutiveStepId,
                                AppModuleName = appModule.Name,
                                ResolveStep = resolutiveStepName,
                                Note = note,
                                Remarks = remarks,
                                ClaimCaseId = selectedClaim.Id,
                            };

                            await _context.Set<ApprovalManagement>().AddAsync(approvalManagement);
                            // Each id from GetSameRoleEmployees gets its own copy of the entry.
                            // The copies are attached through NotificationApprovalManagements, so
                            // they are saved along with the parent.
                            foreach (var employeeId in GetSameRoleEmployees())
                            {
                                var employeesApprovalManagement = new ApprovalManagement
                                {
                                    ApprovingEmployeeId = employeeId,
                                    DisplayingChanges = JsonSerializer.Serialize(selectedClaim),
                                    ResolveStepId = resolutiveStepId,
                                    AppModuleName = appModule.Name,
                                    ResolveStep = resolutiveStepName,
                                    Note = note,
                                    Remarks = remarks,
                                    ClaimCaseId = selectedClaim.Id,
                                };

                                approvalManagement.NotificationApprovalManagements.Add(employeesApprovalManagement);
                            }

                            selectedClaim.UpdatedBy = currentUserId;

                            // Update marks the claim as modified. The count from the first
                            // SaveChangesAsync is the effect value returned, and the second call's
                            // count is discarded.
                            _context.Update(selectedClaim);
                            var actionsAffect = await _context.SaveChangesAsync(ct);
                            await _context.SaveChangesAsync(ct);

                            // Commit happens only after both saves succeed. Any failure rolls back
                            // and rethrows, leaving the execution strategy to retry or pass the
                            // exception to the caller.
                            await dbContextTransaction.CommitAsync(ct);

                            return (actionsAffect, rejectReasonText);
                        }
                        catch
                        {
                            await dbContextTransaction.RollbackAsync(ct);
                            throw;
                        }
                    },
                    verifySucceeded: null);
                // The tuple from the successful attempt is returned unchanged.
                return result;
            }
            else
            {
                // The non-contract branch repeats the same transaction steps. It does not set
                // IsContracted and does not touch the contract price, difference or reclaimed
                // fields.
                var strategy = _context.Database.CreateExecutionStrategy();
                var result = await strategy.ExecuteAsync<string, (int effect, string rejectReasonText)>(
                    state: id.ToString(),
                    operation: async (_, state, ct) =>
                    {
                        using var dbContextTransaction = await _context.Database.BeginTransactionAsync();
                        try
                        {
                            // As in the first branch, the claim is loaded tracked and restricted
                            // to the current tenant.
                            var selectedClaim = (from claim in _context.Claims
                                                 join completionRejectReason in _context.Set<CompletionRejectReason>().AsEnumerable()
                                                 on claim.Id equals completionRejectReason.ClaimId into completionRejectedReasonGroup
                                                 from completionRejectReason in completionRejectedReasonGroup.DefaultIfEmpty()
                                                 where claim.Id == id && claim.TenantId == _tenantProvider.GetCurrentTenantId()
                                                 select new
                                                 {
                                                     claim,
                                                     completionRejectReason
                                                 }).FirstOrDefault().claim;

                            // The reject reason lookup matches by id alone, as in the first
                            // branch.
                            var completionRejectedReasonInfo = (from claim in _context.Claims
                                                          join completionRejectReason in _context.Set<CompletionRejectReason>().AsEnumerable()
                                                          on claim.Id equals completionRejectReason.ClaimId into completionRejectedReasonGroup
                                                          from completionRejectReason in completionRejectedReasonGroup.DefaultIfEmpty()
                                                          join completionReason in _context.Set<CompletionReason>().AsEnumerable()
                                                          on completionRejectReason.CompletionReasonId equals completionReason.Id into completionReasonGroup
                                                          from completionReason in completionReasonGroup.DefaultIfEmpty()
                                                          where claim.Id == id
                                                          select new
                                                          {
                                                              claim,
                                                              completionRejectReason,
                                                              completionReason
                                                          }).FirstOrDefault();

                            // A reject text is returned only when both the reject record and its
                            // completion reason are present.
                            if (completionRejectedReasonInfo?.completionRejectReason != null &&
                                completionRejectedReasonInfo?.completionReason != null)
                            {
                                rejectReasonText = completionRejectedReasonInfo.completionReason.TextTemplate;
                            }

                            // Only the module, completion flag, status, step and department are
                            // set unconditionally here.
                            selectedClaim.AppModuleId = appModule.Id;
                            selectedClaim.IsCompleted = isCompleted;

                            // The status id cast requires a non-null argument. A null value throws
                            // here, and the catch below rolls back the transaction.
                            selectedClaim.ClaimConfigurationStatusId = (Guid)claimConfigurationStatusId;
                            selectedClaim.ResolutiveStepId = resolutiveStepId;
                            selectedClaim.TransferredDepartmentId = transferredDepartmentId;

                            // The reason and follow-up days follow the same optional overwrite
                            // rules as in the first branch.
                            if (claimConfigurationReasonId != null)
                            {
                                selectedClaim.ClaimConfigurationReasonId = (Guid)claimConfigurationReasonId;
                                selectedClaim.SelectedClaimConfigurationReasonDate = DateTime.Now;
                            }

                            if (followUpAlertDays != null)
                            {
                                selectedClaim.FollowUpAlertDays = (int)followUpAlertDays;
                            }

                            // This reads the acting user's latest earlier approval entry before
                            // the new one is added, to build the previous role label.
                            var approvalManagement = await _context.Set<ApprovalManagement>()
                                 .Include(a => a.ApprovingEmployee).ThenInclude(e => e.Role)
                                 .Where(a => a.CreatedBy == currentUserId).OrderByDescending(a => a.CreatedTime).AsNoTracking().FirstOrDefaultAsync();

                            // The label format matches the first branch, with the BaseUser role
                            // title used as the fallback.
                            if (approvalManagement != null)
                                selectedClaim.PreviousApprovingResponsibleRoleName = approvalManagement.ResolveStep + " (" + approvalManagement.ApprovingEmployee.Role.Title + ")";
                            else
                            {
                                var role = await _context.Roles.Include(a => a.Office).Where(r => r.Name == "BaseUser").FirstOrDefaultAsync();
                                selectedClaim.PreviousApprovingResponsibleRoleName = "-" + " (" + role.Title + ")";
                            }

                            // The step name is resolved from resolutiveStepId and is null when the
                            // step is not found.
                            var resolutiveStepName = await _context.ResolutiveSteps.Where(r => r.Id == resolutiveStepId).OrderByDescending(a => a.CreatedTime)
                                .Select(a => a.Name).FirstOrDefaultAsync();
                            // The JSON snapshot reflects the claim after this branch's edits.
                            approvalManagement = new ApprovalManagement
                            {
                                ApprovingEmployeeId = currentUserId,
                                DisplayingChanges = JsonSerializer.Serialize(selectedClaim),
                                ResolveStepId = resolutiveStepId,
                                AppModuleName = appModule.Name,
                                ResolveStep = resolutiveStepName,
                                Note = note,
                                Remarks = remarks,
                                ClaimCaseId = selectedClaim.Id,
                            };

                            // The parent entry is queued first, and each same-role employee copy
                            // is added to its notification collection.
                            await _context.Set<ApprovalManagement>().AddAsync(approvalManagement);
                            foreach (var employeeId in GetSameRoleEmployees())
                            {
                                var employeesApprovalManagement = new ApprovalManagement
                                {
                                    ApprovingEmployeeId = employeeId,
                                    DisplayingChanges = JsonSerializer.Serialize(selectedClaim),
                                    ResolveStepId = resolutiveStepId,
                                    AppModuleName = appModule.Name,
                                    ResolveStep = resolutiveStepName,
                                    Note = note,
                                    Remarks = remarks,
                                    ClaimCaseId = selectedClaim.Id,
                                };

                                approvalManagement.NotificationApprovalManagements.Add(employeesApprovalManagement);
                            }

                            // UpdatedBy is set after the snapshot, so the stored JSON does not
                            // include it.
                            selectedClaim.UpdatedBy = currentUserId;

                            _context.Update(selectedClaim);
                            // The first save's count becomes the returned effect.
                            var actionsAffect = await _context.SaveChangesAsync(ct);
                            await _context.SaveChangesAsync(ct);

                            // Commit follows the saves. The catch rolls back and rethrows.
                            await dbContextTransaction.CommitAsync(ct);

                            return (actionsAffect, rejectReasonText);
                        }
                        catch
                        {
                            await dbContextTransaction.RollbackAsync(ct);
                            throw;
                        }
                    },
                    verifySucceeded: null);
                // The result of the strategy-run operation is returned as is.
                return result;
            }
        }
    }
}
