/*
 * What the /roles routes take and give.
 */
namespace DalriNex.EvoMini.JobCode.Models.Users.Role;

/// <summary>
/// Grants holds grant codes; the tests expect Level 0 or an unknown code to be refused with 400,
/// and a Level above the caller's rank, a smaller number, with 403.
/// </summary>
public class Create
{
    public string Code { get; set; } = "";
    public int Level { get; set; }
    public List<string> Grants { get; set; } = [];
    public bool CanAdminItself { get; set; }
}

public class Detail
{
    public string Code { get; set; } = "";
    public int Level { get; set; }
    public bool CanAdminItself { get; set; }

    public static Detail DummyRole => new() { Code = "EDITOR", Level = 2, CanAdminItself = false };
    public static List<Detail> DummyRoleList => [DummyRole, new() { Code = "READER", Level = 3, CanAdminItself = false }];
}

/// <summary>
/// Carries no Code: the role to change is named by the route.
/// </summary>
public class Update
{
    public int Level { get; set; }
    public bool CanAdminItself { get; set; }
}

public class ListItem
{
    public string Code { get; set; } = "";

    public static List<ListItem> DummyListItems => [new() { Code = "EDITOR" }, new() { Code = "READER" }];
}
