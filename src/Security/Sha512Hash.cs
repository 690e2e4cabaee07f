/*
 * IHash as an HMAC-SHA512 keyed with the salt, written as hexadecimal text.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalriNex.Security;

public class Sha512Hash : IHash
{
    public (string, string) Hash(string text, string? salt = null)
    {
        // A new salt is 32 random bytes as 64 hexadecimal characters; its UTF-8 text, not the raw
        // bytes, keys the HMAC.
        salt ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        return (Convert.ToHexString(HMACSHA512.HashData(Encoding.UTF8.GetBytes(salt), Encoding.UTF8.GetBytes(text))), salt);
    }

    /// <summary>
    /// Recomputes with the stored salt and compares in fixed time; the uppercase hex from
    /// ToHexString matches only a stored hash in the same case.
    /// </summary>
    public bool CompareTextAndHash(string text, string hash, string salt)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Hash(text, salt).Item1), Encoding.UTF8.GetBytes(hash));
}
