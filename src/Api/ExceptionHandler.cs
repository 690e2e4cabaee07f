/*
 * Turns any unhandled exception into a JSON error body with a matching HTTP status. An
 * ApiException supplies its own status, and the body carries the details of the JobException it
 * wraps. A JobException gets a status chosen from its Type, and anything else becomes 500.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using DalriNex.EvoMini.JobCode;

namespace DalriNex.EvoMini.Api;

public sealed class ExceptionHandler : IExceptionHandler

{
    
    public async ValueTask<bool> TryHandleAsync(
        HttpContext httpContext,
        Exception exception,
        CancellationToken cancellationToken)
    {
        // The environment is resolved per call from the request's services, and it decides whether
        // stack traces are sent.
        var env = httpContext.RequestServices.GetRequiredService<IWebHostEnvironment>();

        // The content type is set before any body is written, since headers cannot change once the
        // response has started.
        httpContext.Response.ContentType = "application/json" ;

        // The status comes straight from the ApiException, while the message, inner message, stack
        // trace and ReturnData come from the JobException it wraps.
        if (exception is ApiException apiException)
        {
            httpContext.Response.StatusCode = apiException.StatusCode;
            var jex=apiException.JobException;
            await httpContext.Response.WriteAsync(
            JObject.FromObject(new Error(){Message=jex.Message,InnerMessage=jex.InnerException?.Message,
                StackTrace=env.IsDevelopment()?jex.StackTrace:"",
                Data=jex.ReturnData

            }).ToString(),
            cancellationToken); 
            
        }   
        else if (exception is JobException jex)
        {
            // Example: a NotFound job error yields 404, AutenticationFailed and Forbideen both
            // yield 403, and any Type not listed falls to 500.
            httpContext.Response.StatusCode = jex.Type switch
            {
                  JobException.TypeError.InvalidPermission =>  StatusCodes.Status400BadRequest,
                  JobException.TypeError.InvalidArgument or JobException.TypeError.ID_IN_PATH_AND_IN_DATA =>  StatusCodes.Status400BadRequest,
                  JobException.TypeError.SessionExpired =>  StatusCodes.Status401Unauthorized,
                  JobException.TypeError.AccessDenied =>  StatusCodes.Status401Unauthorized,
                JobException.TypeError.AutenticationFailed  =>  StatusCodes.Status403Forbidden,
                  JobException.TypeError.Forbideen =>  StatusCodes.Status403Forbidden,                
                  JobException.TypeError.NotFound =>  StatusCodes.Status404NotFound,                                  
                  JobException.TypeError.AlreadyExists =>  StatusCodes.Status409Conflict,                                  
                  JobException.TypeError.DataIntegrityDB =>  StatusCodes.Status424FailedDependency,                                  
                    _ => StatusCodes.Status500InternalServerError,
            };

            await httpContext.Response.WriteAsync(JObject.FromObject(new Error(){Message=jex.Message,InnerMessage=jex.InnerException?.Message,
                StackTrace=env.IsDevelopment()?jex.StackTrace:"",
                Data=jex.ReturnData

            }).ToString(),
            cancellationToken); 
        }

        else {
            // Other exceptions always get 500 and no Data, so Data serializes as null.
            httpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await httpContext.Response.WriteAsync(
            JObject.FromObject(new Error(){Message=exception.Message,InnerMessage=exception.InnerException?.Message,
            StackTrace=env.IsDevelopment()?exception.StackTrace:"",
            }).ToString(),
            cancellationToken);  

        }       
      
        // Returning true marks the exception as handled, so nothing further is written to the
        // response.
        return true;        
    }

    /// <summary>
    /// Property names become the JSON keys unchanged, and StackTrace is an empty string outside
    /// development.
    /// </summary>
    public class Error()
    {
        public string Message { get; set;}
        public string InnerMessage { get; set;}
        public string StackTrace { get; set;}
        public Dictionary<string,object> Data { get; set;}
    }
}
