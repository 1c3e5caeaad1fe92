/*
 * Builds, reads, updates, deletes and searches claim follow-ups, each tied to one claim and one
 * arbitration/litigation template and carrying uploaded documents. Writes go partly through the
 * follow-up repository and partly straight through the database context. On each read, stored
 * document paths are turned into links by the file storage service. Creation can first build and
 * save a bare claim when the request gives no claim id. The package download merges every document
 * file into one PDF and caches the stored file name on the follow-up until an update clears it,
 * which forces a new merge on the next download.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using cyrelor.Application.Interfaces.Arbitration;
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Application.Responses.Arbitration;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Arbitration;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.ClaimAggregate.Events;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories.Arbitration;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace cyrelor.Application.Services.Arbitration
{
    /// <summary>
    /// Dependencies arrive through the primary constructor and are copied into fields. Several
    /// methods return a plain value, such as a response object or a string, where an ApiResult is
    /// declared, so they depend on implicit conversion into the result type.
    /// </summary>
    public class ClaimFollowUpService(ITenantProvider tenantProvider, ICurrentUserProvider currentUserProvider,
        IClaimFollowupRepository ClaimFollowUpRepository, IFileStorageService fileStorageService, IConfiguration configuration, IMapper mapper,DatabaseContext context) : IClaimFollowUpService
    {
        private readonly ITenantProvider _tenantProvider = tenantProvider;
        private readonly ICurrentUserProvider _currentUserProvider = currentUserProvider;
        private readonly IClaimFollowupRepository _ClaimFollowUpRepository = ClaimFollowUpRepository;
        private readonly IFileStorageService _fileStorageService = fileStorageService;
        private readonly IConfiguration _configuration = configuration;
        private readonly IMapper _mapper = mapper;
        /// <summary>
        /// The context is used next to the repository for direct queries and writes: the new claim
        /// in CreateNewClaimFollowUp and the document changes in UpdateClaimFollowUp are saved
        /// through it, not through the repository.
        /// </summary>
        private DatabaseContext _context=context;
        /// <summary>
        /// Checks the ids, builds a new claim when needed, and builds the follow-up as a draft or
        /// after validation. It then saves any new claim, attaches documents that have a path,
        /// persists the follow-up through the repository, loads its claim and fills in document
        /// links before returning the entity itself.
        /// </summary>
        public async Task<ApiResult<ClaimFollowUp>> CreateNewClaimFollowUp(Requests.Arbitration.CreateClaimFollowUpRequest ClaimFollowUp)
        {
            // A null request fails here through the null-conditional. Because && binds tighter
            // than ||, an empty claim id is rejected only when ClaimToCreate is also null. For
            // example, an empty id with ClaimToCreate set continues, and a claim is built from it
            // below.
            if (ClaimFollowUp?.ClaimId == null || ClaimFollowUp.ClaimId == Guid.Empty && ClaimFollowUp.ClaimToCreate==null)
                return ApiResult.ResponseBadRequest("Please enter a valid claim id!");
            // The template id is required for drafts and non-drafts alike, before any claim is
            // built or saved.
            if (ClaimFollowUp?.ALTemplateId == null || ClaimFollowUp.ALTemplateId == Guid.Empty)
                return ApiResult.ResponseBadRequest("Please enter a valid template id!");

            // This placeholder is replaced in both the draft and non-draft branches below.
            var entityToAdd = new ClaimFollowUp();
            Domain.Entities.ClaimAggregate.Claim? claimToCreate = null;

            // An empty claim id at this point means ClaimToCreate was supplied, so a new claim
            // stands in for an existing one.
            if (ClaimFollowUp.ClaimId == Guid.Empty)
            {
                // Only patient, practice, date of service, provider, payer name and payer type
                // come from the request. Every other column is filled with an empty string, zero,
                // DateTime.MinValue or null, and missing provider, payer name or payer type become
                // empty strings.
                claimToCreate = new Domain.Entities.ClaimAggregate.Claim()
                {
                    ClaimID = 0,
                    PatientName = ClaimFollowUp.ClaimToCreate.PatientName,
                    PracticeName = ClaimFollowUp.ClaimToCreate.PracticeName,
                    DateOfService = ClaimFollowUp.ClaimToCreate.DateOfService,
                    RenderingProvider = ClaimFollowUp.ClaimToCreate.ProviderName ?? string.Empty,
                    PrimaryPayerName = ClaimFollowUp.ClaimToCreate.PayerName ?? string.Empty,
                    AppModuleId = _context.AppModules.Where(x => x.Title == "ClaimFollowUps Processing" && x.TenantId == _tenantProvider.GetCurrentTenantId()).FirstOrDefault()?.Id ?? Guid.Empty,
                    PracticeDivision = string.Empty,
                    ZipCode = string.Empty,
                    State = string.Empty,
                    PayerType = ClaimFollowUp.ClaimToCreate.PayerType??string.Empty,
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
                    DiagnosisCode1 = string.Empty,
                    DiagnosisCode2 = string.Empty,
                    DiagnosisCode3 = string.Empty,
                    DiagnosisCode4 = string.Empty,
                    ProcedureCode = string.Empty,
                    Modifier1 = string.Empty,
                    Modifier2 = string.Empty,
                    Modifier3 = string.Empty,
                    Modifier4 = string.Empty,
                    WriteOff = string.Empty,
                    ARAgeByCreatedDate = string.Empty,
                    ARAgeByServiceDate = string.Empty,
                    ARType = string.Empty,
                    SalesRep = string.Empty,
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
                    ChargeAmount = 0,
                    TotalPayment = 0,
                    InsuranceBalance = 0,
                    PatientBalance = 0,
                    TotalBalance = 0,
                    Units = 0,
                    Adjustment = 0,
                    PatientResponsibility = 0,
                    InsurancePayment = 0,
                    PatientPayment = 0,
                    OverPayment = 0,
                    PrimaryClaimID = 0,
                    SecondaryClaimID = 0,
                    FollowUPAlertDays = 0,
                    RiskFactor = 0,
                    PatientDateOfBirth = DateTime.MinValue,
                    CreatedDate = DateTime.MinValue,
                    PrimaryLatestClaimNoteDate = DateTime.MinValue,
                    SecondaryLatestClaimNoteDate = DateTime.MinValue,
                    AgingBucket=0,
                    MER=0,
                    CreatedBy = Guid.Empty,
                    UpdatedBy = Guid.Empty,
                    RuleID = null,
                    NetworkId = null,
                    PayerTypeId = null,
                    ClaimConfigurationReasonId = null,
                    ClaimConfigurationStatusId = null,
                    TransferredDepartmentId = null,
                    ResolutiveStepId = null,
                    ClaimFollowUpAssignmentId = null
                };

                // The request's claim id is replaced with the Id held by the new claim object, and
                // that value is copied into the follow-up built below.
                ClaimFollowUp.ClaimId = claimToCreate.Id;
            }
            

            // Drafts skip validation entirely. Only non-draft requests run the request's own
            // validator.
            if (!ClaimFollowUp.IsMarkedAsDraft)
            {
                // ValidateAsync fills IsValid and ValidationResult on the request. When it fails,
                // its errors are returned as an ErrorList and nothing is saved, not even a claim
                // built above.
                await ClaimFollowUp.ValidateAsync();
                if (!ClaimFollowUp.IsValid)
                    return ApiResult.ResponseBadRequest(new ErrorList(ClaimFollowUp.ValidationResult.Errors));
                // The creator falls back to Guid.Empty when there is no current user. UpdatedById
                // starts as Guid.Empty and UpdatedAt as null.
                entityToAdd = new ClaimFollowUp()
                {                    
                    ClaimId = ClaimFollowUp.ClaimId,
                    IsMarkedAsDraft = ClaimFollowUp.IsMarkedAsDraft,
                    CreatedAt = DateTime.Now,
                    CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                    UpdatedAt = null,
                    UpdatedById = Guid.Empty,
                    ArbitrationLitigationTemplateId = ClaimFollowUp.ALTemplateId
                };
            }
            else
            {
                // Same as the non-draft entity except that the draft flag is forced to true.
                entityToAdd = new ClaimFollowUp()
                {
                    ClaimId = ClaimFollowUp.ClaimId,
                    IsMarkedAsDraft = true,
                    CreatedAt = DateTime.Now,
                    CreatedById =  _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                    UpdatedAt = null,
                    UpdatedById  = Guid.Empty,
                    ArbitrationLitigationTemplateId = ClaimFollowUp.ALTemplateId
                };
            }
            // The new claim is saved before the follow-up, so the claim row exists by the time the
            // follow-up that refers to it is written. A failure in the repository call below
            // leaves this claim saved.
            if (claimToCreate != null)
            {
                // The creation event is attached to the claim before it is added and saved in the
                // same call.
                claimToCreate.AddDomainEvent(new CreateClaimDomainEvent(claimToCreate));
                _context.Claims.Add(claimToCreate);
                await _context.SaveChangesAsync();
            }
            // Documents without an UploadFilePath are dropped without error. The rest are added to
            // the follow-up's own collection and go to the repository together with it.
            if (ClaimFollowUp.ClaimFollowUpDocuments != null && ClaimFollowUp.ClaimFollowUpDocuments.Any())
            {
                foreach (var document in ClaimFollowUp.ClaimFollowUpDocuments)
                {
                    if (document.UploadFilePath != null)
                    {
                        var saveDocument = new ClaimFollowUpDocument()
                        {
                            DocumentName = document.DocumentName,
                            FileName = document.FileName,
                            UploadFilePath = document.UploadFilePath,
                            CreatedAt = DateTime.Now,
                            UpdatedAt = null,
                        };
                        entityToAdd.ClaimFollowUpDocuments.Add(saveDocument);
                    }                    
                }
            }
            // The entity returned by the repository replaces the local one, and it is the one
            // whose claim and document links are filled next.
            entityToAdd = await _ClaimFollowUpRepository.CreateClaimFollowUp(entityToAdd);
            // The claim navigation is loaded by a separate synchronous query and stays null if no
            // claim has that id.
            entityToAdd.Claim = _context.Claims.Where(x=>x.Id==entityToAdd.ClaimId).FirstOrDefault();
            // Each document gets CompleteFileUrl from the storage response's Location only when
            // its Status is 200, and is otherwise left without a link. Because the response is
            // dynamic, Status and Location are resolved at runtime, and a response lacking them
            // throws.
            if (entityToAdd.ClaimFollowUpDocuments != null && entityToAdd.ClaimFollowUpDocuments.Any())
            {
                foreach (var document in entityToAdd.ClaimFollowUpDocuments)
                {
                    dynamic fileURL = await _fileStorageService.GetFileUrlAsync(document.UploadFilePath, 30);
                    if (fileURL.Status == 200)
                    {
                        document.CompleteFileUrl = fileURL.Location;
                    }

                }
            }
            return ApiResult.ResponseSuccess(entityToAdd);
        }

        /// <summary>
        /// An empty id is a bad request. When the repository reports false, the result is a server
        /// error, so a missing follow-up and a failed delete look the same to the caller.
        /// </summary>
        public async Task<ApiResult<bool>> DeleteClaimFollowUp(Guid id)
        {
            if (id == Guid.Empty)
                return ApiResult.ResponseBadRequest("Please enter a valid ClaimFollowUp id!");
            if (await _ClaimFollowUpRepository.DeleteClaimFollowUp(id))
                return ApiResult.ResponseSuccess("ClaimFollowUp deleted successfully.");

            return ApiResult.ResponseServerError("An error occurred while deleting the ClaimFollowUp!");
        }

        /// <summary>
        /// Maps the follow-up and its claim into response objects and asks storage for a link to
        /// each document. Claim and Claim.Notes are read without null checks, while ServiceLines is
        /// null-conditional and becomes null when absent.
        /// </summary>
        public async Task<ApiResult<ClaimFollowUpResponse>> GetClaimFollowUpById(Guid id)
        {
            if (id == Guid.Empty)
                return ApiResult.ResponseBadRequest("Please enter a valid ClaimFollowUp id!");
            var entityToFetch = await _ClaimFollowUpRepository.GetByIdAsync(id);
            if (entityToFetch != null)
            {
                var claimToReturn = new AppealClaimResponse()
                {
                    Id = entityToFetch.Claim.Id,
                    PracticeName = entityToFetch.Claim.PracticeName,
                    RenderingProvider = entityToFetch.Claim.RenderingProvider,
                    ClaimID = entityToFetch.Claim.ClaimID,
                    PatientName = entityToFetch.Claim.PatientName,
                    ResponsiblePayer = entityToFetch.Claim.ResponsiblePayer,
                    DateOfService = entityToFetch.Claim.DateOfService,
                    ServiceLines = entityToFetch.Claim.ServiceLines?.Select(sl => new ServiceLineResponse
                    {
                        Id = sl.Id,
                        Units = sl.Units,
                        ChargedAmount = sl.ChargeAmount.ToString(),
                        CPTCode = sl.CPT,
                    }).ToList(),
                    Notes = entityToFetch.Claim.Notes.Select((nt)=> new EmbeddedValueWithCreationInfo
                    {
                        Id = nt.Id,
                        Value = nt.NoteDetail,
                        Created = nt.CreatedAt
                    }).ToList()
                    
                };
                var ClaimFollowUpToReturn = new ClaimFollowUpResponse()
                {
                    Id = entityToFetch.Id,
                    ClaimId = entityToFetch.ClaimId,
                    ALTemplateId = entityToFetch.ArbitrationLitigationTemplateId,
                    Claim = claimToReturn,
                    IsMarkedAsDraft = entityToFetch.IsMarkedAsDraft,
                    CreatedAt = entityToFetch.CreatedAt,
                    CreatedById = entityToFetch.CreatedById,
                    UpdatedAt = entityToFetch.UpdatedAt,
                    UpdatedById = Guid.Empty,
                    ConfirmationNumber = entityToFetch.ConfirmationNumber
                };
                // Each non-null document becomes a response entry. DocumentLink stays an empty
                // string when the path is empty or storage does not answer with status 200.
                foreach (var doc in entityToFetch.ClaimFollowUpDocuments)
                {
                    if (doc != null)
                    {
                        var actualDocument = "";
                        if (!string.IsNullOrEmpty(doc.UploadFilePath))
                        {
                            dynamic responseDocumentLink = await _fileStorageService.GetFileUrlAsync(doc.UploadFilePath, 30);
                            if ((responseDocumentLink).Status == 200)
                            {
                                actualDocument = (responseDocumentLink).Location;
                            }
                        }
                        var documentToReturn = new ClaimFollowUpDocumentResponse()
                        {
                            Id = doc.Id,
                            FileName = doc.FileName,
                            DocumentName = doc.DocumentName,
                            CreatedAt = doc.CreatedAt,
                            UpdatedAt = doc.UpdatedAt,
                            DocumentLink = actualDocument
                        };
                        ClaimFollowUpToReturn.ClaimFollowUpDocuments.Add(documentToReturn);
                    }
                }
                // The response object is returned directly and converted into a successful
                // ApiResult.
                return ClaimFollowUpToReturn;
            }
                
            
            // A follow-up that is not found is reported as a server error, not as not-found.
            return ApiResult.ResponseServerError("An error occurred while fetching the ClaimFollowUp!");
        }

        /// <summary>
        /// Returns every follow-up of the current tenant as raw entities, without paging, filtering
        /// or included navigations.
        /// </summary>
        public async Task<ApiResult<List<ClaimFollowUp>>> GetAllClaimFollowUps()
        {
            return await _context.ClaimFollowUps.FilterByTenant(_tenantProvider).ToListAsync();
        }

        /// <summary>
        /// Loads the follow-up, sets the draft flag and the template, and clears the cached merged
        /// package when needed. It then adds or edits documents from the request and saves them all
        /// in one call at the end. Documents missing from the request are left untouched, so
        /// nothing is deleted here.
        /// </summary>
        public async Task<ApiResult<bool>> UpdateClaimFollowUp(Requests.Arbitration.UpdateClaimFollowUpRequest ClaimFollowUp)
        {
            if (ClaimFollowUp.Id == Guid.Empty)
                return ApiResult.ResponseBadRequest("Please enter a valid ClaimFollowUp id!");
            var entityToUpdate = await _ClaimFollowUpRepository.GetByIdAsync(ClaimFollowUp.Id);
            if(entityToUpdate == null)
                return ApiResult.ResponseBadRequest("No ClaimFollowUp found with the id specified!");
            // The draft flag is copied as sent. Unlike creation, no validation runs when a draft
            // is turned final.
            entityToUpdate.IsMarkedAsDraft = ClaimFollowUp.IsMarkedAsDraft;
            
            // The stored package is merged anew when its documents or its template change.
            if (ClaimFollowUp.ClaimFollowUpDocuments.Any() || entityToUpdate.ArbitrationLitigationTemplateId != ClaimFollowUp.ALTemplateId)
                entityToUpdate.MergedDocumentsUrl = string.Empty;
            // The template is assigned only after the comparison above, because assigning it first
            // would hide a template change.
            entityToUpdate.ArbitrationLitigationTemplateId = ClaimFollowUp.ALTemplateId;
            // The follow-up is marked for update before the document loop, and the
            // SaveChangesAsync at the end persists the tracked changes.
            _ClaimFollowUpRepository.Update(entityToUpdate);

            // A document with an empty Id is new and is added with this follow-up's id. A
            // non-empty Id is matched only inside this follow-up's loaded documents, so an id
            // belonging to another follow-up or to no document is skipped. For example, two items,
            // one new and one existing, give one insert and one update, both saved together.
            foreach (var item in ClaimFollowUp.ClaimFollowUpDocuments)
            {
                if (item.Id == Guid.Empty)
                {
                    var itemToadd = new ClaimFollowUpDocument
                    {
                        DocumentName = item.DocumentName,
                        FileName = item.FileName,
                        UploadFilePath = item.UploadFilePath,
                        CreatedAt = DateTime.Now,
                        UpdatedAt = null,
                        ClaimFollowUpId = entityToUpdate.Id
                    };
                    _context.ClaimFollowUpDocuments.Add(itemToadd);
                }
                else
                {
                    var itemToUpdate = entityToUpdate.ClaimFollowUpDocuments.Where(x => x.Id == item.Id).FirstOrDefault();
                    if (itemToUpdate != null)
                    {
                        itemToUpdate.DocumentName = item.DocumentName;
                        itemToUpdate.FileName = item.FileName;
                        itemToUpdate.UploadFilePath = item.UploadFilePath;
                        // Only edited documents get an UpdatedAt. New ones keep it null, as in
                        // creation.
                        itemToUpdate.UpdatedAt = DateTime.Now;
                        _context.ClaimFollowUpDocuments.Update(itemToUpdate);
                    }
                }
            }
            // This single save writes the follow-up changes together with every added and edited
            // document.
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("ClaimFollowUp updated successfully!");
        }

        /// <summary>
        /// Turns the request into a search page, builds one filter from FilterBy and SearchTerm,
        /// and pages the tenant's follow-ups with their claim and claim reason. It then maps each
        /// row into a response and keeps the page metadata. Any exception is turned into a server
        /// error.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimFollowUpSearchOptions>>> GetClaimFollowUpsByFilter(SearchPageRequest<ClaimFollowUpSearchOptions> request)
        {
            try
            {
                var searchPageEntity = request.MapToSearchPage<Domain.Entities.Arbitration.ClaimFollowUp, ClaimFollowUpSearchOptions>();
                var tenantId = _currentUserProvider.GetCurrentUser().Id;

                // A date is parsed only for the two date filters. A parsed term is cut to its day,
                // so a term with a time part still matches every follow-up of that day. An
                // unparseable term, or any other filter, leaves the default DateTime, which
                // matches nothing real.
                var dateSearchTerm = request.FilterBy is ClaimFollowUpSearchOptions.DateCreated or ClaimFollowUpSearchOptions.DateOfService && DateTime.TryParse(request.SearchTerm, out DateTime date) ? date.Date :
                        new DateTime();
                // The chosen function is applied to the query inside ToSearchPageAsync. Text
                // filters use Contains on one claim column. An unknown or unset FilterBy returns
                // the query unchanged, so the whole tenant is paged.
                Func<IQueryable<ClaimFollowUp>, IQueryable<ClaimFollowUp>> query = request.FilterBy switch
                {
                    ClaimFollowUpSearchOptions.PatientName => q => q.Where(r => r.Claim.PatientName.Contains(request.SearchTerm)),
                    ClaimFollowUpSearchOptions.Practice => q => q.Where(r => r.Claim.PracticeName.Contains(request.SearchTerm)),
                    ClaimFollowUpSearchOptions.Provider => q => q.Where(r => r.Claim.RenderingProvider.Contains(request.SearchTerm)),
                    ClaimFollowUpSearchOptions.PayerName => q => q.Where(r => r.Claim.PrimaryPayerName.Contains(request.SearchTerm)),
                    ClaimFollowUpSearchOptions.DateCreated => q => q.Where(r => r.CreatedAt.Date == dateSearchTerm.Date),
                    ClaimFollowUpSearchOptions.DateOfService => q => q.Where(r => r.Claim.DateOfService.Value.Date == dateSearchTerm.Date),
                    _ => q => q
                };

                // The claim and its configuration reason are included because the mapping below
                // reads claim columns and the reason name.
                var pageResult = await _context.ClaimFollowUps
                                    .FilterByTenant(_tenantProvider)
                                    .Include(x=>x.Claim)
                                    .ThenInclude(cm=>cm.ClaimConfigurationReason)
                                    .ToSearchPageAsync(searchPageEntity, query);

                // A null page or an empty data set returns not-found, not an empty success.
                if (pageResult == null || !pageResult.Data.Any())
                    return ApiResult.ResponseNotFound("No ClaimFollowUps Found!");

                var claimFollowUps = pageResult.Data.ToList();

                if (!claimFollowUps.Any())
                    return ApiResult.ResponseNotFound("No ClaimFollowUps Found!");

                var total = claimFollowUps.Count();
                var responses = new List<ClaimFollowUpResponse>();
                // Each row keeps a reduced claim view. ReasonInAR falls back to an empty string
                // when the claim has no configuration reason.
                foreach(var followUp in claimFollowUps)
                {
                    responses.Add
                    (
                        new ClaimFollowUpResponse()
                        {
                            Id=followUp.Id,
                            Claim = new AppealClaimResponse()
                            {
                                Id=followUp.Claim.Id,
                                PracticeName = followUp.Claim.PracticeName,
                                ClaimID = followUp.Claim.ClaimID,
                                PatientName = followUp.Claim.PatientName,
                                DateOfService = followUp.Claim.DateOfService,
                                CreatedDate = followUp.Claim.CreatedDate,
                                AgingBucket = followUp.Claim.AgingBucket,
                                ChargeAmount = followUp.Claim.ChargeAmount,
                                MER=followUp.Claim.MER,
                                TotalPayment  = followUp.Claim.TotalPayment,
                                InsuranceBalance = followUp.Claim.InsuranceBalance,
                                PayerType = followUp.Claim.PayerType,
                                ResponsiblePayer = followUp.Claim.ResponsiblePayer,
                                ServiceType = followUp.Claim.ServiceType,
                                AssignedMember = followUp.Claim.AssignedMember,
                                Status = followUp.Claim.Status,
                                ReasonInAR = followUp.Claim.ClaimConfigurationReason?.Name ?? String.Empty,
                                StatusCode = followUp.Claim.StatusCode
                            },
                            IsMarkedAsDraft = followUp.IsMarkedAsDraft,
                            CreatedAt = followUp.CreatedAt,
                            CreatedById = followUp.CreatedById,
                        }
                    );
                }

                // Paging metadata comes from the page result, and its data is swapped for the
                // mapped responses.
                var searchPageResponse = pageResult.MapToSearchPageResponse<Domain.Entities.Arbitration.ClaimFollowUp,ClaimFollowUpSearchOptions>();
                searchPageResponse.Data = responses;

                return ApiResult.ResponseSuccess(searchPageResponse)!;
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred, so errors wrapped by the database
                // layer surface their underlying cause.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Lists the tenant's values of the rule field named payer type for one module as id/value
        /// pairs. The name is trimmed and lowercased before comparing, so a field named " Payer
        /// Type " also matches. A null field value becomes an empty string.
        /// </summary>
        public async Task<ApiResult<List<EmbeddedValueDto>>> GetPayerTypesForDDL(Guid moduleId)
        {
            return await _context.ClaimConfigurationRuleFieldValues
                .Include(r => r.ClaimConfigurationRuleField)
                .Include(r => r.CreatedBy)
                .Where(clm => clm.ClaimConfigurationRuleField.FieldName.Trim().ToLower() == "payer type" && clm.ClaimConfigurationRuleField.ModuleId==moduleId)
                .FilterByTenant(_tenantProvider)
                .Select(g => new EmbeddedValueDto
                {
                    Id = g.Id,
                    Value = g.FieldValue ?? string.Empty
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns a link to one PDF that merges every document of the follow-up. A cached merged
        /// file is reused and only gets a fresh link. Otherwise the documents are merged and
        /// uploaded, and the stored file name is kept for later calls.
        /// </summary>
        public async Task<ApiResult<string>> DownloadClaimFollowUpPackage(Guid id)
        {
            if (id == Guid.Empty)
                return ApiResult.ResponseBadRequest("Please enter a valid ClaimFollowUp id!");
            var ClaimFollowUp = await _ClaimFollowUpRepository.GetByIdAsync(id);

            if (ClaimFollowUp == null)
                return ApiResult.ResponseNotFound("No ClaimFollowUp found with the provided id!");
            // An empty name means no merge has happened yet or an update cleared it.
            if (string.IsNullOrEmpty(ClaimFollowUp.MergedDocumentsUrl))
            {
                List<string> allDocuments = [];
                // Every document path is collected in the collection's order, including paths that
                // may be empty.
                foreach (var item in ClaimFollowUp.ClaimFollowUpDocuments)
                {
                    allDocuments.Add(item.UploadFilePath);
                }
                dynamic responseURL = await _fileStorageService.MergeAndUploadPdfsAsync(allDocuments);
                if (responseURL.Status == 200)
                {
                    // What is stored is the file name, not the signed link, so later downloads ask
                    // storage for a fresh link in the other branch.
                    ClaimFollowUp.MergedDocumentsUrl = responseURL.FileName;
                    _ClaimFollowUpRepository.Update(ClaimFollowUp);
                    // The signed link is returned as a plain string and converted into a
                    // successful result.
                    return responseURL.SignedUrl;
                }
            }
            else
            {
                // The cached merged file name is passed to the same link call used for single
                // documents.
                dynamic fileURL = await _fileStorageService.GetFileUrlAsync(ClaimFollowUp.MergedDocumentsUrl, 30);
                if (fileURL.Status == 200)
                {
                    return fileURL.Location;
                }
                
                return ApiResult.ResponseServerError("An error occurred while fetching the file URL!");
            }
            // Reached only when the merge response's status is not 200. In that case no file name
            // is stored, so the next call tries the merge again.
            return ApiResult.ResponseServerError("An error occurred while downloading the ClaimFollowUp package!");
        }
    }
}
