/*
 * What PUT /me takes.
 */
namespace DalriNex.EvoMini.JobCode.Models.Users.User.Me;

public class Update
{
    public string Email { get; set; } = "";
}
