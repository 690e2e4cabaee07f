/*
 * What the /grants routes give.
 */
namespace DalriNex.EvoMini.JobCode.Models.Users.Grant;

public class Detail
{
    public string Code { get; set; } = "";

    public static CodeList DummyGrantList => new() { Codes = ["Users_Read", "Roles_Read"] };

    public class CodeList
    {
        public List<string> Codes { get; set; } = [];
    }

    /// <summary>
    /// What GET /me/grants gives: the caller's grant codes.
    /// </summary>
    public class GrantList
    {
        public List<string> Grants { get; set; } = [];
    }
}
