/*
 * Gets app-only access tokens through MSAL's client-credentials flow and keeps the latest result
 * in memory. GetValidTokenAsync and ForceRefreshAsync both run under one semaphore, so concurrent
 * callers never overlap an acquisition and they share the cached token and its expiry. After
 * Dispose, either method throws ObjectDisposedException.
 */
using Microsoft.Identity.Client;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRex.Helpers;
public class EWSTokenManager : IDisposable
{
     
        private readonly IConfidentialClientApplication _app;
        private AuthenticationResult _cachedToken;
        private DateTimeOffset _tokenExpiry;
        private readonly string[] _scopes;
        /// <summary>
        /// A count of one makes this a mutex. Unlike lock, it can be held across the awaited token
        /// call.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private bool _disposed;

        public EWSTokenManager(string clientId, string tenantId, string clientSecret,string[] scopes)
        {
            _app = ConfidentialClientApplicationBuilder
                .Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(MicrosoftEndpoints.Authority(tenantId), true).WithInstanceDiscovery(!MicrosoftEndpoints.IsLocal)
                .Build();
            _scopes = scopes;
        }

        public async Task<string> GetValidTokenAsync()
        {
            ThrowIfDisposed();
            await _lock.WaitAsync();
            try
            {
                // Check cache first
                if (_cachedToken != null)
                {
                    // Refresh 5 min early
                    if (_tokenExpiry > DateTimeOffset.UtcNow.AddMinutes(5))
                    {
                        return _cachedToken.AccessToken;
                    }
                }

                _cachedToken = await _app.AcquireTokenForClient(_scopes).ExecuteAsync();
                _tokenExpiry = _cachedToken.ExpiresOn;

                return _cachedToken.AccessToken;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<string> ForceRefreshAsync()
        {
            ThrowIfDisposed();
            await _lock.WaitAsync();
            try
            {
                // WithForceRefresh skips MSAL's own cache, so the service issues a new token even
                // if the current one is still valid.
                _cachedToken = await _app.AcquireTokenForClient(_scopes)
                    .WithForceRefresh(true)
                    .ExecuteAsync();
                _tokenExpiry = _cachedToken.ExpiresOn;
                return _cachedToken.AccessToken;
            }
            finally
            {
                _lock.Release();
            }
        }

        private void ThrowIfDisposed()
        {
            if(_disposed)
            {
                throw new ObjectDisposedException(nameof(EWSTokenManager));
            }
        }
        public void Dispose()
        {
            if(_disposed)
            {
                return;
            }
            // The flag is set first, so a repeated Dispose returns early instead of disposing the
            // semaphore twice.
            _disposed = true;
            _lock.Dispose();
            _cachedToken = null;
            GC.SuppressFinalize(this);
        }
    }
