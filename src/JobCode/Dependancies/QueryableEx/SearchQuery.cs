/*
 * The text that a list is filtered with (query string "search"); null when none was given.
 */
namespace DalriNex.EvoMini.JobCode.Dependancies.QueryableEx;

public class SearchQuery
{
    public string? Search { get; set; }
}
