/*
 * Carries login credentials, and model validation rejects a request whose Identifier or Password
 * is missing or empty.
 */
namespace DalriNex.EvoMini.Api.Models.Auth
{
    public class LoginRequest
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string? Identifier { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string? Password { get; set; }
    }
}
