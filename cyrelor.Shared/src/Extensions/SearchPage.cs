namespace cyrelor.Shared.Extensions;

/// <summary>
/// What a caller asks for: a search term, the page and its size, and what to search by.
/// </summary>
public class SearchPageRequest<Q>
{
    public string? SearchTerm { get; set; }
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 10;
    public Q FilterBy { get; set; }
}

/// <summary>
/// A request with its totals and the deferred query of the page's rows.
/// </summary>
public class SearchPage<T, Q> : SearchPageRequest<Q>
{
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    public bool HasPrevious { get; set; }
    public bool HasNext { get; set; }
    public IQueryable<T> Data { get; set; }
}

/// <summary>
/// The page's totals with the rows the service maps into Data.
/// </summary>
public class SearchPageResponse<Q> : SearchPageRequest<Q>
{
    public int TotalCount { get; set; }
    /// <summary>
    /// The name the claim repository's SQL listing gives TotalCount.
    /// </summary>
    public int TotalRecords { get => TotalCount; set => TotalCount = value; }
    public int TotalPages { get; set; }
    public bool HasPrevious { get; set; }
    public bool HasNext { get; set; }
    public dynamic? Data { get; set; }
}
