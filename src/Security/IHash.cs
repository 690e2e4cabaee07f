/*
 * Salted hashing of passwords, tokens and user ids. Hash returns the hash and the salt it used;
 * with no salt given a random one is made.
 */
namespace DalriNex.Security;

public interface IHash
{
    (string, string) Hash(string text, string? salt = null);
    bool CompareTextAndHash(string text, string hash, string salt);
}
