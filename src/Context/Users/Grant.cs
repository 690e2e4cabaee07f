/*
 * A permission, named by one of the codes of DataDefs.Grant.
 */
using System.ComponentModel.DataAnnotations;

namespace DalriNex.EvoMini.Context.Users;

public class Grant
{
    [Key]
    public string Code { get; set; } = "";
}
