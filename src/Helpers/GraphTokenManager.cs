/*
 * Caches an app-only access token obtained through the MSAL client-credentials flow and refreshes
 * it when it is missing or within five minutes of expiring. A single-slot semaphore serializes
 * both public entry points, so concurrent callers cause at most one token request at a time. Both
 * entry points use RefreshTokenAsync, which wraps any failure in a new exception.
 */
using Microsoft.Identity.Client;

namespace RalmeRex.Helpers
{
    public class GraphTokenManager
    {
        private readonly IConfidentialClientApplication _app;
        private readonly string[] _scopes;

        private string _currentToken = "";
        private DateTime _tokenExpiry = DateTime.MinValue;

        private readonly SemaphoreSlim _tokenLock = new(1, 1);

        public GraphTokenManager(string clientId, string tenantId, string clientSecret, string[] scopes)
        {
            // Instance discovery is turned off when MicrosoftEndpoints.IsLocal is true.
            _app = ConfidentialClientApplicationBuilder
                                            .Create(clientId)
                                            .WithAuthority(MicrosoftEndpoints.Authority(tenantId)).WithInstanceDiscovery(!MicrosoftEndpoints.IsLocal)
                                            .WithClientSecret(clientSecret)
                                            .Build();

            _scopes = scopes;
        }

        public async Task<string> GetValidTokenAsync()
        {
            await _tokenLock.WaitAsync();
            try
            {
                // The empty-token check comes first, so AddMinutes is never applied to the
                // starting DateTime.MinValue. With an expiry of 10:00, any call from 9:55 onward
                // refreshes the token.
                if (string.IsNullOrEmpty(_currentToken) || DateTime.UtcNow >= _tokenExpiry.AddMinutes(-5))
                    await RefreshTokenAsync();
                return _currentToken;
            }
            finally { _tokenLock.Release(); }
        }

        /// <summary>
        /// Invalidates the cached token and acquires a fresh one immediately.
        /// </summary>
        public async Task ForceRefreshAsync()
        {
            await _tokenLock.WaitAsync();
            try
            {
                // forceRefresh makes MSAL skip its own token cache instead of returning a cached
                // token.
                await RefreshTokenAsync(forceRefresh: true);
            }
            finally { _tokenLock.Release(); }
        }

        private async Task RefreshTokenAsync(bool forceRefresh = false)
        {
            try
            {
                Console.WriteLine("Refreshing authentication token...");
                var result = await _app.AcquireTokenForClient(_scopes).WithForceRefresh(forceRefresh).ExecuteAsync();

                // The fields are only assigned after a successful acquisition, so a failure leaves
                // the previous token and expiry in place.
                _currentToken = result.AccessToken;
                // .DateTime drops the offset, and GetValidTokenAsync compares this value against
                // DateTime.UtcNow.
                _tokenExpiry = result.ExpiresOn.DateTime;

                Console.WriteLine($"Token refreshed successfully. Expires at: {_tokenExpiry}");
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new Exception("Failed to acquire token: " + ex.Message, ex);
            }
        }
    }
}
