/*
 * A setting of the program kept in the database. Value is text that parses as Type (string, int,
 * bool or decimal); a Basic one cannot be deleted.
 */
using System.ComponentModel.DataAnnotations;

namespace DalriNex.EvoMini.Context.Technical;

public class GlobalParameter
{
    [Key]
    public string Code { get; set; } = "";
    public string Value { get; set; } = "";
    public string Type { get; set; } = "string";
    public int Level { get; set; }
    public bool Basic { get; set; }
}
