/*
 * The grants that the program knows; each one's Code is its own name.
 */
namespace DalriNex.EvoMini.Context.DataDefs;

/// <summary>
/// Each public static field below defines one grant, and All picks it up by reflection.
/// </summary>
public static class Grant
{
    public class Def
    {
        public string Code { get; }

        public Def(string code)
        {
            Code = code;
        }
    }

    /// <summary>
    /// The Code of each Def is its field's own name via nameof. Renaming a field changes its Code,
    /// which then no longer matches grant rows stored when the database was first created.
    /// </summary>
    public static readonly Def Users_Read = new(nameof(Users_Read));
    public static readonly Def Users_Create = new(nameof(Users_Create));
    public static readonly Def Users_Update = new(nameof(Users_Update));
    public static readonly Def Users_Delete = new(nameof(Users_Delete));
    public static readonly Def Roles_Read = new(nameof(Roles_Read));
    public static readonly Def Roles_Create = new(nameof(Roles_Create));
    public static readonly Def Roles_Update = new(nameof(Roles_Update));
    public static readonly Def Roles_Delete = new(nameof(Roles_Delete));
    public static readonly Def GlobalParameters_Read = new(nameof(GlobalParameters_Read));
    public static readonly Def GlobalParameters_Set = new(nameof(GlobalParameters_Set));
    public static readonly Def GlobalParameters_Delete = new(nameof(GlobalParameters_Delete));

    /// <summary>
    /// GetFields returns every public static field of Grant, and each one is cast to Def. A public
    /// field of any other type would make the cast throw. EvoDbContext.CreateAndFill stores one
    /// Grant row per item.
    /// </summary>
    public static IEnumerable<Def> All => typeof(Grant).GetFields().Select(f => (Def)f.GetValue(null)!);
}
