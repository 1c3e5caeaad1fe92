/*
 * Manages PDF appeal templates for the current tenant: a template row records a stored file, a
 * payer type and an active flag, and its placeholder rows record a placeholder id, x and y, and a
 * page number. UploadAppealTemplateFile stores the PDF and returns a FileName and FilePath with
 * the same names as the fields the create and update requests carry. AddAppealTemplate and
 * UpdateAppealTemplate write the template through the repository and the placeholders through the
 * shared DatabaseContext. By-id reads and writes go through BelongsToCurrentTenant, and list
 * queries go through FilterByTenant or an explicit TenantId comparison. The two paged listings
 * count related appeals or templates in memory after loading one list per call.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using cyrelor.Application.Interfaces.AppealManagement;
using cyrelor.Application.Requests.AppealManagement.AppealTemplate;
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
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

namespace cyrelor.Application.Services.AppealManagement
{
    /// <summary>
    /// Exposed through IAppealTemplateService; every public method returns an ApiResult whose
    /// status (success, bad request, not found, conflict or server error) carries the outcome
    /// instead of throwing to the caller.
    /// </summary>
    public class AppealTemplateService : IAppealTemplateService, IAppService
    {
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IAppealTemplateRepository _appealTemplateRepository;
        private readonly DatabaseContext _context;
        private readonly ITenantProvider _tenantProvider;
        private readonly IFileStorageService _fileStorageService;
        private readonly IConfiguration _configuration;
        public AppealTemplateService(ICurrentUserProvider currentUserProvider, IAppealTemplateRepository appealTemplateRepository, DatabaseContext context, ITenantProvider tenantProvider, IFileStorageService fileStorageService, IConfiguration configuration)
        {
            _currentUserProvider = currentUserProvider;
            _appealTemplateRepository = appealTemplateRepository;
            _context = context;
            _tenantProvider = tenantProvider;
            _fileStorageService = fileStorageService;
            _configuration = configuration;
        }

        /// <summary>
        /// Tenant guard for entities loaded by id; Delete, GetById, Update and UpdateStatus each
        /// call it, so a template owned by another tenant gets the same response as an id that does
        /// not exist.
        /// </summary>
        private bool BelongsToCurrentTenant(Domain.Entities.AppealManagement.AppealTemplate template)
        {
            return template.TenantId == _tenantProvider.GetCurrentTenantId();
        }

        /// <summary>
        /// Only a null or empty TemplateName is rejected; a name of spaces passes. When no current
        /// user is available, CreatedById falls back to Guid.Empty.
        /// </summary>
        public async Task<ApiResult<bool>> AddAppealTemplate(CreateAppealTemplateRequest request)
        {
            if (string.IsNullOrEmpty(request.TemplateName))
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Template name!");
            }
            var placeHolders = new List<Domain.Entities.AppealManagement.TemplatePlaceholder>();
            var newRecord = new Domain.Entities.AppealManagement.AppealTemplate
            {
                TemplateName = request.TemplateName,
                FileName = request.FileName,
                FilePath = request.FilePath,
                PayerTypeId = request.PayerTypeId,
                CreatedAt = DateTime.Now,
                CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                IsActive = true,
                UpdatedAt = null,
                UpdatedById = Guid.Empty,
            };
            // The placeholders built below take their TemplateId from newRecord.Id once the
            // template has been handed to the repository.
            _appealTemplateRepository.Add(newRecord);
            // An empty PlaceHolders list creates a template with no placeholder rows; each request
            // entry becomes exactly one new row.
            foreach (var placeholder in request.PlaceHolders)
            {
                placeHolders.Add(new()
                {
                    PlaceHolderId = placeholder.PlaceholderId,
                    x = placeholder.x,
                    y = placeholder.y,
                    PageNumber = placeholder.PageNumber,
                    TemplateId = newRecord.Id,
                });

            }
            // All placeholder rows are queued in one AddRangeAsync and committed by the single
            // SaveChangesAsync that follows.
            await _context.TemplatePlaceholders.AddRangeAsync(placeHolders);
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Appeal Template created successfully!");
        }

        public async Task<ApiResult<bool>> DeleteAppealTemplate(Guid id)
        {
            // An empty id is rejected before any repository call.
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Appeal Template Id!");
            }
            var existing = await _appealTemplateRepository.GetByIdAsync(id, false);
            // A template of another tenant gets the same message as an empty id. When nothing is
            // found, existing is null, the check passes, and the repository delete decides the
            // outcome.
            if (existing != null && !BelongsToCurrentTenant(existing))
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Appeal Template Id!");
            }
            var result = await _appealTemplateRepository.DeleteAppealTemplate(id);
            // A false result from the repository delete is reported as a server error, not as
            // not-found.
            if (result)
            {
                return ApiResult.ResponseSuccess("Appeal Template deleted successfully!");
            }
            return ApiResult.ResponseServerError("An error occurred while deleting the appeal Template!");
        }

        public async Task<ApiResult<Domain.Entities.AppealManagement.AppealTemplate>> GetAppealTemplateById(Guid id)
        {
            // There is no empty-id check here; an id with no match, or one that belongs to another
            // tenant, returns a bad request.
            var result = await _appealTemplateRepository.GetByIdAsync(id, false);
            if (result == null || !BelongsToCurrentTenant(result))
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Appeal Template Id!");
            }
            // The storage result is dynamic, so Status and Location are bound at run time. Any
            // status other than 200 leaves CompleteURL unset, but the template is still returned
            // successfully.
            dynamic fileResponse = await _fileStorageService.GetFileUrlAsync(result.FilePath, 30);
            if (fileResponse.Status == 200)
            {
                result.CompleteURL = fileResponse.Location;
            }
            return ApiResult.ResponseSuccess(result);
        }

        public async Task<ApiResult<bool>> UpdateAppealTemplate(UpdateAppealTemplateRequest request)
        {
            var template = await _appealTemplateRepository.GetByIdAsync(request.Id, false);
            // Both a missing template and one from another tenant fall through to the bad-request
            // return at the end.
            if (template != null && BelongsToCurrentTenant(template))
            {
                // Every scalar field is overwritten from the request, IsActive included, so a
                // caller must send current values for any field it does not mean to change.
                template.TemplateName = request.TemplateName;
                template.FileName = request.FileName;
                template.FilePath = request.FilePath;
                template.PayerTypeId = request.PayerTypeId;
                template.IsActive = request.IsActive;
                template.UpdatedAt = DateTime.Now;
                template.UpdatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty;
                _appealTemplateRepository.Update(template);
                // Placeholders are matched by row Id. A non-empty Id updates the matching row in
                // template.TemplatePlaceholders, and an Id not found there is skipped without
                // error. An empty Id inserts a new row. Rows left out of the request are neither
                // removed nor changed.
                foreach (var placeholder in request.PlaceHolders)
                {
                    if(placeholder.Id != Guid.Empty)
                    {
                        // The match is made against the placeholders already attached to the
                        // loaded template, in memory, not by a new database query.
                        var existingEntity = template.TemplatePlaceholders
                            .FirstOrDefault(x => x.Id == placeholder.Id);
                        if (existingEntity != null)
                        {
                            existingEntity.PlaceHolderId = placeholder.PlaceholderId;
                            existingEntity.x = placeholder.x;
                            existingEntity.y = placeholder.y;
                            existingEntity.PageNumber = placeholder.PageNumber;
                            _context.TemplatePlaceholders.Update(existingEntity);
                        }
                    }
                    else
                    {
                        var newPlaceholder = new Domain.Entities.AppealManagement.TemplatePlaceholder
                        {
                            PlaceHolderId = placeholder.PlaceholderId,
                            x = placeholder.x,
                            y = placeholder.y,
                            PageNumber = placeholder.PageNumber,
                            TemplateId = template.Id,
                        };
                        await _context.TemplatePlaceholders.AddAsync(newPlaceholder);
                    }
                }
                // One save commits the placeholder updates and inserts together.
                await _context.SaveChangesAsync();
                return ApiResult.ResponseSuccess("Appeal Template updated successfully!");
            }
            return ApiResult.ResponseBadRequest("Please enter a valid Appeal Template Id!");
        }

        public async Task<ApiResult<SearchPageResponse<AppealTemplateSearchOptions>>>
         GetAppealTemplatesByFilter(SearchPageRequest<AppealTemplateSearchOptions> request,Guid payertypeId)
        {
            try
            {
                var searchPage = request.MapToSearchPage<Domain.Entities.AppealManagement.AppealTemplate, AppealTemplateSearchOptions>();
                var currentUserId = _currentUserProvider.GetCurrentUser().Id;
                // The date is parsed only when filtering by CreatedAt; other filters leave it at
                // default(DateTime). An unparsable term becomes default(DateTime).Date, the
                // earliest possible date. A parsable term keeps only its date part, so any
                // template created on that day matches, whatever its time.
                var dateSearchTerm = request.FilterBy == AppealTemplateSearchOptions.CreatedAt
                    ? (DateTime.TryParse(request.SearchTerm, out var date) ? date : default(DateTime)).Date
                    : default(DateTime);
                // The chosen filter is passed to ToSearchPageAsync rather than applied here.
                // TemplateName uses a substring Contains, CreatedAt compares whole days, and any
                // other FilterBy value leaves the query unchanged.
                Func<IQueryable<Domain.Entities.AppealManagement.AppealTemplate>, IQueryable<Domain.Entities.AppealManagement.AppealTemplate>> applyFilterPredicate = request.FilterBy switch
                {
                    AppealTemplateSearchOptions.TemplateName =>
                     (IQueryable<Domain.Entities.AppealManagement.AppealTemplate> q) =>
                        q.Where(r => r.TemplateName.Contains(request.SearchTerm)),
    
                    AppealTemplateSearchOptions.CreatedAt =>
                       (IQueryable<Domain.Entities.AppealManagement.AppealTemplate> q) =>
                         q.Where(r => r.CreatedAt.Date == dateSearchTerm.Date),

                    _ =>
                         (IQueryable<Domain.Entities.AppealManagement.AppealTemplate> q) => q
                };
                // The base query limits rows to the given payer type and the current tenant, and
                // it includes CreatedBy so FullName can be read below.
                var appealtemplates = await _context.AppealTemplates
                    .Where(x=>x.PayerTypeId == payertypeId)
                    .FilterByTenant(_tenantProvider)
                    .Include(x => x.CreatedBy)
                    .AsQueryable()
                    .ToSearchPageAsync(searchPage, applyFilterPredicate);
                // A null page and an empty page both return not-found, not an empty success.
                if (appealtemplates is null || !appealtemplates.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Templates Found!");
                }
                var appealTemplates = appealtemplates.Data.ToList();
                if (!appealTemplates.Any())
                {
                    return ApiResult.ResponseNotFound("No Templates Found!");
                }


                var numberOfAppeals = appealTemplates.Count();
                var appealResponseInfos = new List<AppealTemplateResponse>();

                // Loads the (TemplateId, Id) pair of every appeal in the tenant in one query. Each
                // template's count is then taken in memory, so three appeals whose TemplateId
                // equals a template's Id give that template a count of 3.
                var relatedAppeals = await this._context.Appeals.Where(x=>x.TenantId == _tenantProvider.GetCurrentTenantId()).Select(x => new { x.TemplateId, x.Id }).ToListAsync();
                foreach (var Template in appealTemplates)
                {
                    appealResponseInfos.Add(new AppealTemplateResponse
                    (Template.Id, Template.TemplateName, Template.FileName, Template.FilePath,Template?.CreatedById, Template.CreatedBy?.FullName ?? string.Empty,Template.IsActive, relatedAppeals.Count(x=>x.TemplateId == Template.Id)));
                }
                // Paging metadata comes from the search page; only its Data is replaced with the
                // mapped responses.
                var result = appealtemplates.MapToSearchPageResponse();
                result.Data = appealResponseInfos;
                return ApiResult.ResponseSuccess(result);
            }
            catch (Exception ex)
            {
                // Any exception becomes a server error carrying the inner exception's message when
                // there is one, otherwise the outer message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

        public async Task<ApiResult<bool>> UpdateAppealTemplateStatus(Guid id, bool status)
        {
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Appeal Template Id!");
            }
            var result = await _appealTemplateRepository.GetByIdAsync(id, false);
            // Sets only IsActive through the repository. A missing template, or one from another
            // tenant, returns a server error here, not a bad request.
            if (result != null && BelongsToCurrentTenant(result))
            {
                result.IsActive = status;
                _appealTemplateRepository.Update(result);
                return ApiResult.ResponseSuccess("Appeal Template status updated successfully!");
            }
            return ApiResult.ResponseServerError("An error occurred while deleting the appeal Template!");
        }
        
        public async Task<ApiResult<UploadAppealTemplateResponse>> UploadAppealTemplateFile(IFormFile file, string templateName)
        {
            // Both checks must pass, each ignoring case: the declared content type must be
            // application/pdf and the file name must end in .pdf. Either mismatch rejects the file
            // before anything is stored.
            if (!file.ContentType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase) ||
                !Path.GetExtension(file.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return ApiResult.ResponseBadRequest("Only PDF files are allowed.");
            }
            // Save the file and get the file path
            var profileImageRoot = _configuration["FilePaths:ProfileImages"];
            // A new GUID is prefixed to the original name, so two uploads named a.pdf get
            // different stored names such as "<guid>_a.pdf".
            var newFileName = Guid.NewGuid().ToString() + "_" + file.FileName;
            // The storage path is the configured root joined with the prefixed name. If the
            // configuration key is absent, the root is null and Path.Combine throws.
            var profileImagePath = Path.Combine(profileImageRoot, newFileName);
            dynamic uploadResult = await _fileStorageService.UploadFileAsync(file, profileImagePath,null);
            // Any upload status other than 200 returns a conflict, and no URL is requested.
            if (uploadResult.Status != 200)
            {
                return ApiResult.ResponseConflict("Unable to update your profile image. Please upload a valid image file and try again.");

            }
            // FileName keeps the original name without the GUID prefix. FilePath is the full
            // stored path that a later create or update request carries back.
            var response = new UploadAppealTemplateResponse {
                TemplateName = templateName,
                FileName = file.FileName,
                FilePath = profileImagePath

            };
            // Get the generated URL for the uploaded file
            dynamic fileResponse = await _fileStorageService.GetFileUrlAsync(profileImagePath, 30);
            // Failing to get a URL does not fail the upload; CompleteURL simply stays unset.
            if (fileResponse.Status == 200)
            {
                response.CompleteURL = fileResponse.Location;
            }
            return ApiResult.ResponseSuccess(response);

        }

        public async Task<ApiResult<List<EmbeddedValueDto>>> GetAllPlaceholders()
        {
            // Only the current tenant's placeholders are read. Each one maps to an
            // EmbeddedValueDto with its Id and its Name as Value.
            var placeholders = await _context.Placeholders.Where(x => x.TenantId == _tenantProvider.GetCurrentTenantId()).ToListAsync();
            var result = new List<EmbeddedValueDto>();
            // An empty result returns not-found rather than an empty list.
            if (placeholders != null && placeholders.Any())
            {

                foreach (var item in placeholders)
                {
                    result.Add(new()
                    {
                        Id = item.Id,
                        Value = item.Name
                    });
                }
                return ApiResult.ResponseSuccess(result);
            }
            return ApiResult.ResponseNotFound("No Placeholders Found!");
        }

        public async Task<ApiResult<SearchPageResponse<PayerTypeSearchOptions>>>
GetFilteredPayerTypes(
 SearchPageRequest<PayerTypeSearchOptions> request, Guid moduleId, OrderByEnums.GetPayerTypeTemplateOrderBy orderBy, bool orderByDesc = true)
        {
            try
            {
                var searchPage = request.MapToSearchPage<PayerTypeDto, PayerTypeSearchOptions>();
                var currentUser = this._currentUserProvider.GetCurrentUser();
                // The search term is parsed as a date whatever FilterBy is. When parsing fails,
                // dateSearchTerm stays default and is used only by the CreatedAt filter.
                DateTime.TryParse(request.SearchTerm, out var dateSearchTerm);
                // PayerType and CreatedByName filter by substring, CreatedAt by whole day, and any
                // other value applies no filter.
                Func<IQueryable<PayerTypeDto>, IQueryable<PayerTypeDto>> applyFilterPredicate = request.FilterBy switch
                {
                    PayerTypeSearchOptions.PayerType =>
                     (IQueryable<PayerTypeDto> q) =>
                        q.Where(r => r.PayerType.Contains(request.SearchTerm)),
                    PayerTypeSearchOptions.CreatedByName =>
                     (IQueryable<PayerTypeDto> q) =>
                        q.Where(r => r.CreatedByName.Contains(request.SearchTerm)),
                    PayerTypeSearchOptions.CreatedAt =>
                       (IQueryable<PayerTypeDto> q) =>
                         q.Where(r => r.CreatedAt.Date == dateSearchTerm.Date),
                    _ =>
                         (IQueryable<PayerTypeDto> q) => q
                };
                // Captured once so the ordering subquery below can compare against a plain value.
                var tenantId = _tenantProvider.GetCurrentTenantId();
                // A payer type is a ClaimConfigurationRuleFieldValue in the given module whose
                // field name, trimmed and lowercased, equals "payer type". Each value row becomes
                // one PayerTypeDto, keeping the value row's Id, and CreatedById falls back to
                // Guid.Empty when CreatedBy is null.
                IQueryable<PayerTypeDto> payerTypeQuery = _context.ClaimConfigurationRuleFieldValues
                    .Include(r => r.ClaimConfigurationRuleField)
                    .Include(r => r.CreatedBy)
                    .Where(clm =>
                            clm.ClaimConfigurationRuleField.FieldName.Trim().ToLower() == "payer type"
                            && clm.ClaimConfigurationRuleField.ModuleId == moduleId)
                    .FilterByTenant(_tenantProvider)
                    .Select(g => new PayerTypeDto
                    {
                        Id = g.Id,
                        FieldId = g.FieldId ?? Guid.Empty,
                        PayerType = g.FieldValue ?? string.Empty,
                        CreatedByName = g.CreatedBy.Username.UniqueName,
                        CreatedById = g.CreatedBy == null ? Guid.Empty : g.CreatedBy.Id,
                        CreatedAt = g.CreatedAt
                    })
                    .AsQueryable();
                // Ordering is applied to the query before paging, so the page holds the right
                // rows. NumberOfTemplates sorts by a count subquery of the tenant's templates
                // whose PayerTypeId equals the value row's Id. Any other orderBy value leaves the
                // query unordered.
                payerTypeQuery = orderBy switch
                {
                    OrderByEnums.GetPayerTypeTemplateOrderBy.TemplateName =>
                     orderByDesc ? payerTypeQuery.OrderByDescending(u => u.PayerType) : payerTypeQuery.OrderBy(u => u.PayerType),
                    OrderByEnums.GetPayerTypeTemplateOrderBy.NumberOfTemplates =>
                     orderByDesc ? payerTypeQuery.OrderByDescending(u => _context.AppealTemplates.Count(x => x.TenantId == tenantId && x.PayerTypeId == u.Id)) : payerTypeQuery.OrderBy(u => _context.AppealTemplates.Count(x => x.TenantId == tenantId && x.PayerTypeId == u.Id)),
                    _ => payerTypeQuery,
                };
                var payerTypes = await payerTypeQuery
                    .ToSearchPageAsync(searchPage, applyFilterPredicate);
                if (payerTypes is null || !payerTypes.Data.Any())
                {
                    return ApiResult.ResponseNotFound("Payer types not Found!");
                }
                var payerTypeResponses = new List<PayerTypeResponseWithTemplateCount>();

                // Loads the tenant's templates once. Each payer type's count is then taken in
                // memory, so a payer type with two templates reports NumberOfTemplates 2, matching
                // the key used in the query ordering.
                var appealsquery = await _context.AppealTemplates.Where(x=>x.TenantId == _tenantProvider.GetCurrentTenantId()).Select(x=> new { x.Id, x.PayerTypeId, Name = x.TemplateName }).ToListAsync() ;
                foreach (var item in payerTypes.Data.ToList())
                {
                    payerTypeResponses.Add(new PayerTypeResponseWithTemplateCount
                    {
                        Id = item.Id,
                        PayerType = item.PayerType,
                        CreatedAt = item.CreatedAt,
                        CreatedByName = item.CreatedByName ?? "",
                        CreatedById = item.CreatedById,
                        NumberOfTemplates = appealsquery.Count(x => x.PayerTypeId == item.Id)
                   });
                }
                // The page rows are sorted again in memory by the same key and direction used in
                // the query, so the final list keeps that order; NoParameter skips this step.
                if(orderBy != OrderByEnums.GetPayerTypeTemplateOrderBy.NoParameter)
                {
                    payerTypeResponses = orderBy switch
                    {
                        OrderByEnums.GetPayerTypeTemplateOrderBy.TemplateName =>
                         orderByDesc?payerTypeResponses.OrderByDescending(u => u.PayerType).ToList() : payerTypeResponses.OrderBy(u => u.PayerType).ToList(),
                        OrderByEnums.GetPayerTypeTemplateOrderBy.NumberOfTemplates =>
                         orderByDesc ? payerTypeResponses.OrderByDescending(u => u.NumberOfTemplates).ToList() : payerTypeResponses.OrderBy(u => u.NumberOfTemplates).ToList(),
                        _ =>payerTypeResponses,
                    };
                }
                // Paging metadata comes from the query result, and Data is replaced with the
                // responses carrying template counts.
                var result = payerTypes.MapToSearchPageResponse();
                result.Data = payerTypeResponses;
                return ApiResult.ResponseSuccess(result);
            }
            catch (Exception ex)
            {
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
