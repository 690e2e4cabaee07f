/*
 * Maps a /grants endpoint group that is tagged for OpenAPI and requires authorization. Its GET
 * handler reads paging and search settings from ContextManager and fetches the grants the
 * signed-in user may see. It then records the paging as metadata and returns only the grant codes.
 * The OpenAPI setup describes the 200 response and gives an example list of codes.
 */
using Microsoft.AspNetCore.Mvc;
using DalriNex.EvoMini.Api.Managers;
using DalriNex.EvoMini.Context.DataDefs;
using DalriNex.EvoMini.Context.Users;
using DalriNex.EvoMini.Filters;
using DalriNex.EvoMini.JobCode.Dependancies;
using DalriNex.EvoMini.JobCode.Managers.User;
using DalriNex.EvoMini.JobCode.Models;
using DalriNex.EvoMini.JobCode.Models.MetaData;
using DalriNex.EvoMini.JobCode.Models.Users;
using DalriNex.EvoMini.JobCode.Models.Users.Grant;

namespace DalriNex.EvoMini.Controllers.Users
{
    public static class GrantControllerBuilder
    {
        public static void UseEvoMini_MapGrantController(this WebApplication app)
        {
            var group = app.MapGroup("/grants")   //Add a group to the endpoints
                        .WithTags("Grant management");  //Add a tag to the group

            group.RequireAuthorization(); //Add authentication to the group

            // orderby and order are optional query strings passed unchanged to FetchAllGrants;
            // when omitted they are null.
            group.MapGet("/", ([FromServices] ContextManager contextManager, [FromServices] GrantsManager grantManager, [FromQuery] string? orderby = null, [FromQuery] string? order = null) =>
            {
                Pagination pagination = contextManager.GetPagination();
                QueryableEx.SearchQuery searchQuery = contextManager.GetSearchQuery();

                // Pagination is passed by ref so FetchAllGrants can write changes back into it;
                // the handler assumes a logged-in user id is present.
                var list = grantManager.FetchAllGrants(contextManager.LoggedUserId!.Value, ref pagination, orderby, order, searchQuery);
                // Runs after the fetch so the metadata carries the pagination as FetchAllGrants
                // left it.
                contextManager.AddMetadata(pagination);
                return list.Select(r => r.ToDTO<DalriNex.EvoMini.JobCode.Models.Users.Grant.Detail>().Code).ToList();
            })
            .Produces<List<string>>(200)
            .WithOpenApi(opt =>
            {
                opt.Summary = "Fetch the list of all grants that the connected user are authorized to see.";
                opt.Responses["200"].Description = "Return the list of all grants that the connected user are authorized to see. If no grants are found, an empty list is returned.";
                // The example body is JSON array text serialized from DummyGrantList.Codes and
                // wrapped as an OpenApiString.
                opt.Responses["200"].Content["application/json"].Example = new Microsoft.OpenApi.Any.OpenApiString(Newtonsoft.Json.Linq.JArray.FromObject(DalriNex.EvoMini.JobCode.Models.Users.Grant.Detail.DummyGrantList.Codes).ToString());

                return opt;
            });
        }
    }
}
