using System;
using System.Net;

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
        public static string Authority(string tenantId) => (BaseUrl ?? "https://login.microsoftonline.com") + "/" + tenantId;
    }
}
