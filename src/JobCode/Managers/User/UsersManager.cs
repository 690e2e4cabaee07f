/*
 * Users: sign-in lookup, accounts, their passwords and roles, and password recovery by mail. A
 * user ranking above the caller (its rank smaller than the caller's) is refused and left out of
 * lists. Every change sends Sig_UserUpdated, a deletion Sig_UserDeleted, so the cached grants
 * follow.
 */
namespace DalriNex.EvoMini.JobCode.Managers.User;

using System.Net.Mail;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Users;
using DalriNex.EvoMini.JobCode.Dependancies.Signals;
using DalriNex.EvoMini.JobCode.Models.MetaData;
using DalriNex.Security;
using static DalriNex.EvoMini.JobCode.Dependancies.QueryableEx;
using UserModel = DalriNex.EvoMini.JobCode.Models.Users.User;

public class UsersManager
{
    protected EvoDbContext _dbContext;
    protected IHash _hash;
    protected IConfiguration _config;
    protected SignalDispatcher _signals;

    public UsersManager(EvoDbContext dbContext, IHash hash, IConfiguration config, SignalDispatcher signals)
    {
        _dbContext = dbContext;
        _hash = hash;
        _config = config;
        _signals = signals;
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

    public virtual User CreateUser(UserModel.Create data, long loggedUserId)
    {
        _CheckPassword(data.Password);
        _CheckFree(data.Identifier, data.Email, 0);
        var user = new User { Identifier = data.Identifier, Email = data.Email, CanLogIn = data.CanLogIn, Roles = _FindRoles(data.Roles, loggedUserId) };
        _SetPassword(user, data.Password);
        _dbContext.Users.Add(user);
        _dbContext.SaveChanges(loggedUserId);
        return user;
    }

    /// <summary>
    /// The user not flagged Deleted, with its roles: 404 when there is none, 403 when it ranks
    /// above the caller.
    /// </summary>
    public virtual User FetchUserById(long id, long loggedUserId)
    {
        var user = _dbContext.Users.Include(u => u.Roles).FirstOrDefault(u => u.Id == id && !u.Deleted)
            ?? throw new JobException($"User {id} not found", JobException.TypeError.NotFound);
        if (_dbContext.GetUserLevel(id) < _dbContext.GetUserLevel(loggedUserId))
            throw new JobException($"User {id} has a greater role than yours", JobException.TypeError.Forbideen);
        return user;
    }

    public virtual List<User> FetchAllUsers(long loggedUserId, ref Pagination pagination, string? orderby, string? order, SearchQuery searchQuery)
    {
        int level = _dbContext.GetUserLevel(loggedUserId);
        var query = _dbContext.Users.Where(u => !u.Deleted && !u.Roles.Any(r => !r.Deleted && r.Level < level));
        if (!string.IsNullOrEmpty(searchQuery.Search))
            query = query.Where(u => u.Identifier.Contains(searchQuery.Search) || u.Email.Contains(searchQuery.Search));
        return query.OrderBy(orderby, order).Paginate(pagination).ToList();
    }

    public virtual List<Role> FetchRolesForUserId(long id, long loggedUserId)
        => FetchUserById(id, loggedUserId).Roles.Where(r => !r.Deleted).ToList();

    public virtual void UpdateUser(UserModel.Update data, long loggedUserId)
    {
        var user = FetchUserById(data.Id, loggedUserId);
        if (data.Password != null)
        {
            _CheckPassword(data.Password);
            _SetPassword(user, data.Password);
        }
        if (data.Email != null)
        {
            _CheckFree(null, data.Email, user.Id);
            user.Email = data.Email;
        }
        user.CanLogIn = data.CanLogIn;
        _SaveAndSignal(user, loggedUserId);
    }

    public virtual void UpdateUserPassword(long id, string password, long loggedUserId)
    {
        _CheckPassword(password);
        var user = FetchUserById(id, loggedUserId);
        _SetPassword(user, password);
        _SaveAndSignal(user, loggedUserId);
    }

    public virtual void UpdateUserRoles(long id, IEnumerable<string> roles, long loggedUserId)
    {
        var user = FetchUserById(id, loggedUserId);
        var found = _FindRoles(roles, loggedUserId);
        user.Roles.Clear();
        user.Roles.AddRange(found);
        _SaveAndSignal(user, loggedUserId);
    }

    /// <summary>
    /// Flags the user Deleted: it is then not found and cannot sign in.
    /// </summary>
    public virtual void DeleteUser(long id, long loggedUserId)
    {
        var user = FetchUserById(id, loggedUserId);
        user.Deleted = true;
        _dbContext.SaveChanges(loggedUserId);
        _signals.Send("Sig_UserDeleted", new() { ["userId"] = user.Id });
    }

    /// <summary>
    /// Makes a random token for the user of this email, keeps its hash and expiry, and mails the
    /// token to that address. An email of no user does nothing, so the answer is the same and
    /// tells no one which emails are registered.
    /// </summary>
    public virtual async Task RequestResetPasswordToken(string email)
    {
        var user = _dbContext.Users.FirstOrDefault(u => u.Email == email && !u.Deleted);
        if (user == null)
            return;
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        user.ResetPasswordTokenHash = _HashResetToken(token);
        user.ResetPasswordTokenExpiresAt = DateTime.UtcNow.AddMinutes(_config.GetValue<double>("EvoMini:ResetPassword:ExpirationInMinutes"));
        _dbContext.SaveChanges(user.Id);

        var mail = _config.GetSection("EvoMini:Mail");
        using var client = new SmtpClient(mail["Host"], mail.GetValue<int>("Port"));
        if (!string.IsNullOrEmpty(mail["PickupDirectory"]))
        {
            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            client.PickupDirectoryLocation = Directory.CreateDirectory(mail["PickupDirectory"]!).FullName;
        }
        await client.SendMailAsync(new MailMessage(mail["From"]!, user.Email, "Password reset", $"To reset your password, use this token: {token}")
        {
            BodyTransferEncoding = System.Net.Mime.TransferEncoding.SevenBit
        });
    }

    /// <summary>
    /// The user of this reset token: 404 when no user has it, EXPIRED_PASSWORD_TOKEN once it has
    /// expired.
    /// </summary>
    public virtual User CheckResetPasswordToken(string token)
    {
        string hash = _HashResetToken(token);
        var user = _dbContext.Users.FirstOrDefault(u => u.ResetPasswordTokenHash == hash && !u.Deleted)
            ?? throw new JobException("Reset password token not found", JobException.TypeError.NotFound);
        if (user.ResetPasswordTokenExpiresAt < DateTime.UtcNow)
            throw new JobException("Reset password token expired", JobException.TypeError.EXPIRED_PASSWORD_TOKEN);
        return user;
    }

    /// <summary>
    /// Sets the password of the token's user; the token is then used up.
    /// </summary>
    public virtual User ResetPasswordFromToken(string token, string password)
    {
        _CheckPassword(password);
        var user = CheckResetPasswordToken(token);
        _SetPassword(user, password);
        user.ResetPasswordTokenHash = null;
        user.ResetPasswordTokenExpiresAt = null;
        _SaveAndSignal(user, user.Id);
        return user;
    }

    /// <summary>
    /// A password needs 8 or more characters, an upper-case letter, a lower-case letter and a
    /// digit.
    /// </summary>
    private static void _CheckPassword(string? password)
    {
        if (password == null || password.Length < 8 || !password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))
            throw new JobException("The password needs 8 or more characters, an upper-case letter, a lower-case letter and a digit", JobException.TypeError.InvalidArgument);
    }

    /// <summary>
    /// Refuses (409) an identifier or email that another user than userId already has.
    /// </summary>
    private void _CheckFree(string? identifier, string email, long userId)
    {
        if (_dbContext.Users.Any(u => u.Id != userId && (u.Identifier == identifier || u.Email == email)))
            throw new JobException("Identifier or email already exists", JobException.TypeError.AlreadyExists);
    }

    /// <summary>
    /// The roles of these codes: an unknown one is an InvalidArgument, one ranking above the
    /// caller is refused.
    /// </summary>
    private List<Role> _FindRoles(IEnumerable<string> codes, long loggedUserId)
    {
        var roles = _dbContext.Roles.Where(r => codes.Contains(r.Code) && !r.Deleted).ToList();
        var unknown = codes.Except(roles.Select(r => r.Code)).ToList();
        if (unknown.Count > 0)
            throw new JobException($"Role {string.Join(", ", unknown)} not found", JobException.TypeError.InvalidArgument);
        if (roles.Any(r => r.Level < _dbContext.GetUserLevel(loggedUserId)))
            throw new JobException("A role has a greater level than yours", JobException.TypeError.Forbideen);
        return roles;
    }

    private void _SetPassword(User user, string password)
        => (user.PasswordHash, user.PasswordSalt) = _hash.Hash(password);

    private string _HashResetToken(string token)
        => _hash.Hash(token, _config["EvoMini:Auth:JwtSettings:TokenHashSalt"]).Item1;

    private void _SaveAndSignal(User user, long loggedUserId)
    {
        _dbContext.SaveChanges(loggedUserId);
        _signals.Send("Sig_UserUpdated", new() { ["userId"] = user.Id });
    }
}
