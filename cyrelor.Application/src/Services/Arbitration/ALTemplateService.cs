/*
 * Creates, reads, searches, updates and deletes arbitration/litigation templates and their upload
 * field rows for the current tenant, using the EF Core DatabaseContext. Every template lookup
 * first narrows the table with FilterByTenant and the injected tenant provider, then matches by
 * id. Creation stamps the creating user from the current-user provider and builds the child field
 * rows inline. Updating renames the template and then adds or edits field rows one by one before a
 * single save. Deletion is soft, through the IsDeleted flag, and every result is wrapped in an
 * ApiResult success, bad-request, not-found or server-error response.
 */
using cyrelor.Application.Requests.Arbitration.ArbitrationLitigationTemplate;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.Arbitration;
using cyrelor.Application.Responses.User;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Arbitration;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Result;
using cyrelor.Shared.Abstractions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Application.Interfaces.Arbitration;
using Microsoft.EntityFrameworkCore;
using cyrelor.Shared.Enums;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Extensions;

namespace cyrelor.Application.Services.Arbitration
{
    public class ALTemplateService : IALTemplateService, IAppService
    {
        private readonly DatabaseContext _context;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly ITenantProvider _tenantProvider;

        public ALTemplateService(DatabaseContext context, ICurrentUserProvider currentUserProvider, ITenantProvider tenantProvider)
        {
            _context = context;
            _currentUserProvider = currentUserProvider;
            _tenantProvider = tenantProvider;
        }

        /// <summary>
        /// Field rows are attached through the template's Fields collection rather than by setting
        /// their foreign key, so the one save inserts the template and all its fields together;
        /// when the provider returns no user, the creator id falls back to Guid.Empty.
        /// </summary>
        public async Task<ApiResult<bool>> AddALTemplate(CreateALTemplateRequest request)
        {
            // Map the request to the domain entity
            var ALTemplate = new ArbitrationLitigationTemplate
            {
                TemplateName = request.TemplateName,
                IsActive = request.IsActive,
                CreatedAt = DateTime.Now,
                CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                PayerTypeId = request.PayerTypeId,
                Fields = request.Fields
                    .Select(f => new ArbitrationLitigationTemplateUploadFields
                    {
                        FieldName = f.FieldName,
                        IsRequired = f.IsRequired,
                        CreatedAt = DateTime.Now
                    })
                    .ToList()
            };

            // Add the entity to the context
            _context.ArbitrationLitigationTemplates.Add(ALTemplate);

            // Save changes to the database
            _context.SaveChanges();

            return ApiResult.ResponseSuccess("Template added successfully.");
        }

        /// <summary>
        /// The template row stays in the table with IsDeleted set; GetALTemplatesForDDL leaves such
        /// rows out by checking that flag.
        /// </summary>
        public async Task<ApiResult<bool>> DeleteALTemplate(Guid id)
        {
            var template = _context.ArbitrationLitigationTemplates
                                   .FilterByTenant(_tenantProvider)
                                   .FirstOrDefault(t => t.Id == id);

            // A null here covers both an unknown id and an id that belongs to another tenant,
            // since the tenant filter runs before the id match.
            if (template == null)
            {
                return ApiResult.ResponseBadRequest("Please provide a valid template id!");
            }

            template.IsDeleted = true;
            // Update marks the whole entity as modified, so every column is written on save, not
            // only IsDeleted.
            _context.Update(template);
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Template deleted successfully.");
        }

        /// <summary>
        /// Include loads the template's upload fields in the same query, and the tracked entity
        /// itself is returned rather than a response DTO.
        /// </summary>
        public async Task<ApiResult<ArbitrationLitigationTemplate>> GetALTemplateById(Guid id)
        {
            var ALTemplate = _context.ArbitrationLitigationTemplates.FilterByTenant(_tenantProvider)
                                                                    .Where(t => t.Id == id)
                                                                    .Include(at => at.Fields)
                                                                    .FirstOrDefault();

            if (ALTemplate == null)
            {
                return ApiResult.ResponseBadRequest("Please provide a valid template id!");
            }

            return ApiResult.ResponseSuccess(ALTemplate);
        }

        public async Task<ApiResult<SearchPageResponse<ALTemplateSearchOptions>>> GetALTemplatesByFilter(
            SearchPageRequest<ALTemplateSearchOptions> request)
        {
            try
            {
                var searchPageRequest = request.MapToSearchPage<ArbitrationLitigationTemplate, ALTemplateSearchOptions>();

                var currentUserId = _currentUserProvider.GetCurrentUser().Id;

                // When SearchTerm does not parse, parsedDate stays DateTime.MinValue, and the
                // CreatedAt filter then compares against that date.
                DateTime.TryParse(request.SearchTerm, out DateTime parsedDate);
                // Only the CreatedAt filter uses this value, and only its date part, so a search
                // term that carries a time of day still matches every row created on that day.
                DateTime dateSearchTerm = request.FilterBy == ALTemplateSearchOptions.CreatedAt ? (parsedDate != null ? parsedDate : default).Date : default;

                // The chosen filter is handed to ToSearchPageAsync: TemplateName does a substring
                // match on the name, CreatedAt compares date parts only, and any other option
                // leaves the query unchanged.
                Func<IQueryable<ArbitrationLitigationTemplate>, IQueryable<ArbitrationLitigationTemplate>> preCondition = request.FilterBy switch
                {
                    ALTemplateSearchOptions.TemplateName => query => query.Where(r => r.TemplateName.Contains(request.SearchTerm)),
                    ALTemplateSearchOptions.CreatedAt => query => query.Where(r => r.CreatedAt.Date == dateSearchTerm.Date),
                    _ => query => query
                };

                // The tenant filter is applied before paging, and CreatedBy is loaded alongside
                // each template.
                var result = await _context.ArbitrationLitigationTemplates
                    .FilterByTenant(_tenantProvider)
                    .Include(x => x.CreatedBy)
                    .AsQueryable()
                    .ToSearchPageAsync(searchPageRequest, preCondition);

                // An empty page is reported as not found rather than as a successful empty list.
                if (result == null || !result.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Steps Found!");
                }

                var steps = result.Data.ToList();
                if (!steps.Any())
                {
                    return ApiResult.ResponseNotFound("No Steps Found!");
                }

                var totalCount = steps.Count();

                var ALTemplateData = new List<ALTemplateResponse>();

                // Each entity on the page is reduced to its id, name, timestamps and active flag.
                foreach (var step in steps)
                {
                    ALTemplateData.Add(new ALTemplateResponse(
                        id: step.Id,
                        templateName: step.TemplateName,
                        createdAt: step.CreatedAt,
                        updatedAt: step.UpdatedAt,
                        isActive:step.IsActive
                    ));
                }

                // Paging metadata comes from the query result, and only its Data is replaced with
                // the projected responses.
                var searchResponse = result.MapToSearchPageResponse();
                searchResponse.Data = ALTemplateData;

                return ApiResult.ResponseSuccess(searchResponse);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred because EF Core wraps database
                // errors, such as a DbUpdateException around the provider's exception.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// The query runs synchronously and the list is wrapped in a completed task; it returns id
        /// and name pairs for all non-deleted templates of the tenant, active or not.
        /// </summary>
        public Task<ApiResult<List<EmbeddedValueDto>>> GetALTemplatesForDDL()
        {
            return Task.FromResult(ApiResult.ResponseSuccess(_context.ArbitrationLitigationTemplates
                                                                      .FilterByTenant(_tenantProvider)
                                                                      .Where(t => t.IsDeleted == false)
                                                                      .Select(t => new EmbeddedValueDto
                                                                      {
                                                                          Id = t.Id,
                                                                          Value = t.TemplateName
                                                                      }).ToList()));
        }

        /// <summary>
        /// Among the template's own properties only TemplateName changes, and field rows that the
        /// request does not list are left untouched.
        /// </summary>
        public async Task<ApiResult<bool>> UpdateALTemplate(UpdateALTemplateRequest request)
        {
            var existingTemplate = _context.ArbitrationLitigationTemplates
                                          .FilterByTenant(_tenantProvider)
                                          .FirstOrDefault(t => t.Id == request.Id);

            if (existingTemplate == null)
            {
                return ApiResult.ResponseBadRequest("Please provide a valid template id!");
            }

            // Update basic properties
            existingTemplate.TemplateName = request.TemplateName;

            // Mark template's top-level fields as modified
            _context.Update(existingTemplate);

            // Handle existing fields: update or add
            foreach (var fieldRequest in request.Fields)
            {
                // A request field with an empty id is treated as new and inserted with the
                // template's id as its foreign key.
                if (fieldRequest.Id == Guid.Empty)
                {
                    // Add new fields
                    var newField = new ArbitrationLitigationTemplateUploadFields
                    {
                        FieldName = fieldRequest.FieldName,
                        IsRequired = fieldRequest.IsRequired,
                        ArbitrationLitigationTemplateId = existingTemplate.Id
                    };
                    _context.ArbitrationLitigationTemplateUploadFields.Add(newField);
                }
                else
                {
                    // Matching on the template id as well means a field id that belongs to a
                    // different template is not found and is skipped.
                    var existingField = _context.ArbitrationLitigationTemplateUploadFields
                                                .FirstOrDefault(f => f.Id == fieldRequest.Id && f.ArbitrationLitigationTemplateId == existingTemplate.Id);

                    // Field ids with no match are ignored without an error.
                    if (existingField != null)
                    {
                        existingField.FieldName = fieldRequest.FieldName;
                        existingField.IsRequired = fieldRequest.IsRequired;
                        _context.Update(existingField);
                    }
                }
            }

            // Save all changes at once
            await _context.SaveChangesAsync();

            // The single SaveChangesAsync above writes the rename, the new fields and the field
            // edits together.
            return ApiResult.ResponseSuccess("Template updated successfully.");
        }

        /// <summary>
        /// Only IsActive changes; the template is located with the same tenant-filtered id lookup
        /// as the delete.
        /// </summary>
        public async Task<ApiResult<bool>> UpdateALTemplateStatus(Guid id, bool status)
        {
            var template = _context.ArbitrationLitigationTemplates
                                   .FilterByTenant(_tenantProvider)
                                   .FirstOrDefault(t => t.Id == id);

            if (template == null)
            {
                return ApiResult.ResponseBadRequest("Please provide a valid template id!");
            }

            template.IsActive = status;
            _context.Update(template);
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Template status updated successfully.");
        }
    }
}
