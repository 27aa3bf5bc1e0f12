/*
 * Declares asynchronous storage for the last opened file path and for saved tenant connections,
 * which can be saved, listed, looked up by row id or by tenant and client id, and deleted by id.
 */
using RalmeRex.Models;
using System.Threading.Tasks;

namespace RalmeRex.Services
{
    public interface ISettingsService
    {
        Task<string?> GetLastOpenedFilePathAsync();
        Task SaveLastOpenedFilePathAsync(string filePath);

        // Return the id of the inserted/updated row (0 if nothing saved because fields were empty)
        Task<int> SaveCredentialsAsync(Credentials credentials);

        Task<Credentials?> GetSavedCredentialsAsync();
        Task<System.Collections.Generic.List<Credentials>> GetSavedCredentialsListAsync();
        Task<(string? TenantId, string? ClientId, string? ClientSecret)> GetCredentialsByIdAsync(int credentialId);

        Task<(string? ClientId, string? ClientSecret)> GetCredentialsByTenantAndClientIdAsync(string tenantId, string clientId);

        Task DeleteCredentialsAsync(int id);
    }
}
