/*
 * The grants a user holds, as a list.
 */
namespace DalriNex.EvoMini.JobCode.Managers.User;

using Microsoft.EntityFrameworkCore;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Users;
using static DalriNex.EvoMini.JobCode.Dependancies.QueryableEx;
using DalriNex.EvoMini.JobCode.Models.MetaData;

public class GrantsManager
{
    protected EvoDbContext _dbContext;

    public GrantsManager(EvoDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The grants of the caller's roles not flagged Deleted, filtered on their code, ordered and
    /// paged.
    /// </summary>
    public virtual List<Grant> FetchAllGrants(long loggedUserId, ref Pagination pagination, string? orderby, string? order, SearchQuery searchQuery)
    {
        var user = _dbContext.Users.Include(u => u.Roles).ThenInclude(r => r.Grants).First(u => u.Id == loggedUserId);
        var query = user.GetGrants().AsQueryable();
        if (!string.IsNullOrEmpty(searchQuery.Search))
            query = query.Where(g => g.Code.Contains(searchQuery.Search));
        return query.OrderBy(orderby, order).Paginate(pagination).ToList();
    }
}
