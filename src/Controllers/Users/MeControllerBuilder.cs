/*
 * Registers the authenticated "/me" endpoints, which let the caller read their own details, roles
 * and grant codes, update their details and set a new password. Every handler takes the current
 * user's id from ContextManager and hands it, with any body, to MeManager, whose result is
 * serialized as the response. Each route also gets OpenAPI metadata: Produces calls declare the
 * status codes, and the WithOpenApi callbacks then fill in summaries, descriptions and sample
 * payloads for those entries.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi.Any;
using Newtonsoft.Json.Linq;
using static DalriNex.EvoMini.Api.ExceptionHandler;
using DalriNex.EvoMini.Api.Managers;
using DalriNex.EvoMini.JobCode.Managers.User;
using DalriNex.EvoMini.JobCode.Models;
using DalriNex.EvoMini.JobCode.Models.Users.User;
using DalriNex.EvoMini.JobCode.Models.Users.User.Me;
using Update = DalriNex.EvoMini.JobCode.Models.Users.User.Me.Update;

namespace DalriNex.EvoMini.Controllers.Users
{
    public static class MeControllerBuilder
    {
        /// <summary>
        /// Extension run on the built app at startup; ContextManager and MeManager must be
        /// registered in the service container, because every handler resolves them through
        /// FromServices.
        /// </summary>
        public static void UseEvoMini_MapMeController(this WebApplication app)
        {
            // RequireAuthorization on the group means only authenticated requests reach these
            // handlers, and the handlers call LoggedUserId.Value on that basis, since the user id
            // never comes from the route or body.
            var group = app.MapGroup("/me").RequireAuthorization().WithTags("User self management");
            group.MapGet("/", ([FromServices] ContextManager contextManager, [FromServices] MeManager meManager) => meManager.FetchMe(contextManager.LoggedUserId.Value).ToDTO<Detail>())
                .Produces<Detail>(StatusCodes.Status200OK)
                .Produces<Error>(StatusCodes.Status404NotFound)
                .WithOpenApi(opt => {
                    opt.Summary = "Get connected user's details";
                    opt.Responses["200"].Description = "Returns the user's own details";
                    // The sample body is the JSON text of Detail.DummyUser serialized with
                    // Newtonsoft, wrapped as an OpenAPI string.
                    opt.Responses["200"].Content["application/json"].Example = new OpenApiString(JObject.FromObject(Detail.DummyUser).ToString());
                    // The "404" key exists only because Produces<Error>(404) above declared it;
                    // indexing a response code that was not declared throws when the document is
                    // built.
                    opt.Responses["404"].Description = "Returns 404 error when the requested user are not found";
                    return opt;
                });
            // Each role is converted to the role Detail DTO, so internal role objects are not
            // serialized directly.
            group.MapGet("/roles", ([FromServices] ContextManager contextManager, [FromServices] MeManager meManager) => meManager.FetchMyRoles(contextManager.LoggedUserId.Value).Select(r => r.ToDTO<JobCode.Models.Users.Role.Detail>()))
                .Produces<List<JobCode.Models.Users.Role.Detail>>(StatusCodes.Status200OK)
                .Produces<Error>(StatusCodes.Status404NotFound)
                .WithOpenApi(opt => {
                    opt.Summary = "Get connected user's roles";
                    opt.Responses["200"].Description = "Returns the user's own roles";
                    opt.Responses["200"].Content["application/json"].Example = new OpenApiString(JArray.FromObject(JobCode.Models.Users.Role.Detail.DummyRoleList).ToString());
                    opt.Responses["404"].Description = "Returns 404 error when the requested user are not found";
                    return opt;
                });
            // Each grant is reduced to its Code, and the codes are wrapped in an anonymous object
            // so the body is an object with a single Grants list, not a bare array.
            group.MapGet("/grants", ([FromServices] ContextManager contextManager, [FromServices] MeManager meManager) => new { Grants = meManager.FetchMyGrants(contextManager.LoggedUserId.Value).Select(g => g.ToDTO<JobCode.Models.Users.Grant.Detail>()).Select(g => g.Code) })
                .Produces<JobCode.Models.Users.Grant.Detail.GrantList>(StatusCodes.Status200OK)
                .Produces<Error>(StatusCodes.Status404NotFound)
                .WithOpenApi(opt => {
                    opt.Summary = "Get connected user's grants";
                    opt.Responses["200"].Description = "Returns the user's own grants";
                    opt.Responses["200"].Content["application/json"].Example = new OpenApiString(JObject.FromObject(new JobCode.Models.Users.Grant.Detail.GrantList { Grants = JobCode.Models.Users.Grant.Detail.DummyGrantList.Codes }).ToString());
                    opt.Responses["404"].Description = "Returns 404 error when the requested user are not found";
                    return opt;
                });
            // Routes mapped on this nested group still get the outer group's authorization
            // requirement and tag.
            group = group.MapGroup("/");
            // The record to change is picked by the logged-in id, so the Update body cannot name
            // another user.
            group.MapPut("/", ([FromServices] ContextManager contextManager, [FromServices] MeManager meManager, [FromBody] Update data) => meManager.UpdateMe(data, contextManager.LoggedUserId.Value))
                .Produces<Detail>(StatusCodes.Status200OK)
                .Produces<Error>(StatusCodes.Status404NotFound)
                .WithOpenApi(opt => {
                    opt.Summary = "Get connected user's roles";
                    opt.Responses["200"].Description = "Returns the user's own details";
                    opt.Responses["200"].Content["application/json"].Example = new OpenApiString(JArray.FromObject(JobCode.Models.Users.Role.Detail.DummyRoleList).ToString());
                    opt.Responses["404"].Description = "Returns 404 error when the requested user are not found";
                    return opt;
                });
            // The body binds to a plain string, so it must be a JSON string literal, not an object
            // holding a password field.
            group.MapPut("/password", ([FromServices] ContextManager contextManager, [FromServices] MeManager meManager, [FromBody] string password) => meManager.UpdateMyPassword(contextManager.LoggedUserId.Value, password))
                .Produces(StatusCodes.Status204NoContent)
                .Produces<Error>(StatusCodes.Status400BadRequest)
                .Produces<Error>(StatusCodes.Status404NotFound)
                .WithOpenApi(opt => {
                    opt.Summary = "Update user's own password";
                    opt.Description = "You must supply the new password, in the body, as a JSON string (enclosed by \\\")";
                    opt.RequestBody.Content["application/json"].Example = new OpenApiString("P@ssw0rd");
                    // Removing the generated 200 entry leaves 204 as the only documented success
                    // response.
                    opt.Responses.Remove("200");
                    opt.Responses["204"].Description = "return no content";
                    opt.Responses["400"].Description = "Returns 400 error when the password is not valid";
                    opt.Responses["404"].Description = "Returns 404 error when the requested user are not found";
                    return opt;
                });
        }
    }
}
