/*
 * Registers the minimal-API endpoints for user accounts and for password recovery. The /users
 * route group adds an authorization requirement and a Users_Read filter, so every user endpoint
 * needs them, and the endpoints that change data add Users_Create, Users_Update or Users_Delete
 * filters on top. Each handler takes the caller's id from ContextManager, passes the work to
 * UsersManager and maps the returned entity to a DTO. EvoStatusCodeSuccess filters are attached
 * with the status each endpoint documents. The /reset-password group adds no authorization
 * requirement, and its token handlers turn expired-token errors into 401 responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalriNex.EvoMini.Api.Managers;
using DalriNex.EvoMini.Context.DataDefs;
using DalriNex.EvoMini.Filters;
using DalriNex.EvoMini.JobCode;
using static DalriNex.EvoMini.JobCode.Dependancies.QueryableEx;
using DalriNex.EvoMini.JobCode.Managers.User;
using DalriNex.EvoMini.JobCode.Models;
using DalriNex.EvoMini.JobCode.Models.Users;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Any;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using User = DalriNex.EvoMini.JobCode.Models.Users.User;
using Role = DalriNex.EvoMini.JobCode.Models.Users.Role;

namespace DalriNex.EvoMini.Controllers.Users;

/// <summary>
/// Static class to build endpoint
/// </summary>
public static class UserControllerBuilder
{
    /// <summary>
    /// Map the urls to the endpoint 
    /// </summary>
    /// <param name="app">The current app</param>
    public static void UseEvoMini_MapUserController(this WebApplication app)
    {
        // Filters added to this group run for every endpoint mapped under it, including nested
        // groups. A caller who holds Users_Create, Users_Update or Users_Delete but not Users_Read
        // is therefore still stopped here.
        var group = app.MapGroup("/users")
            .WithTags("User management")
            .RequireAuthorization()
            .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Users_Read));
        
        //POST /users
        group.MapGroup("/")
            .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Users_Create))
            .MapPost("/", (
            [FromServices] ContextManager contextManager,
            [FromServices] UsersManager userManager,
            [FromBody] User.Create data) =>
        {
            // The caller's id is passed along so the manager can compare the caller with the user
            // being created, which is where the documented 403 and 409 come from. The entity
            // returned by CreateUser is converted to User.Detail before it is serialized.
            return userManager.CreateUser(data, contextManager.LoggedUserId!.Value).ToDTO<User.Detail>();
        })
            .WithOpenApi(opt =>
            {
                opt.Summary = "Create a user and its roles if specified in the request body.";
                // The example body is serialized with JsonConvert and wrapped in an OpenApiString,
                // so Swagger shows it as literal JSON text rather than as a structured OpenAPI
                // object.
                opt.RequestBody.Content["application/json"].Example =
                    new OpenApiString(JsonConvert.SerializeObject(new User.Create
                        {
                            Identifier = "toto@test.fr",
                            Email = "toto@test.fr",
                            Password = "Password1",
                            CanLogIn = true,
                            Roles = new List<string> { "ROLE_USER" }
                        }));
                // The handler returns a value, so the generated operation gets a 200 response by
                // default. It is removed because this endpoint documents 201 as its success
                // status.
                opt.Responses.Remove("200");
                // The Responses indexer only finds keys that already exist in the generated
                // operation, and the Produces calls below create them. Reading a status with no
                // matching Produces would throw a KeyNotFoundException while the document is
                // built.
                opt.Responses["201"].Description = $"Return the created user without the roles";
                opt.Responses["201"].Content["application/json"].Example =
                    new OpenApiString(JObject.FromObject(User.Detail.DummyUser).ToString());
                opt.Responses["400"].Description = $"Returns 400 error when password is invalid";
                opt.Responses["403"].Description =
                    $"Returns 403 error when connected user try to create another user with greater role";
                opt.Responses["409"].Description =
                    $"Returns 409 error when identifier or email already exists";
                return opt;
            })
            .Produces<Api.ExceptionHandler.Error>(403)
            .Produces<Api.ExceptionHandler.Error>(400)
            .Produces<Api.ExceptionHandler.Error>(409)
            .Produces<User.Detail>(201)
            .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Users_Create))
            .AddEndpointFilter(new EvoStatusCodeSuccess(201));

        //GET /users/{id}
        group.MapGet("/{id:long}",
                ([FromServices] ContextManager contextManager,
                    [FromServices] UsersManager userManager,
                    [FromRoute] long id) =>
                    userManager.FetchUserById(id, contextManager.LoggedUserId!.Value).ToDTO<User.Detail>())
            .WithOpenApi(opt =>
            {
                opt.Summary = "Fetch a user without its roles.";
                // These texts only document behaviour. The status codes themselves come from
                // exceptions thrown by the manager and from the Produces metadata.
                opt.Responses["200"].Description = $"Return the requested user id without the roles if the current user can see it";
                opt.Responses["200"].Content["application/json"].Example =
                    new OpenApiString(JObject.FromObject(User.Detail.DummyUser).ToString());
                opt.Responses["403"].Description =
                    $"Returns 403 error when connected user try to fetch another user with greater role";
                opt.Responses["404"].Description =
                    $"Returns 404 error when the requested user are not found";
                opt.Responses["409"].Description =
                    $"Returns 409 error when identifier or email already exists";
                return opt;
            })
            .Produces<Api.ExceptionHandler.Error>(403)
            .Produces<Api.ExceptionHandler.Error>(404)
            .Produces<Api.ExceptionHandler.Error>(409)
            .Produces<User.Detail>();

        //GET /users
        group.MapGet("/",
                ([FromServices] ContextManager contextManager,
                    [FromServices] UsersManager userManager,
                    [FromQuery] string orderby = null,
                    [FromQuery] string order = null) =>
                {
                    // The pagination and the search query are read from the request context rather
                    // than bound as parameters of this handler.
                    var pagination = contextManager.GetPagination();
                    var searchQuery = contextManager.GetSearchQuery();
                    // Pagination is passed by ref so FetchAllUsers can write back into it. An
                    // explicit orderby query value wins, and otherwise pagination.SortBy is used.
                    // For example, with no orderby in the query the pagination's own sort key is
                    // sent, while order is passed through even when it is null.
                    var users = userManager.FetchAllUsers(contextManager.LoggedUserId!.Value, ref pagination,
                        orderby ?? pagination.SortBy, order, searchQuery);
                    // This must run after FetchAllUsers so the metadata reflects whatever the
                    // manager wrote into the pagination.
                    contextManager.AddMetadata(pagination);
                    // Each entity is mapped to User.Detail and the list is materialized before it
                    // is returned. An empty result yields an empty JSON array.
                    return users.Select(user => user.ToDTO<User.Detail>()).ToList();
                })
            .WithOpenApi(opt =>
            {
                opt.Summary = "Fetch a list of users without their roles.";
                opt.Responses["200"].Description = $"Return a paginated list of users without the roles if the current user can see it. If not users are found, an empty list is returned.";
                opt.Responses["200"].Content["application/json"].Example =
                    new OpenApiString(JArray.FromObject(User.Detail.DummyUserList).ToString());
                return opt;
            })
            .Produces<List<User.Detail>>();

        //GET /users/{id}/roles
        group.MapGet("/{id:long}/roles",
                ([FromServices] ContextManager contextManager,
                    [FromServices] UsersManager userManager,
                    [FromRoute] long id,
                    [FromQuery] string orderby = null,
                    [FromQuery] string order = null) =>
                    userManager.FetchRolesForUserId(id, contextManager.LoggedUserId!.Value)
                        .Select(role => role.ToDTO<Role.Detail>())
                        .ToList())
            .WithOpenApi(opt =>
            {
                opt.Summary = "Fetch the requested user roles.";
                opt.Responses["200"].Description = $"Return the list of roles if the current user can see it. If no roles are found, an empty list is returned.";
                opt.Responses["200"].Content["application/json"].Example =
                    new OpenApiString(JArray.FromObject(Role.ListItem.DummyListItems).ToString());
                opt.Responses["403"].Description =
                    $"Returns 403 error when connected user try to fetch another user with greater role";
                opt.Responses["404"].Description =
                    $"Returns 404 error when the requested user are not found";
                return opt;
            })
            .Produces<Api.ExceptionHandler.Error>(403)
            .Produces<Api.ExceptionHandler.Error>(404)
            .Produces<List<Role.Detail>>();
        
        // This nested group gathers the update endpoints under /users/{id}. They inherit the
        // authorization requirement and the Users_Read filter from the parent and add
        // Users_Update. DELETE is mapped on the parent group instead, so it does not need
        // Users_Update.
        var routes = group.MapGroup("/{id:long}")
            .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Users_Update));

        //PUT /users/{id}
        routes.MapPut("/", ([FromServices] ContextManager contextManager,
                    [FromServices] UsersManager userManager,
                    [FromRoute] long id,
                    [FromBody] User.Update data) =>
                {
                    // The body's Id must match the route id. For example, PUT /users/2 with a body
                    // Id of 3 is rejected before UpdateUser runs, so no data changes.
                    if (id != data.Id)
                    {
                        // A JobException of type ID_IN_PATH_AND_IN_DATA is thrown here, which the
                        // OpenAPI text documents as a 400.
                        throw new JobException("Id in path and in body are different",
                            JobException.TypeError.ID_IN_PATH_AND_IN_DATA, null, null);
                    }
                    // Nothing is returned, and 204 is the status attached through
                    // EvoStatusCodeSuccess below.
                    userManager.UpdateUser(data, contextManager.LoggedUserId!.Value);
                })
            .WithOpenApi(opt =>
            {
                opt.Summary = "Update only information of an user.";
                opt.RequestBody.Content["application/json"].Example =
                    new OpenApiString(JsonConvert.SerializeObject(new User.Update()
                    {
                        Id = 2,
                        Email = "toto@test.fr",
                        Password ="Password1",
                        CanLogIn = true
                    }));
                opt.Responses["204"].Description = "return no content";
                opt.Responses["400"].Description =
                    $"Returns 400 error when the id in path and in body are different";
                opt.Responses["403"].Description =
                    $"Returns 403 error when connected user try to update another user with greater role";
                opt.Responses["404"].Description =
                    $"Returns 404 error when the requested user are not found";
                return opt;
            })
            .Produces(204)
            .Produces<Api.ExceptionHandler.Error>(400)
            .Produces<Api.ExceptionHandler.Error>(403)
            .Produces<Api.ExceptionHandler.Error>(404)
            .AddEndpointFilter(new EvoStatusCodeSuccess(204));

        //PUT /users/{id}/password
        routes.MapPut("/password/", ([FromServices] ContextManager contextManager,
                    [FromServices] UsersManager userManager,
                    [FromRoute] long id,
                    [FromBody] string password) =>
                {
                    // The new password arrives as a bare JSON string in the body. The route id and
                    // the caller's id go to the manager together, so it can check the caller
                    // against the target user.
                    userManager.UpdateUserPassword(id, password, contextManager.LoggedUserId!.Value);
                })
            .WithOpenApi(opt =>
            {
                opt.Summary = "Update a user password";
                opt.Responses["204"].Description = "return no content";
                opt.Responses["403"].Description =
                    $"Returns 403 error when connected user try to update another user with greater role";
                opt.Responses["404"].Description =
                    $"Returns 404 error when the requested user are not found";
                return opt;
            })
            .Produces(204)
            .Produces<Api.ExceptionHandler.Error>(403)
            .Produces<Api.ExceptionHandler.Error>(404)
            .AddEndpointFilter(new EvoStatusCodeSuccess(204));

        //PUT /users/{id}/roles
        routes.MapPut("/roles/", ([FromServices] ContextManager contextManager,
                    [FromServices] UsersManager userManager,
                    [FromRoute] long id,
                    [FromForm] Microsoft.Extensions.Primitives.StringValues roles) => { userManager.UpdateUserRoles(id, roles, contextManager.LoggedUserId!.Value); })
            .DisableAntiforgery()
            .WithOpenApi(opt =>
            {
                // The roles are bound from form fields rather than JSON, unlike the other bodies
                // in this group.
                opt.Summary = "Update roles of a user";
                opt.Responses["204"].Description = "return no content";
                opt.Responses["403"].Description =
                    $"Returns 403 error when connected user try to update another user with greater role or try to update another user with greater role";
                opt.Responses["404"].Description =
                    $"Returns 404 error when the requested user are not found";
                return opt;
            })
            .Produces(204)
            .Produces<Api.ExceptionHandler.Error>(403)
            .Produces<Api.ExceptionHandler.Error>(404)
            .AddEndpointFilter(new EvoStatusCodeSuccess(204));

        //DELETE /users/{id}
        group.MapDelete("/{id:long}",
                ([FromServices] ContextManager contextManager,
                    [FromServices] UsersManager userManager,
                    [FromRoute] long id) => { userManager.DeleteUser(id, contextManager.LoggedUserId!.Value); })
            .WithOpenApi(opt =>
            {
                // The deletion is logical according to the summary. The endpoint inherits
                // Users_Read from the group and adds Users_Delete.
                opt.Summary = "Delete (logically) a user";
                opt.Responses["204"].Description = "return no content";
                opt.Responses["403"].Description =
                    $"Returns 403 error when connected user try to delete another user with greater role";
                opt.Responses["404"].Description =
                    $"Returns 404 error when the requested user are not found";
                return opt;
            })
            .Produces(204)
            .Produces<Api.ExceptionHandler.Error>(403)
            .Produces<Api.ExceptionHandler.Error>(404)
            .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Users_Delete))
            .AddEndpointFilter(new EvoStatusCodeSuccess(204));
    }
    
    /// <summary>
    /// Set the route group associated to the reset password management for user
    /// </summary>
    /// <param name="app">the application</param>
    public static void UseEvoMini_MapResetPassword(this WebApplication app)
    {
        // Nothing shown here adds RequireAuthorization or grant filters, because these endpoints
        // serve callers who cannot log in.
        var group = app.MapGroup("/reset-password")
            .WithTags("Password recovery");

        //POST /reset-password/request
        group.MapPost("/request",
                async ([FromServices] UsersManager userManager, 
                       [FromBody] string email) =>
                {
                    // The email is bound from a JSON string body, which is why the description
                    // asks for a quoted value rather than a bare one.
                    await userManager.RequestResetPasswordToken(
                        email: email);
                })
            .WithOpenApi(opt =>
            {
                opt.Summary = "Request reset password";
                opt.Description = "You must supply the email, in the body, as a JSON string (enclosed by \\\")";
                opt.RequestBody.Content["application/json"].Example =
                    new OpenApiString("toto@test.fr");

                return opt;
            })
            .Produces(204);
        
        //GET /reset-password/token
        group.MapGet("/token",
                ([FromServices] UsersManager userManager, 
                    [FromQuery] string token) =>
                {
                    // Expired-token failures are turned into an ApiException with status 401 that
                    // wraps the original exception. Any other JobException is rethrown with
                    // throw;, which keeps its stack trace and leaves its status to the usual error
                    // handling.
                    try
                    {
                        return userManager.CheckResetPasswordToken(token: token)
                            .ToDTO<User.Detail>();
                    }
                    catch (JobException e)
                    {
                        if (e.Type == JobException.TypeError.EXPIRED_PASSWORD_TOKEN)
                        {
                            throw new Api.ApiException(401, e);
                        }
                        throw;
                    }
                })
            .WithOpenApi(opt =>
            {
                opt.Summary = "Reset password";
                // The token query string is the only parameter in the generated operation, because
                // UsersManager comes from services. First() therefore targets the token, and it
                // would throw if the operation had no parameters.
                opt.Parameters.First().Example = new OpenApiString("18dezijdize158548458_ed");
                opt.Responses["401"].Description =
                    $"Returns 401 error when the token is invalid or expired";
                opt.Responses["404"].Description =
                    $"Returns 404 error when the requested user are not found";
                return opt;
            })
            .Produces<Api.ExceptionHandler.Error>(401)
            .Produces<Api.ExceptionHandler.Error>(404)
            .Produces<User.Detail>();
        
        //PUT /reset-password/reset
        group.MapPut("/reset",
                ([FromServices] UsersManager userManager, 
                    [FromQuery] string token,
                    [FromBody] string password) =>
                {
                    // The token check and the password change happen in one manager call. The
                    // error handling matches the token endpoint, so only EXPIRED_PASSWORD_TOKEN
                    // becomes a 401.
                    try
                    {
                        return userManager.ResetPasswordFromToken(token: token, password: password)
                            .ToDTO<User.Detail>();
                    }
                    catch (JobException e)
                    {
                        if (e.Type == JobException.TypeError.EXPIRED_PASSWORD_TOKEN)
                        {
                            throw new Api.ApiException(401, e);
                        }
                        throw;
                    }
                })
            .WithOpenApi(opt =>
            {
                opt.Summary = "Reset password";
                // The backslash-quote sequence in this string shows callers that the password must
                // be sent as a quoted JSON string.
                opt.Description = "You must supply the new password, in the body, as a JSON string (enclosed by \\\")";
                opt.Parameters.First().Example = new OpenApiString("18dezijdize158548458_ed");
                opt.RequestBody.Content["application/json"].Example =
                    new OpenApiString("P@ssw0rd");

                opt.Responses["400"].Description =
                    $"Returns 400 error when the password is invalid";
                opt.Responses["401"].Description =
                    $"Returns 401 error when the token is invalid or expired";
                opt.Responses["404"].Description =
                    $"Returns 404 error when the requested user are not found";
                return opt;
            })
            .Produces<Api.ExceptionHandler.Error>(401)
            .Produces<Api.ExceptionHandler.Error>(400)
            .Produces<Api.ExceptionHandler.Error>(404)
            .Produces(200);
    }
}
