/*
 * Exercises the /roles and /grants routes as the admin and as users added with a level and grants,
 * checking creation, lookup, listing with search, order and paging, updates, grant edits, deletion
 * and route guards. The tests rely on AddUser giving each user a role coded as its identifier in
 * capitals, such as FETCHER or RENEWER, so changing that role changes the user's rights. Smaller
 * level numbers rank higher: a user may act at its own level and below but not above. Grant
 * changes are checked against users already signed in.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Security.Tests;

public class RoleTests : IClassFixture<SecurityFactory>
{
    private readonly SecurityFactory _factory;

    public RoleTests(SecurityFactory factory)
    {
        _factory = factory;
        // The cache alone answers, so grant changes must reach it through the signals.
        _factory.Settings["EvoMini:Auth:ChanceToEnforceAccessTokenCacheInfo"] = "0";
    }

    /// <summary>
    /// Anonymous body with the Role.Create fields; when no grants are given, Grants is an empty
    /// array.
    /// </summary>
    private static object NewRole(string code, int level = 2, params string[] grants)
        => new { Code = code, Level = level, Grants = grants, CanAdminItself = false };

    /// <summary>
    /// Reads GET /roles/{code}/grants as a plain array of grant codes.
    /// </summary>
    private static async Task<string[]> GrantsOf(HttpClient client, string code)
        => (await client.GetFromJsonAsync<string[]>($"/roles/{code}/grants"))!;

    [Fact]
    public async Task Create_ReturnsTheRole()
    {
        var client = await _factory.ClientAsync();

        var created = await client.PostAsJsonAsync("/roles", NewRole("CREATED", 2, "Users_Read"));

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var role = await created.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("CREATED", role.GetProperty("Code").GetString());
        Assert.Equal(2, role.GetProperty("Level").GetInt32());
        Assert.Equal(["Users_Read"], await GrantsOf(client, "CREATED"));
    }

    [Fact]
    public async Task Create_RefusesTakenCodesLevelZeroUnknownGrantsAndHigherLevels()
    {
        var admin = await _factory.ClientAsync();
        await admin.PostAsJsonAsync("/roles", NewRole("TAKEN"));
        // creator sits at level 2 with only the read and create grants on roles.
        _factory.AddUser("creator", 2, "Roles_Read", "Roles_Create");
        var creator = await _factory.ClientAsync("creator", "Password1");

        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/roles", NewRole("TAKEN"))).StatusCode);
        // Level 0 is refused outright with 400, even for the admin.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/roles", NewRole("ZERO", 0))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/roles", NewRole("UNKNOWN_GRANT", 2, "Nope"))).StatusCode);
        // A level 1 role outranks the level 2 creator and is refused with 403; a role at level 2
        // itself is allowed.
        Assert.Equal(HttpStatusCode.Forbidden, (await creator.PostAsJsonAsync("/roles", NewRole("HIGHER", 1))).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await creator.PostAsJsonAsync("/roles", NewRole("SAME_LEVEL", 2))).StatusCode);
    }

    [Fact]
    public async Task Fetch_FindsVisibleRolesOnly()
    {
        var admin = await _factory.ClientAsync();
        _factory.AddUser("fetcher", 2, "Roles_Read");
        var fetcher = await _factory.ClientAsync("fetcher", "Password1");

        // fetcher may read its own role FETCHER; an unknown code gives 404, and ADMIN, above its
        // rank, gives 403.
        Assert.Equal(HttpStatusCode.OK, (await fetcher.GetAsync("/roles/FETCHER")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/roles/UNKNOWN")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await fetcher.GetAsync("/roles/ADMIN")).StatusCode);
    }

    [Fact]
    public async Task List_FiltersOrdersPagesAndHidesHigherRoles()
    {
        var admin = await _factory.ClientAsync();
        await admin.PostAsJsonAsync("/roles", NewRole("LIST_A", 5));
        await admin.PostAsJsonAsync("/roles", NewRole("LIST_B", 6));
        _factory.AddUser("lister", 5, "Roles_Read");

        // Worked example: search LIST_ matches LIST_A (5) and LIST_B (6); ordering by Level
        // descending puts LIST_B first, pageSize 1 returns only it, and the X-Pagination header's
        // TotalCount counts both matches, 2.
        var page = await admin.GetAsync("/roles?search=LIST_&orderby=Level&order=desc&page=1&pageSize=1");
        var hidden = await (await _factory.ClientAsync("lister", "Password1")).GetFromJsonAsync<JsonElement[]>("/roles");

        Assert.Equal("LIST_B", (await page.Content.ReadFromJsonAsync<JsonElement[]>())!.Single().GetProperty("Code").GetString());
        Assert.Equal(2, JsonDocument.Parse(page.Headers.GetValues("X-Pagination").Single()).RootElement.GetProperty("TotalCount").GetInt32());
        // lister at level 5 does not see ADMIN in the list at all; it is left out rather than
        // refused.
        Assert.DoesNotContain(hidden!, r => r.GetProperty("Code").GetString() == "ADMIN");
        // An orderby naming no known field gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/roles?orderby=Nope")).StatusCode);
    }

    [Fact]
    public async Task Update_SavesTheLevelAndChecksIt()
    {
        var admin = await _factory.ClientAsync();
        await admin.PostAsJsonAsync("/roles", NewRole("UPDATED"));
        _factory.AddUser("self", 2, "Roles_Read", "Roles_Update");
        var self = await _factory.ClientAsync("self", "Password1");

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/roles/UPDATED", new { Level = 3, CanAdminItself = true })).StatusCode);
        var role = await admin.GetFromJsonAsync<JsonElement>("/roles/UPDATED");
        Assert.Equal(3, role.GetProperty("Level").GetInt32());
        Assert.True(role.GetProperty("CanAdminItself").GetBoolean());

        // Level 0 is refused on update as on creation.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/roles/UPDATED", new { Level = 0, CanAdminItself = true })).StatusCode);
        // self, though granted Roles_Update, is refused changing its own role SELF.
        Assert.Equal(HttpStatusCode.Forbidden, (await self.PutAsJsonAsync("/roles/SELF", new { Level = 3, CanAdminItself = true })).StatusCode);
    }

    [Fact]
    public async Task Grants_AreAddedSetAndRemoved()
    {
        var admin = await _factory.ClientAsync();
        await admin.PostAsJsonAsync("/roles", NewRole("GRANTED", 2, "Users_Read"));

        // Adding one grant keeps the others; the returned order is not relied on, so it is sorted
        // before comparing.
        await admin.PutAsync("/roles/GRANTED/Grant/Roles_Read", null);
        Assert.Equal(["Roles_Read", "Users_Read"], (await GrantsOf(admin, "GRANTED")).Order());

        // PUT on /grants replaces the whole set: Roles_Read, not named, is dropped.
        await admin.PutAsJsonAsync("/roles/GRANTED/grants", new[] { "Users_Read", "Users_Update" });
        Assert.Equal(["Users_Read", "Users_Update"], (await GrantsOf(admin, "GRANTED")).Order());

        await admin.DeleteAsync("/roles/GRANTED/Grant/Users_Update");
        Assert.Equal(["Users_Read"], await GrantsOf(admin, "GRANTED"));

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsync("/roles/GRANTED/Grant/Nope", null)).StatusCode);
        // An unknown code is refused whether added alone or inside a full set, and the refused set
        // leaves Users_Read in place.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/roles/GRANTED/grants", new[] { "Nope" })).StatusCode);
        Assert.Equal(["Users_Read"], await GrantsOf(admin, "GRANTED"));
    }

    [Fact]
    public async Task Delete_HidesTheRoleButNotTheBasicOne()
    {
        var admin = await _factory.ClientAsync();
        await admin.PostAsJsonAsync("/roles", NewRole("DELETED"));

        // Deletion answers 200 and the role then reads as unknown (404); ADMIN is basic and its
        // deletion is refused with 403.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/roles/DELETED")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/roles/DELETED")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.DeleteAsync("/roles/ADMIN")).StatusCode);
    }

    [Fact]
    public async Task GrantChanges_ReachSignedInUsersAtOnce()
    {
        var admin = await _factory.ClientAsync();
        _factory.AddUser("follower", 3, "Users_Read");
        var follower = await _factory.ClientAsync("follower", "Password1");
        // follower's access token, issued before the changes below, gains and loses Roles_Read on
        // its next call; deleting the whole role also takes the grant away.
        Assert.Equal(HttpStatusCode.Forbidden, (await follower.GetAsync("/roles")).StatusCode);

        await admin.PutAsync("/roles/FOLLOWER/Grant/Roles_Read", null);
        Assert.Equal(HttpStatusCode.OK, (await follower.GetAsync("/roles")).StatusCode);

        await admin.DeleteAsync("/roles/FOLLOWER/Grant/Roles_Read");
        Assert.Equal(HttpStatusCode.Forbidden, (await follower.GetAsync("/roles")).StatusCode);

        await admin.PutAsync("/roles/FOLLOWER/Grant/Roles_Read", null);
        await admin.DeleteAsync("/roles/FOLLOWER");
        Assert.Equal(HttpStatusCode.Forbidden, (await follower.GetAsync("/roles")).StatusCode);
    }

    [Fact]
    public async Task DeletedRoles_GiveNoGrantsToARenewedPair()
    {
        var admin = await _factory.ClientAsync();
        _factory.AddUser("renewer", 3, "Users_Read");
        var tokens = await _factory.LoginAsync("renewer", "Password1");
        // The role is deleted after login; the pair obtained by refresh must not bring back its
        // Users_Read grant.
        await admin.DeleteAsync("/roles/RENEWER");

        var renewed = await _factory.CreateClient().PostAsJsonAsync("/auth/refresh", tokens.GetProperty("RefreshToken").GetString());
        string? access = (await renewed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("AccessToken").GetString();
        var renewer = _factory.CreateClient();
        renewer.DefaultRequestHeaders.Authorization = new("Bearer", access);

        Assert.Equal(HttpStatusCode.Forbidden, (await renewer.GetAsync("/users")).StatusCode);
    }

    [Fact]
    public async Task ListGrants_GivesTheCallersMatchingGrants()
    {
        _factory.AddUser("holder", 2, "Roles_Read", "Roles_Create", "Users_Read");
        var holder = await _factory.ClientAsync("holder", "Password1");

        // Worked example: holder has Roles_Read, Roles_Create and Users_Read; search Roles keeps
        // the first two, descending order by Code puts Roles_Read before Roles_Create, and
        // TotalCount is 2.
        var response = await holder.GetAsync("/grants?search=Roles&orderby=Code&order=desc");

        Assert.Equal(["Roles_Read", "Roles_Create"], (await response.Content.ReadFromJsonAsync<string[]>())!);
        Assert.Equal(2, JsonDocument.Parse(response.Headers.GetValues("X-Pagination").Single()).RootElement.GetProperty("TotalCount").GetInt32());
    }

    [Fact]
    public async Task Guards_NeedATokenAndTheGrants()
    {
        _factory.AddUser("nogrant", 2);
        _factory.AddUser("reader", 2, "Roles_Read");

        // Without a token the answer is 401; with a token lacking the grant it is 403, and a read
        // grant does not allow creation.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("/roles")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _factory.ClientAsync("nogrant", "Password1")).GetAsync("/roles")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await _factory.ClientAsync("reader", "Password1")).PostAsJsonAsync("/roles", NewRole("READER_MADE"))).StatusCode);
    }
}
