/*
 * The signed-in user's own account, through UsersManager with the user as its own caller.
 */
namespace DalriNex.EvoMini.JobCode.Managers.User;

using Microsoft.EntityFrameworkCore;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Users;
using DalriNex.EvoMini.JobCode.Models;
using UserModel = DalriNex.EvoMini.JobCode.Models.Users.User;

public class MeManager
{
    protected UsersManager _usersManager;
    protected EvoDbContext _dbContext;

    public MeManager(UsersManager usersManager, EvoDbContext dbContext)
    {
        _usersManager = usersManager;
        _dbContext = dbContext;
    }

    /// <summary>
    /// The user is both target and caller, so the rank check compares the user with itself and
    /// never refuses. A deleted user still gives 404.
    /// </summary>
    public virtual User FetchMe(long userId) => _usersManager.FetchUserById(userId, userId);

    public virtual List<Role> FetchMyRoles(long userId) => _usersManager.FetchRolesForUserId(userId, userId);

    /// <summary>
    /// Loads the roles and their grants directly. GetGrants drops roles flagged Deleted and
    /// repeated grant codes. A deleted or unknown user gives 404.
    /// </summary>
    public virtual IEnumerable<Grant> FetchMyGrants(long userId)
        => _dbContext.Users.Include(u => u.Roles).ThenInclude(r => r.Grants).FirstOrDefault(u => u.Id == userId && !u.Deleted)?.GetGrants()
            ?? throw new JobException($"User {userId} not found", JobException.TypeError.NotFound);

    public virtual UserModel.Detail UpdateMe(UserModel.Me.Update data, long userId)
    {
        var user = FetchMe(userId);
        // Only the email can change. Password stays null, so UpdateUser skips it, and CanLogIn is
        // copied from the account so it keeps its value. A null Email is skipped too.
        _usersManager.UpdateUser(new UserModel.Update { Id = userId, Email = data.Email, CanLogIn = user.CanLogIn }, userId);
        return user.ToDTO<UserModel.Detail>();
    }

    /// <summary>
    /// The password rules of UsersManager apply unchanged, with the user acting on its own account.
    /// </summary>
    public virtual void UpdateMyPassword(long userId, string password) => _usersManager.UpdateUserPassword(userId, password, userId);
}
