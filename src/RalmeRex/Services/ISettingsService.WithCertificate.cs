/*
 * Declares an asynchronous contract for persisting the last opened file path and stored
 * credentials, which can be saved, listed, deleted and looked up by integer id or by tenant and
 * client id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RalmeRex.Models;

namespace RalmeRex.Services
{
    public interface ISettingsService
    {
        Task<string> GetLastOpenedFilePathAsync();
        Task SaveLastOpenedFilePathAsync(string filePath);
        /// <summary>
        /// The nullable result lets callers receive null when nothing is saved.
        /// </summary>
        Task<Credentials?> GetSavedCredentialsAsync();
        /// <summary>
        /// Returns an int, the same kind of key that DeleteCredentialsAsync and
        /// GetCredentialsByIdAsync accept.
        /// </summary>
        Task<int> SaveCredentialsAsync(Credentials credentials);
        Task<List<Credentials>> GetSavedCredentialsListAsync();
        Task DeleteCredentialsAsync(int id);
        Task<(string tenantId, string clientId, string clientSecret)> GetCredentialsByIdAsync(int credentialId);
        Task<(string clientSecret, string certificateBase64)> GetCredentialsByTenantAndClientIdAsync(string tenantId, string clientId);
    }
}
