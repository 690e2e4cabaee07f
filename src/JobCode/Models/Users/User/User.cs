/*
 * What the /users routes take and give; a Detail never carries the password or its hash.
 */
namespace DalriNex.EvoMini.JobCode.Models.Users.User;

public class Create
{
    public string Identifier { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public bool CanLogIn { get; set; }
    public List<string> Roles { get; set; } = [];
}

public class Detail
{
    public long Id { get; set; }
    public string Identifier { get; set; } = "";
    public string Email { get; set; } = "";
    public bool CanLogIn { get; set; }
    public DateTime? LastConnectionAt { get; set; }

    public static Detail DummyUser => new() { Id = 2, Identifier = "toto", Email = "toto@test.fr", CanLogIn = true, LastConnectionAt = new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Utc) };
    public static List<Detail> DummyUserList => [DummyUser, new() { Id = 3, Identifier = "titi", Email = "titi@test.fr", CanLogIn = false }];
}

/// <summary>
/// A null Email or Password is left as it is.
/// </summary>
public class Update
{
    public long Id { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public bool CanLogIn { get; set; }
}
