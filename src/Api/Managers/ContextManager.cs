/*
 * What the handlers read from the current request: the signed-in user's id, the paging and the
 * search text of the query string; and the paging metadata written back as a response header.
 */
using DalriNex.EvoMini.JobCode;
using static DalriNex.EvoMini.JobCode.Dependancies.QueryableEx;
using DalriNex.EvoMini.JobCode.Models.MetaData;
using Newtonsoft.Json;

namespace DalriNex.EvoMini.Api.Managers;

public class ContextManager
{
    protected IHttpContextAccessor _httpContextAccessor;
    protected AuthManager _authManager;

    public ContextManager(IHttpContextAccessor httpContextAccessor, AuthManager authManager)
    {
        _httpContextAccessor = httpContextAccessor;
        _authManager = authManager;
    }

    protected HttpContext _httpContext => _httpContextAccessor.HttpContext!;

    /// <summary>
    /// The id EvoAuthorizeFilter stored for this request, else the one of the bearer token; null
    /// when there is none, AccessDenied when AuthManager no longer knows it.
    /// </summary>
    public long? LoggedUserId
    {
        get
        {
            if (_httpContext.Items["LoggedUserId"] is long id)
                return id;
            string? token = _httpContext.Request.Headers.Authorization.FirstOrDefault()?.Split(" ").LastOrDefault();
            return string.IsNullOrWhiteSpace(token) ? null : _authManager.ValidateAccessTokenAndGetGrantsAndUserId(token).Item2
                ?? throw new JobException("Access token unknown", JobException.TypeError.AccessDenied);
        }
    }

    /// <summary>
    /// Reads the query values page (from 1, default 1), pageSize (default 20) and sortBy.
    /// </summary>
    public Pagination GetPagination()
    {
        var query = _httpContext.Request.Query;
        var pagination = new Pagination { SortBy = query["sortBy"].FirstOrDefault() };
        pagination.Page = _ReadPositive(query["page"].FirstOrDefault(), "page") ?? pagination.Page;
        pagination.PageSize = _ReadPositive(query["pageSize"].FirstOrDefault(), "pageSize") ?? pagination.PageSize;
        return pagination;
    }

    private static int? _ReadPositive(string? value, string name)
    {
        if (value == null)
            return null;
        if (!int.TryParse(value, out int number) || number < 1)
            throw new JobException($"{name} must be a number from 1", JobException.TypeError.InvalidArgument);
        return number;
    }

    public SearchQuery GetSearchQuery() => new() { Search = _httpContext.Request.Query["search"].FirstOrDefault() };

    /// <summary>
    /// Writes the pagination as JSON to the X-Pagination response header.
    /// </summary>
    public void AddMetadata(Pagination pagination)
    {
        _httpContext.Response.Headers["X-Pagination"] = JsonConvert.SerializeObject(pagination);
    }
}
