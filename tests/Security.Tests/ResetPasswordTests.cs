/*
 * Checks the password-reset flow end to end: a request by email writes a mail file holding a
 * token, the token route names its user, and the reset route sets the new password once. The
 * helpers reach past HTTP: mails are read from the factory's mails folder and expiry is forced by
 * editing the user row through a scoped EvoDbContext.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using DalriNex.EvoMini.Context;

namespace Security.Tests;

public class ResetPasswordTests : IClassFixture<SecurityFactory>
{
    private readonly SecurityFactory _factory;

    public ResetPasswordTests(SecurityFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Requests a token for the user and reads it from the one mail that arrives for its address.
    /// </summary>
    private async Task<string> RequestTokenAsync(string identifier)
    {
        // Each call adds a level 3 user; the identifier must be unique within the class because
        // Single below fails if two mails reach the same address.
        _factory.AddUser(identifier, 3);
        var response = await _factory.CreateClient().PostAsJsonAsync("/reset-password/request", $"{identifier}@test.fr");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var mail = Directory.GetFiles(Path.Combine(_factory.Folder, "mails"), "*.eml").Select(File.ReadAllText)
            .Single(m => m.Contains($"To: {identifier}@test.fr"));
        // The token is the first run of 64 uppercase hexadecimal characters in the mail.
        return Regex.Match(mail, "[0-9A-F]{64}").Value;
    }

    private void Expire(string identifier)
    {
        using var scope = _factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EvoDbContext>();
        // Puts the expiry a minute in the past so the stored token is out of date without waiting.
        db.Users.Single(u => u.Identifier == identifier).ResetPasswordTokenExpiresAt = DateTime.UtcNow.AddMinutes(-1);
        db.SaveChanges();
    }

    private Task<HttpResponseMessage> ResetAsync(string token, string password)
        => _factory.CreateClient().PutAsJsonAsync($"/reset-password/reset?token={token}", password);

    [Fact]
    public async Task Request_MailsATokenThatChecksOut()
    {
        string token = await RequestTokenAsync("asker");

        var user = await _factory.CreateClient().GetFromJsonAsync<JsonElement>($"/reset-password/token?token={token}");

        Assert.Equal("asker", user.GetProperty("Identifier").GetString());
    }

    [Fact]
    public async Task Reset_SetsTheNewPasswordOnce()
    {
        string token = await RequestTokenAsync("resetter");

        // A too short password is refused with 400 without using up the token, since the next call
        // with the same token succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await ResetAsync(token, "short")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await ResetAsync(token, "NewPassw0rd")).StatusCode);

        var client = _factory.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/auth/login", new { Identifier = "resetter", Password = "NewPassw0rd" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/auth/login", new { Identifier = "resetter", Password = "Password1" })).StatusCode);
        // After a successful reset the token is gone and gives 404, as an unknown token does.
        Assert.Equal(HttpStatusCode.NotFound, (await ResetAsync(token, "NewPassw0rd")).StatusCode);
    }

    [Fact]
    public async Task Tokens_AreRefusedWhenUnknownOrExpired()
    {
        string token = await RequestTokenAsync("late");
        Expire("late");
        var client = _factory.CreateClient();

        // An unknown address still gets 200 and no mail, so the response does not tell whether an
        // address is registered.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/reset-password/request", "nobody@test.fr")).StatusCode);
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(_factory.Folder, "mails"), "*.eml"), m => File.ReadAllText(m).Contains("nobody@test.fr"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/reset-password/token?token=ABCDEF")).StatusCode);
        // An expired but known token gives 401, while the unknown ABCDEF gives 404.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"/reset-password/token?token={token}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ResetAsync(token, "NewPassw0rd")).StatusCode);
    }
}
