// Stand-in for Microsoft.Exchange.WebServices (not served): only the members this program calls.
// ExchangeService sends each call as JSON to {Url}/{Operation} on the Office 365 stand-in
// (stubs/Office365StandIn/EwsApi.cs describes the protocol), with the OAuth bearer token and the impersonated mailbox.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

public enum ExchangeVersion { Exchange2013_SP1 }

public enum ConnectingIdType { SmtpAddress }

public enum ResolveNameSearchLocation { DirectoryOnly }

public abstract class ExchangeCredentials
{
    internal abstract string AuthorizationHeader { get; }
}

public sealed class OAuthCredentials : ExchangeCredentials
{
    readonly string _token;

    public OAuthCredentials(string token) => _token = token ?? throw new ArgumentNullException(nameof(token));

    internal override string AuthorizationHeader =>
        _token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? _token : "Bearer " + _token;
}

public sealed class ImpersonatedUserId
{
    public ImpersonatedUserId(ConnectingIdType idType, string id)
    {
        IdType = idType;
        Id = id;
    }

    internal ConnectingIdType IdType { get; }
    public string Id { get; }
}

/// <summary>The mailboxes a name resolved to (the program reads only how many).</summary>
public sealed class NameResolutionCollection
{
    internal NameResolutionCollection(int count) => Count = count;

    public int Count { get; }
}

public sealed class ExchangeService
{
    public ExchangeService() { }

    /// <summary>The version is not sent: the stand-in server speaks one protocol.</summary>
    public ExchangeService(ExchangeVersion requestedServerVersion) { }

    public Uri? Url { get; set; }
    public ExchangeCredentials? Credentials { get; set; }
    public ImpersonatedUserId? ImpersonatedUserId { get; set; }
    public bool KeepAlive { get; set; } = true;
    public bool PreAuthenticate { get; set; }
    public bool ReturnClientRequestId { get; set; }
    public string? ClientRequestId { get; set; }
    public bool UseDefaultCredentials { get; set; }
    public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Milliseconds a call may take (the library's default).</summary>
    const int Timeout = 100_000;

    public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
    {
        var res = Call("FindFolders", new JsonObject
        {
            ["parent"] = parentFolderId.ToJson(),
            ["offset"] = view.Offset,
            ["pageSize"] = view.PageSize,
            ["deep"] = false, // FolderTraversal.Shallow, the only traversal the program asks for
        });
        var folders = res["folders"]!.AsArray().Select(f => Folder.FromJson(this, f!.AsObject())).ToList();
        return new FindFoldersResults(folders, (int?)res["totalCount"] ?? folders.Count, (bool?)res["moreAvailable"] ?? false);
    }

    /// <summary>
    /// The library sends the folder ids, search scope and contact-details flag along with the name;
    /// this stub sends only the name, so those three arguments change nothing.
    /// </summary>
    public NameResolutionCollection ResolveName(string nameToResolve, FolderId[]? parentFolderIds,
        ResolveNameSearchLocation searchScope, bool returnContactDetails)
    {
        try
        {
            return new NameResolutionCollection(Call("ResolveNames", new JsonObject { ["name"] = nameToResolve })["resolutions"]!.AsArray().Count);
        }
        catch (ServiceResponseException e) when (e.ErrorCode == ServiceError.ErrorNameResolutionNoResults)
        {
            return new NameResolutionCollection(0); // the library answers "no results" with an empty collection
        }
    }

    /// <summary>Sends one operation and returns its JSON answer, or throws as the library does. Like the library
    /// it uses HttpWebRequest, so an HTTP error arrives as a WebException whose Response is the HttpWebResponse.</summary>
    internal JsonObject Call(string operation, JsonObject body)
    {
        if (Url == null) throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
#pragma warning disable SYSLIB0014 // HttpWebRequest: the program looks for WebException/HttpWebResponse, as the library gives them
        // The library posts SOAP XML to the Url itself and names the operation inside the
        // envelope; this stub posts JSON to the Url with the operation appended as a path segment,
        // so a Url ending in Exchange.asmx gives Exchange.asmx/FindFolders.
        var request = (HttpWebRequest)WebRequest.Create(Url.ToString().TrimEnd('/') + "/" + operation);
#pragma warning restore SYSLIB0014
        request.Method = "POST";
        request.ContentType = "application/json; charset=utf-8";
        request.Accept = "application/json";
        // Unlike the library, whose Timeout is a settable property with this default, every call
        // here waits the fixed 100 000 ms.
        request.Timeout = Timeout;
        request.KeepAlive = KeepAlive;
        request.PreAuthenticate = PreAuthenticate;
        request.UseDefaultCredentials = UseDefaultCredentials;
        if (Credentials != null) request.Headers[HttpRequestHeader.Authorization] = Credentials.AuthorizationHeader;
        // The library carries impersonation in the ExchangeImpersonation SOAP header; this stub
        // sends only the address, as an HTTP header, and ignores IdType.
        if (ImpersonatedUserId != null) request.Headers["X-StandIn-Impersonate"] = ImpersonatedUserId.Id;
        foreach (var h in HttpHeaders) request.Headers[h.Key] = h.Value;
        if (ClientRequestId != null) request.Headers["client-request-id"] = ClientRequestId;
        if (ReturnClientRequestId) request.Headers["return-client-request-id"] = "true";

        var payload = Encoding.UTF8.GetBytes(body.ToJsonString());
        try
        {
            using (var rs = request.GetRequestStream()) rs.Write(payload, 0, payload.Length);
            using var response = (HttpWebResponse)request.GetResponse();
            return Parse(response) ?? throw new ServiceRequestException("The response received from the service didn't contain valid XML.", null);
        }
        catch (WebException e)
        {
            if (e.Response is HttpWebResponse http && http.StatusCode != HttpStatusCode.Unauthorized
                && Parse(http)?["error"] is JsonObject error && (string?)error["code"] is { } code)
            {
                var message = (string?)error["message"] ?? code;
                if (!Enum.TryParse<ServiceError>(code, out var serviceError)) serviceError = ServiceError.ErrorInternalServerError;
                if (serviceError == ServiceError.ErrorServerBusy)
                    throw new ServerBusyException(message, (int?)error["backOffMilliseconds"] ?? 0);
                throw new ServiceResponseException(serviceError, message);
            }
            throw new ServiceRequestException("The request failed. " + e.Message, WithNetworkStatus(e));
        }
        catch (IOException e)
        {
            throw new ServiceRequestException("The request failed. " + e.Message, e);
        }
    }

    /// <summary>.NET reports most network failures as UnknownError; give them the status the library's callers test.</summary>
    static WebException WithNetworkStatus(WebException e)
    {
        if (e.Status != WebExceptionStatus.UnknownError || e.InnerException is not HttpRequestException h) return e;
        var status = h.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => WebExceptionStatus.NameResolutionFailure,
            HttpRequestError.ConnectionError => WebExceptionStatus.ConnectFailure,
            HttpRequestError.SecureConnectionError => WebExceptionStatus.SecureChannelFailure,
            _ => e.Status,
        };
        return status == e.Status ? e : new WebException(e.Message, h, status, null);
    }

    static JsonObject? Parse(HttpWebResponse response)
    {
        try
        {
            using var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
            return JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or InvalidOperationException)
        {
            return null;
        }
    }
}
