using System;
using System.Net;
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph.Authentication;

namespace RalmeRex.Helpers
{
    // The one setting: NORDELIX_MICROSOFT_URL (e.g. https://127.0.0.1:5365) points the Microsoft addresses the
    // program names (Graph, EWS, sign-in) at another server, such as the Office 365 stand-in. Unset, nothing changes.
    public static class MicrosoftEndpoints
    {
        public static string? BaseUrl => Environment.GetEnvironmentVariable("NORDELIX_MICROSOFT_URL")?.TrimEnd('/') is { Length: > 0 } url ? url : null;

        public static bool IsLocal => BaseUrl is { } url && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.IsLoopback || (IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip)));

        // Graph v1.0 base address.
        public static string Graph => (BaseUrl ?? "https://graph.microsoft.com") + "/v1.0";

        // An EWS address: kept as the code names it unless the setting is set.
        public static Uri Ews(string url) => BaseUrl is { } baseUrl ? new Uri(baseUrl + "/EWS/Exchange.asmx") : new Uri(url);

        // The sign-in authority of a tenant.
        public static string Authority(string tenantId) => AuthorityHost + tenantId;

        // The sign-in host the credentials ask for their tokens.
        public static Uri AuthorityHost => new((BaseUrl ?? "https://login.microsoftonline.com") + "/");

        // A client secret credential's options: the sign-in host above, without instance discovery on a local server.
        public static ClientSecretCredentialOptions SecretOptions => new() { AuthorityHost = AuthorityHost, DisableInstanceDiscovery = IsLocal };

        // Graph's token sender: it sends the credential's token to Graph's own hosts, and to the setting's host where it is set.
        public static AzureIdentityAuthenticationProvider GraphAuthentication(TokenCredential credential, string[] scopes) =>
            new(credential, BaseUrl is { } url ? [new Uri(url).Host] : null, null, true, scopes);
    }
}
