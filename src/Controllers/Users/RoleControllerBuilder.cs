/*
 * Registers the role-management HTTP endpoints under /roles as minimal-API routes and describes
 * each one in the OpenAPI document. Every handler takes ContextManager and RolesManager from
 * dependency injection. It reads the caller's id from ContextManager and passes it, with the
 * route, query or body values, to a single RolesManager call, so any role-level check has to
 * happen in the manager because none is made here. Permission filters are layered: the /roles
 * group requires an authenticated caller and Roles_Read, and the create, update and delete
 * endpoints add their own grant filter on top.
 */
using static DalriNex.EvoMini.Api.ExceptionHandler;
using DalriNex.EvoMini.Api.Managers;
using DalriNex.EvoMini.Context.DataDefs;
using DalriNex.EvoMini.Filters;
using DalriNex.EvoMini.JobCode.Managers.User;
using DalriNex.EvoMini.JobCode.Models;
using DalriNex.EvoMini.JobCode.Models.MetaData;
using GrantModel = DalriNex.EvoMini.JobCode.Models.Users.Grant;
using Role = DalriNex.EvoMini.JobCode.Models.Users.Role;

using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi.Any;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalriNex.EvoMini.Controllers.Users
{
    /// <summary>
    /// Static holder for the extension method below; it keeps no state.
    /// </summary>
    public static class RoleControllerBuilder
    {
        /// <summary>
        /// Extension method on WebApplication that maps every role route; call it once while
        /// configuring the app, since each call adds the same endpoints again.
        /// </summary>
        public static void UseEvoMini_MapRoleController(this WebApplication app)
        {
            // Everything mapped through this builder, including the nested /{code} groups further
            // down, inherits the authorization requirement, the Roles_Read filter and the tag.
            // Group filters run before an endpoint's own filters, so a caller needs Roles_Read
            // even to create or delete.
            var routeGroupBuilder = app
                .MapGroup("/roles")
                .RequireAuthorization()
                .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Roles_Read))
                .WithTags("Role management");

            #region Create

            // POST /roles passes the body and the caller's id to CreateRole and converts the
            // result to Role.Detail. The Roles_Create filter is attached to this endpoint only,
            // and EvoStatusCodeSuccess is given 201 to match the documented success code.
            routeGroupBuilder.MapPost("/", ([FromServices] ContextManager contextManager,
                                          [FromServices] RolesManager roleManager,
                                          [FromBody] Role.Create data)
                    => roleManager.CreateRole(data, contextManager.LoggedUserId!.Value).ToDTO<Role.Detail>())
                .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Roles_Create))
                .AddEndpointFilter(new EvoStatusCodeSuccess(201))
                .Produces<Role.Detail>(statusCode: 201)
                .Produces<Error>(statusCode: 400)
                .Produces<Error>(statusCode: 403)
                .Produces<Error>(statusCode: 409)
                .WithOpenApi(opt =>
                {
                    opt.Summary = "Create a role and its grants if specified in the request body.";
                    // The request example is serialised from a real Role.Create instance, so it
                    // follows that type's JSON shape; Grants holds grant codes as plain strings.
                    opt.RequestBody.Content[System.Net.Mime.MediaTypeNames.Application.Json].Example = new OpenApiString(JsonConvert.SerializeObject(new Role.Create()
                                                                                                        {
                                                                                                            Level = 1,
                                                                                                            Code = "Role code",
                                                                                                            Grants = ["Grant1", "Grant2"],
                                                                                                            CanAdminItself = true
                                                                                                        }));
                    // Success here is 201, so the 200 entry is dropped and only the codes declared
                    // with Produces stay documented.
                    opt.Responses.Remove("200");
                    // These indexers throw KeyNotFoundException while the document is generated if
                    // the status code was not declared by a Produces call above, so the two lists
                    // must stay in step.
                    opt.Responses["201"].Description = "Return the created role without the grants";
                    // Response examples reuse Role.Detail.DummyRole so the documented body follows
                    // the DTO's shape.
                    opt.Responses["201"].Content[System.Net.Mime.MediaTypeNames.Application.Json].Example = new OpenApiString(JObject.FromObject(Role.Detail.DummyRole).ToString());
                    opt.Responses["400"].Description = "Returns 400 error when trying to create a role level = 0 or when a grant does not exist in the database";
                    opt.Responses["403"].Description = "Returns 403 error when connected user try to create another role with greater level than its own";
                    opt.Responses["409"].Description = "Returns 409 error when the role code already exist";
                    return opt;
                });
            #endregion

            #region GetByCode

            // GET /roles/{code} is guarded only by the group's Roles_Read filter; the route code
            // goes to FetchRole unchanged, together with the caller's id.
            routeGroupBuilder.MapGet("/{code}", ([FromServices] ContextManager contextManager,
                                                    [FromServices] RolesManager roleManager,
                                                    [FromRoute] string code)
                    => roleManager.FetchRole(code, contextManager.LoggedUserId!.Value).ToDTO<Role.Detail>())
                .Produces<Role.Detail>(statusCode: 200)
                .Produces<Error>(statusCode: 403)
                .Produces<Error>(statusCode: 404)
                .WithOpenApi(opt =>
                {
                    opt.Summary = "Fetch a role if user has the necessary level.";
                    opt.Responses["200"].Description = "Return the requested role without the grants.";
                    opt.Responses["200"].Content[System.Net.Mime.MediaTypeNames.Application.Json].Example = new OpenApiString(JObject.FromObject(Role.Detail.DummyRole).ToString());
                    opt.Responses["403"].Description = "Returns 403 error when connected user try to fetch another role with greater level than its own";
                    opt.Responses["404"].Description = "Returns 404 error when the requested role are not found";
                    return opt;
                });

            #endregion

            #region GetAll

            // GET /roles takes optional orderby and order query values. When they are absent they
            // stay null, and null is passed to the manager as is.
            routeGroupBuilder.MapGet("/", ([FromServices] ContextManager contextManager,
                                            [FromServices] RolesManager roleManager,
                                            [FromQuery] string? orderby = null,
                                            [FromQuery] string? order = null) =>
                                    {
                                        // Paging and search are read from the request by
                                        // ContextManager instead of being bound as handler
                                        // parameters, so they do not appear in the generated
                                        // parameter list.
                                        Pagination meta = contextManager.GetPagination();

                                        // meta is passed by ref so FetchAllRoles can write paging
                                        // results back into it. This call must therefore run
                                        // before AddMetadata, or the published paging data would
                                        // not describe this fetch.
                                        var roles = roleManager.FetchAllRoles(contextManager.LoggedUserId!.Value,
                                                                ref meta,
                                                                orderby,
                                                                order,
                                                                contextManager.GetSearchQuery());

                                        // Hands the pagination, as updated by the fetch, to
                                        // ContextManager so the response metadata matches the page
                                        // actually returned.
                                        contextManager.AddMetadata(meta);
                                        // Each role is mapped to Role.Detail and materialised with
                                        // ToList; with no matches the body is an empty JSON array,
                                        // not an error.
                                        return roles.Select(r => r.ToDTO<Role.Detail>()).ToList();
                                    })
                                .Produces<List<Role.Detail>>()
                                .WithOpenApi(opt =>
                                {
                                    opt.Summary = "Fetch the list of all roles that the connected user are authorized to see.";
                                    opt.Responses["200"].Description = "Return the list of all roles that the connected user are authorized to see. If no roles are found, an empty list is returned.";
                                    opt.Responses["200"].Content[System.Net.Mime.MediaTypeNames.Application.Json].Example = new OpenApiString(JArray.FromObject(Role.Detail.DummyRoleList).ToString());
                                    return opt;
                                });

            #endregion

            #region GetGrants

            // GET /roles/{code}/grants maps each grant to its DTO and keeps only its Code, so the
            // body is an array of strings, hence Produces<List<string>>. The Select is lazy and is
            // enumerated when the response is serialised.
            routeGroupBuilder.MapGet("/{code}/grants", ([FromServices] ContextManager contextManager,
                                                        [FromServices] RolesManager roleManager,
                                                        [FromRoute] string code)
                    => roleManager.FetchRoleGrants(code, contextManager.LoggedUserId!.Value).Select(g => g.ToDTO<GrantModel.Detail>().Code))
                .Produces<List<string>>()
                .Produces<Error>(statusCode: 403)
                .Produces<Error>(statusCode: 404)
                .WithOpenApi(opt =>
                {
                    opt.Summary = "Fetch all grant of a role if user has the necessary level.";
                    opt.Responses["200"].Description = "Return the requested grants of a role without the grants.";
                    // The example uses DummyGrantList.Codes to match the string-only body.
                    opt.Responses["200"].Content[System.Net.Mime.MediaTypeNames.Application.Json].Example = new OpenApiString(JArray.FromObject(GrantModel.Detail.DummyGrantList.Codes).ToString());
                    opt.Responses["403"].Description = "Returns 403 error when connected user try to fetch another role with greater level than its own";
                    opt.Responses["404"].Description = "Returns 404 error when the requested role are not found";
                    return opt;
                });
            #endregion

            #region UpdateCode

            // Nested group on /roles/{code}. The three PUT routes below share its code route value
            // and add Roles_Update to the inherited Roles_Read filter.
            var mapPut = routeGroupBuilder.MapGroup("/{code}")
                                          .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Roles_Update));

            // PUT / inside the group maps to /roles/{code} itself. It passes the Role.Update body
            // to UpdateRole, and success is documented as 204.
            mapPut.MapPut("/", ([FromServices] ContextManager contextManager,
                                [FromServices] RolesManager roleManager,
                                [FromRoute] string code,
                                [FromBody] Role.Update data)
                    => roleManager.UpdateRole(code, data, contextManager.LoggedUserId!.Value))
                .Produces(statusCode: 204)
                .Produces<Error>(statusCode: 400)
                .Produces<Error>(statusCode: 403)
                .Produces<Error>(statusCode: 404)
                .WithOpenApi(opt =>
                {
                    opt.Summary = "Update a role if user has the necessary level.";
                    // Removed for the same reason as in create: success is documented as 204, not
                    // 200.
                    opt.Responses.Remove("200");
                    opt.Responses["204"].Description = "Code 204 error when the role is updated.";
                    opt.Responses["400"].Description = "Returns 400 error when trying to update a role level = 0 or when the model is not valid";
                    opt.Responses["403"].Description = "Returns 403 error when connected user try to update another role with greater level than its own or when he doesn't have the permission to update is own role.";
                    opt.Responses["404"].Description = "Returns 404 error when the requested role are not found";
                    return opt;
                });
            #endregion

            #region UpdateCodeGrant

            // PUT /roles/{code}/Grant/{grant} adds the single grant named in the route to the
            // role. Both route values reach AddGrantToRole as strings with the caller's id, and
            // route literals match case-insensitively, so /grant/ also reaches it.
            mapPut.MapPut("/Grant/{grant}", ([FromServices] ContextManager contextManager,
                                             [FromServices] RolesManager roleManager,
                                             [FromRoute] string code,
                                             [FromRoute] string grant)
                    => roleManager.AddGrantToRole(code, grant, contextManager.LoggedUserId!.Value))
                .Produces(statusCode: 204)
                .Produces<Error>(statusCode: 400)
                .Produces<Error>(statusCode: 403)
                .Produces<Error>(statusCode: 404)
                .WithOpenApi(opt =>
                {
                    opt.Summary = "Add a new grant to a role if user has the necessary level.";
                    opt.Responses.Remove("200");
                    opt.Responses["204"].Description = "Code 204 error when the role is updated.";
                    opt.Responses["400"].Description = "Returns 400 error when trying to update a role level = 0 or when the model is not valid";
                    opt.Responses["403"].Description = "Returns 403 error when connected user try to update another role with greater level than its own or when he doesn't have the permission to update is own role.";
                    opt.Responses["404"].Description = "Returns 404 error when the requested role are not found";
                    return opt;
                });
            #endregion

            #region UpdateCodeGrants

            // PUT /roles/{code}/grants reads the whole grant list from the JSON body rather than
            // the route and hands it to UpdateRoleGrants. An empty array arrives as an empty list.
            mapPut.MapPut("/grants", ([FromServices] ContextManager contextManager,
                                      [FromServices] RolesManager roleManager,
                                      [FromRoute] string code,
                                      [FromBody] List<string> grants)
                    => roleManager.UpdateRoleGrants(code, grants, contextManager.LoggedUserId!.Value))
                .Produces(statusCode: 204)
                .Produces<Error>(statusCode: 400)
                .Produces<Error>(statusCode: 403)
                .Produces<Error>(statusCode: 404)
                .WithOpenApi(opt =>
                {
                    opt.Summary = "Update a role grants if user has the necessary level.";
                    opt.Responses.Remove("200");
                    opt.Responses["204"].Description = "Code 204 error when the role is updated.";
                    opt.Responses["400"].Description = "Returns 400 error when trying to update a role level = 0 or when the model is not valid";
                    opt.Responses["403"].Description = "Returns 403 error when connected user try to update another role with greater level than its own or when he doesn't have the permission to update is own role.";
                    opt.Responses["404"].Description = "Returns 404 error when the requested role are not found";
                    return opt;
                });

            #endregion

            #region Delete


            // Second /{code} group with no filter of its own. Each DELETE below adds its own, so
            // deleting a role needs Roles_Delete while removing a grant needs Roles_Update.
            var mapDelete = routeGroupBuilder.MapGroup("/{code}");

            // DELETE /roles/{code} passes the code and the caller's id to DeleteRole, behind
            // Roles_Read from the outer group plus Roles_Delete.
            mapDelete.MapDelete("/", ([FromServices] ContextManager contextManager,
                                      [FromServices] RolesManager roleManager,
                                      [FromRoute] string code)
                    => roleManager.DeleteRole(code, contextManager.LoggedUserId!.Value))
                .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Roles_Delete))
                .Produces(statusCode: 204)
                .Produces<Error>(statusCode: 403)
                .Produces<Error>(statusCode: 404)
                .WithOpenApi(opt =>
                {
                    opt.Summary = "Delete a role if user has the necessary level.";
                    opt.Responses.Remove("200");
                    opt.Responses["204"].Description = "return no content";
                    opt.Responses["403"].Description = "Returns 403 error when the user is not authorized to delete the requested role or when he try to delete a basic role";
                    opt.Responses["404"].Description = "Returns 404 error when the requested role are not found";
                    return opt;
                });
            #endregion

            #region Delete grants

            // DELETE /roles/{code}/Grant/{grant} removes one grant from the role. It shares the
            // delete group by HTTP verb but is guarded by the same Roles_Update grant as the PUT
            // routes that add grants.
            mapDelete.MapDelete("/Grant/{grant}", ([FromServices] ContextManager contextManager,
                                                   [FromServices] RolesManager roleManager,
                                                   [FromRoute] string code,
                                                   [FromRoute] string grant)
                    => roleManager.RemoveGrantToRole(code, grant, contextManager.LoggedUserId!.Value))
                .AddEndpointFilter(new EvoAuthorizeFilter(Grant.Roles_Update))
                .Produces(statusCode: 204)
                .Produces<Error>(statusCode: 400)
                .Produces<Error>(statusCode: 403)
                .Produces<Error>(statusCode: 404)
                .WithOpenApi(opt =>
                {
                    opt.Summary = "Remove a grant to a role if user has the necessary level.";
                    // As in the other write endpoints, 200 is removed so that 204 is the only
                    // documented success.
                    opt.Responses.Remove("200");
                    opt.Responses["204"].Description = "Code 204 error when the role is updated.";
                    opt.Responses["400"].Description = "Returns 400 error when trying to update a role level = 0 or when the model is not valid";
                    opt.Responses["403"].Description = "Returns 403 error when connected user try to update another role with greater level than its own or when he doesn't have the permission to update is own role.";
                    opt.Responses["404"].Description = "Returns 404 error when the requested role are not found";
                    return opt;
                });
            #endregion
        }
    }
}
