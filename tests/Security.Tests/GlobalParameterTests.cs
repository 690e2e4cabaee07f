/*
 * Exercises the /global-parameters routes as the admin and as users added with chosen levels and
 * grants: reading a raw value by code, rank-filtered fetch and list, typed setting, deletion of
 * non-basic parameters and grant guards. The constructor adds a third configured parameter; since
 * the fixture is shared, every test in the class sees the changes the others make.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Security.Tests;

public class GlobalParameterTests : IClassFixture<SecurityFactory>
{
    private readonly SecurityFactory _factory;

    public GlobalParameterTests(SecurityFactory factory)
    {
        _factory = factory;
        // MAX_LIST_SIZE (int, Level 1) as in appsettings.json; TO_DELETE is not Basic.
        _factory.Settings["EvoMini:GlobalParameters:2:Code"] = "TO_DELETE";
        _factory.Settings["EvoMini:GlobalParameters:2:Value"] = "true";
        _factory.Settings["EvoMini:GlobalParameters:2:Type"] = "bool";
        _factory.Settings["EvoMini:GlobalParameters:2:Level"] = "1";
    }

    [Fact]
    public async Task Value_IsReadByCode()
    {
        var admin = await _factory.ClientAsync();

        // The value route answers with the raw text, read here as a plain string; an unknown code
        // gives 404.
        Assert.Equal("Security", await admin.GetStringAsync("/global-parameters/APP_NAME/value"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/global-parameters/NOPE/value")).StatusCode);
    }

    [Fact]
    public async Task FetchAndList_ShowOnlyParametersOfTheCallersRank()
    {
        var admin = await _factory.ClientAsync();
        // A level 1 user with only the read grant sees MAX_LIST_SIZE but is refused APP_NAME, with
        // 403 when fetched alone and by leaving it out of the list.
        _factory.AddUser("ranked", 1, "GlobalParameters_Read");
        var ranked = await _factory.ClientAsync("ranked", "Password1");

        Assert.Equal("int", (await ranked.GetFromJsonAsync<JsonElement>("/global-parameters/MAX_LIST_SIZE")).GetProperty("Type").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await ranked.GetAsync("/global-parameters/APP_NAME")).StatusCode);
        // An unknown code gives 404 even to the admin, distinct from the 403 for a known code
        // above the caller's rank.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/global-parameters/NOPE")).StatusCode);
        var codes = (await ranked.GetFromJsonAsync<JsonElement[]>("/global-parameters"))!.Select(p => p.GetProperty("Code").GetString());
        Assert.Contains("MAX_LIST_SIZE", codes);
        Assert.DoesNotContain("APP_NAME", codes);
    }

    [Fact]
    public async Task Set_SavesValuesOfTheParametersType()
    {
        var admin = await _factory.ClientAsync();

        await admin.PutAsJsonAsync("/global-parameters/MAX_LIST_SIZE/value", new { Code = "MAX_LIST_SIZE", Value = "42" });

        Assert.Equal("42", await admin.GetStringAsync("/global-parameters/MAX_LIST_SIZE/value"));
        // Values are checked against the parameter's Type: abc is no int, 42 is no bool, and a
        // body Code unlike the route's is refused; none of these, nor the unknown NOPE, changes
        // the stored 42.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/global-parameters/MAX_LIST_SIZE/value", new { Code = "MAX_LIST_SIZE", Value = "abc" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/global-parameters/TO_DELETE/value", new { Code = "TO_DELETE", Value = "42" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/global-parameters/MAX_LIST_SIZE/value", new { Code = "APP_NAME", Value = "42" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("/global-parameters/NOPE/value", new { Code = "NOPE", Value = "42" })).StatusCode);
        Assert.Equal("42", await admin.GetStringAsync("/global-parameters/MAX_LIST_SIZE/value"));
    }

    [Fact]
    public async Task Delete_RemovesOnlyParametersThatAreNotBasic()
    {
        var admin = await _factory.ClientAsync();

        await admin.DeleteAsync("/global-parameters/TO_DELETE");

        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/global-parameters/TO_DELETE")).StatusCode);
        // APP_NAME counts as basic, so its deletion is refused with 403, while the non-basic
        // TO_DELETE is gone afterwards.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.DeleteAsync("/global-parameters/APP_NAME")).StatusCode);
    }

    [Fact]
    public async Task Guards_NeedTheGrants()
    {
        _factory.AddUser("ungranted", 1);
        var ungranted = await _factory.ClientAsync("ungranted", "Password1");

        Assert.Equal(HttpStatusCode.Forbidden, (await ungranted.GetAsync("/global-parameters/MAX_LIST_SIZE")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ungranted.PutAsJsonAsync("/global-parameters/MAX_LIST_SIZE/value", new { Code = "MAX_LIST_SIZE", Value = "1" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ungranted.DeleteAsync("/global-parameters/MAX_LIST_SIZE")).StatusCode);
    }
}
