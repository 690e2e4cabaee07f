/*
 * Exercises the user and self-service endpoints end to end through one shared SecurityFactory, so
 * every test runs against the same database and must pick identifiers no other test uses. Most
 * tests sign in as the default admin, seed further users directly with AddUser (password
 * Password1, one role named after the identifier in upper case), then log in as those users to
 * check what their grants allow. Status codes are the main assertions: 403 for a token without the
 * needed grant or visibility, 401 for a missing token or a refused sign-in, 409 for a taken
 * identifier or email, and 400 for invalid input.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Security.Tests;

public class UserTests : IClassFixture<SecurityFactory>
{
    private readonly SecurityFactory _factory;

    public UserTests(SecurityFactory factory)
    {
        _factory = factory;
        // The host reads Settings once, when it is first built, and the constructor runs before
        // any test touches the factory, so this value is always in place for that build; writing
        // it again for later tests changes nothing.
        _factory.Settings["EvoMini:Auth:ChanceToEnforceAccessTokenCacheInfo"] = "0";
    }

    private static object NewUser(string identifier, string password = "Password1", params string[] roles)
        => new { Identifier = identifier, Email = $"{identifier}@test.fr", Password = password, CanLogIn = true, Roles = roles };

    /// <summary>
    /// Uses a fresh anonymous client and returns only the status, so a test can check whether a
    /// password works without keeping the tokens.
    /// </summary>
    private async Task<HttpStatusCode> SignInStatus(string identifier, string password)
        => (await _factory.CreateClient().PostAsJsonAsync("/auth/login", new { Identifier = identifier, Password = password })).StatusCode;

    [Fact]
    public async Task Create_ReturnsTheUserWhoCanThenSignIn()
    {
        var admin = await _factory.ClientAsync();

        var created = await admin.PostAsJsonAsync("/users", NewUser("created"));

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var body = await created.Content.ReadAsStringAsync();
        // The body is checked as raw text so that no property whose name contains Password, hash
        // or salt included, can slip into the response.
        Assert.Contains("\"Identifier\":\"created\"", body);
        Assert.DoesNotContain("Password", body);
        Assert.Equal(HttpStatusCode.OK, await SignInStatus("created", "Password1"));
    }

    [Fact]
    public async Task Create_RefusesTakenNamesWeakPasswordsAndHigherRoles()
    {
        var admin = await _factory.ClientAsync();
        await admin.PostAsJsonAsync("/users", NewUser("taken"));
        _factory.AddUser("maker", 2, "Users_Read", "Users_Create");
        var maker = await _factory.ClientAsync("maker", "Password1");

        // The first request reuses the identifier and the second reuses the email NewUser gave to
        // "taken", so each uniqueness rule is checked on its own.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/users", new { Identifier = "taken", Email = "other@test.fr", Password = "Password1" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/users", new { Identifier = "other", Email = "taken@test.fr", Password = "Password1" })).StatusCode);
        // "short" is five lower-case letters, "password1" has no capital, "PASSWORD1" no
        // lower-case letter and "Password" no digit; each is expected to be refused, so no "weak"
        // user is ever created.
        foreach (var weak in new[] { "short", "password1", "PASSWORD1", "Password" })
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/users", NewUser("weak", weak))).StatusCode);
        // maker can read and create users but holds only its own level-2 role, and the test
        // expects asking for the ADMIN role to be refused with 403 rather than 400.
        Assert.Equal(HttpStatusCode.Forbidden, (await maker.PostAsJsonAsync("/users", NewUser("higher", "Password1", "ADMIN"))).StatusCode);
        // An unknown role code is treated as bad input, not as a permission problem.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/users", NewUser("norole", "Password1", "NOPE"))).StatusCode);
    }

    [Fact]
    public async Task SignIn_RefusesAUserWhoCannotLogIn()
    {
        var admin = await _factory.ClientAsync();

        await admin.PostAsJsonAsync("/users", new { Identifier = "locked", Email = "locked@test.fr", Password = "Password1", CanLogIn = false });

        Assert.Equal(HttpStatusCode.Unauthorized, await SignInStatus("locked", "Password1"));
    }

    [Fact]
    public async Task Fetch_FindsVisibleUsersOnly()
    {
        var admin = await _factory.ClientAsync();
        long id = _factory.AddUser("seen", 2, "Users_Read");
        var seen = await _factory.ClientAsync("seen", "Password1");

        Assert.Equal("seen", (await admin.GetFromJsonAsync<JsonElement>($"/users/{id}")).GetProperty("Identifier").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/users/9999")).StatusCode);
        // seen holds Users_Read, yet the test expects user 1 to be out of its sight and answered
        // with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await seen.GetAsync("/users/1")).StatusCode);
        Assert.Equal(["SEEN"], (await admin.GetFromJsonAsync<JsonElement[]>($"/users/{id}/roles"))!.Select(r => r.GetProperty("Code").GetString()));
    }

    [Fact]
    public async Task List_FiltersOrdersPagesAndHidesHigherUsers()
    {
        var admin = await _factory.ClientAsync();
        _factory.AddUser("listed_b", 3, "Users_Read");
        _factory.AddUser("listed_a", 3);

        var page = await admin.GetAsync("/users?search=listed_&orderby=Email&order=asc&page=1&pageSize=1");
        var visible = await (await _factory.ClientAsync("listed_b", "Password1")).GetFromJsonAsync<JsonElement[]>("/users");

        Assert.Equal("listed_a", (await page.Content.ReadFromJsonAsync<JsonElement[]>())!.Single().GetProperty("Identifier").GetString());
        // TotalCount counts every match, 2 here, not the single row on the page.
        Assert.Equal(2, JsonDocument.Parse(page.Headers.GetValues("X-Pagination").Single()).RootElement.GetProperty("TotalCount").GetInt32());
        Assert.DoesNotContain(visible!, u => u.GetProperty("Identifier").GetString() == "admin");
    }

    [Fact]
    public async Task Update_SavesTheUserAndItsPassword()
    {
        var admin = await _factory.ClientAsync();
        long id = _factory.AddUser("updated", 3);

        var updated = await admin.PutAsJsonAsync($"/users/{id}", new { Id = id, Email = "updated2@test.fr", Password = "Password2", CanLogIn = true });

        Assert.Equal(HttpStatusCode.NoContent, updated.StatusCode);
        Assert.Equal("updated2@test.fr", (await admin.GetFromJsonAsync<JsonElement>($"/users/{id}")).GetProperty("Email").GetString());
        Assert.Equal(HttpStatusCode.OK, await SignInStatus("updated", "Password2"));
        // An Id in the body that differs from the one in the route is rejected before any save.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/users/{id}", new { Id = id + 1, Email = "x@test.fr", CanLogIn = true })).StatusCode);
        // The test expects admin@localhost to belong to another user already, so reusing it gives
        // 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync($"/users/{id}", new { Id = id, Email = "admin@localhost", CanLogIn = true })).StatusCode);
    }

    [Fact]
    public async Task Password_IsSetWhenValid()
    {
        var admin = await _factory.ClientAsync();
        long id = _factory.AddUser("repassed", 3);

        // The new password is sent as a bare JSON string, not wrapped in an object.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/users/{id}/password", "Password3")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, await SignInStatus("repassed", "Password3"));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/users/{id}/password", "short")).StatusCode);
    }

    [Fact]
    public async Task Roles_AreSetFromFormFieldsAndReachTheCacheAtOnce()
    {
        var admin = await _factory.ClientAsync();
        long id = _factory.AddUser("moved", 3, "Users_Read");
        // target is added only so that a role with code TARGET and no grants exists to move onto.
        _factory.AddUser("target", 4);
        var moved = await _factory.ClientAsync("moved", "Password1");
        Assert.Equal(HttpStatusCode.OK, (await moved.GetAsync("/users")).StatusCode);

        // Roles go as form fields here, unlike the JSON bodies elsewhere.
        var response = await admin.PutAsync($"/users/{id}/roles", new FormUrlEncodedContent([new("roles", "TARGET")]));

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal(["TARGET"], (await admin.GetFromJsonAsync<JsonElement[]>($"/users/{id}/roles"))!.Select(r => r.GetProperty("Code").GetString()));
        // moved keeps the token it got before the change, and the 200 just above proves it worked;
        // the 403 now shows the new, grantless role applies to that same token without a new
        // sign-in.
        Assert.Equal(HttpStatusCode.Forbidden, (await moved.GetAsync("/users")).StatusCode);
    }

    [Fact]
    public async Task Delete_HidesTheUserAndEndsItsAccess()
    {
        var admin = await _factory.ClientAsync();
        long id = _factory.AddUser("gone", 3, "Users_Read");
        var gone = await _factory.ClientAsync("gone", "Password1");

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/users/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/users/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInStatus("gone", "Password1"));
        // The old token still authenticates, so the answer is 403 rather than 401, but it no
        // longer carries any access.
        Assert.Equal(HttpStatusCode.Forbidden, (await gone.GetAsync("/users")).StatusCode);
    }

    [Fact]
    public async Task Me_ReadsAndUpdatesTheCaller()
    {
        // No admin client is needed; every /me call acts on the caller named by the token.
        _factory.AddUser("myself", 3, "Users_Read");
        var me = await _factory.ClientAsync("myself", "Password1");

        Assert.Equal("myself", (await me.GetFromJsonAsync<JsonElement>("/me")).GetProperty("Identifier").GetString());
        Assert.Equal(["MYSELF"], (await me.GetFromJsonAsync<JsonElement[]>("/me/roles"))!.Select(r => r.GetProperty("Code").GetString()));
        // /me/grants returns an object whose Grants array must hold exactly the one grant given to
        // the role.
        Assert.Equal("Users_Read", (await me.GetFromJsonAsync<JsonElement>("/me/grants")).GetProperty("Grants").EnumerateArray().Single().GetString());

        var updated = await me.PutAsJsonAsync("/me", new { Email = "myself3@test.fr" });
        Assert.Equal("myself3@test.fr", (await updated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Email").GetString());
        Assert.Equal(HttpStatusCode.Conflict, (await me.PutAsJsonAsync("/me", new { Email = "admin@localhost" })).StatusCode);

        // The status is not asserted; the sign-in with Password4 just after proves the change.
        await me.PutAsJsonAsync("/me/password", "Password4");
        Assert.Equal(HttpStatusCode.OK, await SignInStatus("myself", "Password4"));
        Assert.Equal(HttpStatusCode.BadRequest, (await me.PutAsJsonAsync("/me/password", "short")).StatusCode);
    }

    [Fact]
    public async Task Swagger_DescribesTheBodiesTheListsGive()
    {
        var document = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/swagger/v1/swagger.json");
        // Walks paths, then the GET operation, its 200 response and its JSON content down to the
        // schema that describes the body.
        JsonElement Schema(string path) => document.GetProperty("paths").GetProperty(path).GetProperty("get").GetProperty("responses")
            .GetProperty("200").GetProperty("content").GetProperty("application/json").GetProperty("schema");

        // The schema is a $ref such as a components path; its last segment after '/' is the
        // component's name, looked up next.
        string grants = Schema("/me/grants").GetProperty("$ref").GetString()!.Split('/').Last();
        Assert.True(document.GetProperty("components").GetProperty("schemas").GetProperty(grants).GetProperty("properties").TryGetProperty("Grants", out _));
        Assert.EndsWith("Role.Detail", Schema("/me/roles").GetProperty("items").GetProperty("$ref").GetString());
        Assert.EndsWith("Role.Detail", Schema("/users/{id}/roles").GetProperty("items").GetProperty("$ref").GetString());
        Assert.EndsWith("User.Detail", Schema("/users").GetProperty("items").GetProperty("$ref").GetString());
    }

    [Fact]
    public async Task Guards_NeedATokenAndTheGrants()
    {
        _factory.AddUser("plain", 3);
        _factory.AddUser("viewer", 3, "Users_Read");

        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("/me")).StatusCode);
        // plain holds a role with no grants, so its valid token is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _factory.ClientAsync("plain", "Password1")).GetAsync("/users")).StatusCode);
        // Users_Read alone lets viewer list users but not create them.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _factory.ClientAsync("viewer", "Password1")).PostAsJsonAsync("/users", NewUser("viewer_made"))).StatusCode);
    }
}
