/*
 * The program's data on SQLite. The first start creates the tables and fills them with every
 * grant, the basic role ADMIN holding them all, the administrator of EvoMini:Admin and the global
 * parameters of EvoMini:GlobalParameters.
 */
using Microsoft.EntityFrameworkCore;
using DalriNex.EvoMini.Context.Technical;
using DalriNex.EvoMini.Context.Users;
using DalriNex.Security;

namespace DalriNex.EvoMini.Context;

public class EvoDbContext : DbContext
{
    public EvoDbContext(DbContextOptions<EvoDbContext> options) : base(options) { }

    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Grant> Grants => Set<Grant>();
    public DbSet<UserToken> UserTokens => Set<UserToken>();
    public DbSet<GlobalParameter> GlobalParameters => Set<GlobalParameter>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Role>().HasMany(r => r.Grants).WithMany();
    }

    /// <summary>
    /// Saves the changes on behalf of the user userId; 0 is the program itself.
    /// </summary>
    public int SaveChanges(long userId) => SaveChanges();

    /// <summary>
    /// The rank of a user: the smallest Level of its roles not flagged Deleted, else int.MaxValue.
    /// </summary>
    public int GetUserLevel(long userId)
        => Users.Where(u => u.Id == userId).SelectMany(u => u.Roles).Where(r => !r.Deleted).Min(r => (int?)r.Level) ?? int.MaxValue;

    /// <summary>
    /// Creates the database and its first data if it does not exist yet.
    /// </summary>
    public void CreateAndFill(IConfiguration config, IHash hash)
    {
        if (!Database.EnsureCreated())
            return;
        var grants = DataDefs.Grant.All.Select(g => new Grant { Code = g.Code }).ToList();
        var admin = config.GetSection("EvoMini:Admin");
        var (passwordHash, salt) = hash.Hash(admin["Password"]!);
        Users.Add(new User
        {
            Identifier = admin["Identifier"]!,
            Email = admin["Email"]!,
            PasswordHash = passwordHash,
            PasswordSalt = salt,
            CanLogIn = true,
            Roles = [new Role { Code = "ADMIN", Level = 0, CanAdminItself = true, Grants = grants }]
        });
        GlobalParameters.AddRange(config.GetSection("EvoMini:GlobalParameters").Get<List<GlobalParameter>>() ?? []);
        SaveChanges(0);
    }
}
