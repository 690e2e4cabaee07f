/*
 * Holds the tokens returned after login and their expiry time; either token may be null.
 */
using DalriNex.EvoMini.JobCode;

namespace DalriNex.EvoMini.Api.Models.Users.Auth;

public class LoginResponse
{          
    public string? AccessToken{get; set; }
    public string? RefreshToken{get; set; }        
    public DateTime Expires { get; set; } 
}
