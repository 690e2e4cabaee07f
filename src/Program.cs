/*
 * The start: registers the services, creates and fills the database on first start, rebuilds the
 * token cache from the database, maps every route group and runs.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using DalriNex.EvoMini.Api;
using DalriNex.EvoMini.Api.Managers;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Controllers.Users;
using DalriNex.EvoMini.JobCode.Dependancies.Signals;
using DalriNex.EvoMini.JobCode.Managers.Technical;
using DalriNex.EvoMini.JobCode.Managers.User;
using DalriNex.Security;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

builder.Services.AddDbContext<EvoDbContext>(o => o.UseSqlite(config.GetConnectionString("EvoMini")));
// Registers an in-process cache store, which starts empty on every run.
builder.Services.AddDistributedMemoryCache();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IHash, Sha512Hash>();
builder.Services.AddScoped<SignalDispatcher>();
builder.Services.AddScoped<AuthManager>();
builder.Services.AddScoped<ContextManager>();
builder.Services.AddScoped<UsersManager>();
builder.Services.AddScoped<RolesManager>();
builder.Services.AddScoped<GrantsManager>();
builder.Services.AddScoped<MeManager>();
builder.Services.AddScoped<GlobalParameterManager>();

// Only HMAC-SHA512 signatures are accepted, and a zero ClockSkew refuses a token as soon as its
// expiry passes instead of after the default five-minute grace. A missing Secret makes
// Encoding.UTF8.GetBytes throw once these options are built.
builder.Services.AddAuthentication().AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
{
    ValidIssuer = config["EvoMini:Auth:JwtSettings:Issuer"],
    ValidAudience = config["EvoMini:Auth:JwtSettings:Audience"],
    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["EvoMini:Auth:JwtSettings:Secret"]!)),
    ValidAlgorithms = [SecurityAlgorithms.HmacSha512],
    ClockSkew = TimeSpan.Zero
});
builder.Services.AddAuthorization();
builder.Services.AddExceptionHandler<ExceptionHandler>();
builder.Services.AddProblemDetails();
builder.Services.AddValidation();
// A null naming policy keeps C# property names as they are, so bodies use AccessToken or Code
// rather than camelCase, as the tests read them.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
// Swagger reads the MVC JSON options: its schemas then keep the bodies' PascalCase names too.
builder.Services.Configure<Microsoft.AspNetCore.Mvc.JsonOptions>(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
builder.Services.AddEndpointsApiExplorer();
// Several model classes share short names such as Detail, Create and Update across namespaces;
// keying schemas by full name keeps their ids distinct.
builder.Services.AddSwaggerGen(o => o.CustomSchemaIds(t => t.FullName));

var app = builder.Build();

// The context and managers are scoped, so they are resolved from a scope made for this startup
// work; the database must be created and filled before AuthManager reads it back.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<EvoDbContext>().CreateAndFill(config, scope.ServiceProvider.GetRequiredService<IHash>());
    scope.ServiceProvider.GetRequiredService<AuthManager>().LoadCacheFromDb();
}

// Authentication runs before authorization so the bearer user is known when access is checked.
app.UseExceptionHandler();
app.UseSwagger();
app.UseSwaggerUI();
app.UseAuthentication();
app.UseAuthorization();

app.UseEvoMini_MapAuthController();
app.UseEvoMini_MapRoleController();
app.UseEvoMini_MapGrantController();
app.UseEvoMini_MapUserController();
app.UseEvoMini_MapResetPassword();
app.UseEvoMini_MapMeController();
app.UseEvoMini_MapGlobalParameterController();

app.Run();
