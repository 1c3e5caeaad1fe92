/*
 * Pages an IQueryable: MapToSearchPage copies request values into a SearchPage, ToSearchPageAsync
 * optionally filters, counts and slices the query, and MapToSearchPageResponse copies the paging
 * results back out without the data.
 */
using Microsoft.EntityFrameworkCore;

namespace cyrelor.Shared.Extensions
{
    public static class SearchPageExtension
    {
        public static async Task<SearchPage<T, Q>> ToSearchPageAsync<T, Q>(this IQueryable<T> query, SearchPage<T, Q> searchPage, Func<IQueryable<T>, IQueryable<T>>? filter = null)
        {
            if (filter != null)
                query = query.ApplyDynamicFilter(filter);

            // The count runs after the filter so totals and page limits describe the filtered
            // rows.
            searchPage.TotalCount = await query.CountAsync();
            searchPage.TotalPages = searchPage.PageSize > 0 ? (int)Math.Ceiling((double)searchPage.TotalCount / searchPage.PageSize) : 0;
            // Clamps the requested page into 1..TotalPages: with 45 rows and PageSize 10 there are
            // 5 pages and page 7 becomes 5; with no rows TotalPages is 0 and the page becomes 1,
            // so skip is 0.
            searchPage.CurrentPage = Math.Max(1, Math.Min(searchPage.CurrentPage, searchPage.TotalPages));
            int skip = (searchPage.CurrentPage - 1) * searchPage.PageSize;
            skip = Math.Max(0, skip);
            // Data stays a deferred query; the rows are fetched only when the caller enumerates
            // it.
            searchPage.Data = query.Skip(skip).Take(searchPage.PageSize);
            searchPage.HasPrevious = searchPage.CurrentPage > 1; // there is a previous page if the user isn't currently on page 1
            searchPage.HasNext = searchPage.CurrentPage < searchPage.TotalPages; //there is a next page if the user isn't currently the last page

            return searchPage;
        }

        public static IQueryable<T> ApplyDynamicFilter<T>(this IQueryable<T> query, Func<IQueryable<T>, IQueryable<T>>? filter)
        {
            if (filter == null)
                return query;
            return filter(query);
        }

        public static SearchPage<T, Q> MapToSearchPage<T, Q>(this SearchPageRequest<Q> request) =>
        new()
        {
            SearchTerm = request.SearchTerm,
            CurrentPage = request.CurrentPage,
            PageSize = request.PageSize,
            FilterBy = request.FilterBy
        };

        public static SearchPageResponse<Q> MapToSearchPageResponse<T, Q>(this SearchPage<T, Q> request) =>
        new()
        {
            SearchTerm = request.SearchTerm,
            CurrentPage = request.CurrentPage,
            PageSize = request.PageSize,
            FilterBy = request.FilterBy,
            TotalCount = request.TotalCount,
            TotalPages = request.TotalPages,
            HasNext = request.HasNext,
            HasPrevious = request.HasPrevious
        };
    }
}
