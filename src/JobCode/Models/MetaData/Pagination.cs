/*
 * Paging of a list: the page asked for (from 1), its size and sort key, and the total count of
 * matching items that the manager sets.
 */
namespace DalriNex.EvoMini.JobCode.Models.MetaData;

public class Pagination
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? SortBy { get; set; }
    public int TotalCount { get; set; }
}
