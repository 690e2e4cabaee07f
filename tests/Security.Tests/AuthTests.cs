/*
 * Drives the sign-in routes over HTTP against a SecurityFactory host and checks how token pairs
 * live: login, refresh with rotation, revoke, logout, logout of every pair, and refresh tokens
 * that still work after a restart. Each test signs in afresh through LoginAsync and reads the
 * pair's fields by their PascalCase names. Refresh and revoke take the bare refresh token as a
 * JSON string body, while the logout routes take the access token as a bearer header. The Swagger
 * document is checked for one route summary.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Security.Tests;

public class AuthTests : IClassFixture<SecurityFactory>
{
    /// <summary>
    /// One factory serves every test in the class, so users and token pairs made by one test remain
    /// for the others; each test therefore works from its own fresh login.
    /// </summary>
    private readonly SecurityFactory _factory;

    public AuthTests(SecurityFactory factory)
    {
        _factory = factory;
    }

    private static string Token(JsonElement pair, string name) => pair.GetProperty(name).GetString()!;

    /// <summary>
    /// The body is the token serialized as a JSON string, with no wrapping object, and no bearer
    /// header is sent.
    /// </summary>
    private Task<HttpResponseMessage> RefreshAsync(string refreshToken)
        => _factory.CreateClient().PostAsJsonAsync("/auth/refresh", refreshToken);

    [Fact]
    public async Task SignIn_ReturnsATokenPair()
    {
        var pair = await _factory.LoginAsync();

        Assert.False(string.IsNullOrEmpty(Token(pair, "AccessToken")));
        Assert.False(string.IsNullOrEmpty(Token(pair, "RefreshToken")));
        Assert.True(pair.GetProperty("Expires").GetDateTime() > DateTime.UtcNow);
    }

    [Fact]
    public async Task SignIn_RefusesBadCredentialsAndMissingFields()
    {
        var client = _factory.CreateClient();

        var wrongPassword = await client.PostAsJsonAsync("/auth/login", new { Identifier = "admin", Password = "Wrong1234" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
        Assert.Equal("Identifier or password invalid", (await wrongPassword.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Message").GetString());

        var unknown = await client.PostAsJsonAsync("/auth/login", new { Identifier = "nobody", Password = "Admin1234" });
        Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);

        var empty = await client.PostAsJsonAsync("/auth/login", new { Identifier = "", Password = "Admin1234" });
        // An empty Identifier is refused as a bad request (400), not as bad credentials like the
        // two 401 cases above.
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task Refresh_GivesANewPairOnce()
    {
        var pair = await _factory.LoginAsync();

        var renewed = await RefreshAsync(Token(pair, "RefreshToken"));
        Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
        var newPair = await renewed.Content.ReadFromJsonAsync<JsonElement>();
        // Refresh rotates: the new pair carries a different refresh token, and its access token is
        // accepted at once.
        Assert.NotEqual(Token(pair, "RefreshToken"), Token(newPair, "RefreshToken"));
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(newPair, "AccessToken"));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/me")).StatusCode);

        // The refresh token already used is refused afterwards, while the one it was swapped for
        // still works.
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(Token(pair, "RefreshToken"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await RefreshAsync(Token(newPair, "RefreshToken"))).StatusCode);
    }

    [Fact]
    public async Task Refresh_RefusesWhatIsNoRefreshToken()
    {
        var pair = await _factory.LoginAsync();

        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync("no token")).StatusCode);
        // An access token is refused when sent as a refresh token, so the route tells the two
        // kinds apart.
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(Token(pair, "AccessToken"))).StatusCode);
    }

    [Fact]
    public async Task Logout_RemovesThePairOfTheAccessToken()
    {
        var pair = await _factory.LoginAsync();
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(pair, "AccessToken"));

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/auth/logout", null)).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(Token(pair, "RefreshToken"))).StatusCode);
    }

    [Fact]
    public async Task Logout_LeavesTheAccessTokenUnauthorized()
    {
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(await _factory.LoginAsync(), "AccessToken"));

        await client.PostAsync("/auth/logout", null);

        // The access token has not expired yet is refused after logout, so whether it is accepted
        // depends on state kept by the server, not only on its signature and expiry.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/me")).StatusCode);
    }

    [Fact]
    public async Task Revoke_RemovesTheRefreshToken()
    {
        var pair = await _factory.LoginAsync();

        var revoked = await _factory.CreateClient().PostAsJsonAsync("/auth/revoke", Token(pair, "RefreshToken"));

        Assert.Equal(HttpStatusCode.NoContent, revoked.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(Token(pair, "RefreshToken"))).StatusCode);
    }

    [Fact]
    public async Task LogoutAll_RemovesEveryPairOfTheCaller()
    {
        var first = await _factory.LoginAsync();
        // Two logins of the same default user give two pairs; logging out all with the first one's
        // access token must also drop the second pair.
        var second = await _factory.LoginAsync();
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(first, "AccessToken"));

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/auth/logout-all", null)).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(Token(first, "RefreshToken"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(Token(second, "RefreshToken"))).StatusCode);
    }

    [Fact]
    public async Task SignOutRoutes_NeedAToken()
    {
        var client = _factory.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/auth/logout-all", null)).StatusCode);
    }

    [Fact]
    public async Task Restart_KeepsRefreshTokensWorking()
    {
        string refreshToken = Token(await _factory.LoginAsync(), "RefreshToken");

        // Restart builds a new host; the old refresh token still working shows pairs are read back
        // from storage, not held only in the previous host's memory.
        using var restarted = _factory.Restart();
        var renewed = await restarted.CreateClient().PostAsJsonAsync("/auth/refresh", refreshToken);

        Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
    }

    [Fact]
    public async Task Swagger_ListsTheRoutesWithTheirSummaries()
    {
        var document = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/swagger/v1/swagger.json");

        Assert.Equal("Sign in and get a pair of access and refresh tokens.",
            document.GetProperty("paths").GetProperty("/auth/login").GetProperty("post").GetProperty("summary").GetString());
    }
}
