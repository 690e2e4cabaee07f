/*
 * Registers minimal-API endpoints to read, list, set and delete global parameters under a
 * "/global-parameters" route group that requires an authenticated user. Each handler gets a
 * ContextManager and a GlobalParameterManager from dependency injection and hands the work to the
 * manager, passing the logged-in user's id wherever the manager takes one. Most endpoints also add
 * an EvoAuthorizeFilter with a specific grant, while the value-read endpoint relies only on the
 * group's authorization. A nested "/{code}" group holds the write and delete routes, and each
 * endpoint rewrites its OpenAPI summary, responses and examples.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi.Any;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static DalriNex.EvoMini.Api.ExceptionHandler;
using DalriNex.EvoMini.Api.Managers;
using DalriNex.EvoMini.Context.DataDefs;
using DalriNex.EvoMini.Context.Technical;
using DalriNex.EvoMini.Filters;
using DalriNex.EvoMini.JobCode;
using DalriNex.EvoMini.JobCode.Managers.Technical;
using DalriNex.EvoMini.JobCode.Models;
using DalriNex.EvoMini.JobCode.Models.Technical.GlobalParameter;
using static DalriNex.EvoMini.Context.DataDefs.Grant;

namespace DalriNex.EvoMini.Controllers.Users;

public static class GlobalParameterControllerBuilder
{
	/// <summary>
	/// Extension method called on the WebApplication. The group's RequireAuthorization is inherited
	/// by every endpoint below, including those in the nested "/{code}" group.
	/// </summary>
	public static void UseEvoMini_MapGlobalParameterController(this WebApplication app)
	{
		RouteGroupBuilder globalParameterApp = app.MapGroup("/global-parameters")
			.WithTags("Global Parameter management")
			.RequireAuthorization();


		// Carries no EvoAuthorizeFilter, so any authenticated caller can read a value. Whatever
		// the manager returns is the response body.
		globalParameterApp.MapGet("/{code}/value", ([FromServices] ContextManager contextManager, [FromServices] GlobalParameterManager globalParameterManager, [FromRoute] string code) =>
		{
			return globalParameterManager.GetGlobalParameterValue(code);
		})
			.Produces<string>(200)
			.Produces<Error>(404)
			.WithOpenApi(opt =>
			{
				opt.Summary = "Get the value of a global parameter.";
				opt.Responses["200"].Description = "Returns the value of the global parameter.";
				opt.Responses["404"].Description = "Returns 404 error when the requested global parameter are not found";
				return opt;
			});


		// The user id is read with .Value, which throws if LoggedUserId is null. The endpoint
		// therefore depends on the context having a logged-in user once authorization has passed.
		globalParameterApp.MapGet("/{code}",
			([FromServices] ContextManager contextManager, [FromServices] GlobalParameterManager globalParameterManager, [FromRoute] string code) => globalParameterManager.FetchGlobalParameter(code, contextManager.LoggedUserId!.Value).ToDTO<Detail>())
			.AddEndpointFilter(new EvoAuthorizeFilter(GlobalParameters_Read))
			.Produces<Detail>(200)
			.Produces<Error>(403)
			.Produces<Error>(404)
			.WithOpenApi(opt =>
			{
				opt.Summary = "Fetch a global parameter.";
				opt.Responses["200"].Description = "Returns the requested global parameter.";
				// The example is serialized with Newtonsoft from the dummy DTO, so the sample JSON
				// follows the same serializer settings as that call.
				opt.Responses["200"].Content["application/json"].Example = new OpenApiString(JsonConvert.SerializeObject(Detail.DummyGlobalParameter));
				opt.Responses["403"].Description = "Returns 403 error when the user is not authorized to read the requested global parameter";
				opt.Responses["404"].Description = "Returns 404 error when the requested global parameter are not found";
				return opt;
			});


		// Per-user filtering is left to the manager through the user id. Each returned entity is
		// projected to a Detail DTO.
		globalParameterApp.MapGet("/",
			([FromServices] ContextManager contextManager, [FromServices] GlobalParameterManager globalParameterManager) => globalParameterManager.FetchAllGlobalParameters(contextManager.LoggedUserId!.Value).Select(gp => gp.ToDTO<Detail>()))
			.AddEndpointFilter(new EvoAuthorizeFilter(GlobalParameters_Read))
			.Produces<List<Detail>>(200)
			.WithOpenApi(opt =>
			{
				opt.Summary = "Get the value of a global parameter.";
				opt.Responses["200"].Description = "Returns all the global parameters that the connected user is authorized to read. If no global parameter are found, an empty list is returned.";
				// JArray.FromObject turns the dummy list into a JSON array string for the example.
				opt.Responses["200"].Content["application/json"].Example = new OpenApiString((JArray.FromObject(Detail.DummyGlobalParameterList)).ToString());
				return opt;
			});


		// Routes added to this group resolve to "/global-parameters/{code}/value" and
		// "/global-parameters/{code}". Their handlers bind "code" from this segment.
		RouteGroupBuilder globalParameterCodeApp = globalParameterApp.MapGroup("/{code}");


		globalParameterCodeApp.MapPut("/value", ([FromServices] ContextManager contextManager, [FromServices] GlobalParameterManager globalParameterManager, [FromRoute] string code, [FromBody] Set data) =>
		{
			// Path and body must name the same parameter. For example, a PUT to
			// "/global-parameters/A/value" with a body Code of "B" throws an InvalidArgument
			// JobException before the manager is called.
			if (code != data.Code)
			{
				throw new JobException("Code in path and in body are different", JobException.TypeError.InvalidArgument);
			}
			globalParameterManager.SetGlobalParameterValue(code, data, contextManager.LoggedUserId!.Value);
		})
			.AddEndpointFilter(new EvoAuthorizeFilter(GlobalParameters_Set))
			.Produces(204)
			.Produces<Error>(400)
			.Produces<Error>(403)
			.Produces<Error>(404)
			.WithOpenApi(opt =>
			{
				opt.Summary = "Change the value of a global parameter.";
				// Drops the generated 200 entry so that 204 is documented as the success response.
				opt.Responses.Remove("200");
				opt.Responses["204"].Description = "return no content";
				opt.Responses["400"].Description = "Returns 400 error when the code in path and in body are different. or if the value is not of the expected type.";
				opt.Responses["403"].Description = "Returns 403 error when the user is not authorized to update the requested global parameter";
				opt.Responses["404"].Description = "Returns 404 error when the requested global parameter are not found";
				return opt;
			});


		globalParameterCodeApp.MapDelete("/", ([FromServices] ContextManager contextManager, [FromServices] GlobalParameterManager globalParameterManager, [FromRoute] string code) =>
		{
			// Any refusal, such as the documented 403 or 404 cases, has to come from the manager
			// as an exception, because this handler does no checks of its own.
			globalParameterManager.DeleteGlobalParameter(code, contextManager.LoggedUserId!.Value);
		})
			.AddEndpointFilter(new EvoAuthorizeFilter(GlobalParameters_Delete))
			.Produces(204)
			.Produces<Error>(403)
			.Produces<Error>(404)
			.WithOpenApi(opt =>
			{
				opt.Summary = "Delete a global parameter.";
				opt.Responses.Remove("200");
				opt.Responses["204"].Description = "return no content";
				opt.Responses["403"].Description = "Returns 403 error when the user is not authorized to delete the requested global parameter or when he try to delete a basic global parameter";
				opt.Responses["404"].Description = "Returns 404 error when the requested global parameter are not found";
				return opt;
			});

	}
}
