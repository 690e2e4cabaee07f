/*
 * A role: a set of grants at a Level. Level 0 ranks highest and is kept for the basic role.
 */
using System.ComponentModel.DataAnnotations;

namespace DalriNex.EvoMini.Context.Users;

public class Role
{
    [Key]
    public string Code { get; set; } = "";
    public int Level { get; set; }
    public bool CanAdminItself { get; set; }
    public bool Deleted { get; set; }
    public List<Grant> Grants { get; set; } = [];
    public List<User> Users { get; set; } = [];
}
