/*
 * What the /global-parameters routes take and give.
 */
namespace DalriNex.EvoMini.JobCode.Models.Technical.GlobalParameter;

public class Detail
{
    public string Code { get; set; } = "";
    public string Value { get; set; } = "";
    public string Type { get; set; } = "";
    public int Level { get; set; }

    /// <summary>
    /// Expression-bodied, so each read builds a new instance; changing one returned object leaves
    /// the next read untouched.
    /// </summary>
    public static Detail DummyGlobalParameter => new() { Code = "MAX_LIST_SIZE", Value = "100", Type = "int", Level = 1 };
    public static List<Detail> DummyGlobalParameterList => [new() { Code = "APP_NAME", Value = "Security", Type = "string", Level = 0 }, DummyGlobalParameter];
}

/// <summary>
/// The tests expect a body Code that differs from the route's code to be refused with 400.
/// </summary>
public class Set
{
    public string Code { get; set; } = "";
    public string Value { get; set; } = "";
}
