/*
 * Serves appeal create, read, update, delete, search and download requests, combining a repository
 * for appeal rows with direct DatabaseContext queries for claims, assignments, templates, modules
 * and counts. Files live in an external storage service: stored paths are turned into URLs through
 * GetFileUrlAsync, templates are filled or rewritten there, and a package PDF is merged from the
 * filled template and the required documents. Creating an appeal can first build and save a claim
 * when no existing claim id is given, then link the appeal to it. UpdateAppeal clears the stored
 * merged-package path when documents or the template change, so DownloadAppealPackage rebuilds the
 * package on its next call.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces.AppealManagement;
using cyrelor.Application.Requests.AppealManagement;
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.ClaimAggregate.Events;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories.AppealManagement;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System.Linq.Expressions;
using Microsoft.Extensions.Configuration;

namespace cyrelor.Application.Services.AppealManagement;

/// <summary>
/// Outcomes are reported as ApiResult values: bad input returns bad-request results, and only the
/// two search methods catch exceptions, turning them into server-error results.
/// </summary>
public class AppealService : IAppealService, IAppService
{
    /// <summary>
    /// The current tenant id from this provider scopes the queries that call FilterByTenant or
    /// compare TenantId directly.
    /// </summary>
    private readonly ITenantProvider _tenantProvider;
    /// <summary>
    /// Supplies the user id recorded as CreatedById on new appeals, or Guid.Empty when no user is
    /// available, and the user checked in GetFilteredDynamicAppeals.
    /// </summary>
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IAppealRepository _appealRepository;
    /// <summary>
    /// Storage calls return dynamic results; callers read Status, treat only 200 as success, and
    /// then read Location, FileName or SignedUrl depending on the call.
    /// </summary>
    private readonly IFileStorageService _fileStorageService;
    private readonly IConfiguration _configuration;
    private readonly IMapper _mapper;

    /// <summary>
    /// Used both for direct queries and to stage claim, detail, information and document changes
    /// that SaveChangesAsync then writes.
    /// </summary>
    private DatabaseContext _context;

    public AppealService(ITenantProvider tenantProvider, ICurrentUserProvider currentUserProvider, IAppealRepository appealRepository, IFileStorageService fileStorageService, IConfiguration configuration, IMapper mapper, DatabaseContext context)
    {
        _tenantProvider = tenantProvider;
        _currentUserProvider = currentUserProvider;
        _appealRepository = appealRepository;
        _fileStorageService = fileStorageService;
        _configuration = configuration;
        _mapper = mapper;
        _context = context;
    }

    /// <summary>
    /// Builds an appeal from the request, creating a claim to appeal first when needed, and stores
    /// it through the repository. It then fills display-only values on the returned entity: the
    /// linked claim, the name of the user on an open assignment, and URLs for the filled template
    /// and each document. Drafts skip validation and accept missing detail sections; non-drafts
    /// must pass the request's own validation.
    /// </summary>
    public async Task<ApiResult<Appeal>> CreateNewAppeal(CreateAppealRequest appeal)
    {
        // A request needs either an existing claim id or claim data to build one from. When both
        // are missing, nothing can be linked, so the request is rejected before any claim is
        // created.
        if (appeal == null || (appeal.ClaimForAppealId == Guid.Empty && appeal.ClaimToCreate == null))
            return ApiResult.ResponseBadRequest("Please enter a valid claim id!");

        // The template id is required for drafts too, because this check runs before the draft
        // branch.
        if (appeal.TemplateId == Guid.Empty)
            return ApiResult.ResponseBadRequest("Please enter a valid template id!");

        Appeal entityToAdd = new();
        Claim? claimDetails = null;
        // An empty ClaimForAppealId means the claim is built from ClaimToCreate, which the first
        // check guarantees is non-null here. Only patient, practice, service date, provider, payer
        // name and payer type come from the request; the other listed columns get empty, zero,
        // MinValue or null defaults.
        if(appeal.ClaimForAppealId == Guid.Empty)
        {
            // ClaimID is the MVA number when it parses as an int: "4521" gives 4521, while
            // "MVA-4521", an empty value or absent AppealDetails give 0. AppModuleId is the id of
            // the current tenant's module titled "Appeals Processing", or Guid.Empty if that
            // tenant has none. GetFilteredDynamicAppeals filters on this module id.
            claimDetails = new Claim
            {
                ClaimID = int.TryParse(appeal.AppealDetails?.MVANumber, out var mvaNumber) ? mvaNumber : 0,
                PatientName = appeal.ClaimToCreate.PatientName,
                PracticeName = appeal.ClaimToCreate.PracticeName,
                DateOfService = appeal.ClaimToCreate.DateOfService,
                RenderingProvider = appeal.ClaimToCreate.ProviderName ?? string.Empty,
                PrimaryPayerName = appeal.ClaimToCreate.PayerName ?? string.Empty,
                AppModuleId = _context.AppModules.Where(x => x.Title == "Appeals Processing" && x.TenantId == _tenantProvider.GetCurrentTenantId()).FirstOrDefault()?.Id ?? Guid.Empty,
                PracticeDivision = string.Empty,
                ZipCode = string.Empty,
                State = string.Empty,
                PayerType = appeal.ClaimToCreate.PayerType ?? string.Empty,
                BillingProvider = string.Empty,
                ServicingProvider = string.Empty,
                ReferringProvider = string.Empty,
                LocationName = string.Empty,
                POS = string.Empty,
                AccountType = string.Empty,
                SecondaryAccountStatus = string.Empty,
                ReferralSource = string.Empty,
                GuarantorName = string.Empty,
                ChartNumber = string.Empty,
                PatientPreferredPhoneNumber = string.Empty,
                PatientGender = string.Empty,
                PatientEmail = string.Empty,
                ResponsiblePayer = string.Empty,
                ResponsiblePayerPhoneNumber = string.Empty,
                PrimaryPayerPhoneNumber = string.Empty,
                PrimaryPayerType = string.Empty,
                PrimaryPayerClass = string.Empty,
                PrimaryPayerGroupName = string.Empty,
                PrimaryPayerGroupNumber = string.Empty,
                PrimaryInsuranceID = string.Empty,
                PrimarySubscriberName = string.Empty,
                SecondaryPayerName = string.Empty,
                SecondaryPayerPhoneNumber = string.Empty,
                SecondaryPayerType = string.Empty,
                SecondaryPayerClass = string.Empty,
                SecondaryPayerGroupName = string.Empty,
                SecondaryPayerGroupNumber = string.Empty,
                SecondaryInsuranceID = string.Empty,
                SecondarySubscriberName = string.Empty,
                SecondaryBilled = string.Empty,
                Appeal = string.Empty,
                DiagnosisCode1 = string.Empty,
                DiagnosisCode2 = string.Empty,
                DiagnosisCode3 = string.Empty,
                DiagnosisCode4 = string.Empty,
                ProcedureCode = string.Empty,
                Modifier1 = string.Empty,
                Modifier2 = string.Empty,
                Modifier3 = string.Empty,
                Modifier4 = string.Empty,
                ChargeAmount = 0 ,
                WriteOff = string.Empty,
                TotalPayment = 0,
                InsuranceBalance = 0,
                TotalBalance = 0 ,
                Units = 0,
                Adjustment = 0 ,
                PatientResponsibility = 0 ,
                InsurancePayment = 0 ,
                PatientPayment = 0 ,
                OverPayment = 0 ,
                PatientBalance = 0 ,
                ARAgeByCreatedDate = string.Empty,
                ARAgeByServiceDate = string.Empty,
                ARType = string.Empty,
                SalesRep = string.Empty,
                AgingBucket = 0,
                PrimaryLatestClaimNote = string.Empty,
                PrimaryLatestClaimNoteUser = string.Empty,
                SecondaryLatestClaimNote = string.Empty,
                SecondaryLatestClaimNoteUser = string.Empty,
                ServiceType = string.Empty,
                AssignedMember = string.Empty,
                Status = string.Empty,
                StatusCode = string.Empty,
                ClaimType = string.Empty,
                TotalRVU = string.Empty,
                WorkRVU = string.Empty,
                ExpectedAmount = string.Empty,
                PercentageOfExpected = string.Empty,
                MedicareAllowedAmount = string.Empty,
                PercentageOfMedicare = string.Empty,
                LastStatementDate = string.Empty,
                InsuranceAgingDate = string.Empty,
                PatientAgingDate = string.Empty,
                ARAgingByCreatedDate = string.Empty,
                ARAgingByServiceDate = string.Empty,
                ChargeID = string.Empty,
                PrimaryClaimID = 0,
                SecondaryClaimID = 0,
                FollowUPAlertDays = 0,
                RiskFactor = 0,
                PatientDateOfBirth = DateTime.MinValue,
                CreatedDate = DateTime.MinValue,
                MER = 0,
                PrimaryLatestClaimNoteDate = DateTime.MinValue,
                SecondaryLatestClaimNoteDate = DateTime.MinValue,
                CreatedBy = Guid.Empty,
                UpdatedBy = Guid.Empty,
                RuleID = null,
                NetworkId = null,
                PayerTypeId = null,
                ClaimConfigurationReasonId = null,
                ClaimConfigurationStatusId = null,
                TransferredDepartmentId = null,
                ResolutiveStepId = null,
                ClaimFollowUpAssignmentId = null,
            };

            // The request's ClaimForAppealId is overwritten with the Id held by the unsaved claim
            // object, and both branches below read the link from the request. The claim itself is
            // saved only after the appeal entity has been built.
            appeal.ClaimForAppealId = claimDetails.Id;
        }

        // Only non-drafts run the request's ValidateAsync. A failed validation returns its error
        // list, and because the claim is saved further down, no claim row is written in that case.
        if (!appeal.IsMarkedAsDraft)
        {
            await appeal.ValidateAsync();
            if (!appeal.IsValid)
                return ApiResult.ResponseBadRequest(new ErrorList(appeal.ValidationResult.Errors));

            // Unlike the draft branch, this branch reads AppealDetails and AdditionalInformation
            // without null checks, so a non-draft request must carry both sections.
            // SubmissionOption is a plain cast, so any number becomes an enum value even if no
            // member is named for it. An empty AppealScriptId is stored as null, leaving no script
            // link.
            entityToAdd = new()
            {
                ClaimForAppealId = appeal.ClaimForAppealId,
                IsMarkedAsDraft = appeal.IsMarkedAsDraft,
                CreatedAt = DateTime.Now,
                CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                UpdatedAt = null,
                UpdatedById = Guid.Empty,
                TemplateId = appeal.TemplateId,
                FilledTemplateUrl = appeal.FilledTemplateUrl,
                MergedDocumentsUrl = string.Empty,
                SubmissionOption = (SubmissionOptionEnum)appeal.SubmissionOption,
                FaxNumber = appeal.FaxNumber,
                ActionableStepId = appeal.ActionableStepId,
                AppealDetails = new()
                {
                    DateOfAccident = appeal.AppealDetails.DateOfAccident,
                    MVANumber = appeal.AppealDetails.MVANumber ?? string.Empty,
                    PolicyNumber = appeal.AppealDetails.PolicyNumber ?? string.Empty,
                    AttorneyInformation = appeal.AppealDetails.AttorneyInformation,
                    AppealScriptId = appeal.AppealDetails.AppealScriptId == Guid.Empty ? null : appeal.AppealDetails.AppealScriptId,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = null
                },
                AdditionalInformation = new()
                {
                    ContactEmail = appeal.AdditionalInformation.ContactEmail,
                    ContactName = appeal.AdditionalInformation.ContactName,
                    ContactPhoneNo = appeal.AdditionalInformation.ContactPhoneNo,
                    AdditionalNotes = appeal.AdditionalInformation.AdditionalNotes,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = null
                }
            };
        }
        else
        {
            // Drafts may be partial. Each missing section or field falls back to an empty string,
            // DateTime.MinValue for the accident date, or null for the script id, so a draft can
            // be stored with only a claim link and a template id.
            entityToAdd = new()
            {
                ClaimForAppealId = appeal.ClaimForAppealId,
                IsMarkedAsDraft = true,
                CreatedAt = DateTime.Now,
                CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                UpdatedAt = null,
                UpdatedById = Guid.Empty,
                TemplateId = appeal.TemplateId,
                FilledTemplateUrl = appeal.FilledTemplateUrl ?? string.Empty,
                MergedDocumentsUrl = string.Empty,
                SubmissionOption = (SubmissionOptionEnum)appeal.SubmissionOption,
                FaxNumber = appeal.FaxNumber,
                ActionableStepId = appeal.ActionableStepId,
                AppealDetails = new()
                {
                    DateOfAccident = appeal.AppealDetails?.DateOfAccident ?? DateTime.MinValue,
                    MVANumber = appeal.AppealDetails?.MVANumber ?? string.Empty,
                    PolicyNumber = appeal.AppealDetails?.PolicyNumber ?? string.Empty,
                    AttorneyInformation = appeal.AppealDetails?.AttorneyInformation ?? string.Empty,
                    AppealScriptId = appeal.AppealDetails?.AppealScriptId == Guid.Empty ? null : appeal.AppealDetails?.AppealScriptId,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = null
                },
                AdditionalInformation = new()
                {
                    ContactEmail = appeal.AdditionalInformation?.ContactEmail ?? string.Empty,
                    ContactName = appeal.AdditionalInformation?.ContactName ?? string.Empty,
                    ContactPhoneNo = appeal.AdditionalInformation?.ContactPhoneNo ?? string.Empty,
                    AdditionalNotes = appeal.AdditionalInformation?.AdditionalNotes ?? string.Empty,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = null
                }
            };
        }

        // The domain event is attached before Add so it goes with the new claim. SaveChangesAsync
        // writes the claim row before CreateAppeal stores the appeal that refers to it.
        if (claimDetails != null)
        {
            claimDetails.AddDomainEvent(new CreateClaimDomainEvent(claimDetails));
            _context.Claims.Add(claimDetails);
            await _context.SaveChangesAsync();
        }

        // Only documents with an upload path are attached. Entries whose path is null are dropped
        // without notice, while entries with an empty-string path are kept.
        if (appeal.RequiredDocuments != null && appeal.RequiredDocuments.Any())
        {
            foreach (var doc in appeal.RequiredDocuments)
            {
                if (doc.UploadFilePath != null)
                {
                    AppealDocument document = new AppealDocument
                    {
                        DocumentName = doc.DocumentName,
                        FileName = doc.FileName,
                        UploadFilePath = doc.UploadFilePath,
                        CreatedAt = DateTime.Now,
                        UpdatedAt = null
                    };
                    entityToAdd.RequiredDocuments.Add(document);
                }
            }
        }

        // The entity returned by the repository replaces the local one, and the display fields
        // below are set on that returned object.
        entityToAdd = await _appealRepository.CreateAppeal(entityToAdd);

        // Loads the claim by id alone, with no tenant or deleted filter, so the response carries
        // the claim the appeal points at.
        entityToAdd.ClaimForAppeal = _context.Claims.Where(x => x.Id == entityToAdd.ClaimForAppealId).FirstOrDefault();
        // Takes the first assignment on the claim whose status, compared in lower case, is not
        // "completed", and reports the full name of its assigned user. "N/A" is used when there is
        // no such assignment or its AssignedUser is null.
        entityToAdd.AssignedToUserName = _context.ClaimAssignments.Where(cl => cl.ClaimId == entityToAdd.ClaimForAppealId && cl.Status.ToLower() != "completed")?.FirstOrDefault()?.AssignedUser?.FullName ?? "N/A";
        
        //Get filled template file URL
        dynamic templateOutcome = await _fileStorageService.GetFileUrlAsync(entityToAdd.FilledTemplateUrl, 30);
        // A non-200 status leaves TemplateUrl unset rather than failing the create; the appeal is
        // already stored by this point.
        if (templateOutcome.Status == 200)
        {
            entityToAdd.TemplateUrl = templateOutcome.Location;
        }

        //Get documents file URLs
        if (entityToAdd.RequiredDocuments != null && entityToAdd.RequiredDocuments.Any())
        {
            // Each document gets its own storage call. A failed lookup leaves that document's
            // CompleteFileUrl unset, while the other documents still resolve.
            foreach (var doc in entityToAdd.RequiredDocuments)
            {
                dynamic fileOutcome = await _fileStorageService.GetFileUrlAsync(doc.UploadFilePath, 30);
                if (fileOutcome.Status == 200)
                {
                    doc.CompleteFileUrl = fileOutcome.Location;
                }
            }
        }

        return ApiResult.ResponseSuccess(entityToAdd);
    }

    /// <summary>
    /// Only an empty id is rejected up front. Any false result from the repository, whatever its
    /// cause, becomes the server-error result.
    /// </summary>
    public async Task<ApiResult<bool>> DeleteAppeal(Guid id)
    {
        if (id == Guid.Empty)
            return ApiResult.ResponseBadRequest("Please enter a valid appeal id!");

        if (await _appealRepository.DeleteAppeal(id))
            return ApiResult.ResponseSuccess("Appeal deleted successfully.");

        return ApiResult.ResponseServerError("An error occurred while deleting the appeal!");
    }

    /// <summary>
    /// Copies the request's placeholders, each a page position plus a field type and value, into
    /// the storage DTO, and asks storage to rewrite the file at FilePath. On status 200 it returns
    /// the response's file name and signed URL, otherwise a server error. No appeal row is changed
    /// here.
    /// </summary>
    public async Task<ApiResult<FilledTemplateResponse>> ReplaceAppealFilledTemplate(UpdateFilledAppealTemplateRequest request)
    {
        var modificationOptions = new AppealTemplateDto
        {
            FilePath = request.FilePath,
            NewPlaceholders = request.NewPlaceholders.Select(x => new AppealFilledTemplateDto
            {
                x = x.x,
                y = x.y,
                PageNumber = x.PageNumber,
                FieldType = x.FieldType,
                FieldValue = x.FieldValue
            }).ToList(),
        };
        var result = new FilledTemplateResponse();

        dynamic response = await _fileStorageService.UpdateExistingFileWithNewData(modificationOptions);

        if (response.Status == 200)
        {
            result.TemplateName = response.FileName;
            result.CompleteURL = response.SignedUrl;
            return ApiResult.ResponseSuccess(result);
        }

        return ApiResult.ResponseServerError("An error occurred while replacing the file");
    }

    /// <summary>
    /// Projects the repository entity into an AppealResponse and resolves a URL for each non-null
    /// document and for the filled template. It reads ClaimForAppeal, AppealDetails,
    /// AdditionalInformation, Notes and RequiredDocuments directly, so GetByIdAsync must have
    /// loaded those; of the collections, only ServiceLines is read with a null check.
    /// </summary>
    public async Task<ApiResult<AppealResponse?>> GetAppealById(Guid id)
    {
        if (id == Guid.Empty)
            return ApiResult.ResponseBadRequest("Please enter a valid appeal id!");

        Appeal? appeal = await _appealRepository.GetByIdAsync(id);
        if(appeal != null)
        {
            // UpdatedById is reported as Guid.Empty. The script is included only when one is
            // linked, and its creator's name is left blank when CreatedBy is null.
            var appealToReturn = new AppealResponse
            {
                Id = appeal.Id,
                ClaimForAppeal = new AppealClaimResponse
                {
                    Id = appeal.ClaimForAppeal.Id,
                    PracticeName = appeal.ClaimForAppeal.PracticeName,
                    RenderingProvider = appeal.ClaimForAppeal.RenderingProvider,
                    ClaimID = appeal.ClaimForAppeal.ClaimID,
                    PatientName = appeal.ClaimForAppeal.PatientName,
                    ResponsiblePayer = appeal.ClaimForAppeal.ResponsiblePayer,
                    DateOfService = appeal.ClaimForAppeal.DateOfService,
                    ServiceLines = appeal.ClaimForAppeal.ServiceLines?.Select(sl => new ServiceLineResponse
                    {
                        Id = sl.Id,
                        Units = sl.Units,
                        ChargedAmount = sl.ChargeAmount.ToString(),
                        CPTCode = sl.CPT
                    }).ToList(),
                    Notes = appeal.ClaimForAppeal.Notes.Select(nt => new EmbeddedValueWithCreationInfo
                    {
                        Id = nt.Id,
                        Value = nt.NoteDetail,
                        Created = nt.CreatedAt,
                    }).ToList(),
                },
                AppealDetails = new AppealDetailsResponse
                {
                    DateOfAccident = appeal.AppealDetails.DateOfAccident,
                    MVANumber = appeal.AppealDetails.MVANumber,
                    PolicyNumber = appeal.AppealDetails.PolicyNumber,
                    AttorneyInformation = appeal.AppealDetails.AttorneyInformation,
                    Script = appeal.AppealDetails.AppealScript != null ? new AppealScriptResponse(appeal.AppealDetails.AppealScript.Id, appeal.AppealDetails.AppealScript.ScriptName, appeal.AppealDetails.AppealScript.ScriptContent, appeal.AppealDetails.AppealScript.CreatedById, appeal.AppealDetails.AppealScript.CreatedBy != null ? appeal.AppealDetails.AppealScript.CreatedBy.FullName : string.Empty, appeal.AppealDetails.AppealScript.UpdatedById, appeal.AppealDetails.AppealScript.CreatedAt, appeal.AppealDetails.AppealScript.UpdatedAt, appeal.AppealDetails.AppealScript.IsActive) : null,
                    CreatedAt = appeal.AppealDetails.CreatedAt,
                    UpdatedAt = appeal.AppealDetails.UpdatedAt,
                },
                AdditionalInformation = new AdditionalAppealInfoResponse
                {
                    ContactEmail = appeal.AdditionalInformation.ContactEmail,
                    ContactName = appeal.AdditionalInformation.ContactName,
                    ContactPhoneNo = appeal.AdditionalInformation.ContactPhoneNo,
                    AdditionalNotes = appeal.AdditionalInformation.AdditionalNotes,
                    CreatedAt = appeal.AdditionalInformation.CreatedAt,
                    UpdatedAt = appeal.AdditionalInformation.UpdatedAt,
                },
                IsMarkedAsDraft = appeal.IsMarkedAsDraft,
                CreatedAt = appeal.CreatedAt,
                CreatedById = appeal.CreatedById,
                UpdatedAt = appeal.UpdatedAt,
                UpdatedById = Guid.Empty,
                SubmissionOption = appeal.SubmissionOption,
                FaxNumber = appeal.FaxNumber,
                FollowupDate = appeal.FollowUpDate,
                ConfirmationNumber = appeal.ConfirmationNumber
            };

            // Null entries in the loaded collection are skipped. A document with no path, or whose
            // URL lookup fails, is still listed, with an empty DocumentLink.
            foreach (var doc in appeal.RequiredDocuments)
            {
                if (doc != null)
                {
                    string actualDocument = "";

                    //Get document file URL
                    if (!string.IsNullOrEmpty(doc.UploadFilePath))
                    {
                        dynamic fileResponse = await _fileStorageService.GetFileUrlAsync(doc.UploadFilePath, 30);
                        if (fileResponse.Status == 200)
                        {
                            actualDocument = fileResponse.Location;
                        }
                    }

                    var document = new AppealDocumentResponse
                    {
                        Id = doc.Id,
                        FileName = doc.FileName,
                        DocumentName = doc.DocumentName,
                        CreatedAt = doc.CreatedAt,
                        UpdatedAt = doc.UpdatedAt,
                        DocumentLink = actualDocument
                    };
                    appealToReturn.RequiredDocuments.Add(document);
                }
            }

            //Get filled template file URL
            dynamic templateResponse = await _fileStorageService.GetFileUrlAsync(appeal.FilledTemplateUrl, 30);
            // FilledAppealTemplate stays unset when this lookup fails, while
            // FilledAppealTemplatePath carries the stored path either way.
            if (templateResponse.Status == 200)
            {
                appealToReturn.FilledAppealTemplate = templateResponse.Location;
            }

            appealToReturn.FilledAppealTemplatePath = appeal.FilledTemplateUrl;

            // The response object converts implicitly to the declared ApiResult return type.
            return appealToReturn;
        }

        // An appeal the repository does not find is reported with the server-error result, not a
        // not-found result.
        return ApiResult.ResponseServerError("An error occurred while fetching the appeal!");
    }

    /// <summary>
    /// Returns every appeal of the current tenant with no paging and no Include calls for related
    /// entities.
    /// </summary>
    public async Task<ApiResult<List<Appeal>>> GetAllAppeals()
    {
        return await _context.Appeals.FilterByTenant(_tenantProvider).ToListAsync();
    }

    /// <summary>
    /// Unlike the repository lookups, this query rejects deleted claims and claims of other
    /// tenants; both cases give the same bad-request message as an unknown id. ServiceLines is
    /// included explicitly for the projection below, and each ChargeAmount is turned into text with
    /// the default ToString format.
    /// </summary>
    public async Task<ApiResult<AppealClaimResponse>> GetClaimDetailsForAppeal(Guid claimId)
    {
        var claim = await _context.Claims
            .Where(c => c.Id == claimId && !c.IsDeleted && c.TenantId == _tenantProvider.GetCurrentTenantId())
            .Include(x => x.ServiceLines)
            .FirstOrDefaultAsync();
        if (claim == null) return ApiResult.ResponseBadRequest("Please enter a valid claim id!");

        return new AppealClaimResponse
        {
            Id = claim.Id,
            ClaimID = claim.ClaimID,
            ResponsiblePayer = claim.ResponsiblePayer,
            PatientName = claim.PatientName,
            PracticeName = claim.PracticeName,
            DateOfService = claim.DateOfService,
            RenderingProvider = claim.RenderingProvider,
            ServiceLines = claim.ServiceLines?.Select(sl => new ServiceLineResponse
            {
                Id = sl.Id,
                Units = sl.Units,
                ChargedAmount = sl.ChargeAmount.ToString(),
                CPTCode = sl.CPT
            }).ToList(),
            PatientDateOfBirth = claim.PatientDateOfBirth
        };
    }

    /// <summary>
    /// Loads the appeal, applies the request's draft flag, template and optional actionable step,
    /// rewrites the details and additional-information rows, and adds or edits documents. The
    /// context then writes these changes in one SaveChangesAsync. Nothing is removed: documents
    /// missing from the request stay attached.
    /// </summary>
    public async Task<ApiResult<bool>> UpdateAppeal(UpdateAppealRequest appeal)
    {
        // An empty id is rejected before any database read. An id with no matching appeal also
        // gets a bad-request result, not a not-found result.
        if (appeal.Id == Guid.Empty)
            return ApiResult.ResponseBadRequest("Please enter a valid appeal id!");

        var appealToUpdate = await _appealRepository.GetByIdAsync(appeal.Id);
        if (appealToUpdate == null)
            return ApiResult.ResponseBadRequest("No appeal found with the id specified!");

        // The draft flag is taken from the request as sent, so an update can move an appeal into
        // or out of draft.
        appealToUpdate.IsMarkedAsDraft = appeal.IsMarkedAsDraft;
        // The stored package is merged anew when its documents or its filled template change.
        if (appeal.RequiredDocuments.Any() || appealToUpdate.FilledTemplateUrl != appeal.FilledTemplateUrl || appealToUpdate.TemplateId != appeal.TemplateId)
            appealToUpdate.MergedDocumentsUrl = string.Empty;
        // These values are assigned after the comparison above, which must see the old values to
        // detect a change. With the order swapped, a template change would no longer clear the
        // merged package.
        appealToUpdate.FilledTemplateUrl = appeal.FilledTemplateUrl;
        appealToUpdate.TemplateId = appeal.TemplateId;

        
        // A null or empty ActionableStepId keeps the stored step, so this method cannot clear it.
        if (appeal.ActionableStepId != null && appeal.ActionableStepId != Guid.Empty)
        {
            appealToUpdate.ActionableStepId = appeal.ActionableStepId;
        }

        // The appeal is marked through the repository, while the details, information and document
        // changes below go through the context.
        _appealRepository.Update(appealToUpdate);

        // A new AppealDetails is created when none is loaded; EF Core's Update marks an entity
        // whose generated key is unset as added. appeal.AppealDetails must be non-null, and
        // AttorneyInformation is not taken from the request here.
        var appealDetails = appealToUpdate.AppealDetails ?? new AppealDetails();
        appealDetails.MVANumber = appeal.AppealDetails.MVANumber ?? string.Empty;
        appealDetails.PolicyNumber = appeal.AppealDetails.PolicyNumber ?? string.Empty;
        appealDetails.DateOfAccident = appeal.AppealDetails.DateOfAccident;
        // An empty AppealScriptId clears the script link by storing null.
        appealDetails.AppealScriptId = appeal.AppealDetails.AppealScriptId == Guid.Empty ? null : appeal.AppealDetails.AppealScriptId;
        _context.AppealDetails.Update(appealDetails);

        // The additional-information row follows the same pattern as the details: the existing row
        // is reused or a new one is created. All four contact fields are overwritten, so sending
        // null clears them.
        var additionalInformation = appealToUpdate.AdditionalInformation ?? new AdditionalAppealInformation();
        additionalInformation.ContactEmail = appeal.AdditionalInformation.ContactEmail;
        additionalInformation.ContactName = appeal.AdditionalInformation.ContactName;
        additionalInformation.ContactPhoneNo = appeal.AdditionalInformation.ContactPhoneNo;
        additionalInformation.AdditionalNotes = appeal.AdditionalInformation.AdditionalNotes;
        _context.AdditionalAppealInformation.Update(additionalInformation);


        // Items with an empty Id are new documents, linked by AppealId. Items with a known Id
        // update the matching loaded document, and ids that match no loaded document are ignored.
        foreach (var item in appeal.RequiredDocuments)
        {
            if (item.Id == Guid.Empty)
            {
                var document1 = new AppealDocument()
                {
                    DocumentName = item.DocumentName,
                    FileName = item.FileName,
                    UploadFilePath = item.UploadedFilePath,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = null,
                    AppealId = appealToUpdate.Id,
                };
                _context.AppealDocuments.Add(document1);
                continue;
            }

            // The match is searched in the appeal's loaded RequiredDocuments, so only documents
            // that already belong to this appeal can be edited here.
            var document = appealToUpdate.RequiredDocuments.Where(x => x.Id == item.Id).FirstOrDefault();
            if(document != null)
            {
                document.DocumentName = item.DocumentName;
                document.FileName = item.FileName;
                document.UploadFilePath = item.UploadedFilePath;
                document.UpdatedAt = DateTime.Now;

                _context.AppealDocuments.Update(document);
            }
        }

        // One save writes the changes staged on the context above.
        await _context.SaveChangesAsync();

        return ApiResult.ResponseSuccess("Appeal updated successfully!");
    }

    /// <summary>
    /// Runs a tenant-scoped, paged search over appeals, with their claims and claim reasons,
    /// narrowed by one chosen field. Each row of the page is mapped to a slim AppealResponse
    /// carrying claim summary and balance fields. An empty page is reported as not-found, and any
    /// exception becomes a server error.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<AppealSearchOptions>>> GetAppealsByFilter(SearchPageRequest<AppealSearchOptions> request)
    {
        try
        {
            var searchPage = request.MapToSearchPage<Appeal, AppealSearchOptions>();
            var currentUserId = _currentUserProvider.GetCurrentUser().Id;

            // A date is parsed only for the two date filters. The time part is dropped, so a term
            // with a time matches the whole day. An unparseable term leaves the default DateTime,
            // whose day matches only rows stored on that minimum date.
            DateTime dateSearchTerm = request.FilterBy is AppealSearchOptions.DateCreated or AppealSearchOptions.DateOfService ?
                        DateTime.TryParse(request.SearchTerm, out var date) ? date.Date : new DateTime() : new DateTime();
            // Text filters use Contains on the claim field, which EF Core turns into a substring
            // match in the database. Any FilterBy value not listed applies no filter.
            Func<IQueryable<Appeal>, IQueryable<Appeal>> funcQuery = request.FilterBy switch
            {
                AppealSearchOptions.PatientNameKeyWord => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.PatientName.Contains(request.SearchTerm)),
                AppealSearchOptions.PracticeNameKeyWord => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.PracticeName.Contains(request.SearchTerm)),
                AppealSearchOptions.RenderingProviderKeyWord => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.RenderingProvider.Contains(request.SearchTerm)),
                AppealSearchOptions.PayerNameKeyWord => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.PrimaryPayerName.Contains(request.SearchTerm)),
                AppealSearchOptions.DateCreated => (IQueryable<Appeal> q) => q.Where(r => r.CreatedAt.Date == dateSearchTerm.Date),
                AppealSearchOptions.DateOfService => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.DateOfService.Value.Date == dateSearchTerm.Date),
                _ => (IQueryable<Appeal> q) => q,
            };

            // ClaimConfigurationReason is included here so that ReasonInAR below can read the
            // reason name.
            var appealQuery = _context.Appeals.FilterByTenant(_tenantProvider).Include(x => x.ClaimForAppeal)
                .ThenInclude(cm => cm.ClaimConfigurationReason)
                .AsQueryable();

            var result = await appealQuery.ToSearchPageAsync(searchPage, funcQuery);

            // A null result or an empty page ends the search with not-found rather than an empty
            // success.
            if (result == null || !result.Data.Any())
                return ApiResult.ResponseNotFound("No Appeals Found!");

            var appeals = result.Data.ToList();
            if (!appeals.Any())
                return ApiResult.ResponseNotFound("No Appeals Found!");

            var count = appeals.Count();

            var appealReponse = new List<AppealResponse>();

            foreach (var appeal in appeals)
            {
                appealReponse.Add(new AppealResponse
                {
                    Id = appeal.Id,
                    ClaimForAppeal = new AppealClaimResponse
                    {
                        Id = appeal.ClaimForAppeal.Id,
                        PracticeName = appeal.ClaimForAppeal.PracticeName,
                        ClaimID = appeal.ClaimForAppeal.ClaimID,
                        PatientName = appeal.ClaimForAppeal.PatientName,
                        DateOfService = appeal.ClaimForAppeal.DateOfService,
                        CreatedDate = appeal.ClaimForAppeal.CreatedDate,
                        AgingBucket = appeal.ClaimForAppeal.AgingBucket,
                        ChargeAmount = appeal.ClaimForAppeal.ChargeAmount,
                        MER = appeal.ClaimForAppeal.MER,
                        TotalPayment = appeal.ClaimForAppeal.TotalPayment,
                        InsuranceBalance = appeal.ClaimForAppeal.InsuranceBalance,
                        PayerType = appeal.ClaimForAppeal.PayerType,
                        ResponsiblePayer = appeal.ClaimForAppeal.ResponsiblePayer,
                        ServiceType = appeal.ClaimForAppeal.ServiceType,
                        AssignedMember = appeal.ClaimForAppeal.AssignedMember,
                        Status = appeal.ClaimForAppeal.Status,
                        ReasonInAR = appeal.ClaimForAppeal.ClaimConfigurationReason?.Name ?? string.Empty,
                        StatusCode = appeal.ClaimForAppeal.StatusCode
                    },
                    IsMarkedAsDraft = appeal.IsMarkedAsDraft,
                    CreatedAt = appeal.CreatedAt,
                    CreatedById = appeal.CreatedById,
                });
            }

            // Paging metadata comes from the search result, while Data is replaced with the
            // projected responses.
            SearchPageResponse<AppealSearchOptions> searchPageResponse = result.MapToSearchPageResponse();

            searchPageResponse.Data = appealReponse;

            return ApiResult.ResponseSuccess(searchPageResponse);
        }
        catch (Exception ex)
        {
            // The inner exception's message is used when one is present, otherwise the exception's
            // own message.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// Fills an active, non-deleted tenant template with claim values through the storage service
    /// and returns the resulting file name and signed URL; nothing is saved. The claim is the
    /// stored one for claimId when the tenant has it, otherwise an in-memory claim built from the
    /// request's fields.
    /// </summary>
    public async Task<ApiResult<FilledTemplateResponse>> FetchPreFilledTemplate(Guid templateId, Guid claimId, CreateClaimForAppealRequest claim)
    {
        if (claimId == Guid.Empty && claim == null) return ApiResult.ResponseBadRequest("Either provide a valid claim id or claim information");
        if (templateId == Guid.Empty) return ApiResult.ResponseBadRequest("Please provide a valid template id");

        var result = new FilledTemplateResponse();

        // Template placeholders and their definitions are included, and the whole template is
        // passed to the storage call below.
        var template = _context.AppealTemplates
                .Where(x => x.Id == templateId && x.IsActive && !x.IsDeleted).FilterByTenant(_tenantProvider)
                .Include(x => x.TemplatePlaceholders).ThenInclude(x => x.Placeholder)
                .FirstOrDefault();

        var getClaim = _context.Claims.Where(x => x.Id == claimId && !x.IsDeleted).FilterByTenant(_tenantProvider)
                    .FirstOrDefault();

        // The fallback runs whenever no stored claim matches, including a non-empty id that is
        // missing, deleted or in another tenant, so claim must be non-null in that case. This
        // claim is never added to the context.
        if (getClaim == null)
            getClaim = new Claim
            {
                PatientName = claim.PatientName,
                PracticeName = claim.PracticeName,
                DateOfService = claim.DateOfService,
                RenderingProvider = claim.ProviderName,
                PrimaryPayerName = claim.PayerName,
                AppModuleId = _context.AppModules.Where(x => x.Title == "Appeals Processing" && x.TenantId == _tenantProvider.GetCurrentTenantId())?.FirstOrDefault()?.Id ?? Guid.Empty
            };

        // The template must have been found, since its FilePath is read directly.
        dynamic response = await _fileStorageService.ModifyPdfAndReturnAsync(template.FilePath, template, getClaim);

        // On a non-200 status the empty response object is still returned as a success, with
        // TemplateName and CompleteURL unset.
        if (response.Status == 200)
        {
            result.TemplateName = response.FileName;
            result.CompleteURL = response.SignedUrl;
        }

        return result;
    }

    /// <summary>
    /// Lists, as id/value pairs for a drop-down, the tenant's values of the rule field whose
    /// trimmed, lower-cased name is "payer type" for the given module. For example, "Payer Type "
    /// and "PAYER TYPE" both match. A null value becomes an empty string.
    /// </summary>
    public async Task<ApiResult<List<EmbeddedValueDto>>> GetPayerTypesForDDL(Guid moduleId)
    {
        return await _context.ClaimConfigurationRuleFieldValues.Include(r => r.ClaimConfigurationRuleField)
            .Include(r => r.CreatedBy)
                            .Where(clm => clm.ClaimConfigurationRuleField.FieldName.Trim().ToLower() == "payer type"
                                        && clm.ClaimConfigurationRuleField.ModuleId == moduleId).FilterByTenant(_tenantProvider)
                            .Select(g => new EmbeddedValueDto { Id = g.Id, Value = g.FieldValue ?? string.Empty }).ToListAsync();
    }

    /// <summary>
    /// Returns a URL for the appeal's merged PDF package and builds the package on first use. With
    /// no stored MergedDocumentsUrl, the filled template and each required document are merged,
    /// template first and then documents in collection order, and the new file name is recorded on
    /// the appeal. Later calls, until UpdateAppeal clears the field, only ask for a URL to the
    /// stored file.
    /// </summary>
    public async Task<ApiResult<string>> DownloadAppealPackage(Guid id)
    {
        if (id == Guid.Empty) return ApiResult.ResponseBadRequest("Please enter a valid appeal id!");

        var appeal = await _appealRepository.GetByIdAsync(id);
        if (appeal == null) return ApiResult.ResponseNotFound("No appeal found with the provided id!");

        if (string.IsNullOrEmpty(appeal.MergedDocumentsUrl))
        {
            List<string> paths = new List<string>
            {
                appeal.FilledTemplateUrl
            };

            foreach (var doc in appeal.RequiredDocuments)
            {
                paths.Add(doc.UploadFilePath);
            }

            // Paths are passed as stored, so a document with a null path still appears in the list
            // given to the merge call.
            dynamic response = await _fileStorageService.MergeAndUploadPdfsAsync(paths);

            if (response.Status == 200)
            {
                // The merged file's name, not its signed URL, is kept, so the else branch can ask
                // storage for a fresh URL on later calls.
                appeal.MergedDocumentsUrl = response.FileName;
                _appealRepository.Update(appeal);

                // The string is returned through the implicit conversion to ApiResult<string>.
                return response.SignedUrl;
            }
        }
        else
        {
            dynamic response = await _fileStorageService.GetFileUrlAsync(appeal.MergedDocumentsUrl, 30);

            if (response.Status == 200)
            {
                return response.Location;
            }

            return ApiResult.ResponseServerError("An error occurred while fetching the file URL!");
        }

        // Reached only when the merge call does not return status 200.
        return ApiResult.ResponseServerError("An error occurred while downloading the appeal package!");
    }

    /// <summary>
    /// Paged search for one app module, optionally one payer type, and one tab. It returns appeal
    /// rows with details and contact data, plus tab counts from GetTabbedAppealsCounts. The current
    /// user must exist in the tenant's Users table, otherwise an unauthorized result is returned.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<AppealSearchOptions>>> GetFilteredDynamicAppeals(Guid appModuleId, Guid payerTypeId, TabbedAppealSearchOptions tabbedAppealSearchOption, SearchPageRequest<AppealSearchOptions> request)
    {
        try
        {
            var searchPage = request.MapToSearchPage<Appeal, AppealSearchOptions>();
            var userInfo = _currentUserProvider.GetCurrentUser();
            var userData = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();

            if (userData == null)
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

            // Both dates are parsed from the same search term and hold the same day, so the
            // DateCreated and DateOfService filters compare against one value. Unlike
            // GetAppealsByFilter, the term is parsed whatever FilterBy is, which has no effect on
            // the text filters.
            DateTime createdAt = DateTime.TryParse(request.SearchTerm, out var createDate) ? createDate.Date : new DateTime();
            DateTime updatedAt = DateTime.TryParse(request.SearchTerm, out var editDate) ? editDate.Date : new DateTime(); ;

            Func<IQueryable<Appeal>, IQueryable<Appeal>> funcQuery = request.FilterBy switch
            {
                AppealSearchOptions.PatientNameKeyWord => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.PatientName.Contains(request.SearchTerm)),
                AppealSearchOptions.PracticeNameKeyWord => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.PracticeName.Contains(request.SearchTerm)),
                AppealSearchOptions.RenderingProviderKeyWord => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.RenderingProvider.Contains(request.SearchTerm)),
                AppealSearchOptions.PayerNameKeyWord => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.PrimaryPayerName.Contains(request.SearchTerm)),
                AppealSearchOptions.DateCreated => (IQueryable<Appeal> q) => q.Where(r => r.CreatedAt.Date == createdAt.Date),
                AppealSearchOptions.DateOfService => (IQueryable<Appeal> q) => q.Where(r => r.ClaimForAppeal.DateOfService.Value.Date == updatedAt.Date),
                _ => (IQueryable<Appeal> q) => q,
            };

            // An empty payerTypeId matches every template; otherwise the template's payer type
            // must equal it. In both cases the claim must belong to appModuleId.
            var appealQuery = _context.Appeals.FilterByTenant(_tenantProvider).Include(x => x.ClaimForAppeal)
                .Include(ap => ap.AppealDetails)
                .Include(ap => ap.AdditionalInformation)
                .Include(ap => ap.Template)
                .Where(x => (payerTypeId == Guid.Empty || x.Template.PayerTypeId == payerTypeId)
                && x.ClaimForAppeal.AppModuleId == appModuleId)
                .AsQueryable();

            // Tabs narrow the base query before paging. PendingSubmission keeps drafts, and
            // AssignedAppeals keeps claims with at least one assignment that is not deleted. Any
            // other tab value adds no filter.
            switch (tabbedAppealSearchOption)
            {
                case TabbedAppealSearchOptions.PendingSubmission:
                    appealQuery = appealQuery.Where(x => x.IsMarkedAsDraft);
                    break;
                case TabbedAppealSearchOptions.AssignedAppeals:
                    appealQuery = appealQuery.Where(x => x.ClaimForAppeal.ClaimAssignments != null && !x.ClaimForAppeal.ClaimAssignments.All(ca => ca.IsDeleted));
                    break;
                case TabbedAppealSearchOptions.CompletedAppeals:
                    // Its count is 0: no appeal is completed.
                    appealQuery = appealQuery.Where(x => false);
                    break;
            }

            var result = await appealQuery.ToSearchPageAsync(searchPage, funcQuery);

            var appealReponse = new List<DynamicAppeals>();

            // Sorting by ChargeAmount happens after paging, so it orders only the rows of this
            // page, highest charge first; it does not change which rows were picked for the page.
            foreach (var appeal in result.Data.Count() > 1 ? result.Data.OrderByDescending(Appeal => Appeal.ClaimForAppeal.ChargeAmount).ToList() : result.Data.ToList())
            {
                appealReponse.Add(new DynamicAppeals
                {
                    Id = appeal.Id,
                    FollowupDate = appeal.FollowUpDate,
                    IsMarkedAsDraft = appeal.IsMarkedAsDraft,
                    FilledAppealTemplate = appeal.FilledTemplateUrl,
                    CreatedAt = appeal.CreatedAt,

                    AppealDetails = new AppealDetailsResponse
                    {
                        DateOfAccident = appeal.AppealDetails.DateOfAccident,
                        MVANumber = appeal.AppealDetails.MVANumber,
                        PolicyNumber = appeal.AppealDetails.PolicyNumber,
                        AttorneyInformation = appeal.AppealDetails.AttorneyInformation
                    },
                    AdditionalInformation = new AdditionalAppealInfoResponse
                    {
                        ContactEmail = appeal.AdditionalInformation.ContactEmail,
                        ContactName = appeal.AdditionalInformation.ContactName,
                        ContactPhoneNo = appeal.AdditionalInformation.ContactPhoneNo,
                        AdditionalNotes = appeal.AdditionalInformation.AdditionalNotes
                    }
                });
            }

            // TotalAppeals and AssignedAppeals both receive the number of rows on this page, not a
            // tenant total, while PendingAppeals and ResolvedAppeals are set to 0. The tenant-wide
            // numbers are in TabbedAppealCount.
            var appealCount = new DynamicAppealsResponse();

            appealCount.Appeals = appealReponse.ToList();
            appealCount.TotalAppeals = appealReponse.ToList().Count();
            appealCount.AssignedAppeals = appealReponse.ToList().Count();

            appealCount.TabbedAppealCount = await GetTabbedAppealsCounts(userInfo, payerTypeId);
            appealCount.PendingAppeals = 0;
            appealCount.ResolvedAppeals = 0;


            SearchPageResponse<AppealSearchOptions> searchPageResponse = result.MapToSearchPageResponse();

            searchPageResponse.Data = appealCount;

            return ApiResult.ResponseSuccess(searchPageResponse);
        }
        catch (Exception ex)
        {
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// Runs five separate count queries for the tenant under the same payer-type filter and packs
    /// them into seven entries: three marked as tab headers and four as summary counts. The all,
    /// pending-submission and submitted counts span every module. The assigned and pending counts
    /// are limited to the tenant's main "Appeals Processing" module, so that module must exist.
    /// </summary>
    private async Task<List<TabbedAppealCount>> GetTabbedAppealsCounts(CurrentUser userInfo, Guid payerTypeId)
    {
        var appModule = await _context.AppModules.FilterByTenant(_tenantProvider).Where(x => x.IsMainModule && x.Title == "Appeals Processing").FirstOrDefaultAsync();

        int allAppealsCount = await _context.Appeals.FilterByTenant(_tenantProvider)
            .Where(x => payerTypeId == Guid.Empty || x.Template.PayerTypeId == payerTypeId)
            .CountAsync();

        int pendingSubmissionCount = await _context.Appeals.FilterByTenant(_tenantProvider)
            .Where(x => (payerTypeId == Guid.Empty || x.Template.PayerTypeId == payerTypeId) && x.IsMarkedAsDraft)
            .CountAsync();

        int assignedAppealsCount = await _context.Appeals.FilterByTenant(_tenantProvider)
            .Where(x => (payerTypeId == Guid.Empty || x.Template.PayerTypeId == payerTypeId) && x.ClaimForAppeal.AppModuleId == appModule.Id
                && x.ClaimForAppeal.ClaimAssignments != null && !x.ClaimForAppeal.ClaimAssignments.All(ca => ca.IsDeleted))
            .CountAsync();

        // Drafts and non-drafts split the same filtered set. For example, 12 appeals of which 5
        // are drafts give a pending-submission count of 5 and a submitted count of 7.
        int submittedAppealsCount = await _context.Appeals.FilterByTenant(_tenantProvider)
            .Where(x => (payerTypeId == Guid.Empty || x.Template.PayerTypeId == payerTypeId) && x.IsMarkedAsDraft == false)
            .CountAsync();

        // All over an empty collection is true, so a claim with no assignments counts as pending,
        // as does a claim whose assignments are all deleted. The assigned count uses the opposite
        // condition.
        int pendingAppealsCount = await _context.Appeals.FilterByTenant(_tenantProvider)
            .Where(c => (payerTypeId == Guid.Empty || c.Template.PayerTypeId == payerTypeId)
             && c.ClaimForAppeal.AppModuleId == appModule.Id && c.ClaimForAppeal.ClaimAssignments.All(ca => ca.IsDeleted))
            .CountAsync();

        // All Appeals and Total Appeals carry the same count, and Completed Appeals is fixed at 0,
        // in line with the CompletedAppeals tab query that returns no rows.
        var responseList = new List<TabbedAppealCount>()
        {
            new ()
            {
                Count = allAppealsCount,
                Name = "All Appeals",
                Status = "AllAppeals",
                IsTabHeader = true
            },
            new ()
            {
                Count = pendingSubmissionCount,
                Name = "Pending Submission",
                Status = "PendingSubmission",
                IsTabHeader = true
            },
            new ()
            {
                Count = 0,
                Name = "Completed Appeals",
                Status = "CompletedAppeals",
                IsTabHeader = true
            },
            new ()
            {
                Count = allAppealsCount,
                Name = "Total Appeals",
                Status = "TotalAppeals",
                IsTabHeader = false
            },
            new ()
            {
                Count = assignedAppealsCount,
                Name = "Assigned Appeals",
                Status = "AssignedAppeals",
                IsTabHeader = false
            },
            new ()
            {
                Count = pendingAppealsCount,
                Name = "Pending Appeals",
                Status = "PendingAppeals",
                IsTabHeader = false
            },
            new ()
            {
                Count = submittedAppealsCount,
                Name = "Submitted Appeals",
                Status = "SubmittedAppeals",
                IsTabHeader = false
            },
        };

        return responseList;
    }
}
