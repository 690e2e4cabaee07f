/*
 * Sets the response status code to the value given at construction, then calls the next filter or
 * the endpoint, so this runs before the endpoint does.
 */
using Microsoft.AspNetCore.Http;
namespace DalriNex.EvoMini.Filters
{
    public class EvoStatusCodeSuccess : IEndpointFilter
    {
        protected int _statusCode;

        public EvoStatusCodeSuccess(int statusCode)
        {
            _statusCode = statusCode;
        }
        public async ValueTask<object> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            context.HttpContext.Response.StatusCode = _statusCode;

            return await next(context);
        }
    }
}
