/*
 * Builds the paged and filtered listings behind the claim screens: claims, configuration reasons
 * and statuses, resolutive steps, assignment summaries, notes and a single claim's detail view.
 * Most listing methods first ask the visibility-level service how far the current user may see
 * within a module, then narrow a repository query. They pass it through the repository's
 * FilterByAsync with search-term predicates and map the page with AutoMapperServices into a
 * SearchPageResponse wrapped in ApiResult. The "Filter" variants take a filter type plus raw
 * strings instead of a paging request and throw on unknown filter types or bad dates. Batch-import
 * checking turns a source string into ArbitrationClaimsEnum before asking the batch repository.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml.ConditionalFormatting;
using OfficeOpenXml.Sorting;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Notifications;
using cyrelor.Application.Requests.Identity;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.ModuleAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Persistence.Contexts;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Domain.Common;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.FileDto;
using cyrelor.Shared.Result;
using System.Linq.Expressions;
using CsvHelper;
using cyrelor.Domain.Entities.AuditLoggingState;
using cyrelor.Infrastructure.Notifications.Enums;
using cyrelor.Infrastructure.Services;
using cyrelor.Infrastructure.Notifications.NotificationHandlers;
using cyrelor.Infrastructure.Constants;
using cyrelor.Application.MetaData.SetTracking;
using OfficeOpenXml;
using MediatR;
using System;
using cyrelor.Infrastructure.SignalR.HubFactory;
using cyrelor.Application.MetaData.JTokenService;
using Microsoft.AspNetCore.Http;
using cyrelor.Infrastructure.CloudinaryService;
using static cyrelor.Shared.Result.ApiResult;
using OfficeOpenXml.Style;



namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        #region Get All And Filtered Claims 
        /// <summary>
        /// Returns one page of claims for a module. The visibility level is read for appModuleId
        /// and handed to GetClaimQuery, whose composed query is applied by the repository together
        /// with the paging request. The page is mapped to AllClaims rows. Only when the module's
        /// main module is one of the four ticket-claim modules are per-tab counts fetched. Any
        /// other module gets an empty list, so TabbedClaimCounts is never null.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetAllClaimsWithPagination(SearchPageRequest<AllClaimsSearchOptions> request,
            Guid appModuleId,
            bool isShowingUnIdentifiedClaims = true,
            ClaimsOrderBy orderBy = ClaimsOrderBy.CreatedAt,
            bool orderByDesc = true,
            ArbitrationClaimsEnum? source = null)
        {

            var userUniqueName = _currentUser.GetCurrentUser().Username.UniqueName;
            var userInfo = _currentUser.GetCurrentUser();
            // The visibility level drives the first Where in GetClaimQuery; it is read once here
            // rather than inside the query.
            var mainPermission = await _visibilityLevelService.GetPermissionVisibilityLevel(appModuleId);

            var result = await _claimRepository.FilterByAsync(request,
               GetClaimQuery(request, mainPermission, orderBy, orderByDesc, isShowingUnIdentifiedClaims, source));

            var response = AutoMapperServices.FilterPaging<Claim, AllClaimsSearchOptions, AllClaims>(result);

            // GetMainModule resolves the top-level module for appModuleId from the full module
            // list, so sub-modules of a ticket-claim module also get tab counts.
            var mainModule = _visibilityLevelService.GetMainModule(appModuleId, await _appModuleRepository.GetAll());
            ICollection<TabbedClaimCount> tabbedClaimCounts = new List<TabbedClaimCount>();

            if (mainModule.Name == ModuleNames.ESCALATEDTICKETCLAIM
                || mainModule.Name == ModuleNames.PENDINGTICKETCLAIM
                || mainModule.Name == ModuleNames.RESOLVEDTICKETCLAIM
                || mainModule.Name == ModuleNames.REJECTEDTICKETCLAIM
                )
            {
                // Tab counts are computed with the same request, module and
                // identified/unidentified flag, so they reflect the same filters as the page.
                tabbedClaimCounts = (await GetTabbedCountForClaims(request, appModuleId, isShowingUnIdentifiedClaims)).Data;
            }
            
            response.TabbedClaimCounts = tabbedClaimCounts;
            return new ApiResult<SearchPageResponse<AllClaimsSearchOptions>>(response);
        }

        /// <summary>
        /// Composes, without executing, the claim query used by the paged listing. It eagerly loads
        /// the related data the list rows need, then applies the request's AND, OR and search
        /// filters. After that it restricts by visibility level, identification marker, arbitration
        /// source and the default filter list, and finally sorts. The current user is read once
        /// here and captured by the lambdas, so every later execution of the returned function
        /// filters for that same user.
        /// </summary>
        private Func<IQueryable<Claim>,IQueryable<Claim>> GetClaimQuery(SearchPageRequest<AllClaimsSearchOptions> request,
            PermissionVisibilityLevel mainPermission,
            ClaimsOrderBy orderBy = ClaimsOrderBy.CreatedAt,
            bool orderByDesc = true,
            bool isShowingUnIdentifiedClaims = true,
            ArbitrationClaimsEnum? source = null)
        {
            // Captured by the visibility and default-filter predicates below; the clinic id and
            // user id are evaluated when the query is translated.
            var userInfo = _currentUser.GetCurrentUser();

            // Kept separate from the filter chain so includes always come before filtering and
            // ordering. The filtered include on ClaimsNotes loads only clinic and claim notes, so
            // other note types are absent from the mapped rows.
            Func<IQueryable<Claim>, IQueryable<Claim>> include = q 
                => q.Include(x => x.Attachment)
                .Include(x => x.ClaimNumberRequired)
                .Include(x => x.ClaimConfigurationStatus)
                .Include(x => x.ClaimConfigurationReason)
                .Include(x => x.ClaimAssignments)
                    .ThenInclude(x => x.AssignedUser)
                .Include(x => x.ClaimAssignments)
                    .ThenInclude(x => x.AssignedByUser)
                .Include(x => x.ClaimCaseNote)
                     .ThenInclude(x=>x.ClaimProcessingPracticeDecision)
                .Include(x => x.ClaimsHandlingTime)
                .Include(x => x.CreatedByUser)
                .Include(x => x.ClaimBatchState)
                .Include(x => x.ClaimPatientStatusOnExit)
                .Include(x => x.ClaimIDMarker)
                .Include(x => x.ClaimClinic)
                .Include(x => x.ClaimMeasurement)
                .ThenInclude(x => x.DischargeMedication)
                .Include(x => x.ClaimMeasurement)
                .ThenInclude(x => x.MedicationOnDischarge)
                .Include(x => x.TimeTracks)
                .Include(x => x.IDsRequested)
                .Include(x => x.IDsReceived)
                .Include(x => x.NotificationTracker)
                .Include(x => x.ClaimsNotes.Where(x => x.NoteType == NoteType.ClinicNote || x.NoteType == NoteType.ClaimNote))
                .Include(x => x.DxCodes)
                .Include(x => x.ClaimConfigurationBatch)
                .Include(x => x.ClaimConfigurationPriority)
                .Include(x => x.ResolutiveStepsTakenList)
                    .ThenInclude(x => x.ResolutiveStep)
                .Include(x => x.TicketTransitions!)
                    .ThenInclude(x => x.FromStatus)
                .Include(x => x.TicketTransitions!)
                    .ThenInclude(x => x.ToStatus);

            // The request's filters run before the access filters, so a user-supplied filter can
            // only narrow the visible set, never widen it.
            Func<IQueryable<Claim>, IQueryable<Claim>> query = q => include(q)
                .Applay(request.AndFilterationsList, _mapper)
                .ApplayMany(request.OrFilterationsList, _mapper)
                .ApplayCriteria(request.SearchList, _mapper)
                //Filter by three different access levels
                .Where(x => mainPermission == PermissionVisibilityLevel.GlobalVisibility ? true :
                                mainPermission == PermissionVisibilityLevel.ClinicOnly ?
                                x.CreatedByAdminId == userInfo.ClinicId :
                                x.ClaimAssignments.Any(x => x.AssignedUserId == userInfo.Id))
                //Filter to show IDentified or UN-IDentified Claims only
                .Where(x => (x.ClaimIDMarker.IsClaimIDRequired == isShowingUnIdentifiedClaims)
                            || x.ClaimIDMarker.IsClaimIDRequired == null)
                //Filter by source
                .Where(x => source == null
                || (x.ClaimConfigurationBatch.ArbitrationClaimsSource == source))
                .Where(x => request.DefaultFilterationsList == null || request.DefaultFilterationsList.Count == 0
                                ? true
                                : x.ClaimAssignments.Any(ca => ca.AssignedUserId == userInfo.Id))
                .OrderByProperty(orderBy, request.SortBy!, orderByDesc!);

            return query;
               
        } 
        #endregion
        /// <summary>
        /// Persists the given ClaimNumberRequired entity and wraps the repository's boolean outcome
        /// unchanged.
        /// </summary>
        private async Task<ApiResult<bool>> UpdateClaimNumberRequired(ClaimNumberRequired claimNumberRequiredToUpdate)
        {
            var updateResult = await _claimNumberRequiredRepo.UpdateAsync(claimNumberRequiredToUpdate);
            return new ApiResult<bool>(updateResult);
        }

        #region ClaimConfigurationReason

        /// <summary>
        /// Pages configuration reasons for a module. Each search predicate repeats the clinic
        /// restriction: under ClinicOnly only the user's clinic's reasons match, and any other
        /// level skips the clinic check. The first predicate matches the search term in the reason
        /// name, the second in the creator's unique name.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>> GetClaimConfigurationReasonsWithPagination(SearchPageRequest<ClaimsReasonsSearchOptions> request
            , Guid moduleId)
        {
            var accessibilityLevel = await _visibilityLevelService.GetPermissionVisibilityLevel(moduleId);
            var userInfo = _currentUser.GetCurrentUser();

            var reasons = await _claimConfigurationReason.FilterByAsync(request,
                q => q.Where(r => (accessibilityLevel != PermissionVisibilityLevel.ClinicOnly || r.ClinicId == userInfo.ClinicId) && r.Name.Contains(request.SearchTerm)),
                q => q.Where(r => (accessibilityLevel != PermissionVisibilityLevel.ClinicOnly || r.ClinicId == userInfo.ClinicId) && r.CreatedBy.Username.UniqueName.Contains(request.SearchTerm)));

            var reasonsResult = AutoMapperServices.FilterPaging<
                ClaimConfigurationReason,
                ClaimsReasonsSearchOptions,
                ClaimConfigurationReasonResponse>(reasons);

            return new ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>(reasonsResult);
        }

        /// <summary>
        /// Lists configuration reasons by a single filter instead of a paging request. The query is
        /// first limited to the user's clinic under ClinicOnly, then narrowed by filterBy.
        /// "DateRange" parses fromSt and toSt as dates. "CreatedBy" takes the creator's unique name
        /// from toSt and leaves fromSt unused. Any other filterBy value throws ArgumentException.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>> GetClaimConfigurationReasonFilter(
            string filterBy
             , string fromSt
             , string toSt
             , Guid moduleId)
        {
            var accessibilityLevel = await _visibilityLevelService.GetPermissionVisibilityLevel(moduleId);

            var userInfo = _currentUser.GetCurrentUser();

            var query = _claimConfigurationReason.GetAllQuerable();

            // Only ClinicOnly narrows the query; GlobalVisibility and every other level leave all
            // reasons visible.
            switch (accessibilityLevel)
            {
                case PermissionVisibilityLevel.ClinicOnly:
                    query = query.Where(q => q.ClinicId == userInfo.ClinicId);
                    break;
                case PermissionVisibilityLevel.GlobalVisibility:
                    break;
                default:
                    break;
            }

            switch (filterBy)
            {
                case "DateRange":
                    DateTime StartDate;
                    DateTime EndDate;

                    // Either date failing to parse, or a start later than the end, throws before
                    // any query runs. Equal dates are accepted and select a single day.
                    if (!DateTime.TryParse(fromSt, out StartDate) || !DateTime.TryParse(toSt, out EndDate) || StartDate > EndDate)
                        throw new InvalidOperationException($"Invalid Date Parameters");

                    // Comparing only the Date parts makes both ends inclusive whole days: a reason
                    // created late on the end date still matches.
                    query = query.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date);
                    break;

                case "CreatedBy":
                    // This lookup executes immediately and synchronously against the DbContext.
                    // Only the resolved id, or the Guid default when no name matches, goes into
                    // the reason query.
                    Guid userId = _dbContext.Users.Where(x => x.Username.UniqueName == toSt)
                        .Select(x => x.Id)
                        .FirstOrDefault();
                    query = query.Where(r => r.CreatedById == userId);
                    break;

                default:
                    throw new ArgumentException("Invalid filter type");
            }


            // AutoMapperServices.Reasons turns the filtered queryable into the same
            // SearchPageResponse shape the paged method returns.
            var response = AutoMapperServices.Reasons(query);
            return new ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>(response);
        }
        #endregion

        #region ClaimConfigurationStatus

        /// <summary>
        /// Same pattern as the reason listing, applied to configuration statuses. Under ClinicOnly
        /// both search predicates also require the user's clinic; the first matches the status
        /// name, the second the creator's unique name.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>> GetClaimConfigurationStatusesWithPagination(SearchPageRequest<ClaimsStatusesSearchOptions> request
            , Guid moduleId)
        {
            var accessibilityLevel = await _visibilityLevelService.GetPermissionVisibilityLevel(moduleId);

            var userInfo = _currentUser.GetCurrentUser();

            var getResult = await _claimConfigurationStatus.FilterByAsync(request,
                q => q.Where(r => (accessibilityLevel != PermissionVisibilityLevel.ClinicOnly || r.ClinicId == userInfo.ClinicId) && r.Name.Contains(request.SearchTerm)),
                q => q.Where(r => (accessibilityLevel != PermissionVisibilityLevel.ClinicOnly || r.ClinicId == userInfo.ClinicId) && r.CreatedBy.Username.UniqueName.Contains(request.SearchTerm)));

            var paginationResult = AutoMapperServices.FilterPaging<ClaimConfigurationStatus,
                ClaimsStatusesSearchOptions,
                ClaimConfigurationStatuResponse>(getResult);

            return new ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>(paginationResult);
        }

        /// <summary>
        /// Status counterpart of GetClaimConfigurationReasonFilter, with the same rules. The query
        /// is clinic-limited only under ClinicOnly. "DateRange" uses fromSt and toSt as inclusive
        /// whole days, "CreatedBy" resolves the unique name in toSt, and any other filterBy throws
        /// ArgumentException.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>> GetClaimConfigurationStatusFilter(string filterBy
            , string fromSt
            , string toSt
            , Guid moduleId)
        {
            var accessibilityLevel = await _visibilityLevelService.GetPermissionVisibilityLevel(moduleId);

            var userInfo = _currentUser.GetCurrentUser();

            var query = _claimConfigurationStatus.GetAllQuerable();

            switch (accessibilityLevel)
            {
                case PermissionVisibilityLevel.ClinicOnly:
                    query = query.Where(q => q.ClinicId == userInfo.ClinicId);
                    break;
                case PermissionVisibilityLevel.GlobalVisibility:
                    break;
                default:
                    break;
            }

            switch (filterBy)
            {
                case "DateRange":
                    DateTime StartDate;
                    DateTime EndDate;

                    // Fails when either string is not a date or the range is reversed; the
                    // exception message does not say which check failed.
                    if (!DateTime.TryParse(fromSt, out StartDate) || !DateTime.TryParse(toSt, out EndDate) || StartDate > EndDate)
                        throw new InvalidOperationException($"Invalid Date Parameters");

                    // Date-only comparison makes the range inclusive at both ends.
                    query = query.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date);
                    break;

                case "CreatedBy":
                    // Synchronous lookup of the creator id by exact unique-name match on toSt;
                    // FirstOrDefault takes the first match.
                    Guid userId = _dbContext.Users.Where(x => x.Username.UniqueName == toSt)
                        .Select(x => x.Id)
                        .FirstOrDefault();
                    query = query.Where(r => r.CreatedById == userId);
                    break;

                default:
                    throw new ArgumentException("Invalid filter type");
            }

            // AutoMapperServices.Statuses builds the response page from the filtered status query.
            var response = AutoMapperServices.Statuses(query);
            return new ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>(response);
        }



        #endregion

        #region ResolutiveSteps

        /// <summary>
        /// Pages resolutive steps. Unlike the reason and status listings, the search predicates
        /// carry no clinic restriction: the first matches the step text, the second the creator's
        /// unique name.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ResolutiveStepSearchOptions>>> GetResolutveStepWithPagination(SearchPageRequest<ResolutiveStepSearchOptions> request
         , Guid moduleId)
        {
            var accessibilityLevel = await _visibilityLevelService.GetPermissionVisibilityLevel(moduleId);
            var userInfo = _currentUser.GetCurrentUser();

            var query = _resolutiveStepsRepository.GetAllQuerable();

            var steps = await _resolutiveStepsRepository.FilterByAsync(request,
                q => q.Where(r => r.Step.Contains(request.SearchTerm)),
                q => q.Where(r => r.CreatedBy.Username.UniqueName.ToString().Contains(request.SearchTerm)));

            var stepsResult = AutoMapperServices.FilterPaging<
                ResolutiveStep,
                ResolutiveStepSearchOptions,
                ResolutiveStepResponse>(steps);

            return new ApiResult<SearchPageResponse<ResolutiveStepSearchOptions>>(stepsResult);

        }

        /// <summary>
        /// Lists resolutive steps by one filter. For "DateRange", date must hold the start and end
        /// separated by a comma. For "Author", author is the creator's exact unique name. Any other
        /// filterBy throws ArgumentException.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ResolutiveStepSearchOptions>>> GetResolutveStepFilter(string filterBy
            , string author
            , string date)
        {
            var query = _resolutiveStepsRepository.GetAllQuerable();

            switch (filterBy)
            {
                case "DateRange":
                    DateTime StartDate;
                    DateTime EndDate;

                    // The date string is split on commas. Index 0 is the start and index 1 the
                    // end; any further parts are ignored.
                    var splittedDate = date.Split(',');


                    // Fewer than two parts, an unparsable part or a start later than the end all
                    // throw. The length check comes first, so indexing never runs past the array.
                    if (splittedDate.Length < 2 || !DateTime.TryParse(splittedDate[0], out StartDate) || !DateTime.TryParse(splittedDate[1], out EndDate) || StartDate > EndDate)
                        throw new InvalidOperationException($"Invalid Date Parameters");

                    // Date-only comparison makes both ends inclusive whole days.
                    query = query.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date);
                    break;

                case "Author":
                    // Resolved synchronously by exact unique-name match before the step query is
                    // narrowed to that creator id.
                    Guid userId = _dbContext.Users.Where(x => x.Username.UniqueName == author)
                        .Select(x => x.Id)
                        .FirstOrDefault();
                    query = query.Where(r => r.CreatedById == userId);
                    break;

                default:
                    throw new ArgumentException("Invalid filter type");
            }

            // AutoMapperServices.StepsTaken builds the page from the filtered step query.
            var response = AutoMapperServices.StepsTaken(query);
            return new ApiResult<SearchPageResponse<ResolutiveStepSearchOptions>>(response);

        }

        #endregion ResolutiveSteps

        #region Assignments
        /// <summary>
        /// Pages per-user assignment summaries from the assigned-claims-by-user repository. The
        /// search term is matched against the assignment date text, the assignee name, and the
        /// string forms of the assigned, pending and worked counts. For example, the term "3"
        /// matches any row whose count contains the digit 3.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<AssignedClaimsByUserSearchOptions>>> GetAssignedClaimsByUser
            (SearchPageRequest<AssignedClaimsByUserSearchOptions> request)
        {
            var userInfo = _currentUser.GetCurrentUser();
            // The full user record is loaded because only it carries UserFunctionality; the
            // current-user token supplies just the id.
            var user = await _userRepo.GetByIdAsync(userInfo.Id);

            var query = _claimAssignmentRepo.GetAllQuerable();
            if (user.UserFunctionality == FunctionalityType.Administrator)
            {
                query = query.Where(q => q.AssignedBy.UserFunctionality == FunctionalityType.Administrator);
            }
            else if (user.UserFunctionality == FunctionalityType.Teamleader)
            {
                query = query.Where(x => x.AssignedUserId == userInfo.Id);
            }

            var result = await _assignedClaimsByUserRepo.FilterByAsync(request,
                q => q.Where(r => r.AssignedAt.Contains(request.SearchTerm)),
                q => q.Where(r => r.AssignedUserName.Contains(request.SearchTerm)),
                q => q.Where(r => r.AssignedClaimsCount.ToString().Contains(request.SearchTerm)),
                q => q.Where(r => r.PendingClaimsCount.ToString().Contains(request.SearchTerm)),
                q => q.Where(r => r.WorkedClaimsCount.ToString().Contains(request.SearchTerm)));

            var response = AutoMapperServices.FilterPaging<AssignedClaimByUserDto,
                AssignedClaimsByUserSearchOptions,
                ClaimAssignment>(result);

            return new ApiResult<SearchPageResponse<AssignedClaimsByUserSearchOptions>>(response);
        }


        /// <summary>
        /// Combines the assignment summary page with the assignment history dates. When a
        /// non-default date is passed, the response is built again with the users last assigned on
        /// that date added. In that case both the summary and the history are fetched a second
        /// time.
        /// </summary>
        public async Task<ApiResult<AssignedClaimsByUserDateResponse>> GetAssignedClaimsByUserByDate(SearchPageRequest<AssignedClaimsByUserSearchOptions> request, DateTime date)
        {

            var response =
                new ApiResult<AssignedClaimsByUserDateResponse>(
                new AssignedClaimsByUserDateResponse()
                {
                    AssignedClaimsByUser = (ResultList<AssignedClaimByUserDto>)
                    (await GetAssignedClaimsByUser(request)).Data!,
                    AssignmentHistoryDates = (await GetAssignedClaimsByUserHistoryDate()).Data!,
                });

            // default(DateTime) means no date was supplied, so LastAssignedUsers stays unset.
            if (date != default)
            {
                response = new ApiResult<AssignedClaimsByUserDateResponse>(
                new AssignedClaimsByUserDateResponse()
                {
                    AssignedClaimsByUser = (ResultList<AssignedClaimByUserDto>)
                    (await GetAssignedClaimsByUser(request)).Data!,
                    AssignmentHistoryDates = (await GetAssignedClaimsByUserHistoryDate()).Data!,
                    LastAssignedUsers = (await GetLastAssignedClaimsByUsersByDate(date)).Data!
                });
            }

            return response;
        }

        /// <summary>
        /// Passes the date to the assignment repository and wraps its list unchanged.
        /// </summary>
        public async Task<ApiResult<ResultList<AssignedClaimByUserDto>>> GetLastAssignedClaimsByUsersByDate(DateTime date)
        {

            var result = await _claimAssignmentRepo.GetLastAssignedClaimsByUserByDate(date);

            return new ApiResult<ResultList<AssignedClaimByUserDto>>(result);
        }


        /// <summary>
        /// Loads the current user so the repository can shape the history dates by the user's
        /// functionality and id.
        /// </summary>
        public async Task<ApiResult<ResultList<AssignedClaimsByUserHistoryDates>>> GetAssignedClaimsByUserHistoryDate()
        {
            var userInfo = _currentUser.GetCurrentUser();
            var user = await _userRepo.GetByIdAsync(userInfo.Id);


            var result = await _claimAssignmentRepo
            .GetAssignedClaimsByUserHistoryDate(user.UserFunctionality, userInfo.Id);
            return new ApiResult<ResultList<AssignedClaimsByUserHistoryDates>>(result);
        }
        #endregion

        #region Notes

        /// <summary>
        /// Pages the notes of one claim. Each search predicate repeats the claim-id check, so
        /// whichever predicate is applied stays scoped to claimId. The first predicate matches the
        /// note text. The second matches the author's full name or unique name.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimNotesSearchOptions>>> GetClaimNotesWithPagination
        (SearchPageRequest<ClaimNotesSearchOptions> request
        , Guid claimId)
        {
            var query = _claimNotes.GetAllQuerable().Where(x => x.ClaimId == claimId);

            var notes = await _claimNotes.FilterByAsync(request,
                q => q.Where(n => n.ClaimId == claimId && n.NoteDetail.Contains(request.SearchTerm)),
                q => q.Where(n => n.ClaimId == claimId && (n.CreatedByUser.FullName.Contains(request.SearchTerm)
                             || n.CreatedByUser.Username.UniqueName.Contains(request.SearchTerm))));

            var notesResult = AutoMapperServices.FilterPaging<Note, ClaimNotesSearchOptions, NoteResponse>(notes);

            return new ApiResult<SearchPageResponse<ClaimNotesSearchOptions>>(notesResult);

        }


        /// <summary>
        /// Returns every note of the claim, without paging or search, mapped to NoteResponse.
        /// </summary>
        public async Task<ApiResult<IEnumerable<NoteResponse>>> GetClaimNotes(Guid ClaimId)
        {

            var result = await _claimNotes.FilterBy(x => x.ClaimId == ClaimId);
            return new ApiResult<IEnumerable<NoteResponse>>(_mapper.Map<IEnumerable<NoteResponse>>(result));
        }


        #endregion Notes

        #region Claim Resolution Operations

        /// <summary>
        /// Builds the detail view of one claim, including the permission list the client uses to
        /// show or hide its cards. It loads the claim with its creator, gathers the active
        /// assignment, review, new and module-scoped assigned states, and requests comment,
        /// update-status and information card permissions. It keeps only permissions whose main
        /// module is the claim's module, then appends stage-specific permissions. Finally it fills
        /// the state history, findings, the clinic's physicians, the days-since-first-clinic-note
        /// figure and the returned flag.
        /// </summary>
        public async Task<ApiResult<GetClaimByIdResponse>> GetClaimById(Guid claimId)
        {
            var userInfo = _currentUser.GetCurrentUser();
            var user = await _userRepo.GetByIdAsync(userInfo.Id);


            // AsSplitQuery loads the creator include as a separate SQL query instead of one joined
            // statement.
            var claim = await _claimRepository.GetByIdAsync
             (claimId,
             q => q.Include(x => x.CreatedByUser).AsSplitQuery());

            // A missing claim throws EntityNotFoundException instead of returning an empty
            // ApiResult.
            if (claim == null)
            {
                throw new EntityNotFoundException("Claim is not found.");
            }

            var allModules = await _appModuleRepository.GetAll();

            var assignment = claim.ClaimAssignments.Where(x => x.IsActive).FirstOrDefault();
            // Still an unexecuted query of the user's active assignments; the permission methods
            // receive the queryable itself.
            var claimsAssignedToUser = _claimAssignmentRepo.GetAllQuerable().Where(x => x.AssignedUserId == userInfo.Id
            && x.IsActive);

            var states = claim.StateClaimList;

            // Only an active AssignedState belonging to the claim's own module counts. Its
            // presence is also passed below as a boolean to the update-status card.
            var assignmentState = states.Where(x => x.IsActive)
              .FirstOrDefault(x => (x is AssignedState && x!.AppModuleId == claim.AppModuleId));

            var findingsData = await _reasonsServices.GetAllFindings();


            var inReviewState =
                states.FirstOrDefault(x => x is InreviewState && (x.IsActive));


            // Physicians are limited to the claim's clinic, identified by the claim's
            // CreatedByAdminId.
            var getPhysicianList = await _physicianRepository.GetAllQuerable()
            .Where(x => x.ClinicId == claim.CreatedByAdminId)
            .ToListAsync();

            var newLineStates = states.Where(x => x.IsActive)
            .FirstOrDefault(x => x is NewState);


            // Each tuple pairs a card label with its permissions, so the label can be copied into
            // VisibilityFor on every resulting PermissionResponse. The user's visibility level
            // comes from the user's own module, not the claim's, and is awaited separately for
            // each card.
            var cardsPermissonSpecifications = new List<(string visibilityFor, List<Permission> enumerable)>{
                (GenderConstants.COMMENT,_visibilityLevelService.CommentCardPermissions(claim.AppModuleId,
                claim,
                userInfo,
                allModules,
                await _visibilityLevelService.GetPermissionVisibilityLevel(user.AppModuleId),
                inReviewState)),
                (GenderConstants.UPDATE_STATUS,_visibilityLevelService.UpdateStatusCardPermissions(claim.AppModuleId,
                claim,
                userInfo,
                claimsAssignedToUser,
                allModules,
                await _visibilityLevelService.GetPermissionVisibilityLevel(user.AppModuleId),
                assignmentState!=null,
                assignmentState,
                inReviewState)),
                (GenderConstants.INFORMATION,_visibilityLevelService.InformationCardPermissions(claim.AppModuleId,
                claim,
                userInfo,
                allModules,
                await _visibilityLevelService.GetPermissionVisibilityLevel(user.AppModuleId),
                inReviewState,
                newLineStates))
            };

            var response = _mapper.Map<GetClaimByIdResponse>(claim);          

            foreach(var cardPermissionSpefic in cardsPermissonSpecifications)
            {
               response.Permissions.AddRange(cardPermissionSpefic.enumerable
                   .Where(p =>
                   {
                       // Permissions are kept only when their module resolves to the same main
                       // module as the claim. A permission whose main module cannot be found
                       // yields a null id and is dropped.
                       var mainModuleId = _visibilityLevelService.GetMainModule(p.AppModule, allModules)?.Id;
                       return mainModuleId == claim.AppModuleId;
                   }).Select( p => new PermissionResponse
                   {
                       Action = p.Action,
                       AppModuleId = p.AppModuleId,
                       IsActive = p.IsActive,
                       Name = p.Name,
                       VisibilityFor = cardPermissionSpefic.visibilityFor
                   }));
            }
            

            // Stage-specific permissions are appended without the module filter and without a
            // VisibilityFor label. Stages other than the two listed add nothing.
            switch (claim.ClaimStage)
            {
                case ClaimStage.WithClaimsProcessor:
                    response.Permissions.AddRange(_visibilityLevelService.WIPHasPhyHasStateCaseNotePermissions(
                        claim,
                        userInfo,
                        claimsAssignedToUser,
                        assignmentState,
                        await _visibilityLevelService.GetPermissionVisibilityLevel(user.AppModuleId),
                        claim.StateClaimList.Any(x => x is StandbyState && x.IsActive),
                        inReviewState)!);
                    break;
                case ClaimStage.WithPhysician:
                    response.Permissions.AddRange(_visibilityLevelService.WithPhysicianPermissions(
                        claim,
                        userInfo,
                        claimsAssignedToUser,
                        assignmentState,
                        await _visibilityLevelService.GetPermissionVisibilityLevel(user.AppModuleId),
                        inReviewState)!);
                    break;
                default:
                    break;
            }

            // The state history is exposed newest first, reduced to id, creation time and the
            // creator's full name.
            response.StateClaimList = claim.StateClaimList.OrderByDescending(x => x.CreatedAt).Select(x => new StateList
            {
                Id = x.Id,
                CreatedAt = x.CreatedAt,
                CreatedByUser = new UsersFullname
                {
                    Fullname = x.CreatedByUser.FullName!
                },
            });
            response.getFindingStatusesByClaimId = _mapper.Map<IEnumerable<GetAllFindingsStatusesByClaimId>>(findingsData.Data);
            response.PhysicianList = _mapper.Map<IEnumerable<PhysicianClaimList>>(getPhysicianList);


            // The earliest clinic note in the mapped response is the reference point for the
            // days-ago figure.
            var isThereAnyDaysAgo = response.ClaimsNotes.Where(x => x.NoteType == NoteType.ClinicNote).OrderBy(x => x.CreatedAt).FirstOrDefault();

            if (isThereAnyDaysAgo != null)
            {
                // Only calendar dates are subtracted, and the absolute value is stored. For
                // example, a claim submitted on day 10 with its first clinic note on day 3 gives
                // 7. A note on day 12 gives 2 rather than -2. Without clinic notes the mapped
                // value is left as it is.
                var timeSpan = response.ClaimSubmittedDate.Date - isThereAnyDaysAgo.CreatedAt.Date;

                int numberOfDays = timeSpan.Days;

                response.NumberOfDaysAgoFromThefirstDateOfReturn = Math.Abs(numberOfDays);
            }

            // Any clinic-resubmit, treatment-happened or returned state, active or not, marks the
            // claim as returned.
            var return_Resumbition_Claims = claim.StateClaimList.Where(x => (x is ClinicResubmitState || x is TreatmentHappendState)
           || (x is ReturnedState || x is TreatmentHappendState));

            if(return_Resumbition_Claims.Any())
            {
                response.IsClaimReturned = true;
            } 
            else
            {
                response.IsClaimReturned = false;
            }

                return new ApiResult<GetClaimByIdResponse>(response);
        }

        #endregion Claim Resolution Operations

        #region Claim Imports and Export

        /// <summary>
        /// Reports whether a batch number was already imported for a clinic and arbitration source.
        /// A blank or whitespace-only batch number, or an unset clinic id, throws before any
        /// lookup. The source string must parse to a supported ArbitrationClaimsEnum value.
        /// </summary>
        public async Task<ApiResult<bool>> CheckIfClaimBatchIsImportedBefore(Guid importedFromClinicId, string batchNumber, string arbitrationClaimsSource)
        {
            if (string.IsNullOrEmpty(batchNumber) || string.IsNullOrWhiteSpace(batchNumber)
                || importedFromClinicId == Guid.Empty)
                throw new InvalidOperationException("Invalid input. Please ensure a valid Batch Number and Clinic is included");

            var _source = GetArbitrationClaimsEnumFromString(arbitrationClaimsSource);

            var checkBatchNumber =
                await _claimConfigurationBatch.CheckIfClaimBatchIsImportedBefore(importedFromClinicId, batchNumber, _source);

            return new ApiResult<bool>(checkBatchNumber);
        }

        /// <summary>
        /// Parses the source name case-insensitively, so "axa" and "AXA" both give AXA. The switch
        /// result is discarded. Its only effect is that parsed values other than AMMANA, AXA and
        /// SHIC reach the throwing arm. Enum.TryParse also accepts numeric strings, and one that
        /// maps to an unsupported or undefined value throws the same way. Strings that do not parse
        /// at all throw the second exception below.
        /// </summary>
        private ArbitrationClaimsEnum GetArbitrationClaimsEnumFromString(string arbitrationClaimsSource)
        {
            if (Enum.TryParse(arbitrationClaimsSource, true, out ArbitrationClaimsEnum parsedEnum))
            {
                _ = parsedEnum switch
                {
                    ArbitrationClaimsEnum.AMMANA when parsedEnum == ArbitrationClaimsEnum.AMMANA
                        => arbitrationClaimsSource.ToUpper(), // Convert input to uppercase
                    ArbitrationClaimsEnum.AXA when parsedEnum == ArbitrationClaimsEnum.AXA => arbitrationClaimsSource.ToUpper(), // Convert input to uppercase
                    ArbitrationClaimsEnum.SHIC when parsedEnum == ArbitrationClaimsEnum.SHIC => "SHIC",
                    _ => throw new InvalidOperationException("Invalid input. Please ensure a valid and correct Source is included"),
                };
                return parsedEnum;
            }

            // Handle cases where the input is not a valid enum value
            throw new InvalidOperationException("Invalid input. Please ensure a valid source is included");
        }

        #endregion

        #region Assignment History

        /// <summary>
        /// Returns the current user's assignment summaries together with the assignment history
        /// dates. Both repositories receive the user's functionality and id, and both results are
        /// mapped to response types without paging.
        /// </summary>
        public async Task<ApiResult<AssignedClaimsByUserRespons>> GetLastAssignedClaimsByUsers()
        {
            var userInfo = _currentUser.GetCurrentUser();
            var user = await _userRepo.GetByIdAsync(userInfo.Id);


            var getResult = await _assignedClaimsByUserRepo.GetAssignedClaimsByUser(user.UserFunctionality,
                user.Id);
            var histories = await _claimAssignmentRepo
                .GetAssignedClaimsByUserHistoryDate(user.UserFunctionality, user.Id);

            var respons = new AssignedClaimsByUserRespons()
            {
                AssignedClaimsByUser = _mapper.Map<IEnumerable<AssignedClaimByUserResponse>>(getResult),
                AssignmentHistoryDates = _mapper.Map<IEnumerable<AssignedClaimsByUserHistoryDatesResponse>>(histories),
            };

            return new ApiResult<AssignedClaimsByUserRespons>(respons);
        }
        #endregion

    }
}
