// Stand-in for Aspose.Email (paid, not used here): only the members this program calls.
using System.Net;
using System.Net.Http.Headers;

namespace Aspose.Email.Clients.Exchange.WebService
{
    public interface IEWSClient : IDisposable
    {
        /// <summary>Request timeout in milliseconds.</summary>
        int Timeout { get; set; }
    }

    public static class EWSClient
    {
        /// <summary>
        /// Signs in to the EWS address with the credentials: returns a client when the server accepts them,
        /// null when it answers 401/403, and throws <see cref="WebException"/> when it can't be reached.
        /// </summary>
        public static IEWSClient? GetEWSClient(string mailboxUri, NetworkCredential credentials)
        {
            var uri = new Uri(mailboxUri);
            using var http = new HttpClient(new HttpClientHandler { Credentials = credentials }) { Timeout = TimeSpan.FromSeconds(100) };
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            var token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials.UserName + ":" + credentials.Password));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
            try
            {
                using var response = http.Send(request);
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                throw new WebException(ex.Message, ex, WebExceptionStatus.ConnectFailure, null);
            }
            return new Client(uri, credentials);
        }

        private sealed class Client(Uri uri, NetworkCredential credentials) : IEWSClient
        {
            internal Uri Uri { get; } = uri;
            internal NetworkCredential Credentials { get; } = credentials;
            public int Timeout { get; set; } = 100000;
            public void Dispose() { }
        }
    }
}
