/*
 * Manages documents attached to insurance-style claims, always scoped to the current tenant
 * through FilterByTenant. Uploads go to file storage under a GUID-based name, and a ClaimDocument
 * row records the path. Deletes are soft: IsDeleted is set rather than the row being removed, and
 * downloads skip rows marked that way. Downloads return a URL from the storage service instead of
 * file bytes. A filtered, sorted and paged search maps each row to a ClaimDocumentResponse
 * carrying the creator's unique name.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.User;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Shared.Enums;
using cyrelor.Domain.Entities;
using System.Linq.Expressions;
using cyrelor.Application.Requests.Claim;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Application.Responses.ClaimResponse;
using static cyrelor.Shared.Enums.OrderByEnums;

namespace cyrelor.Application.Services
{

    /// <summary>
    /// Each public method asks the tenant provider and current-user provider per call, so one
    /// instance works for whichever request context it was built in.
    /// </summary>
    public class ClaimDocumentService : IClaimDocumentService, IAppService
    {
        private readonly IFileStorageService _fileStorageService;
        private readonly IConfiguration _configuration;
        private readonly ICurrentUserProvider _currentUserProvider;
        private DatabaseContext _context;
        private readonly ITenantProvider _tenantProvider;

        /// <summary>
        /// All dependencies arrive by injection; the database context is shared by every method and
        /// each write method saves it before returning.
        /// </summary>
        public ClaimDocumentService(IFileStorageService fileStorageService, IConfiguration configuration, ICurrentUserProvider currentUserProvider,
            DatabaseContext context, ITenantProvider tenantProvider)
        {

            _configuration = configuration;
            _fileStorageService = fileStorageService;
            _currentUserProvider = currentUserProvider;
            _context = context;
            _tenantProvider = tenantProvider;
        }
        public async Task<ApiResult> AddDocumentAsync(AddClaimDocumentRequest request)
        {
            // A null file falls through to the bad-request result at the end, and nothing is
            // stored or saved.
            if (request.file != null)
            {
                // The claim must be one of the current tenant's.
                if (!_context.Claims.FilterByTenant(_tenantProvider).Any(x => x.Id == request.claimId))
                    return ApiResult.ResponseBadRequest("No claim found with the id specified!");

                // The stored path is this configured folder joined with the generated name; that
                // full path is what FilePath keeps and what downloads later resolve.
                var basePath = _configuration["FilePaths:ProfileImages"];
                //extract extension from filename

                var extention = Path.GetExtension(request.fileName);

                // The stored name is a new GUID plus the original extension, so "scan.pdf" becomes
                // "<guid>.pdf" and two uploads with the same name never collide; a name without an
                // extension yields just the GUID.
                var filename = $"{Guid.NewGuid()}{extention}" ?? "";

                string profileImagePath = Path.Combine(basePath, filename);

                // The upload happens before the row is added, so the path the record points to has
                // already been written when SaveChangesAsync runs.
                await _fileStorageService.UploadFileAsync(request.file, profileImagePath);

                var document = new ClaimDocument
                {
                    ClaimId = request.claimId,
                    FileName = request.fileName,
                    FilePath = profileImagePath,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = null,
                    CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty
                };

                _context.ClaimDocuments.Add(document);
                await _context.SaveChangesAsync();
                return ApiResult.ResponseSuccess("Document added successfully!");
            }
            return ApiResult.ResponseBadRequest("An error occurred while uploading the document!");

        }

        public async Task<ApiResult> DeleteDocumentAsync(Guid documentId)
        {
            // IsDeleted is not filtered here, so a document that is already soft-deleted is found
            // again and only its update stamps change.
            var document = _context.ClaimDocuments.Where(x => x.Id == documentId)
                .FilterByTenant(_tenantProvider)
                .FirstOrDefault();

            if (document == null)
            {
                return ApiResult.ResponseBadRequest("No document found with the id specified!");
            }

            // The row stays in the table, and the stored file is left in storage; only the flag
            // and the audit fields change.
            document.IsDeleted = true;
            document.UpdatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty;
            document.UpdatedAt = DateTime.Now;

            _context.ClaimDocuments.Update(document);
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Document deleted successfully!");
        }

        public async Task<ApiResult<string>> DownloadDocumentAsync(Guid documentId)
        {
            // A missing row, a soft-deleted row, a row from another tenant or an empty stored path
            // all collapse to an empty string and give the same bad-request reply.
            var filePath = _context.ClaimDocuments.Where(x => x.Id == documentId && !x.IsDeleted)
                .FilterByTenant(_tenantProvider)
                .FirstOrDefault()?.FilePath ?? string.Empty;

            if (string.IsNullOrEmpty(filePath))
            {
                return ApiResult.ResponseBadRequest("No document found with the id specified!");
            }

            // The result is dynamic, so Status and Location are bound at run time; only a status
            // of 200 returns the URL, and any other status gives a server error.
            dynamic downloadFile = await _fileStorageService.GetFileUrlAsync(filePath, 30);
            if (downloadFile.Status == 200)
            {
                return ApiResult.ResponseSuccess<string>(downloadFile.Location);
            }

            return ApiResult.ResponseServerError("An error occurred while downloading the document!");
        }

        public async Task<ApiResult<SearchPageResponse<ClaimDocumentSearchOptions>>> GetClaimDocumentsByFilter(
       SearchPageRequest<ClaimDocumentSearchOptions> request, Guid claimId, GetClaimDocumentsOrderBy orderBy, bool orderByDesc = true)
        {
           
            try
            {
  
                var filterSearchPage = request.MapToSearchPage<ClaimDocument, ClaimDocumentSearchOptions>();
                // If there is no current user this throws, and the catch below turns it into a
                // server-error reply.
                var userId = _currentUserProvider.GetCurrentUser().Id;                
                DateTime.TryParse(request.SearchTerm, out DateTime dateSearchTerm);
                // The date is used only for the CreatedAt filter; an unparsable term leaves
                // MinValue, so "abc" matches no documents rather than all of them.
                dateSearchTerm = (request.FilterBy == ClaimDocumentSearchOptions.CreatedAt ? dateSearchTerm : DateTime.MinValue).Date;

                // Each option narrows the query on one column, and an unknown option returns the
                // query unchanged so only the claim and tenant limits apply.
                Func<IQueryable<ClaimDocument>, IQueryable<ClaimDocument>> dynamicFilterFunction = request.FilterBy switch
                {
                    ClaimDocumentSearchOptions.FileName => q => q.Where(r => r.FileName.Contains(request.SearchTerm)),
                    ClaimDocumentSearchOptions.CreatedAt => q => q
                    .Where(r => r.CreatedAt.Date == dateSearchTerm),
                    ClaimDocumentSearchOptions.CreatedBy => q => q.Where(r => r.CreatedBy.Username.UniqueName.Contains(request.SearchTerm)),
                    _ => q => q                  
                };

                // CreatedBy is included because both the CreatedBy filter and the mapping below
                // read CreatedBy.Username.UniqueName.
                var query = _context.ClaimDocuments.Where(ac => ac.ClaimId == claimId)
                    .FilterByTenant(_tenantProvider)
                    .Include(x => x.CreatedBy).ApplyDynamicFilter(dynamicFilterFunction)
                    .AsQueryable<ClaimDocument>();

                // Sorting comes after filtering and before paging, so each page is cut from the
                // ordered set; orderByDesc defaults to true, so newest or last-alphabetical come
                // first unless the caller asks otherwise.
                if (orderBy != GetClaimDocumentsOrderBy.Nothing)
                {
                    query = orderBy switch
                    {
                        GetClaimDocumentsOrderBy.GetClaimDocumentFileName => orderByDesc ? query.OrderByDescending(u => u.FileName) : query.OrderBy(u => u.FileName),
                        GetClaimDocumentsOrderBy.GetClaimDocumentCreatedAt => orderByDesc ? query.OrderByDescending(u => u.CreatedAt) : query.OrderBy(u => u.CreatedAt),
                        GetClaimDocumentsOrderBy.GetClaimDocumentCreatedBy => orderByDesc ? query.OrderByDescending(u => u.CreatedBy.Username.UniqueName) : query.OrderBy(u => u.CreatedBy.Username.UniqueName),
                        _ => query,
                    };
                }

                var pagedList = await query.ToSearchPageAsync(filterSearchPage);

                // An empty page, including one past the last, is reported as not found rather than
                // as an empty success.
                if (pagedList is null || !pagedList.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Steps Found!");
                }

                var claimStepsList = pagedList.Data.ToList();
                if (!claimStepsList.Any())
                    return ApiResult.ResponseNotFound("No Steps Found!");

                var claimStepsCount = claimStepsList.Count();

                ICollection<ClaimDocumentResponse> claimsResponse = new List<ClaimDocumentResponse>();

                foreach (var step in claimStepsList)
                {
                    claimsResponse.Add(

                        new ClaimDocumentResponse
                        (
                           step.Id,
                           step.FileName,
                           step.FilePath,
                           step.CreatedAt,
                           step.CreatedBy.Username.UniqueName,
                           CreatedAtFormatted: step.CreatedAtFormatted,
                           UpdatedAtFormatted: step.UpdatedAtFormatted,
                           CreatedAtTimeOnlyFormatted: step.CreatedAtTimeOnlyFormatted,
                           CreatedAtDateOnlyFormatted: step.CreatedAtDateOnlyFormatted,
                           UpdatedAtTimeOnlyFormatted: step.UpdatedAtTimeOnlyFormatted,
                           UpdatedAtDateOnlyFormatted: step.UpdatedAtDateOnlyFormatted
                        )
                  );
                }

                // The paging metadata comes from the paged entity list, and its Data is then
                // replaced with the mapped responses so counts and page numbers stay those of the
                // query.
                var result = pagedList.MapToSearchPageResponse();

                result.Data = claimsResponse;

                return ApiResult.ResponseSuccess(result);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred, because database errors often wrap
                // the useful detail one level down.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }

}
