/*
 * What lists use: the search text of the request, ordering by a property named at run time, and
 * paging that records the total count on the Pagination.
 */
using System.Linq.Expressions;
using System.Reflection;
using DalriNex.EvoMini.JobCode.Models.MetaData;

namespace DalriNex.EvoMini.JobCode.Dependancies;

public static class QueryableEx
{
    /// <summary>
    /// The text that a list is filtered with (query string "search"); null when none was given.
    /// </summary>
    public class SearchQuery
    {
        public string? Search { get; set; }
    }

    /// <summary>
    /// Orders by the property named orderBy (any case), descending when order is "desc". No
    /// orderBy leaves the order as it is; an unknown property or order is an InvalidArgument.
    /// </summary>
    public static IQueryable<T> OrderBy<T>(this IQueryable<T> query, string? orderBy, string? order)
    {
        if (string.IsNullOrEmpty(orderBy))
            return query;
        var property = typeof(T).GetProperty(orderBy, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property == null || property.PropertyType.IsClass && property.PropertyType != typeof(string))
            throw new JobException($"Cannot order by {orderBy}", JobException.TypeError.InvalidArgument);
        bool descending = order?.ToLower() switch
        {
            null or "" or "asc" => false,
            "desc" => true,
            _ => throw new JobException($"Order must be asc or desc, not {order}", JobException.TypeError.InvalidArgument)
        };
        var parameter = Expression.Parameter(typeof(T));
        var key = Expression.Lambda(Expression.Property(parameter, property), parameter);
        return query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), descending ? "OrderByDescending" : "OrderBy",
            [typeof(T), property.PropertyType], query.Expression, Expression.Quote(key)));
    }

    /// <summary>
    /// Sets the total count on the pagination and returns its page.
    /// </summary>
    public static IQueryable<T> Paginate<T>(this IQueryable<T> query, Pagination pagination)
    {
        pagination.TotalCount = query.Count();
        return query.Skip((pagination.Page - 1) * pagination.PageSize).Take(pagination.PageSize);
    }
}
