/*
 * Stores MER claim snapshots with a per-file import history and serves both back as filtered,
 * sorted pages. AddClaimSnapshotsAsync adds each uploaded claim together with a history row
 * pointing at it and writes them in one save. GetClaimsByFilter and GetFilteredFileUploadHistory
 * read tenant-scoped data, build a filter from the request's FilterBy and search term, apply
 * optional ordering and page through ToSearchPageAsync, answering not-found for an empty page.
 * DeleteFileUploadHistoryAndAllClaims removes one upload by its stored file name: its service
 * lines, claims and history rows in one save. The two read methods turn exceptions into
 * server-error results, while add and delete let them reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces.PaymentValidation;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Application.Responses.PaymentValidation.MERCalculation;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services.PaymentValidation
{
    /// <summary>
    /// Keeps the claims of MER imports: each claim of a file is saved with its service lines and
    /// one ImportedClaimForMER row naming the file, so the upload history is those rows grouped
    /// per file.
    /// </summary>
    public class ClaimSnapshotService : IClaimSnapshotService
    {
        /// <summary>
        /// Supplies the user id recorded on each history row.
        /// </summary>
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// Scopes every read and the delete to the current tenant through FilterByTenant.
        /// </summary>
        private readonly ITenantProvider _tenantProvider;
        private readonly DatabaseContext _context;

        public ClaimSnapshotService(ICurrentUserProvider currentUserProvider, ITenantProvider tenantProvider, DatabaseContext context)
        {
            _currentUserProvider = currentUserProvider;
            _tenantProvider = tenantProvider;
            _context = context;
        }

        public async Task<ApiResult> AddClaimSnapshotsAsync(FileUploadResponse request)
        {
            // A null request, a null claim list or an empty one is refused before anything is
            // added.
            if (request?.Claims == null || !request.Claims.Any())
            {
                return ApiResult.ResponseBadRequest("No claims to save.");
            }
            // Read once, so every history row of this upload carries the same importer.
            var userId = _currentUserProvider.GetCurrentUser().Id;
            foreach (var claim in request.Claims)
            {
                // The service lines go in with their claim; the history row ties the claim to the
                // uploaded file.
                _context.MERClaimSnapshots.Add(claim);
                // ImportedFileName is the name shown and searched in the history, and
                // UniqueFileName is the key the delete method looks up.
                _context.ImportedMERClaims.Add(new ImportedClaimForMER
                {
                    ImportedClaimSnapshotForMERId = claim.Id,
                    ImportedByID = userId,
                    ImportedFileName = request.FileName,
                    UniqueFileName = request.UploadedFileName
                });
            }
            // A single save writes the claims and history rows together, and since this method has
            // no catch, a failure here reaches the caller.
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Claims saved successfully!");
        }

        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetClaimsByFilter(SearchPageRequest<ClaimSearchOptions> request, GetMerClaimsOrderBy orderBy, bool orderByDesc = true)
        {
            try
            {
                var searchPage = request.MapToSearchPage<ClaimSnapshotForMER, ClaimSearchOptions>();
                // A missing term becomes empty, and an empty term in a Contains filter matches
                // every non-null value.
                var term = request.SearchTerm ?? string.Empty;
                // A range is parsed only for the two date filters; other filters get MinValue and
                // MaxValue, which their predicates never read.
                var (StartDate, EndDate) = request.FilterBy is ClaimSearchOptions.DateOfService or ClaimSearchOptions.CreatedDate
                    ? IAppService.ParseDateRange(term) : (DateTime.MinValue, DateTime.MaxValue);

                // The filter is handed to ToSearchPageAsync rather than applied here. Text options
                // match by Contains, while ids, MER and charge amount must equal the term exactly
                // in their text form. Date options keep dates inside the range, inclusive at both
                // ends, by date part only. Any other FilterBy value leaves the query unfiltered.
                Func<IQueryable<ClaimSnapshotForMER>, IQueryable<ClaimSnapshotForMER>> filter = request.FilterBy switch
                {
                    ClaimSearchOptions.ClaimID => q => q.Where(c => c.ClaimID.ToString() == term),
                    ClaimSearchOptions.ChargeId => q => q.Where(c => c.ChargeID.ToString() == term),
                    ClaimSearchOptions.PracticeName => q => q.Where(c => c.PracticeName!.Contains(term)),
                    ClaimSearchOptions.RenderingProvider => q => q.Where(c => c.RenderingProvider!.Contains(term)),
                    ClaimSearchOptions.PatientName => q => q.Where(c => c.PatientName!.Contains(term)),
                    ClaimSearchOptions.ResponsiblePayer => q => q.Where(c => c.ResponsiblePayer!.Contains(term)),
                    ClaimSearchOptions.PayerType => q => q.Where(c => c.PayerType!.Contains(term)),
                    ClaimSearchOptions.ServiceType => q => q.Where(c => c.ServiceType!.Contains(term)),
                    ClaimSearchOptions.Status => q => q.Where(c => c.Status!.Contains(term)),
                    ClaimSearchOptions.StatusCode => q => q.Where(c => c.StatusCode!.Contains(term)),
                    ClaimSearchOptions.MER => q => q.Where(c => c.MER.ToString() == term),
                    ClaimSearchOptions.ChargeAmount => q => q.Where(c => c.ChargeAmount.ToString() == term),
                    ClaimSearchOptions.DateOfService => q => q.Where(c => c.DateOfService!.Value.Date >= StartDate.Date && c.DateOfService.Value.Date <= EndDate.Date),
                    ClaimSearchOptions.CreatedDate => q => q.Where(c => c.CreatedDate!.Value.Date >= StartDate.Date && c.CreatedDate.Value.Date <= EndDate.Date),
                    _ => q => q
                };

                // Service lines are loaded with each claim and the tenant filter is applied before
                // any ordering.
                var query = _context.MERClaimSnapshots.Include(c => c.ServiceLines).FilterByTenant(_tenantProvider).AsQueryable();
                // With NoSort, or an order value not listed below, rows keep the order the
                // database returns.
                if (orderBy != GetMerClaimsOrderBy.NoSort)
                {
                    query = orderBy switch
                    {
                        GetMerClaimsOrderBy.ChargeId => orderByDesc ? query.OrderByDescending(c => c.ChargeID) : query.OrderBy(c => c.ChargeID),
                        GetMerClaimsOrderBy.PracticeName => orderByDesc ? query.OrderByDescending(c => c.PracticeName) : query.OrderBy(c => c.PracticeName),
                        GetMerClaimsOrderBy.RenderingProvider => orderByDesc ? query.OrderByDescending(c => c.RenderingProvider) : query.OrderBy(c => c.RenderingProvider),
                        GetMerClaimsOrderBy.PatientName => orderByDesc ? query.OrderByDescending(c => c.PatientName) : query.OrderBy(c => c.PatientName),
                        GetMerClaimsOrderBy.ResponsiblePayer => orderByDesc ? query.OrderByDescending(c => c.ResponsiblePayer) : query.OrderBy(c => c.ResponsiblePayer),
                        GetMerClaimsOrderBy.DateOfService => orderByDesc ? query.OrderByDescending(c => c.DateOfService) : query.OrderBy(c => c.DateOfService),
                        GetMerClaimsOrderBy.CreatedAt => orderByDesc ? query.OrderByDescending(c => c.CreatedAt) : query.OrderBy(c => c.CreatedAt),
                        GetMerClaimsOrderBy.AgingBucket => orderByDesc ? query.OrderByDescending(c => c.AgingBucket) : query.OrderBy(c => c.AgingBucket),
                        GetMerClaimsOrderBy.ChargeAmount => orderByDesc ? query.OrderByDescending(c => c.ChargeAmount) : query.OrderBy(c => c.ChargeAmount),
                        GetMerClaimsOrderBy.Mer => orderByDesc ? query.OrderByDescending(c => c.MER) : query.OrderBy(c => c.MER),
                        GetMerClaimsOrderBy.TotalPayment => orderByDesc ? query.OrderByDescending(c => c.TotalPayment) : query.OrderBy(c => c.TotalPayment),
                        GetMerClaimsOrderBy.InsuranceBalance => orderByDesc ? query.OrderByDescending(c => c.InsuranceBalance) : query.OrderBy(c => c.InsuranceBalance),
                        GetMerClaimsOrderBy.PayerType => orderByDesc ? query.OrderByDescending(c => c.PayerType) : query.OrderBy(c => c.PayerType),
                        GetMerClaimsOrderBy.ServiceType => orderByDesc ? query.OrderByDescending(c => c.ServiceType) : query.OrderBy(c => c.ServiceType),
                        GetMerClaimsOrderBy.Status => orderByDesc ? query.OrderByDescending(c => c.Status) : query.OrderBy(c => c.Status),
                        _ => query
                    };
                }

                // Filtering and paging both happen inside ToSearchPageAsync, using the filter
                // built above.
                var claims = await query.ToSearchPageAsync(searchPage, filter);
                // A page with no rows is reported as not found rather than as an empty success.
                if (claims == null || !claims.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No claims Found!");
                }

                // The snapshots are what IClaimService.ExportClaimsFromMER takes back, so they are
                // handed out as they are, with their service lines.
                var response = claims.MapToSearchPageResponse<ClaimSnapshotForMER, ClaimSearchOptions>();
                // The paged snapshot entities replace the mapped response's data as they are.
                response.Data = claims.Data.ToList();
                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception e)
            {
                // Same error shaping as the other methods: the inner message if present, otherwise
                // the outer one.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        public async Task<ApiResult<SearchPageResponse<ImportedClaimSearchOptions>>> GetFilteredFileUploadHistory(SearchPageRequest<ImportedClaimSearchOptions> request, GetMerClaimHistoryOrderBy orderBy, bool orderByDesc = true)
        {
            try
            {
                var searchPage = request.MapToSearchPage<ImportedClaimsDto, ImportedClaimSearchOptions>();
                var term = request.SearchTerm ?? string.Empty;
                // Only the ImportedAt filter parses the term as a date range.
                var (StartDate, EndDate) = request.FilterBy == ImportedClaimSearchOptions.ImportedAt
                    ? IAppService.ParseDateRange(term) : (DateTime.MinValue, DateTime.MaxValue);

                // One entry per uploaded file: its rows counted, dated by the last of them.
                var files = _context.ImportedMERClaims.FilterByTenant(_tenantProvider)
                    .GroupBy(h => new { h.ImportedFileName, h.UniqueFileName, h.ImportedByID, ImportedBy = h.ImportedBy!.Username.UniqueName });
                // The grouping key includes the stored unique name, so two uploads of the same
                // file by the same user stay separate entries. The filters act on whole groups:
                // the count filter must equal the row count's text, for example "12", and the
                // ImportedAt filter tests the latest CreatedAt of the group, inclusive of both
                // dates.
                files = request.FilterBy switch
                {
                    ImportedClaimSearchOptions.FileName => files.Where(g => g.Key.ImportedFileName.Contains(term)),
                    ImportedClaimSearchOptions.ImportedBy => files.Where(g => g.Key.ImportedBy.Contains(term)),
                    ImportedClaimSearchOptions.ImportedClaimsCount => files.Where(g => g.Count().ToString() == term),
                    ImportedClaimSearchOptions.ImportedAt => files.Where(g => g.Max(h => h.CreatedAt).Date >= StartDate.Date && g.Max(h => h.CreatedAt).Date <= EndDate.Date),
                    _ => files
                };
                // Only file name, importer and import time can be sorted; any other value keeps
                // the database order.
                if (orderBy != GetMerClaimHistoryOrderBy.NoSort)
                {
                    files = orderBy switch
                    {
                        GetMerClaimHistoryOrderBy.FileName => orderByDesc ? files.OrderByDescending(g => g.Key.ImportedFileName) : files.OrderBy(g => g.Key.ImportedFileName),
                        GetMerClaimHistoryOrderBy.ImportedBy => orderByDesc ? files.OrderByDescending(g => g.Key.ImportedBy) : files.OrderBy(g => g.Key.ImportedBy),
                        GetMerClaimHistoryOrderBy.ImportedAt => orderByDesc ? files.OrderByDescending(g => g.Max(h => h.CreatedAt)) : files.OrderBy(g => g.Max(h => h.CreatedAt)),
                        _ => files
                    };
                }

                // Projecting before paging lets the database do the counting and take the maximum,
                // and ImportedAt becomes a string at this point.
                var page = await files.Select(g => new ImportedClaimsDto
                {
                    ImportedClaims = g.Count(),
                    ImportedByID = g.Key.ImportedByID,
                    ImportedBy = g.Key.ImportedBy,
                    ImportedAt = g.Max(h => h.CreatedAt).ToString(),
                    Filename = g.Key.ImportedFileName,
                    UniqueFileName = g.Key.UniqueFileName
                }).ToSearchPageAsync(searchPage);
                if (page == null || !page.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Imported Claims Found!");
                }

                // The page is materialised first, so the date formatting runs in memory once per
                // row, and the raw string is kept when formatting gives null or empty.
                var history = page.Data.ToList().Select(item =>
                {
                    var formattedDate = _context.GetDateInSettingsFormat(item.ImportedAt);
                    return new ImportedClaimHistoryResponse
                    {
                        ImportedAt = string.IsNullOrEmpty(formattedDate) ? item.ImportedAt : formattedDate,
                        ImportedBy = item.ImportedBy,
                        ImportedByID = item.ImportedByID,
                        ImportedClaims = item.ImportedClaims,
                        FileName = item.Filename,
                        UniqueFileName = item.UniqueFileName
                    };
                }).ToList();

                // The paging details come from the DTO page, and its data is swapped for the
                // formatted history entries.
                var response = page.MapToSearchPageResponse<ImportedClaimsDto, ImportedClaimSearchOptions>();
                response.Data = history;
                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// fileName is the stored (unique) name of the upload, the one batch of one import.
        /// </summary>
        public async Task<ApiResult> DeleteFileUploadHistoryAndAllClaims(string fileName)
        {
            // Matched on the stored unique name within the tenant, so the original upload name
            // finds nothing.
            var history = await _context.ImportedMERClaims.FilterByTenant(_tenantProvider).Where(h => h.UniqueFileName == fileName).ToListAsync();
            if (!history.Any())
            {
                return ApiResult.ResponseNotFound("No upload found with the file name specified!");
            }
            // The claim ids are gathered in memory so the two deletes below can test membership
            // with Contains.
            var claimIds = history.Select(h => h.ImportedClaimSnapshotForMERId ?? Guid.Empty).ToList();
            // Service lines are matched by their ClaimId and only marked for removal, like the
            // claims and history rows after them.
            _context.MERServiceLines.RemoveRange(_context.MERServiceLines.Where(l => claimIds.Contains(l.ClaimId)));
            _context.MERClaimSnapshots.RemoveRange(_context.MERClaimSnapshots.Where(c => claimIds.Contains(c.Id)));
            _context.ImportedMERClaims.RemoveRange(history);
            // Nothing is deleted until this single save, and there is no catch, so a failure here
            // reaches the caller.
            await _context.SaveChangesAsync();
            return ApiResult.ResponseSuccess("Deleted file upload history and all of its claims.");
        }
    }
}
