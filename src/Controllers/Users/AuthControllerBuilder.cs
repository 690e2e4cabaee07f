/*
 * Maps the /auth group: sign-in with an identifier and password, renewal of a token pair with its
 * refresh token, and sign-out of one pair, of one refresh token or of every pair of the caller.
 * AuthManager does the work; a refused refresh token becomes a 401.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi.Any;
using Newtonsoft.Json.Linq;
using DalriNex.EvoMini.Api.Managers;
using DalriNex.EvoMini.Api.Models.Auth;
using DalriNex.EvoMini.Api.Models.Users.Auth;
using DalriNex.EvoMini.Filters;
using DalriNex.EvoMini.JobCode;
using static DalriNex.EvoMini.Api.ExceptionHandler;

namespace DalriNex.EvoMini.Controllers.Users;

public static class AuthControllerBuilder
{
    /// <summary>
    /// Registers five POST routes under /auth. Each route resolves AuthManager from the request's
    /// services. The WithOpenApi callbacks only change the generated documentation, not the
    /// behaviour.
    /// </summary>
    public static void UseEvoMini_MapAuthController(this WebApplication app)
    {
        // MapGroup prefixes every route with /auth and files them under the Authentication tag in
        // the docs.
        var group = app.MapGroup("/auth").WithTags("Authentication");

        //POST /auth/login
        group.MapPost("/login", ([FromServices] AuthManager authManager, [FromBody] LoginRequest data)
                => authManager.Login(data.Identifier!, data.Password!))
            .Produces<LoginResponse>(200)
            .Produces<Error>(400)
            .Produces<Error>(401)
            .WithOpenApi(opt =>
            {
                opt.Summary = "Sign in and get a pair of access and refresh tokens.";
                // The sample body is made by serializing a LoginRequest, so its JSON keys follow
                // that type's serialization rather than being typed by hand.
                opt.RequestBody.Content["application/json"].Example =
                    new OpenApiString(JObject.FromObject(new LoginRequest { Identifier = "admin", Password = "P@ssw0rd" }).ToString());
                opt.Responses["200"].Description = "Returns the access token, the refresh token and the access token's expiry";
                opt.Responses["400"].Description = "Returns 400 error when the identifier or the password is missing";
                opt.Responses["401"].Description = "Returns 401 error when the identifier or the password is invalid";
                return opt;
            });

        //POST /auth/refresh
        group.MapPost("/refresh", ([FromServices] AuthManager authManager, [FromBody] string refreshToken) =>
            {
                // Only the refresh route translates errors itself. The other routes let every
                // JobException reach the usual mapping.
                try
                {
                    return authManager.Refresh(refreshToken);
                }
                catch (JobException e)
                {
                    // An AccessDenied becomes a 401 through ApiException, which carries the
                    // original exception. Any other JobException type is rethrown with throw;,
                    // which keeps its stack trace, and its Type decides the status as usual.
                    if (e.Type == JobException.TypeError.AccessDenied)
                    {
                        throw new Api.ApiException(401, e);
                    }
                    throw;
                }
            })
            .Produces<LoginResponse>(200)
            .Produces<Error>(401)
            .WithOpenApi(opt =>
            {
                opt.Summary = "Exchange a refresh token for a new pair of tokens.";
                // The parameter is a [FromBody] string, so the body must be a bare JSON string
                // such as "abc" in quotes. A JSON object does not bind to it.
                opt.Description = "You must supply the refresh token, in the body, as a JSON string (enclosed by \\\")";
                opt.Responses["200"].Description = "Returns the new pair; the old one is no longer valid";
                opt.Responses["401"].Description = "Returns 401 error when the refresh token is invalid, expired or already used";
                return opt;
            });

        //POST /auth/logout
        group.MapPost("/logout", ([FromServices] AuthManager authManager, HttpContext context) =>
            {
                // The access token is the last space-separated part of the first Authorization
                // header. For example, "Bearer abc" gives "abc".
                authManager.InvalidateAccessToken(context.Request.Headers.Authorization.FirstOrDefault()!.Split(" ").Last());
            })
            .RequireAuthorization()
            .Produces(204)
            .AddEndpointFilter(new EvoStatusCodeSuccess(204))
            .WithOpenApi(opt =>
            {
                opt.Summary = "Sign out: revoke the pair of the access token used for this call.";
                // Removing the generated 200 entry leaves only the 204 declared by Produces(204)
                // in the docs.
                opt.Responses.Remove("200");
                opt.Responses["204"].Description = "return no content";
                return opt;
            });

        //POST /auth/revoke
        group.MapPost("/revoke", ([FromServices] AuthManager authManager, [FromBody] string refreshToken) =>
            {
                // Unlike logout, this route is not marked RequireAuthorization. It acts on the
                // refresh token in the body alone.
                authManager.InvalidateRefreshToken(refreshToken);
            })
            .Produces(204)
            .AddEndpointFilter(new EvoStatusCodeSuccess(204))
            .WithOpenApi(opt =>
            {
                opt.Summary = "Revoke a refresh token.";
                opt.Description = "You must supply the refresh token, in the body, as a JSON string (enclosed by \\\")";
                opt.Responses.Remove("200");
                opt.Responses["204"].Description = "return no content";
                return opt;
            });

        //POST /auth/logout-all
        group.MapPost("/logout-all", ([FromServices] AuthManager authManager, [FromServices] ContextManager contextManager) =>
            {
                // ContextManager.LoggedUserId gives the id the filter stored for the request, else
                // the one of the bearer token. Every token pair of that user is then revoked.
                authManager.InvalidateUser(contextManager.LoggedUserId!.Value);
            })
            .RequireAuthorization()
            .Produces(204)
            .AddEndpointFilter(new EvoStatusCodeSuccess(204))
            .WithOpenApi(opt =>
            {
                opt.Summary = "Sign out everywhere: revoke every pair of the connected user.";
                opt.Responses.Remove("200");
                opt.Responses["204"].Description = "return no content";
                return opt;
            });
    }
}
