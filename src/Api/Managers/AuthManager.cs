/*
 * Issues pairs of signed JWTs and records each pair as one UserToken row that holds only salted
 * hashes of the two tokens. Each live pair is mirrored in the distributed cache under two keys.
 * The access hash maps to a JSON entry with the row id, user id and grant codes, and the refresh
 * hash maps to the row id alone. Validation and refresh always look in the cache first, so a
 * missing cache key makes a token unusable even when its row exists. LoadCacheFromDb and the
 * signal handlers rebuild or drop cache entries, and the invalidate methods remove both cache keys
 * and rows.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Microsoft.EntityFrameworkCore;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Users;
using DalriNex.EvoMini.Api.Models.Users.Auth;
using DalriNex.EvoMini.JobCode;
using DalriNex.Security;
using Newtonsoft.Json;
using DalriNex.EvoMini.JobCode.Dependancies.Signals;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using DalriNex.EvoMini.JobCode.Managers.User;

namespace DalriNex.EvoMini.Api.Managers
{
    public class AuthManager
    {
        /// <summary>
        /// Value stored under an access-token cache key, serialized with Newtonsoft.Json. Grants
        /// are written as a JSON array through the Grants property, while _grants is marked
        /// JsonIgnore and holds the codes joined by commas.
        /// </summary>
        protected class AccessCacheEntry
        {
            public AccessCacheEntry() { }

            [JsonProperty]
            public string UserTokenId;
            [JsonProperty]
            public long UserId;
            [JsonProperty]
            public string[] Grants
            {
                get { return _grants.Split(','); }
                set { _grants = string.Join(',', value); }
            }
            [JsonIgnore]
            private string _grants = "";

        }

        /// <summary>
        /// Claim type under which the access token carries the salted hash of the user id, never
        /// the raw id; validation finds the claim by this name.
        /// </summary>
        public const string ClaimUserId = "UserId";

        protected UsersManager _usersManager;
        protected IConfiguration _config;
        protected IHash _hash;
        protected EvoDbContext _dbContext;
        protected IDistributedCache _cache;
        protected ILogger<AuthManager> _logger;

        public AuthManager(UsersManager usersManager, IConfiguration config, IHash hash, EvoDbContext dbContext, IDistributedCache cache, ILogger<AuthManager> logger)
        {
            _usersManager = usersManager;
            _config = config;
            _hash = hash;
            _dbContext = dbContext;
            _cache = cache;
            _logger = logger;
        }

        /// <summary>
        /// Probability that a cache-validated access token is checked against the database anyway.
        /// With the default 0.5, a draw of 0.73 stays on the cache path and a draw of 0.21 goes to
        /// the database. A value of 0 never checks unless forced, and 1 always checks.
        /// </summary>
        protected virtual float _chanceToEnforceAccessTokenCacheInfo => _config.GetSection("EvoMini").GetSection("Auth").GetValue<float>("ChanceToEnforceAccessTokenCacheInfo", 0.5f);
        /// <summary>
        /// Salt for hashing the user id into the access-token claim; changing it makes every issued
        /// token fail the user-id comparison.
        /// </summary>
        protected virtual string _userIdSalt => _config.GetSection("EvoMini").GetSection("Auth").GetValue<string>("UserIdSalt") ?? throw new JobException("UserIdSalt not found in configuration", JobException.TypeError.ConfigurationException);
        protected virtual string _cacheKeyPrefix => "auth:";
        /// <summary>
        /// Cache keys are a prefix followed by the token's salted hash, such as auth:access: plus
        /// the hash, so raw tokens never appear in the cache.
        /// </summary>
        protected virtual string _cacheKeyPrefixAccess => _cacheKeyPrefix + "access:";
        protected virtual string _cacheKeyPrefixRefresh => _cacheKeyPrefix + "refresh:";

        /// <summary>
        /// Salt for hashing whole tokens into stored and cached keys. Issuing and lookup must use
        /// the same salt, or every lookup misses.
        /// </summary>
        protected virtual string _tokenHashSalt => _config.GetSection("EvoMini").GetSection("Auth").GetSection("JwtSettings").GetValue<string>("TokenHashSalt") ?? throw new JobException("TokenHashSalt not found in configuration", JobException.TypeError.ConfigurationException);
        protected virtual string _jwtIssuer => _config.GetSection("EvoMini").GetSection("Auth")["JwtSettings:Issuer"] ?? throw new JobException("JwtSettings:Issuer not found in configuration", JobException.TypeError.ConfigurationException);
        protected virtual string _jwtAudience => _config.GetSection("EvoMini").GetSection("Auth")["JwtSettings:Audience"] ?? throw new JobException("JwtSettings:Audience not found in configuration", JobException.TypeError.ConfigurationException);
        protected virtual string _jwtSecret => _config.GetSection("EvoMini").GetSection("Auth")["JwtSettings:Secret"] ?? throw new JobException("JwtSettings:Secret not found in configuration", JobException.TypeError.ConfigurationException);

        /// <summary>
        /// Rewrites both cache keys for every row whose access or refresh lifetime has not ended,
        /// so an emptied cache matches the table again. Each key is removed before it is set.
        /// Grants come from the user's roles not flagged Deleted, so a user with no roles gets an
        /// empty array. A row whose User or Roles is null stops the whole rebuild with an
        /// exception, and later rows stay uncached.
        /// </summary>
        public virtual void LoadCacheFromDb()
        {
            // UserToken
            _dbContext.UserTokens
                .Include(t => t.User.Roles).ThenInclude(r => r.Grants)
                .Where(t => t.AccessExpiresAt > DateTime.UtcNow || t.RefreshExpiresAt > DateTime.UtcNow)
                .ToList()
                .ForEach(t =>
                {
                    var grantsArray = t.User?.Roles
                        ?.Where(r => !r.Deleted)
                        ?.SelectMany(r => r.Grants.Select(g => g.Code)).ToArray();
                    if (grantsArray != null)
                    {
                        string key = _cacheKeyPrefixAccess + t.Access;
                        _cache.Remove(key);
                        _cache.Set(key, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new AccessCacheEntry
                        {
                            UserTokenId = t.Id.ToString(),
                            Grants = grantsArray,
                            UserId = t.User.Id
                        })), new DistributedCacheEntryOptions().SetAbsoluteExpiration(t.AccessExpiresAt));
                        key = _cacheKeyPrefixRefresh + t.Refresh;
                        _cache.Remove(key);
                        _cache.Set(key, Encoding.UTF8.GetBytes(t.Id.ToString()), new DistributedCacheEntryOptions().SetAbsoluteExpiration(t.RefreshExpiresAt));
                    }
                    else
                        throw new System.Exception($"[LoadCacheFromDb] No grants found for user {t.User.Id}");
                });
        }

        /// <summary>
        /// Creates a token pair for the user, stores a row with the pair's hashes and lifetimes,
        /// and caches both keys. It returns the raw access token, the raw refresh token and the
        /// access expiry. Only the caller ever receives the raw tokens.
        /// </summary>
        protected virtual (string, string, DateTime) _GenerateTokens(User user)
        {
            double accessMinutes, refreshMinutes;
            try
            {
                // A setting that cannot be converted is wrapped in a ConfigurationException
                // JobException, with the original exception kept as the inner one.
                accessMinutes = Convert.ToDouble(_config.GetSection("EvoMini").GetSection("Auth")["JwtSettings:Access_ExpirationInMinutes"]);

            }
            catch (Exception ex)
            {
                throw new JobException("Bad JwtSettings:Access_ExpirationInMinutes settings", JobException.TypeError.ConfigurationException, null, ex);
            }
            try
            {
                refreshMinutes = Convert.ToDouble(_config.GetSection("EvoMini").GetSection("Auth")["JwtSettings:Refresh_ExpirationInMinutes"]);
            }
            catch (Exception ex)
            {
                throw new JobException("Bad JwtSettings:Refresh_ExpirationInMinutes settings", JobException.TypeError.ConfigurationException, null, ex);
            }

            // Both lifetimes start now. With 15 and 1440 minutes, a pair issued at 10:00 has
            // access ending at 10:15 and refresh ending at 10:00 the next day.
            var expiresAt = DateTime.UtcNow.AddMinutes(accessMinutes);
            var refreshExpiresAt = DateTime.UtcNow.AddMinutes(refreshMinutes);

            // Both tokens are signed with HMAC-SHA512. The refresh token uses the secret, issuer
            // and audience each suffixed with _REFRESH, so neither token validates where the other
            // is expected. Its only claim is a random number, which makes refresh tokens vary
            // between pairs; the access token's jti does the same for access tokens.
            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

            // Create access token
            string token = tokenHandler.WriteToken(
                tokenHandler.CreateToken(new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new List<Claim> {
                        new(ClaimUserId, _hash.Hash(user.Id.ToString(), _userIdSalt).Item1),
                        new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                    }),
                    Expires = expiresAt,
                    Issuer = _jwtIssuer,
                    Audience = _jwtAudience,
                    SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtSecret)), SecurityAlgorithms.HmacSha512),
                })
            );

            // Create refresh token
            string refreshToken = tokenHandler.WriteToken(
                tokenHandler.CreateToken(new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new List<Claim> {
                        new Claim(ClaimTypes.NameIdentifier, new Random().NextInt64().ToString())
                    }),
                    Expires = refreshExpiresAt,
                    Issuer = _jwtIssuer + "_REFRESH",
                    Audience = _jwtAudience + "_REFRESH",
                    SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtSecret + "_REFRESH")), SecurityAlgorithms.HmacSha512),
                })
            );

            // Store user tokens (hashed) in database
            var tokenHashed = _hash.Hash(token, _tokenHashSalt);
            // The first element of each hash result is what the row, the cache keys and every
            // later lookup use.
            var refreshTokenHashed = _hash.Hash(refreshToken, _tokenHashSalt);
            var userToken = new UserToken
            {
                Access = tokenHashed.Item1,
                Refresh = refreshTokenHashed.Item1,
                AccessExpiresAt = expiresAt,
                RefreshExpiresAt = refreshExpiresAt,
                GeneratedAt = DateTime.UtcNow,
                UserId = user.Id
            };
            // The row is saved before the cache writes, which store its Id. If saving throws,
            // nothing is cached and no tokens are returned.
            _dbContext.UserTokens.Add(userToken);
            _dbContext.SaveChanges(user.Id);

            // Cache user tokens & grants
            _cache.Set(_cacheKeyPrefixAccess + tokenHashed.Item1, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new AccessCacheEntry
            {
                UserTokenId = userToken.Id.ToString(),
                Grants = user.Roles.Where(r => !r.Deleted).SelectMany(r => r.Grants.Select(b => b.Code)).Distinct().ToArray(),
                UserId = user.Id
            })), new DistributedCacheEntryOptions().SetAbsoluteExpiration(expiresAt));
            // The access entry above takes grants from user.Roles not flagged Deleted, with
            // duplicates removed, so Roles and their Grants must already be loaded. The refresh key
            // holds only the row id. Each key expires together with its own token.
            _cache.Set(_cacheKeyPrefixRefresh + refreshTokenHashed.Item1, Encoding.UTF8.GetBytes(userToken.Id.ToString()), new DistributedCacheEntryOptions().SetAbsoluteExpiration(refreshExpiresAt));

            return (token, refreshToken, expiresAt);
        }

        /// <summary>
        /// Exchanges a refresh token for a new pair. It checks the signature, then the lifetime,
        /// then resolves the row through the refresh cache key. It issues the new pair before
        /// deleting the old row and both old cache keys, so a failure during generation leaves the
        /// old pair usable. Every rejection surfaces as an AccessDenied JobException.
        /// </summary>
        protected virtual (string, string, DateTime) _RefreshTokens(string refreshToken)
        {
            try
            {
                // Text that is not a JWT fails here; the malformed-token exception becomes
                // AccessDenied in the catch below.
                var token = new JwtSecurityToken(refreshToken);
                if (!_HasValidSignature(refreshToken, _jwtSecret + "_REFRESH", _jwtIssuer + "_REFRESH", _jwtAudience + "_REFRESH"))
                    throw new JobException("Bad refresh token", JobException.TypeError.AccessDenied);
                // Lifetime is checked here because the signature check ignores it.
                if (token.ValidFrom <= DateTime.UtcNow && token.ValidTo > DateTime.UtcNow)
                {
                    var rtHash = _cacheKeyPrefixRefresh + _hash.Hash(refreshToken, _tokenHashSalt).Item1;
                    // Only the cache decides whether the refresh token is still live: a key that
                    // was removed by an invalidation or has expired means rejection without a
                    // database lookup.
                    var userTokenIdFromCache = _cache.Get(rtHash);
                    if(userTokenIdFromCache == null)
                        throw new JobException("Refresh token not found", JobException.TypeError.AccessDenied);

                    var userTokenId = Encoding.UTF8.GetString(userTokenIdFromCache);
                    // A cached value that is not a Guid makes Guid.Parse throw FormatException,
                    // which is not caught here. User, Roles and Grants are loaded so
                    // _GenerateTokens can build the new grant list.
                    var userToken = _dbContext.UserTokens.Include(t => t.User.Roles).ThenInclude(r => r.Grants).FirstOrDefault(t => t.Id == Guid.Parse(userTokenId));
                    if (userToken == null)
                        throw new JobException("User token not found", JobException.TypeError.AccessDenied);

                    // Remove cached entries
                    var atHash = _cacheKeyPrefixAccess + userToken.Access;

                    // Generate new tokens
                    var ret = _GenerateTokens(userToken.User);

                    // Remove old access
                    _dbContext.UserTokens.Remove(userToken);
                    // The old access key was built from the row's Access hash before this delete,
                    // because the row is the only place here that keeps that hash.
                    _dbContext.SaveChanges(0);

                    // Removing both old keys stops the old access token from validating and the
                    // old refresh token from being reused.
                    _cache.Remove(rtHash);
                    _cache.Remove(atHash);

                    return ret;
                }
                else
                    throw new JobException("Refresh token expired", JobException.TypeError.AccessDenied);
            }
            catch (SecurityTokenMalformedException)
            {
                throw new JobException("Bad refresh token", JobException.TypeError.AccessDenied);
            }
        }

        /// <summary>
        /// Returns grant codes and the user id for a valid access token. It returns two nulls when
        /// a well-signed token has no cache entry or its user-id claim does not match the cached
        /// id. Format, signature and lifetime failures throw BadCoding, and a mismatch on the
        /// database path throws AccessDenied. forceCheckInDatabase skips the random draw and always
        /// takes the database path.
        /// </summary>
        public virtual (string[]?, long?) ValidateAccessTokenAndGetGrantsAndUserId(string accessToken, bool forceCheckInDatabase = false)
        {
            var token = new JwtSecurityToken(accessToken);
            // Rejects tokens from another issuer, and tokens whose algorithm is none, before any
            // key work.
            if (token == null || token.Issuer != _jwtIssuer || token.SignatureAlgorithm.Trim().ToLower() == "none")
                throw new JobException("Bad access token", JobException.TypeError.BadCoding);
            if (!_HasValidSignature(accessToken, _jwtSecret, _jwtIssuer, _jwtAudience))
                throw new JobException("Bad access token", JobException.TypeError.BadCoding);
            // Lifetime is checked here because _HasValidSignature leaves it out.
            if (token.ValidFrom > DateTime.UtcNow || token.ValidTo < DateTime.UtcNow) // Checks the expiration.
                throw new JobException("Access token expired", JobException.TypeError.BadCoding);

            string atHash = _cacheKeyPrefixAccess + _hash.Hash(accessToken, _tokenHashSalt).Item1;
            var cacheEntryBytes = _cache.Get(atHash);
            if (cacheEntryBytes == null)
                return (null, null);

            var cacheEntry = JsonConvert.DeserializeObject<AccessCacheEntry>(Encoding.UTF8.GetString(cacheEntryBytes));
            if (cacheEntry == null)
                return (null, null);

            // First throws InvalidOperationException when the token has no claim of this type.
            string userIdHashed = token.Claims.First(c => c.Type == ClaimUserId).Value;
            // On the cache path, the user id stored in the entry must hash to the token's claim,
            // which ties the entry to this token's user. Grants are then returned straight from
            // the cache.
            if (!forceCheckInDatabase && new Random().NextDouble() >= _chanceToEnforceAccessTokenCacheInfo)
            {
                if (!_hash.CompareTextAndHash(cacheEntry.UserId.ToString(), userIdHashed, _userIdSalt))
                    return (null, null);
                return (cacheEntry.Grants, cacheEntry.UserId);
            }
            else
            {
                // On the database path, the row named by the cache entry is reloaded with its
                // user's roles and grants, and that user's id is compared against the claim.
                var userToken = _dbContext.UserTokens.Include(t => t.User.Roles).ThenInclude(r => r.Grants).FirstOrDefault(t => t.Id == Guid.Parse(cacheEntry.UserTokenId));
                if (userToken != null)
                {
                    if (_hash.CompareTextAndHash(userToken.User.Id.ToString(), userIdHashed, _userIdSalt))
                    {
                        // The entry is rewritten with its unchanged bytes and an expiry taken from
                        // the row. The returned grants come from the database, but the cached
                        // grants stay as they were.
                        _cache.Remove(atHash);
                        _cache.Set(atHash, cacheEntryBytes, new DistributedCacheEntryOptions().SetAbsoluteExpiration(userToken.AccessExpiresAt));
                        return (userToken.User.GetGrants().Select(g => g.Code).ToArray(), userToken.User.Id);
                    }
                }
                // A missing row or a mismatched user removes the cache key, so later calls with
                // this token return two nulls instead of throwing again.
                _cache.Remove(atHash);
                throw new JobException($"User token {cacheEntry.UserTokenId} (user {cacheEntry.UserId}) not found (or not match infos) in database but found in cache.", JobException.TypeError.AccessDenied);
            }
        }

        /// <summary>
        /// Checks signature, issuer and audience only. Lifetime validation is off so each caller
        /// can report expiry with its own message. Only SecurityTokenException maps to false; other
        /// exceptions propagate.
        /// </summary>
        private bool _HasValidSignature(string jwt, string secret, string issuer, string audience)
        {
            try
            {
                new JwtSecurityTokenHandler().ValidateToken(jwt, new TokenValidationParameters
                {
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)),
                    ValidIssuer = issuer,
                    ValidAudience = audience,
                    ValidateLifetime = false
                }, out _);
                return true;
            }
            catch (SecurityTokenException)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the user by identifier and password, passing the UseEmailAsIdentifier setting,
        /// then stamps LastConnectionAt and issues a pair. An AccessDenied failure, including no
        /// matching user, becomes a 401 ApiException. Other JobExceptions are rethrown unchanged.
        /// </summary>
        public virtual LoginResponse Login(string identifier, string password)
        {
            try
            {
                var user = _usersManager.GetUserByIdentifierPassword(identifier, password, _config.GetSection("EvoMini").GetSection("Auth").GetValue<bool>("UseEmailAsIdentifier")) ?? throw new JobException("Identifier or password invalid", JobException.TypeError.AccessDenied);

                // The connection time is saved before tokens are generated, so it is recorded even
                // when generation fails.
                user.LastConnectionAt = DateTime.UtcNow;
                _dbContext.SaveChanges(user.Id);

                var tokens = _GenerateTokens(user);
                return new LoginResponse()
                {
                    AccessToken = tokens.Item1,
                    RefreshToken = tokens.Item2,
                    Expires = tokens.Item3
                };
            }
            catch (JobException ex)
            {
                if (ex.Type == JobException.TypeError.AccessDenied)
                {
                    throw new ApiException(StatusCodes.Status401Unauthorized, ex);
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// JobExceptions from _RefreshTokens pass through here without the 401 translation that
        /// Login applies.
        /// </summary>
        public virtual LoginResponse Refresh(string refreshToken)
        {
            var refresh = _RefreshTokens(refreshToken);
            return new LoginResponse()
            {
                AccessToken = refresh.Item1,
                RefreshToken = refresh.Item2,
                Expires = refresh.Item3
            };
        }

        /// <summary>
        /// Revokes a pair by its access token, removing the access key and every row with that
        /// access hash. The refresh key stays cached, so refreshing with the pair's refresh token
        /// then fails at the row lookup with "User token not found".
        /// </summary>
        public virtual void InvalidateAccessToken(string accessToken)
        {
            var tokenHash = _hash.Hash(accessToken, _tokenHashSalt);
            _cache.Remove(_cacheKeyPrefixAccess + tokenHash.Item1);
            _dbContext.UserTokens.RemoveRange(_dbContext.UserTokens.Where(t => t.Access == tokenHash.Item1));
            _dbContext.SaveChanges(0);
        }

        /// <summary>
        /// Removes the refresh key and every row with that refresh hash.
        /// </summary>
        public virtual void InvalidateRefreshToken(string refreshToken)
        {
            var tokenHash = _hash.Hash(refreshToken, _tokenHashSalt);
            _cache.Remove(_cacheKeyPrefixRefresh + tokenHash.Item1);
            _dbContext.UserTokens.RemoveRange(_dbContext.UserTokens.Where(t => t.Refresh == tokenHash.Item1));
            _dbContext.SaveChanges(0);
        }

        /// <summary>
        /// Drops every token the user holds: both cache keys for each row first, then all the rows
        /// in one save. The rows are listed before deletion because their hashes are needed to
        /// build the keys.
        /// </summary>
        public virtual void InvalidateUser(long userId)
        {
            // Remove cached UserToken from cache
            var userTokens = _dbContext.UserTokens.Where(t => t.User.Id == userId).ToList();
            foreach (var ut in userTokens)
            {
                _cache.Remove(_cacheKeyPrefixAccess + ut.Access);
                _cache.Remove(_cacheKeyPrefixRefresh + ut.Refresh);
            }

            // Remove UserToken from database
            _dbContext.UserTokens.RemoveRange(userTokens);
            _dbContext.SaveChanges(0);
        }

        [EvoSignal("Sig_RoleDeleted")]
        public virtual void On_Sig_RoleDeleted(Dictionary<string, object> data)
        {
            // The payload must carry roleCode; a missing key throws KeyNotFoundException.
            var roleCode = data["roleCode"].ToString();
            _UpdateRoleGrantsInCache(roleCode);
        }

        [EvoSignal("Sig_RoleUpdated")]
        public virtual void On_Sig_RoleUpdated(Dictionary<string, object> data)
        {
            var roleCode = data["roleCode"].ToString();
            _UpdateRoleGrantsInCache(roleCode);
        }

        /// <summary>
        /// Rewrites both cache keys for every row whose user has the role, recomputing grants from
        /// roles not flagged Deleted, so a role flagged Deleted loses its grants in the cache. A
        /// null grant list throws and stops the remaining rows.
        /// </summary>
        private void _UpdateRoleGrantsInCache(string roleCode)
        {
            _dbContext.UserTokens
                .Include(t => t.User.Roles).ThenInclude(r => r.Grants)
                .Where(t => t.User.Roles.Any(r => r.Code == roleCode))
                .ToList()
                .ForEach(t =>
                {
                    var grantsArray = t.User?.Roles
                        ?.Where(r => !r.Deleted)
                        ?.SelectMany(r => r.Grants.Select(g => g.Code)).ToArray();
                    if (grantsArray != null)
                    {
                        string key = _cacheKeyPrefixAccess + t.Access;
                        _cache.Remove(key);
                        _cache.Set(key, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new AccessCacheEntry
                        {
                            UserTokenId = t.Id.ToString(),
                            Grants = grantsArray,
                            UserId = t.User.Id
                        })), new DistributedCacheEntryOptions().SetAbsoluteExpiration(t.AccessExpiresAt));
                        key = _cacheKeyPrefixRefresh + t.Refresh;
                        _cache.Remove(key);
                        _cache.Set(key, Encoding.UTF8.GetBytes(t.Id.ToString()), new DistributedCacheEntryOptions().SetAbsoluteExpiration(t.RefreshExpiresAt));
                    }
                    else
                        throw new System.Exception($"[UpdateGrantsInCache] No grants found for user {t.User.Id}");
                });
        }

        [EvoSignal("Sig_UserUpdated")]
        public virtual void On_Sig_UserUpdated(Dictionary<string, object> data)
        {
            // userId arrives as an object and is parsed from its text; non-numeric text throws
            // FormatException.
            var userId = long.Parse(data["userId"].ToString());
            _UpdateUserGrantsInCache(userId);
        }

        [EvoSignal("Sig_UserDeleted")]
        public virtual void On_Sig_UserDeleted(Dictionary<string, object> data)
        {
            var userId = long.Parse(data["userId"].ToString());
            // Only the cache keys are removed. After that, access validation returns two nulls and
            // refresh is refused with "Refresh token not found".
            var tokens = _dbContext.UserTokens.Where(t => t.UserId == userId);
            foreach (var t in tokens)
            {
                _cache.Remove(_cacheKeyPrefixAccess + t.Access);
                _cache.Remove(_cacheKeyPrefixRefresh + t.Refresh);
            }
        }

        /// <summary>
        /// Performs the same rewrite as the role variant, limited to one user's rows. A null grant
        /// list is logged and that row is skipped, so the remaining rows are still updated.
        /// </summary>
        private void _UpdateUserGrantsInCache(long userId)
        {
            _dbContext.UserTokens
                .Include(t => t.User.Roles).ThenInclude(r => r.Grants)
                .Where(t => t.UserId == userId)
                .ToList()
                .ForEach(t =>
                {
                    var grantsArray = t.User?.Roles
                        ?.Where(r => !r.Deleted)
                        ?.SelectMany(r => r.Grants.Select(g => g.Code)).ToArray();
                    if (grantsArray != null)
                    {
                        string key = _cacheKeyPrefixAccess + t.Access;
                        _cache.Remove(key);
                        _cache.Set(key, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new AccessCacheEntry
                        {
                            UserTokenId = t.Id.ToString(),
                            Grants = grantsArray,
                            UserId = t.User.Id
                        })), new DistributedCacheEntryOptions().SetAbsoluteExpiration(t.AccessExpiresAt));
                        key = _cacheKeyPrefixRefresh + t.Refresh;
                        _cache.Remove(key);
                        _cache.Set(key, Encoding.UTF8.GetBytes(t.Id.ToString()), new DistributedCacheEntryOptions().SetAbsoluteExpiration(t.RefreshExpiresAt));
                    }
                    else
                        _logger.LogError("[UpdateGrantsInCache] No grants found for user {UserId}", t.User.Id);
                });
        }
    }

}
