/*
 * Returns one page of the current tenant's claim-import history for a single app module. It
 * composes an EF query from a tenant-and-module scope, a visibility restriction and a
 * search-option filter, then applies optional sorting. It projects the rows to ImportedClaimsDto,
 * pages them with ToSearchPageAsync and rewraps each row as an ImportedClaimHistoryResponse with
 * the import time in the settings date format. Any exception thrown along the way becomes a
 * server-error result instead of propagating.
 */
using AutoMapper;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using cyrelor.Application.Interfaces;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;


namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{
    /// <summary>
    /// The orderByDesc flag only matters when orderBy names a column. With
    /// GetClaimHistoryOrderBy.None, rows come back in whatever order the database yields.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<ImportedClaimSearchOptions>>> GetFilteredFileUploadHistory(SearchPageRequest<ImportedClaimSearchOptions> request, Guid appModuleId,
        GetClaimHistoryOrderBy orderBy, bool orderByDesc = true)
    {
        try
        {
            // This converted request carries the paging values that ToSearchPageAsync applies to
            // the projected query further down.
            var data = request.MapToSearchPage<ImportedClaimsDto, ImportedClaimSearchOptions>();

            var currentUser = _currentUser.GetCurrentUser();
            var userId= currentUser.Id;


            // The Date filter lambda captures these two locals, so both must be definitely
            // assigned on every path. Only the Date case reads them, and it compares calendar days
            // inclusively at both ends. The other cases differ: ClaimImportedCount matches the
            // count's exact string form, so "12" finds 12 but "012" finds nothing, while FileName
            // and ImportedBy use substring matches.
            DateTime StartDate, EndDate;

            if (request.FilterBy != ImportedClaimSearchOptions.Date)
            {
                StartDate = DateTime.MinValue;
                // These full-range values are placeholders that satisfy the compiler; non-date
                // searches never use them.
                EndDate = DateTime.MaxValue;
            }
            else
            {
                // Parse the dates from the request
                (StartDate, EndDate) = IAppService.ParseDateRange(request.SearchTerm);
            }

            // Define the filter function based on the search option
            Func<IQueryable<ClaimImportedHistory>, IQueryable<ClaimImportedHistory>> filter = request.FilterBy switch
            {
                ImportedClaimSearchOptions.FileName => q => q.Where(r => r.ImportedFileName!.Contains(request.SearchTerm)),
                ImportedClaimSearchOptions.ClaimImportedCount => q => q.Where(r => r.ImportedClaimsCount.ToString() == request.SearchTerm),
                ImportedClaimSearchOptions.Date => q =>
                    q.Where(r => r.CreatedAt.Date >= StartDate.Date &&
                                 r.CreatedAt.Date <= EndDate.Date),
                ImportedClaimSearchOptions.ImportedBy => q => q.Where(r => r.ImportedBy.Username.UniqueName.Contains(request.SearchTerm)),
                _ => q => q // Default case returns all records without filtering
            };

            // The returned level decides whether the results are limited to the caller's own
            // imports.
            var visibilityLevel = await _visibilityLevelService.GetVisibilityAsync(userId, "File Upload History", appModuleId);

            // Only Own narrows the query, to rows whose ImportedByID is the current user. Branch
            // and every other level leave it unfiltered.
            Func<IQueryable<ClaimImportedHistory>, IQueryable<ClaimImportedHistory>> visibilityPredicate =
                visibilityLevel == PermissionVisibilityLevel.Branch
                    ? q => q
                    : visibilityLevel == PermissionVisibilityLevel.Own
                        ? q => q.Where(r => r.ImportedByID == userId)
                        : q => q;

            // Tenant and module scoping run before both dynamic filters. The includes load the
            // importer's username, which the ImportedBy filter, the ImportedBy sort and the
            // projection all read.
            var query = _context.ClaimImportedHistory
                                .Include(x => x.ImportedBy).ThenInclude(x => x.Username)
                                .Where(ic => ic.TenantId == _tenantProvider.GetCurrentTenantId() && ic.AppModuleId == appModuleId)
                                .ApplyDynamicFilter(visibilityPredicate)
                                .ApplyDynamicFilter(filter)
                                .AsQueryable();

            // Apply enum-based sorting
            if (orderBy != GetClaimHistoryOrderBy.None)
            {
                // An orderBy value without a matching case leaves the query unsorted, the same as
                // None.
                query = orderBy switch
                {
                    GetClaimHistoryOrderBy.ImportedFileName => orderByDesc ? query.OrderByDescending(u => u.ImportedFileName) : query.OrderBy(u => u.ImportedFileName),
                    GetClaimHistoryOrderBy.ImportedBy => orderByDesc ? query.OrderByDescending(u => u.ImportedBy.Username.UniqueName) : query.OrderBy(u => u.ImportedBy.Username.UniqueName),
                    GetClaimHistoryOrderBy.ImportedAt => orderByDesc ? query.OrderByDescending(u => u.CreatedAt) : query.OrderBy(u => u.CreatedAt),
                    _ => query
                };
            }

            // ImportedAt is truncated to the minute before ToString, so an import at 14:37:52
            // yields 14:37:00. ToSearchPageAsync then pages the projected query using the paging
            // values in data.
            var importedClaimsPage = await query
             .Select(g => new ImportedClaimsDto
             {
                 Id = g.Id,
                 ImportedClaims = g.ImportedClaimsCount,
                 ImportedByID = g.ImportedByID,
                 ImportedBy = g.ImportedBy.Username.UniqueName,
                 ImportedAt = new DateTime(g.CreatedAt.Year, g.CreatedAt.Month, g.CreatedAt.Day, g.CreatedAt.Hour, g.CreatedAt.Minute, 0).ToString(),
                 Filename= g.ImportedFileName,
                 UniqueFileName = g.UniqueFileName,
                 CreatedAtFormatted = g.CreatedAtFormatted,
                 CreatedAtDateOnlyFormatted = g.CreatedAtDateOnlyFormatted,
                 CreatedAtTimeOnlyFormatted = g.CreatedAtTimeOnlyFormatted,
                 UpdatedAtFormatted = g.UpdatedAtFormatted,
                 UpdatedAtDateOnlyFormatted = g.UpdatedAtDateOnlyFormatted,
                 UpdatedAtTimeOnlyFormatted = g.UpdatedAtTimeOnlyFormatted
             })
             .AsQueryable().ToSearchPageAsync(data);

            // An empty page is reported as not-found rather than as a successful empty list.
            if (importedClaimsPage == null || !importedClaimsPage.Data.Any())
                return ApiResult.ResponseNotFound("No Imported Claims Found!");

            var list = importedClaimsPage.Data.ToList();
            if (!list.Any())
                return ApiResult.ResponseNotFound("No Imported Claims Found!");

            var count = list.Count();

            // Prepare the response
            var respons = new List<ImportedClaimHistoryResponse>();
            foreach (var item in list)
            {
                // This reformats the projected ImportedAt string using the date format from
                // settings. When the result is null or empty, the raw string from the projection
                // is used instead.
                var formattedDate = _context.GetDateInSettingsFormat(item.ImportedAt);
                respons.Add(new ImportedClaimHistoryResponse
                {
                    Id = item.Id,
                    ImportedAt = string.IsNullOrEmpty(formattedDate) ? item.ImportedAt : formattedDate,
                    ImportedBy = item.ImportedBy,
                    ImportedByID= item.ImportedByID,
                    ImportedClaims = item.ImportedClaims,
                    FileName = item.Filename,
                    UniqueFileName = item.UniqueFileName,
                    CreatedAtFormatted = item.CreatedAtFormatted,
                    CreatedAtDateOnlyFormatted = item.CreatedAtDateOnlyFormatted,
                    CreatedAtTimeOnlyFormatted = item.CreatedAtTimeOnlyFormatted,
                    UpdatedAtFormatted = item.UpdatedAtFormatted,
                    UpdatedAtTimeOnlyFormatted = item.UpdatedAtTimeOnlyFormatted,
                    UpdatedAtDateOnlyFormatted = item.UpdatedAtDateOnlyFormatted
                });
            }

            // Convert search page data for response
            var searchpage = importedClaimsPage.MapToSearchPageResponse<ImportedClaimsDto, ImportedClaimSearchOptions>();
            // The response object comes from the DTO page, and only its Data is replaced with the
            // reformatted rows.
            searchpage.Data = respons;
            return ApiResult<ApiResult>.ResponseSuccess(searchpage);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one exists, so a wrapped database
            // error reports its underlying cause instead of the outer wrapper's text.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
}
