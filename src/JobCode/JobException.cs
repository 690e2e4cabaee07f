/*
 * Error raised by the managers. Its Type tells ExceptionHandler which HTTP status to send, and
 * ReturnData is written as the Data of the error body.
 */
namespace DalriNex.EvoMini.JobCode;

public class JobException : Exception
{
    public enum TypeError
    {
        ConfigurationException,
        AccessDenied,
        BadCoding,
        InvalidPermission,
        InvalidArgument,
        ID_IN_PATH_AND_IN_DATA,
        SessionExpired,
        AutenticationFailed,
        Forbideen,
        NotFound,
        AlreadyExists,
        DataIntegrityDB,
        EXPIRED_PASSWORD_TOKEN
    }

    public TypeError Type { get; }
    public Dictionary<string, object>? ReturnData { get; }

    public JobException(string message, TypeError type, Dictionary<string, object>? returnData = null, Exception? innerException = null) : base(message, innerException)
    {
        Type = type;
        ReturnData = returnData;
    }
}
