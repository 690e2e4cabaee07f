/*
 * Users: sign-in lookup.
 */
namespace DalriNex.EvoMini.JobCode.Managers.User;

using Microsoft.EntityFrameworkCore;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Users;
using DalriNex.Security;

public class UsersManager
{
    protected EvoDbContext _dbContext;
    protected IHash _hash;

    public UsersManager(EvoDbContext dbContext, IHash hash)
    {
        _dbContext = dbContext;
        _hash = hash;
    }

    /// <summary>
    /// The user who may sign in with this identifier (or email, when useEmailAsIdentifier) and
    /// password, with its roles not flagged Deleted and their grants; else null.
    /// </summary>
    public virtual User? GetUserByIdentifierPassword(string identifier, string password, bool useEmailAsIdentifier)
    {
        var user = _dbContext.Users
            .Include(u => u.Roles.Where(r => !r.Deleted)).ThenInclude(r => r.Grants)
            .FirstOrDefault(u => (useEmailAsIdentifier ? u.Email : u.Identifier) == identifier && !u.Deleted && u.CanLogIn);
        return user != null && _hash.CompareTextAndHash(password, user.PasswordHash, user.PasswordSalt) ? user : null;
    }
}
