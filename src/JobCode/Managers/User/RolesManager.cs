/*
 * Roles and their grants. A role ranking above the caller (a smaller Level than the caller's
 * rank) is refused and left out of lists; Level 0 is kept for the basic role. Every change sends
 * Sig_RoleUpdated, a deletion Sig_RoleDeleted, so the cached grants follow.
 */
namespace DalriNex.EvoMini.JobCode.Managers.User;

using Microsoft.EntityFrameworkCore;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Users;
using static DalriNex.EvoMini.JobCode.Dependancies.QueryableEx;
using DalriNex.EvoMini.JobCode.Dependancies.Signals;
using DalriNex.EvoMini.JobCode.Models.MetaData;
using RoleModel = DalriNex.EvoMini.JobCode.Models.Users.Role;

public class RolesManager
{
    protected EvoDbContext _dbContext;
    protected SignalDispatcher _signals;

    public RolesManager(EvoDbContext dbContext, SignalDispatcher signals)
    {
        _dbContext = dbContext;
        _signals = signals;
    }

    public virtual Role CreateRole(RoleModel.Create data, long loggedUserId)
    {
        _CheckLevel(data.Level, loggedUserId);
        if (_dbContext.Roles.Any(r => r.Code == data.Code))
            throw new JobException($"Role {data.Code} already exists", JobException.TypeError.AlreadyExists);
        var role = new Role { Code = data.Code, Level = data.Level, CanAdminItself = data.CanAdminItself, Grants = _FindGrants(data.Grants) };
        _dbContext.Roles.Add(role);
        _dbContext.SaveChanges(loggedUserId);
        return role;
    }

    /// <summary>
    /// The role not flagged Deleted, with its grants: 404 when there is none, 403 when it ranks
    /// above the caller.
    /// </summary>
    public virtual Role FetchRole(string code, long loggedUserId)
    {
        var role = _dbContext.Roles.Include(r => r.Grants).FirstOrDefault(r => r.Code == code && !r.Deleted)
            ?? throw new JobException($"Role {code} not found", JobException.TypeError.NotFound);
        if (role.Level < _dbContext.GetUserLevel(loggedUserId))
            throw new JobException($"Role {code} has a greater level than yours", JobException.TypeError.Forbideen);
        return role;
    }

    public virtual List<Role> FetchAllRoles(long loggedUserId, ref Pagination pagination, string? orderby, string? order, SearchQuery searchQuery)
    {
        int level = _dbContext.GetUserLevel(loggedUserId);
        var query = _dbContext.Roles.Where(r => !r.Deleted && r.Level >= level);
        if (!string.IsNullOrEmpty(searchQuery.Search))
            query = query.Where(r => r.Code.Contains(searchQuery.Search));
        return query.OrderBy(orderby, order).Paginate(pagination).ToList();
    }

    public virtual List<Grant> FetchRoleGrants(string code, long loggedUserId) => FetchRole(code, loggedUserId).Grants;

    public virtual void UpdateRole(string code, RoleModel.Update data, long loggedUserId)
    {
        _CheckLevel(data.Level, loggedUserId);
        var role = _FetchRoleToChange(code, loggedUserId);
        role.Level = data.Level;
        role.CanAdminItself = data.CanAdminItself;
        _SaveAndSignal(role, loggedUserId);
    }

    public virtual void AddGrantToRole(string code, string grant, long loggedUserId)
    {
        var role = _FetchRoleToChange(code, loggedUserId);
        role.Grants.AddRange(_FindGrants([grant]).Except(role.Grants));
        _SaveAndSignal(role, loggedUserId);
    }

    public virtual void UpdateRoleGrants(string code, List<string> grants, long loggedUserId)
    {
        var role = _FetchRoleToChange(code, loggedUserId);
        var found = _FindGrants(grants);
        role.Grants.Clear();
        role.Grants.AddRange(found);
        _SaveAndSignal(role, loggedUserId);
    }

    public virtual void RemoveGrantToRole(string code, string grant, long loggedUserId)
    {
        var role = _FetchRoleToChange(code, loggedUserId);
        var found = _FindGrants([grant]);
        role.Grants.RemoveAll(found.Contains);
        _SaveAndSignal(role, loggedUserId);
    }

    /// <summary>
    /// Flags the role Deleted; the basic role (Level 0) cannot be deleted.
    /// </summary>
    public virtual void DeleteRole(string code, long loggedUserId)
    {
        var role = _FetchRoleToChange(code, loggedUserId);
        if (role.Level == 0)
            throw new JobException($"Role {code} is the basic role", JobException.TypeError.Forbideen);
        role.Deleted = true;
        _dbContext.SaveChanges(loggedUserId);
        _signals.Send("Sig_RoleDeleted", new() { ["roleCode"] = role.Code });
    }

    /// <summary>
    /// A role's Level cannot be 0 (400) nor rank above the caller (403).
    /// </summary>
    private void _CheckLevel(int level, long loggedUserId)
    {
        if (level == 0)
            throw new JobException("Level 0 is kept for the basic role", JobException.TypeError.InvalidArgument);
        if (level < _dbContext.GetUserLevel(loggedUserId))
            throw new JobException("The level cannot be greater than yours", JobException.TypeError.Forbideen);
    }

    /// <summary>
    /// FetchRole, refused (403) when the caller holds the role and the role cannot admin itself.
    /// </summary>
    private Role _FetchRoleToChange(string code, long loggedUserId)
    {
        var role = FetchRole(code, loggedUserId);
        if (!role.CanAdminItself && _dbContext.Users.Any(u => u.Id == loggedUserId && u.Roles.Any(r => r.Code == code)))
            throw new JobException($"Role {code} cannot admin itself", JobException.TypeError.Forbideen);
        return role;
    }

    /// <summary>
    /// The grants of these codes; an unknown code is an InvalidArgument.
    /// </summary>
    private List<Grant> _FindGrants(List<string> codes)
    {
        var grants = _dbContext.Grants.Where(g => codes.Contains(g.Code)).ToList();
        var unknown = codes.Except(grants.Select(g => g.Code)).ToList();
        if (unknown.Count > 0)
            throw new JobException($"Grant {string.Join(", ", unknown)} not found", JobException.TypeError.InvalidArgument);
        return grants;
    }

    private void _SaveAndSignal(Role role, long loggedUserId)
    {
        _dbContext.SaveChanges(loggedUserId);
        _signals.Send("Sig_RoleUpdated", new() { ["roleCode"] = role.Code });
    }
}
