/*
 * Wraps a JobException with an explicit HTTP status code, taking its message and inner exception
 * from the wrapped exception.
 */
using DalriNex.EvoMini.JobCode;

namespace DalriNex.EvoMini.Api;



public class ApiException : Exception
{
    public int StatusCode { get; protected set; }    
    public JobException JobException { get; protected set; }

    public ApiException(int statusCode,JobException ex) : base(ex.Message,ex.InnerException)
    {
        StatusCode=statusCode;
        JobException=ex;
    }        
    
}
