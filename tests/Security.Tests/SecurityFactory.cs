using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Users;
using DalriNex.Security;

namespace Security.Tests;

/// <summary>
/// The real program on a fresh SQLite file and mail folder of its own.
/// </summary>
public class SecurityFactory : WebApplicationFactory<Program>
{
    public string Folder { get; }
    public Dictionary<string, string> Settings { get; } = new();

    public SecurityFactory() : this(Directory.CreateTempSubdirectory("security-tests").FullName) { }

    private SecurityFactory(string folder)
    {
        Folder = folder;
        Settings["ConnectionStrings:EvoMini"] = $"Data Source={Path.Combine(folder, "security.db")}";
        Settings["EvoMini:Mail:PickupDirectory"] = Path.Combine(folder, "mails");
    }

    /// <summary>
    /// A second start of the program on the same database, with a cache of its own.
    /// </summary>
    public SecurityFactory Restart() => new(Folder);

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
    }

    public async Task<JsonElement> LoginAsync(string identifier = "admin", string password = "Admin1234")
    {
        var response = await CreateClient().PostAsJsonAsync("/auth/login", new { Identifier = identifier, Password = password });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<HttpClient> ClientAsync(string identifier = "admin", string password = "Admin1234")
    {
        var client = CreateClient();
        var tokens = await LoginAsync(identifier, password);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GetProperty("AccessToken").GetString());
        return client;
    }

    /// <summary>
    /// Adds, through the program's own EvoDbContext and IHash, a user of password Password1
    /// holding a role of its own (its identifier in upper case) at this level with these grants.
    /// </summary>
    public long AddUser(string identifier, int level, params string[] grants)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EvoDbContext>();
        var (hash, salt) = scope.ServiceProvider.GetRequiredService<IHash>().Hash("Password1");
        var user = new User
        {
            Identifier = identifier, Email = $"{identifier}@test.fr", PasswordHash = hash, PasswordSalt = salt, CanLogIn = true,
            Roles = [new Role { Code = identifier.ToUpper(), Level = level, Grants = db.Grants.Where(g => grants.Contains(g.Code)).ToList() }]
        };
        db.Users.Add(user);
        db.SaveChanges();
        return user.Id;
    }
}
