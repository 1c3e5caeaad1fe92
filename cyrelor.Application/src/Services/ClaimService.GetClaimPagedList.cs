/*
 * Three overloads of GetClaimPagedList load Claim rows from _dbContext into a list. Each one
 * builds an Entity Framework query on _dbContext.Claims, projects it through AutoMapper's
 * UseAsDataSource and For<ClaimSearchOptions>, and narrows or shapes the rows inside that
 * projection. It then finishes with ApplySpecification or ApplySpecWithoutPaging and runs the
 * query with ToListAsync. The first and third overloads pass ApplySpecWithoutPaging a supervisor
 * flag, which is true when _currentUser.Position.RoleGroup equals KnownRoles.SupervisorTitle
 * ignoring case; a missing position or role group gives false. The third overload also resolves
 * the calling user and picks its query from that user's data-permission visibility level.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using cyrelor.Shared.Abstractions;
using cyrelor.Application.Interfaces;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Abstraction.Common;
using cyrelor.Infrastructure.Data.Helpers;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Persistence;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.RolePermission;
using System.Linq.Expressions;
using cyrelor.Shared.Extensions;
using cyrelor.Domain.Entities.AdminSettings;
using cyrelor.Application.Dto;
using cyrelor.Domain.Entities.Setup;
using cyrelor.Application.Dtos.Request;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{

    /// <summary>
    /// Search by column: IsActiveClaims picks the entity filter, and each SearchAtColumn call pairs
    /// one ClaimSearchOptions.Column value with a predicate on request.SearchTerm. Text columns
    /// match by substring with Contains. Numeric columns are turned into strings first, so a term
    /// of 12 matches 120 or 3125. AgingBucket needs an exact Equals match. CreatedAt and UpdatedAt
    /// parse the term with ParseExact in the MM-dd-yyyy layout and compare it for equality with the
    /// stored value.
    /// </summary>
    public async Task<List<Claim>> GetClaimPagedList(
    SearchPageRequest<ClaimSearchOptions> request,
    Guid appModuleId, Guid payerTypeId)
    {
        // START of return all Claims
        var isActiveClaimsType = request.SearchOptions.IsActiveClaims;

        // Step order matters: the two WhereIf filters act on the Claim entity before projection,
        // so they can use StartDate. The SearchAtColumn predicates act on the projected
        // ClaimSearchOptions shape, and ApplySpecWithoutPaging receives the same
        // isActiveClaimsType. A Claim type keeps rows with no StartDate and a Project type keeps
        // rows with a StartDate. Any other value adds neither filter. The UseAsDataSource flag is
        // true only for the Claim type.
        return await _dbContext.Claims
            .WhereIf(isActiveClaimsType == (int)ClaimSearchOptionsType.Claim, x => x.StartDate == null).WhereIf(isActiveClaimsType == (int)ClaimSearchOptionsType.Project, x => x.StartDate != null)
            .UseAsDataSource(_mapper, isActiveClaimsType == (int)ClaimSearchOptionsType.Claim)
             .For<ClaimSearchOptions>()
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.ClaimID, q => q.Where(t => t.ClaimID.ToString().Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.Status, q => q.Where(t => t.Status.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.AgingBucket, q => q.Where(t => t.AgingBucket.Equals(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.AssignedMember, q => q.Where(t => t.AssignedMember.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.TotalPayment, q => q.Where(t => t.TotalPayment.ToString().Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.ChargeID, q => q.Where(t => t.ChargeID.ToString().Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.ChargeAmount, q => q.Where(t => t.ChargeAmount.ToString().Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.PatientName, q => q.Where(t => t.PatientName.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.PayerType, q => q.Where(t => t.PayerType.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.ResponsiblePayer, q => q.Where(t => t.ResponsiblePayer.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.MER, q => q.Where(t => t.MER.ToString().Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.InsuranceBalance, q => q.Where(t => t.InsuranceBalance.ToString().Contains(request.SearchTerm.ToString())))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.ServiceType, q => q.Where(t => t.ServiceType.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.ClaimConfigurationReason, q => q.Where(t => t.ClaimConfigurationReason.Name.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.ClaimConfigurationStatus, q => q.Where(t => t.ClaimConfigurationStatus.Name.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.RenderingProvider, q => q.Where(t => t.RenderingProvider.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.PracticeName, q => q.Where(t => t.PracticeName.Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.CreatedAt, q => q.Where(t => t.CreatedAt == DateTime.ParseExact(request.SearchTerm, "MM-dd-yyyy", null)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.CreatedBy, q => q.Where(t => t.CreatedBy.ToString().Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.UpdatedAt, q => q.Where(t => t.UpdatedAt == DateTime.ParseExact(request.SearchTerm, "MM-dd-yyyy", null)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.UpdatedBy, q => q.Where(t => t.UpdatedBy.ToString().Contains(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.IsDeleted, q => q.Where(t => t.IsDeleted.Equals(request.SearchTerm)))
                .SearchAtColumn(request.SearchColumn, request.SearchOptions, ClaimSearchOptions.Column.Id, q => q.Where(t => t.Id.Equals(request.SearchTerm)))
                .Done()
            .ApplySpecWithoutPaging(request, _currentUser.Position?.RoleGroup?.ToLower() == KnownRoles.SupervisorTitle.ToLower(),
            isActiveClaimsType)
            .ToListAsync();
    }
    // END of return all Claims

    public async Task<List<Claim>> GetClaimPagedList(UserActivityLogGetRequest request, Guid appModuleId, Guid payerTypeId)
    {
        // A lightweight overload with no entity filter and no column search. The Select keeps only
        // Id and Status on a new Claim, so every other property keeps its default value in the
        // result. request.SearchOptions goes straight to ApplySpecification, which is the only
        // narrowing applied here.
        return await _dbContext.Claims.UseAsDataSource(_mapper)
            .For<ClaimSearchOptions>()
                .Select(a => new Claim()
                {
                    Id = a.Id,
                    Status = a.Status
                })
                .Done()
            .ApplySpecification(request.SearchOptions)
            .ToListAsync();
    }


    /// <summary>
    /// The visibility level found for the current user chooses the query. Self returns only claims
    /// assigned to that user. Team filters all claims by the IsActiveClaims type. Any other level
    /// returns an empty list without querying claims. StartDate and EndDate are read only in the
    /// Self branch when CompletedClaimsFilter is set.
    /// </summary>
    public async Task<List<Claim>> GetClaimPagedList(
        UserActivityLogGetRequest request, Guid appModuleId, Guid payerTypeId,
        DateTime StartDate,
        DateTime EndDate)
    {
        // The identity comes from the HTTP context, and only its Id is used. The database row,
        // with Position loaded, is what the rest of the method relies on.
        var userInfo = CurrentUserExtension.GetCurrentUser(_httpContextAccessor);

        // get the user since user is coming from the login
        var user = await _dbContext.Users.Include(x => x.Position).FirstOrDefaultAsync(x => x.Id == userInfo.Id);
        // A user id with no Users row stops the method here, before the permission lookup or any
        // claim query runs.
        if (user == null)
        {
            // Callers get a plain Exception with this message rather than an empty list.
            throw new Exception("Invalid User");
        }
        // The Guid is copied into a local so that the query lambdas below capture a simple value
        // instead of the tracked user entity.
        var userId = user.Id;
        var search = request.SearchOptions;

        // Visibility is looked up for the ClaimList permission scope. Its value alone decides
        // which of the three outcomes below applies.
        var visibilityLevel = await _dataPermissionService.GetUserPermissionVisibilityLevelAsync(user.Id, PermissionScope.ClaimList);

        var pendingApprovalSupervisor = new List<ApprovalManagement>();

        // Self branch: both queries below require a ClaimAssignments entry whose AssignedUserId is
        // this user. A claim assigned only to others never appears, whatever the search options
        // say.
        if (visibilityLevel == PermissionVisibilityLevel.Self)
        {
            // The completed-claims view uses a narrow, date-bounded query. The normal view uses a
            // full-field query ordered by MER.
            if (search.CompletedClaimsFilter)
            {
                // The date checks compare only the Date part, so both ends are inclusive whole
                // days. If StartDate and EndDate fall on the same day, a DateOfService at any time
                // on that day passes. The today status also bounds CreatedAt to the range, and mtd
                // also requires a non-null UpdatedAt inside it. Any other status adds only the
                // DateOfService and assignment checks. The projection carries just six fields, and
                // ApplySpecification receives the search options.
                return await _dbContext.Claims
                    .Where(x => x.DateOfService != null && x.DateOfService.HasValue && x.DateOfService.Value.Date >= StartDate.Date && x.DateOfService.Value.Date <= EndDate.Date)
                    .WhereIf(search.CompletedClaimsFilter == true && search.CompletedClaimStatus == (int)CompletedClaimStatusEnum.today, x => x.CreatedAt.Date >= StartDate.Date && x.CreatedAt.Date <= EndDate.Date)
                    .WhereIf(search.CompletedClaimsFilter == true && search.CompletedClaimStatus == (int)CompletedClaimStatusEnum.mtd, x => x.UpdatedAt != null && x.UpdatedAt.HasValue && x.UpdatedAt.Value.Date >= StartDate.Date && x.UpdatedAt.Value.Date <= EndDate.Date)
                    .Where(x => x.ClaimAssignments.Any(x => x.AssignedUserId == userId)) //all
                    .UseAsDataSource(_mapper)
                     .For<ClaimSearchOptions>()
                        .Select(a => new Claim()
                        {
                            Id = a.Id,
                            Status = a.Status,
                            ClaimAssignments = a.ClaimAssignments,
                            CreatedAt = a.CreatedAt,
                            UpdatedAt = a.UpdatedAt,
                            DateOfService = a.DateOfService
                        })
                        .Done()
                    .ApplySpecification(request.SearchOptions)
                    .ToListAsync();
            }
            else
            {
                // No date range or type filter is applied on the entity here. Rows are sorted by
                // MER in descending order before projection, and the Select copies the full
                // working field set, including CreatedBy and UpdatedBy. ApplySpecWithoutPaging
                // always receives the Claim type in this branch, whatever IsActiveClaims the
                // request carried.
                return await _dbContext.Claims
                   .Where(x => x.ClaimAssignments.Any(x => x.AssignedUserId == userId)) //all(userId)
                   .OrderByDescending(x => x.MER)
                   .UseAsDataSource(_mapper)
                   .For<ClaimSearchOptions>()
                        .Select(a => new Claim()
                        {
                            Id = a.Id,
                            ClaimID = a.ClaimID,
                            Status = a.Status,
                            AgingBucket = a.AgingBucket,
                            PatientName = a.PatientName,
                            DateOfService = a.DateOfService,
                            ChargeID = a.ChargeID,
                            ChargeAmount = a.ChargeAmount,
                            ClaimConfigurationReason = a.ClaimConfigurationReason,
                            ClaimConfigurationReasonId = a.ClaimConfigurationReasonId,
                            ClaimConfigurationStatusId = a.ClaimConfigurationStatusId,
                            ClaimConfigurationStatus = a.ClaimConfigurationStatus,
                            PayerType = a.PayerType,
                            ResponsiblePayer = a.ResponsiblePayer,
                            InsuranceBalance = a.InsuranceBalance,
                            RootCauseCodeId = a.RootCauseCodeId,
                            RootCauseCode = a.RootCauseCode,
                            SubRootCauseCodeId = a.SubRootCauseCodeId,
                            SubRootCauseCode = a.SubRootCauseCode,
                            PracticeNameId = a.PracticeNameId,
                            PracticeName = a.PracticeName,
                            PracticeCode = a.PracticeCode,
                            RenderingProvider = a.RenderingProvider,
                            ContractingType = a.ContractingType,
                            PracticeSource = a.PracticeSource,
                            FacilityCode = a.FacilityCode,
                            FacilityName = a.FacilityName,
                            ViolationId = a.ViolationId,
                            Violation = a.Violation,
                            DaysToFile = a.DaysToFile,
                            ClaimPayerPaidAmount = a.ClaimPayerPaidAmount,
                            ClaimFilingIndicatorCode = a.ClaimFilingIndicatorCode,
                            PayerFilingDaysTiI1 = a.PayerFilingDaysTiI1,
                            PracticeFilingDaysI3 = a.PracticeFilingDaysI3,
                            ClaimProviderPaidAmount = a.ClaimProviderPaidAmount,
                            InsuranceBalanceUpdated = a.InsuranceBalanceUpdated,
                            TotalPayment = a.TotalPayment,
                            ClaimPatientPaidAmount = a.ClaimPatientPaidAmount,
                            InsuranceId = a.InsuranceId,
                            Mer = a.Mer,
                            Carrier = a.Carrier,
                            MER = a.MER,
                            PayerAREffortMER = a.PayerAREffortMER,
                            PatientAREffortMER = a.PatientAREffortMER,
                            IssueEffortMER = a.IssueEffortMER,
                            CreatedAt = a.CreatedAt,
                            UpdatedAt = a.UpdatedAt,
                            DateTimeCommentsAdded = a.DateTimeCommentsAdded,
                            DateTimePCRetrieved = a.DateTimePCRetrieved,
                            DateTimeReceived = a.DateTimeReceived,
                            DateTimeWorked = a.DateTimeWorked,
                            InitialSubmissionDate = a.InitialSubmissionDate,
                            LastSubmissionDate = a.LastSubmissionDate,
                            RootCauseId = a.RootCauseId,
                            RootCause = a.RootCause,
                            SubRootCauseId = a.SubRootCauseId,
                            SubRootCause = a.SubRootCause,
                            TrackingTypeId = a.TrackingTypeId,
                            TrackingType = a.TrackingType,
                            PostingDate = a.PostingDate,
                            ClaimAssignments = a.ClaimAssignments,
                            CreatedBy = a.CreatedBy,
                            UpdatedBy = a.UpdatedBy
                        })
                        .Done()
                        .ApplySpecWithoutPaging(request, _currentUser.Position?.RoleGroup?.ToLower() == KnownRoles.SupervisorTitle.ToLower(),
                            (int)ClaimSearchOptionsType.Claim) //all(userId)
                        .ToListAsync();

            }
        }
        // Un-Assigned All(or)
        else if (visibilityLevel == PermissionVisibilityLevel.Team)
        {
            // One flag feeds three steps: the ApprovalRequests query, the unclaimed-projects
            // filter, and the negated argument to UseAsDataSource. When the type is
            // UnclaimedProject, that UseAsDataSource argument is false.
            var isUnclaimedProjects = request.SearchOptions.IsActiveClaims ==
                                      (int)ClaimSearchOptionsType.UnclaimedProject;

            // The isUnclaimedProjects test sits inside the predicate. When it is false, no row
            // matches and the list comes back empty. When it is true, the query loads every
            // approval request whose ResourceType equals the name of the Project value.
            pendingApprovalSupervisor = await _dbContext.ApprovalRequests
                .Where(x => x.ResourceType == ApprovalResourceTypes.Project.ToString() &&
                            isUnclaimedProjects)
                .ToListAsync();

            // Looks up the status row named Closed, ignoring case, and keeps its Id. If no such
            // row exists, closedStatusId is null, and the unclaimed-projects filter then compares
            // ClaimConfigurationStatusId against null.
            var closedStatusId = (await _dbContext.ClaimStatus
                    .FirstOrDefaultAsync(s => s.Name.ToLower() == ClaimStatusEnum.Closed.ToString().ToLower()))
                ?.Id;

            // Team branch filters by IsActiveClaims. UnWorkableClaim keeps claims assigned to this
            // user. Project keeps a StartDate on or after the fixed cut-off built in the code.
            // Claim keeps either a missing StartDate with a Status string other than Closed, or a
            // StartDate before the cut-off. UnclaimedProject does the same but tests the status id
            // instead of the string. So a claim with no StartDate and Status Closed is left out of
            // Claim, yet it can appear under UnclaimedProject if its ClaimConfigurationStatusId
            // differs from closedStatusId. Other types add no entity filter, and the projection
            // includes StartDate and AppModuleId.
            return await _dbContext.Claims
                .WhereIf(request.SearchOptions.IsActiveClaims == (int)ClaimSearchOptionsType.UnWorkableClaim
                 , q => q.ClaimAssignments.Any(x => x.AssignedUserId == userId)) //Un-Workable
                .WhereIf(request.SearchOptions.IsActiveClaims == (int)ClaimSearchOptionsType.Project,
                    q => q.StartDate != null && q.StartDate >= new DateTime(2000, 1, 1))
                .WhereIf(request.SearchOptions.IsActiveClaims == (int)ClaimSearchOptionsType.Claim,
                    q => (q.StartDate == null && q.Status != ClaimStatusEnum.Closed.ToString()) ||
                          (q.StartDate < new DateTime(2000, 1, 1)))
                .WhereIf(isUnclaimedProjects,
                    q => (q.StartDate == null && q.ClaimConfigurationStatusId != closedStatusId) ||
                         (q.StartDate < new DateTime(2000, 1, 1))) // Unclaimed projects
                .UseAsDataSource(_mapper, !isUnclaimedProjects)
                 .For<ClaimSearchOptions>()
                    .Select(a => new Claim()
                    {
                        Id = a.Id,
                        ClaimID = a.ClaimID,
                        Status = a.Status,
                        StartDate = a.StartDate,
                        ClaimAssignments = a.ClaimAssignments,
                        AgingBucket = a.AgingBucket,
                        PatientName = a.PatientName,
                        DateOfService = a.DateOfService,
                        ChargeID = a.ChargeID,
                        ChargeAmount = a.ChargeAmount,
                        ClaimConfigurationReason = a.ClaimConfigurationReason,
                        ClaimConfigurationReasonId = a.ClaimConfigurationReasonId,
                        ClaimConfigurationStatusId = a.ClaimConfigurationStatusId,
                        ClaimConfigurationStatus = a.ClaimConfigurationStatus,
                        PayerType = a.PayerType,
                        ResponsiblePayer = a.ResponsiblePayer,
                        InsuranceBalance = a.InsuranceBalance,
                        RootCauseCodeId = a.RootCauseCodeId,
                        RootCauseCode = a.RootCauseCode,
                        SubRootCauseCodeId = a.SubRootCauseCodeId,
                        SubRootCauseCode = a.SubRootCauseCode,
                        PracticeNameId = a.PracticeNameId,
                        PracticeName = a.PracticeName,
                        PracticeCode = a.PracticeCode,
                        RenderingProvider = a.RenderingProvider,
                        ContractingType = a.ContractingType,
                        PracticeSource = a.PracticeSource,
                        FacilityCode = a.FacilityCode,
                        FacilityName = a.FacilityName,
                        ViolationId = a.ViolationId,
                        Violation = a.Violation,
                        DaysToFile = a.DaysToFile,
                        ClaimPayerPaidAmount = a.ClaimPayerPaidAmount,
                        ClaimFilingIndicatorCode = a.ClaimFilingIndicatorCode,
                        PayerFilingDaysTiI1 = a.PayerFilingDaysTiI1,
                        PracticeFilingDaysI3 = a.PracticeFilingDaysI3,
                        ClaimProviderPaidAmount = a.ClaimProviderPaidAmount,
                        InsuranceBalanceUpdated = a.InsuranceBalanceUpdated,
                        TotalPayment = a.TotalPayment,
                        ClaimPatientPaidAmount = a.ClaimPatientPaidAmount,
                        InsuranceId = a.InsuranceId,
                        Mer = a.Mer,
                        Carrier = a.Carrier,
                        MER = a.MER,
                        PayerAREffortMER = a.PayerAREffortMER,
                        PatientAREffortMER = a.PatientAREffortMER,
                        IssueEffortMER = a.IssueEffortMER,
                        CreatedAt = a.CreatedAt,
                        UpdatedAt = a.UpdatedAt,
                        DateTimeCommentsAdded = a.DateTimeCommentsAdded,
                        DateTimePCRetrieved = a.DateTimePCRetrieved,
                        DateTimeReceived = a.DateTimeReceived,
                        DateTimeWorked = a.DateTimeWorked,
                        InitialSubmissionDate = a.InitialSubmissionDate,
                        LastSubmissionDate = a.LastSubmissionDate,
                        RootCauseId = a.RootCauseId,
                        RootCause = a.RootCause,
                        SubRootCauseId = a.SubRootCauseId,
                        SubRootCause = a.SubRootCause,
                        TrackingTypeId = a.TrackingTypeId,
                        TrackingType = a.TrackingType,
                        PostingDate = a.PostingDate,
                        AppModuleId = a.AppModuleId,
                    })
                    .Done()
                .ApplySpecWithoutPaging(request, _currentUser.Position?.RoleGroup?.ToLower() == KnownRoles.SupervisorTitle.ToLower(),
                    request.SearchOptions.IsActiveClaims)
                .ToListAsync();
        }

        // Reached for any visibility level other than Self or Team. Those callers get an empty
        // list and no claim query runs.
        return Enumerable.Empty<Claim>().ToList();
    }
}
