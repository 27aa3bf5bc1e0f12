// Stand-in for Microsoft.Exchange.WebServices (not served): only the members this program calls.
// The errors the program catches, and the response codes it compares.
namespace Microsoft.Exchange.WebServices.Data;

/// <summary>EWS response codes. The numbers the program compares or casts (ErrorServerBusy = 363 and the
/// other transient codes) are the library's; the rest are this stand-in's own distinct values.</summary>
public enum ServiceError
{
    NoError = 0,
    ErrorADUnavailable = 8,
    ErrorConnectionFailed = 75,
    ErrorInternalServerError = 127,
    ErrorMailboxStoreUnavailable = 263,
    ErrorProxyCallFailed = 329,
    ErrorProxyRequestProcessingFailed = 332,
    ErrorQuotaExceeded = 338,
    ErrorServerBusy = 363,
    ErrorTimeoutExpired = 382,
    ErrorUMServerUnavailable = 446,
    ErrorAccessDenied = 1001,
    ErrorExpiredSubscription = 1002,
    ErrorFolderExists = 1003,
    ErrorFolderNotFound = 1004,
    ErrorImpersonateUserDenied = 1005,
    ErrorInvalidIdEmpty = 1006,
    ErrorInvalidRequest = 1007,
    ErrorItemNotFound = 1008,
    ErrorMimeContentInvalid = 1009,
    ErrorMissingEmailAddress = 1010,
    ErrorNameResolutionNoResults = 1011,
    ErrorNonExistentMailbox = 1012,
}

/// <summary>The service answered with an error response code.</summary>
public class ServiceRemoteException : Exception
{
    public ServiceRemoteException(string message, Exception? inner = null) : base(message, inner) { }
}

public class ServiceResponseException : ServiceRemoteException
{
    public ServiceResponseException(ServiceError errorCode, string message) : base(message) => ErrorCode = errorCode;

    public ServiceError ErrorCode { get; }
}

/// <summary>ErrorServerBusy, with the back-off the server asked for (the program reads it by reflection).</summary>
public class ServerBusyException : ServiceResponseException
{
    public ServerBusyException(string message, int backOffMilliseconds) : base(ServiceError.ErrorServerBusy, message) =>
        BackOffMilliseconds = backOffMilliseconds;

    public int BackOffMilliseconds { get; }
}

/// <summary>The request did not get an answer: network failure, time-out, or an HTTP error such as 401
/// (then InnerException is a WebException whose Response is an HttpWebResponse with the status).</summary>
public class ServiceRequestException : ServiceRemoteException
{
    public ServiceRequestException(string message, Exception? inner) : base(message, inner) { }
}

/// <summary>The call was wrong before anything was sent.</summary>
public class ServiceLocalException : Exception
{
    public ServiceLocalException(string message) : base(message) { }
}
