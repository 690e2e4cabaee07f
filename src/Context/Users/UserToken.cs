/*
 * One issued token pair, kept as the salted hashes of its access and refresh tokens.
 */
namespace DalriNex.EvoMini.Context.Users;

public class UserToken
{
    public Guid Id { get; set; }
    public string Access { get; set; } = "";
    public string Refresh { get; set; } = "";
    public DateTime AccessExpiresAt { get; set; }
    public DateTime RefreshExpiresAt { get; set; }
    public DateTime GeneratedAt { get; set; }
    public long UserId { get; set; }
    public User User { get; set; } = null!;
}
