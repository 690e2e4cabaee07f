/*
 * An account. The password and the reset-password token are kept only as hashes.
 */
namespace DalriNex.EvoMini.Context.Users;

public class User
{
    public long Id { get; set; }
    public string Identifier { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public bool CanLogIn { get; set; }
    public bool Deleted { get; set; }
    public DateTime? LastConnectionAt { get; set; }
    public string? ResetPasswordTokenHash { get; set; }
    public DateTime? ResetPasswordTokenExpiresAt { get; set; }
    public List<Role> Roles { get; set; } = [];

    /// <summary>
    /// The grants of the user's roles not flagged Deleted, each once.
    /// </summary>
    public IEnumerable<Grant> GetGrants()
        => Roles.Where(r => !r.Deleted).SelectMany(r => r.Grants).DistinctBy(g => g.Code);
}
