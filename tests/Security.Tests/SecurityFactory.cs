using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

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
}
