/*
 * Reads the bearer token from the Authorization header and asks AuthManager for the user's grants
 * and id. The request proceeds only if at least one grant matches the codes given at construction.
 * The user id is then stored in HttpContext.Items for later code in the same request.
 */
using Microsoft.AspNetCore.Http;
using DalriNex.EvoMini.Api.Managers;
using static DalriNex.EvoMini.Context.DataDefs.Grant;

namespace DalriNex.EvoMini.Filters
{
    public class EvoAuthorizeFilter : IEndpointFilter
    {
        protected string[] _grantsCodes;

        public EvoAuthorizeFilter(params Def[] grants)
        {
            _grantsCodes = grants.Select(g => g.Code).ToArray();
        }

        public async ValueTask<object> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            var auth = context.HttpContext.RequestServices.GetRequiredService<AuthManager>();

            // Takes the last space-separated piece of the first Authorization value, so "Bearer
            // abc" yields "abc"; a missing header gives null and a 401.
            string? token = context.HttpContext.Request.Headers.Authorization.FirstOrDefault()?.Split(" ").LastOrDefault();

            if (string.IsNullOrWhiteSpace(token))
                return Results.Unauthorized();

            (string[] grants, long? userId) = auth.ValidateAccessTokenAndGetGrantsAndUserId(token, false);

            // One matching grant is enough; null grants or no overlap returns 403.
            if(grants == null || !grants.Any(g => _grantsCodes.Contains(g)))   //Check if the user have the required grant
                return Results.Forbid();

            context.HttpContext.Items["LoggedUserId"] = userId;

            return await next(context);
        }
        private bool compare(string g)
        {
            return (_grantsCodes.Contains(g));
        }
    }
}
