/*
 * Keeps the last opened file path in a JSON settings file and tenant connections in a SQLite table
 * under the user's local application data folder. Each public database method first awaits
 * EnsureDatabaseAsync, which creates the table once per instance, and then opens its own
 * connection. Tenant id, client id and admin email are encrypted for the current user by Protect
 * and read back through TryUnprotect, so lookups by those values read every row and compare in
 * memory. Client secrets are not written to the table; they go through CredentialManagerHelper
 * keyed by row id, and every read path except GetCredentialsByIdAsync also tries a lookup keyed by
 * tenant id.
 */
using RalmeRex.Models;
using System;
using System.Text.Json;
using RalmeRex.Helpers;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;

namespace RalmeRex.Services
{
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// Folder holding both the settings file and the database; the constructor creates it so
        /// that later file writes and SQLite opens find it in place.
        /// </summary>
        private readonly string _appDataPath;
        private readonly string _settingsPath;
        private readonly string _databasePath;
        /// <summary>
        /// Set only after CREATE TABLE succeeds, under _dbInitLock; if creation throws it stays
        /// false and the next call tries again.
        /// </summary>
        private bool _dbInitialized;
        private const string SETTINGS_FILE = "settings.json";
        private const string DATABASE_FILE = "app.db";
        /// <summary>
        /// Single-slot semaphore so that concurrent first calls run table creation one at a time;
        /// SemaphoreSlim allows the wait to be awaited.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _dbInitLock = new(1, 1);

        /// <summary>
        /// Names the folder after the running Avalonia application, or uses a fixed name when no
        /// application is current, and CreateDirectory does nothing if the folder already exists.
        /// Neither file is created here: the settings file appears on the first save, and the
        /// database appears when EnsureDatabaseAsync first opens a connection.
        /// </summary>
        public SettingsService()
        {
            _appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Avalonia.Application.Current?.Name ?? "NordeLix OLM to Office 365 Migration Tool");

            Directory.CreateDirectory(_appDataPath);

            _settingsPath = Path.Combine(_appDataPath, SETTINGS_FILE);
            _databasePath = Path.Combine(_appDataPath, DATABASE_FILE);
        }
        /// <summary>
        /// Builds a file connection string; each method opens and disposes its own connection, so
        /// no connection is shared between calls.
        /// </summary>
        private string ConnectionString => $"Data Source={_databasePath}";

        /// <summary>
        /// Encrypts the UTF-8 bytes with the Data Protection API for the current user and returns
        /// Base64 text for the TEXT columns. Null or empty input comes back unchanged, so an empty
        /// admin email is stored as an empty string.
        /// </summary>
        private static string Protect(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            var bytes = Encoding.UTF8.GetBytes(plainText);
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses Protect and turns null into an empty string. Any failure, such as text that is
        /// not Base64 or data protected under another user, returns the input unchanged instead of
        /// throwing, so plain-text values read back as they are.
        /// </summary>
        private static string TryUnprotect(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;
            try
            {
                var raw = Convert.FromBase64String(value);
                var decrypted = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return value;
            }
        }

        private async Task EnsureDatabaseAsync()
        {
            // Fast path that skips the lock once the table is known to exist.
            if (_dbInitialized)
                return;

            await _dbInitLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after the wait, because another caller may have finished creation
                // while this one was queued.
                if (_dbInitialized)
                    return;

                await using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync().ConfigureAwait(false);

                await using var cmd = connection.CreateCommand();
                // IF NOT EXISTS leaves an existing table and its rows untouched; the columns of an
                // existing table are neither checked nor altered.
                cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Connections (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TenantId TEXT NOT NULL,
                    Server TEXT NOT NULL,
                    AdminEmail TEXT NOT NULL,
                    ClientId TEXT NOT NULL,
                    CreatedDate TEXT NOT NULL,
                    IsActive INTEGER NOT NULL
                );
                ";
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                _dbInitialized = true;
            }
            finally
            {
                // Released in finally so that a failed creation does not leave later callers
                // waiting.
                _dbInitLock.Release();
            }
        }
        public async Task<string?> GetLastOpenedFilePathAsync()
        {
            // A missing file yields an empty string rather than null. Malformed JSON makes
            // Deserialize throw JsonException.
            if (!File.Exists(_settingsPath)) return string.Empty;
            var json = await File.ReadAllTextAsync(_settingsPath).ConfigureAwait(false);
            var settings = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // Also empty when the file holds the JSON literal null or has no LastOpenedFile key.
            return settings?.GetValueOrDefault("LastOpenedFile") ?? string.Empty;
        }


        public async Task SaveLastOpenedFilePathAsync(string filePath)
        {
            // The file is rewritten with this single key, so any other keys it held are dropped.
            var settings = new Dictionary<string, string>
        {
            { "LastOpenedFile", filePath }
        };

            // Indented output from the static _jsonOptions; WriteAllTextAsync replaces the whole
            // file.
            var json = JsonSerializer.Serialize(settings, _jsonOptions);
            await File.WriteAllTextAsync(_settingsPath, json).ConfigureAwait(false);
        }
        public async Task<Credentials?> GetSavedCredentialsAsync()
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);

            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            // Puts the active row first and then the newest. CreatedDate is written as fixed-width
            // UTC round-trip text, so text order follows time order. An empty table returns null.
            command.CommandText = @"
            SELECT Id, Server, AdminEmail, TenantId, ClientId
            FROM Connections
            ORDER BY IsActive DESC, CreatedDate DESC
            LIMIT 1;
            ";

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false))
                return null;

            int id = reader.GetInt32(0);
            // Server is stored as plain text, while the next three columns pass through
            // TryUnprotect.
            string server = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            string username = TryUnprotect(reader.IsDBNull(2) ? string.Empty : reader.GetString(2));
            string tenantId = TryUnprotect(reader.IsDBNull(3) ? string.Empty : reader.GetString(3));
            string clientId = TryUnprotect(reader.IsDBNull(4) ? string.Empty : reader.GetString(4));

            string password = string.Empty;
            // The secret is looked up by row id first and by the decrypted tenant id second.
            // Whichever lookup succeeds supplies the password and, when its username is not blank,
            // replaces the client id read from the table. If neither succeeds, the password stays
            // empty.
            if (CredentialManagerHelper.TryGetCredential(id, out var tokenUsername, out var tokenPassword))
            {
                // prefer tokens credential's username when present, otherwise keep clientId
                if (!string.IsNullOrWhiteSpace(tokenUsername))
                    clientId = tokenUsername;

                password = tokenPassword ?? string.Empty;
            }
            else if (CredentialManagerHelper.TryGetLegacyCredential(tenantId, out tokenUsername, out tokenPassword))
            {
                if (!string.IsNullOrWhiteSpace(tokenUsername))
                    clientId = tokenUsername;

                password = tokenPassword ?? string.Empty;
            }

            return new Credentials(id, server, username, tenantId, clientId, password);
        }

        public async Task<int> SaveCredentialsAsync(Credentials credentials)
        {
            // A null argument throws, while blank tenant or client ids save nothing and return 0,
            // which no AUTOINCREMENT row id takes because those start at 1.
            if (credentials is null)
                throw new ArgumentNullException(nameof(credentials));

            if (string.IsNullOrWhiteSpace(credentials.TenantId) ||
                string.IsNullOrWhiteSpace(credentials.ClientId))
            {
                return 0;
            }

            await EnsureDatabaseAsync().ConfigureAwait(false);

            await using var dbConnection = new SqliteConnection(ConnectionString);
            await dbConnection.OpenAsync().ConfigureAwait(false);

            // Every read and write below runs in this transaction, so the deactivation and the
            // insert or update become visible together on commit.
            var transaction = await dbConnection.BeginTransactionAsync().ConfigureAwait(false);

            try
            {
                // BeginTransactionAsync returns a DbTransaction; the cast gives the
                // SqliteTransaction that each command's Transaction property takes.
                var tx = (SqliteTransaction)transaction;

                int? existingId = null;
                string? existingSecret = null;

                await using (var checkCommand = dbConnection.CreateCommand())
                {
                    checkCommand.Transaction = tx;
                    // Stored ids are encrypted, so every row is read and decrypted and the match
                    // is made in memory. Rows match on client id alone, ignoring case, so saving a
                    // known client id under another tenant updates that row instead of adding one.
                    checkCommand.CommandText = "SELECT Id, TenantId, ClientId FROM Connections";

                    await using var reader = await checkCommand.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        var id = reader.GetInt32(0);
                        var decryptedTenant = TryUnprotect(reader.IsDBNull(1) ? null : reader.GetString(1));
                        var decryptedClient = TryUnprotect(reader.IsDBNull(2) ? null : reader.GetString(2));

                        if (string.Equals(decryptedClient, credentials.ClientId, StringComparison.OrdinalIgnoreCase))
                        {
                            existingId = id;
                            // The current secret is read, by row id and otherwise by the row's
                            // tenant id, only so that later code can decide whether the secret
                            // store needs writing. Only the first matching row is used.
                            if (CredentialManagerHelper.TryGetCredential(id, out var _, out existingSecret))
                            {
                                // found modern credential
                            }
                            else if (CredentialManagerHelper.TryGetLegacyCredential(decryptedTenant ?? string.Empty, out var _, out existingSecret))
                            {
                                // found legacy credential and existingSecret updated
                            }
                            break;
                        }
                    }
                }

                if (existingId.HasValue)
                {
                    await using (var checkCommand = dbConnection.CreateCommand())
                    {
                        checkCommand.Transaction = tx;
                        // All rows are deactivated before the matched row is set active again,
                        // which leaves one active row after the save.
                        checkCommand.CommandText = "UPDATE Connections SET IsActive = 0";
                        await checkCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    await using (var checkCommand = dbConnection.CreateCommand())
                    {
                        checkCommand.Transaction = tx;
                        // ClientId is not in the SET list, so the row keeps its stored client id;
                        // CreatedDate is reset to now, which moves the row to the front among rows
                        // of the same activity.
                        checkCommand.CommandText = @"
                    UPDATE Connections 
                    SET TenantId = $tenantId, 
                        Server = $server, 
                        AdminEmail = $adminEmail, 
                        CreatedDate = $createdDate, 
                        IsActive = 1
                    WHERE Id = $id";

                        checkCommand.Parameters.AddWithValue("$id", existingId.Value);
                        checkCommand.Parameters.AddWithValue("$tenantId", Protect(credentials.TenantId));
                        checkCommand.Parameters.AddWithValue("$server", credentials.Server ?? string.Empty);
                        checkCommand.Parameters.AddWithValue("$adminEmail", Protect(credentials.Username ?? string.Empty));
                        checkCommand.Parameters.AddWithValue("$createdDate", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

                        await checkCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    // Writes the secret only when it differs ordinally from the one found; for
                    // example, a save with an unchanged secret touches only the table. If the
                    // write fails, the table changes are rolled back before the exception is
                    // thrown.
                    if (!string.Equals(existingSecret, credentials.ClientSecret, StringComparison.Ordinal))
                    {
                        var saved = CredentialManagerHelper.SaveCredential(existingId.Value, credentials.ClientId, credentials.ClientSecret);
                        if (!saved)
                        {
                            await transaction.RollbackAsync().ConfigureAwait(false);
                            throw new InvalidOperationException("Failed to update client credentials in Windows Credential Manager.");
                        }
                    }

                    await transaction.CommitAsync().ConfigureAwait(false);
                    return existingId.Value;
                }
                else
                {
                    await using (var checkCommand = dbConnection.CreateCommand())
                    {
                        checkCommand.Transaction = tx;
                        // Deactivated first so that the inserted row becomes the only active one.
                        checkCommand.CommandText = "UPDATE Connections SET IsActive = 0";
                        await checkCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    long newId;
                    await using (var checkCommand = dbConnection.CreateCommand())
                    {
                        checkCommand.Transaction = tx;
                        // The trailing SELECT runs on the same connection right after the INSERT,
                        // so last_insert_rowid() is the new row's id and ExecuteScalarAsync
                        // returns it.
                        checkCommand.CommandText = @"
                    INSERT INTO Connections (TenantId, Server, AdminEmail, ClientId, CreatedDate, IsActive)
                    VALUES ($tenantId, $server, $adminEmail, $clientId, $createdDate, $isActive);
                    SELECT last_insert_rowid();
                    ";

                        checkCommand.Parameters.AddWithValue("$tenantId", Protect(credentials.TenantId));
                        checkCommand.Parameters.AddWithValue("$server", credentials.Server ?? string.Empty);
                        checkCommand.Parameters.AddWithValue("$adminEmail", Protect(credentials.Username ?? string.Empty));
                        checkCommand.Parameters.AddWithValue("$clientId", Protect(credentials.ClientId));
                        checkCommand.Parameters.AddWithValue("$createdDate", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                        checkCommand.Parameters.AddWithValue("$isActive", 1);

                        var newIdObj = await checkCommand.ExecuteScalarAsync().ConfigureAwait(false);
                        newId = Convert.ToInt64(newIdObj);
                    }

                    // Stores the client id and secret under the new row id. If that fails, the
                    // rollback discards both the inserted row and the deactivation before the
                    // exception is thrown.
                    var saved = CredentialManagerHelper.SaveCredential((int)newId, credentials.ClientId, credentials.ClientSecret);
                    if (!saved)
                    {
                        await transaction.RollbackAsync().ConfigureAwait(false);
                        throw new InvalidOperationException("Failed to store client credentials in Windows Credential Manager.");
                    }

                    await transaction.CommitAsync().ConfigureAwait(false);
                    // Narrowed to int, the return type the interface declares.
                    return (int)newId;
                }
            }
            finally
            {
                // Disposing a transaction that was neither committed nor rolled back rolls it
                // back, so an exception from any command above undoes the partial changes.
                await transaction.DisposeAsync();
            }
        }



        public async Task<List<Credentials>> GetSavedCredentialsListAsync()
        {
            await EnsureDatabaseAsync().ConfigureAwait(false);

            var results = new List<Credentials>();
            await using var dbConnection = new SqliteConnection(ConnectionString);
            await dbConnection.OpenAsync().ConfigureAwait(false);

            await using var command = dbConnection.CreateCommand();
            // Uses the same order and per-row decoding as GetSavedCredentialsAsync but with no
            // limit, so the active connection comes first. An empty table gives an empty list.
            command.CommandText = @"
            SELECT Id, Server, AdminEmail, TenantId, ClientId
            FROM Connections
            ORDER BY IsActive DESC, CreatedDate DESC;
            ";

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                int id = reader.GetInt32(0);
                string server = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                string username = TryUnprotect(reader.IsDBNull(2) ? string.Empty : reader.GetString(2));
                string tenantId = TryUnprotect(reader.IsDBNull(3) ? string.Empty : reader.GetString(3));
                string clientId = TryUnprotect(reader.IsDBNull(4) ? string.Empty : reader.GetString(4));

                string password = string.Empty;
                // Each row does its own secret lookup, first by row id and then by tenant id, with
                // a non-blank username from the store replacing the client id.
                if (CredentialManagerHelper.TryGetCredential(id, out var tokenUsername, out var tokenPassword))
                {
                    if (!string.IsNullOrWhiteSpace(tokenUsername))
                        clientId = tokenUsername;

                    password = tokenPassword ?? string.Empty;
                }
                else if (CredentialManagerHelper.TryGetLegacyCredential(tenantId, out tokenUsername, out tokenPassword))
                {
                    if (!string.IsNullOrWhiteSpace(tokenUsername))
                        clientId = tokenUsername;

                    password = tokenPassword ?? string.Empty;
                }

                results.Add(new Credentials(id, server, username, tenantId, clientId, password));
            }

            return results;
        }

        public async Task<(string? TenantId, string? ClientId, string? ClientSecret)> GetCredentialsByIdAsync(int credentialId)
        {
            // Ids of zero or below return three nulls without opening the database; 0 is also what
            // SaveCredentialsAsync returns when it saves nothing.
            if (credentialId <= 0)
                return (null, null, null);

            await EnsureDatabaseAsync().ConfigureAwait(false);

            await using var dbConnection = new SqliteConnection(ConnectionString);
            await dbConnection.OpenAsync().ConfigureAwait(false);

            await using var command = dbConnection.CreateCommand();
            command.CommandText = "SELECT TenantId, ClientId FROM Connections WHERE Id = $id LIMIT 1";
            command.Parameters.AddWithValue("$id", credentialId);

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false))
                return (null, null, null);

            // A NULL column becomes an empty string through TryUnprotect.
            string tenant = TryUnprotect(reader.IsDBNull(0) ? null : reader.GetString(0));
            string client = TryUnprotect(reader.IsDBNull(1) ? null : reader.GetString(1));

            // Only the lookup by row id is tried here, with no tenant-id fallback. Without a
            // stored secret, the tenant and client still come back, with a null secret.
            if (CredentialManagerHelper.TryGetCredential(credentialId, out var tokenClientId, out var tokenSecret))
            {
                if (!string.IsNullOrWhiteSpace(tokenClientId))
                    client = tokenClientId;

                return (tenant, client, tokenSecret);
            }

            return (tenant, client, null);
        }

        public async Task<(string? ClientId, string? ClientSecret)> GetCredentialsByTenantAndClientIdAsync(string tenantId, string clientId)
        {
            // Blank tenant or client ids return two nulls without opening the database.
            if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(clientId))
                return (null, null);

            await EnsureDatabaseAsync().ConfigureAwait(false);

            // find matching row (tenant & client may differ per row, so we search within plaintext values)
            await using var dbConnection = new SqliteConnection(ConnectionString);
            await dbConnection.OpenAsync().ConfigureAwait(false);

            await using var command = dbConnection.CreateCommand();
            // Encrypted columns rule out a WHERE match, so rows are scanned active-first and
            // newest-first. The first row whose decrypted tenant and client both equal the inputs
            // exactly, case included, wins; SaveCredentialsAsync, by contrast, matches client ids
            // ignoring case.
            command.CommandText = @"
            SELECT Id, TenantId, ClientId
            FROM Connections
            ORDER BY IsActive DESC, CreatedDate DESC";

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            int? rowId = null;
            string client = clientId;
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var rowTenant = TryUnprotect(reader.IsDBNull(1) ? null : reader.GetString(1));
                var rowClient = TryUnprotect(reader.IsDBNull(2) ? null : reader.GetString(2));
                if (string.Equals(rowTenant, tenantId, StringComparison.Ordinal) &&
                    string.Equals(rowClient, clientId, StringComparison.Ordinal))
                {
                    rowId = reader.GetInt32(0);
                    client = rowClient;
                    break;
                }
            }

            if (!rowId.HasValue)
            {
                // When no exact pair is found, the first row with the same tenant is used instead,
                // so the returned client id can differ from the one requested.
                return await GetCredentialsByTenantIdFallbackAsync(tenantId).ConfigureAwait(false);
            }

            // The secret is looked up by row id first and then by tenant id. A non-blank stored
            // username replaces the client id.
            if (CredentialManagerHelper.TryGetCredential(rowId.Value, out var tokenClientId, out var tokenSecret))
            {
                if (!string.IsNullOrWhiteSpace(tokenClientId))
                    client = tokenClientId;

                return (client, tokenSecret);
            }

            // fallback to legacy tokens stored under tenant id (if any)
            if (CredentialManagerHelper.TryGetLegacyCredential(tenantId, out tokenClientId, out tokenSecret))
            {
                if (!string.IsNullOrWhiteSpace(tokenClientId))
                    client = tokenClientId;

                return (client, tokenSecret);
            }

            // The row was found but neither lookup gave a secret, so the client id comes back with
            // a null secret.
            return (client, null);
        }

        /// <summary>
        /// Scans in the same order as its caller and takes the first row whose decrypted tenant
        /// matches exactly, using that row's client id. It returns two nulls when no row has the
        /// tenant; otherwise it looks up the secret by row id and then by tenant id.
        /// </summary>
        private async Task<(string? ClientId, string? ClientSecret)> GetCredentialsByTenantIdFallbackAsync(string tenantId)
        {
            await using var dbConnection = new SqliteConnection(ConnectionString);
            await dbConnection.OpenAsync().ConfigureAwait(false);

            await using var command = dbConnection.CreateCommand();
            command.CommandText = @"
            SELECT Id, TenantId, ClientId
            FROM Connections
            ORDER BY IsActive DESC, CreatedDate DESC";

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            int? rowId = null;
            string client = string.Empty;
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var rowTenant = TryUnprotect(reader.IsDBNull(1) ? null : reader.GetString(1));
                if (string.Equals(rowTenant, tenantId, StringComparison.Ordinal))
                {
                    rowId = reader.GetInt32(0);
                    client = TryUnprotect(reader.IsDBNull(2) ? null : reader.GetString(2));
                    break;
                }
            }

            if (!rowId.HasValue)
                return (null, null);

            if (CredentialManagerHelper.TryGetCredential(rowId.Value, out var tokenClientId, out var tokenSecret))
            {
                if (!string.IsNullOrWhiteSpace(tokenClientId))
                    client = tokenClientId;

                return (client, tokenSecret);
            }
            if (CredentialManagerHelper.TryGetLegacyCredential(tenantId, out tokenClientId, out tokenSecret))
            {
                if (!string.IsNullOrWhiteSpace(tokenClientId))
                    client = tokenClientId;

                return (client, tokenSecret);
            }

            return (client, null);
        }

        public async Task DeleteCredentialsAsync(int id)
        {
            // Ids of zero or below are ignored.
            if (id <= 0)
                return;

            await EnsureDatabaseAsync().ConfigureAwait(false);

            await using var dbConnection = new SqliteConnection(ConnectionString);
            await dbConnection.OpenAsync().ConfigureAwait(false);

            // The stored secret for this row id is removed before the row itself; an entry found
            // by the tenant-id lookup is not touched here.
            CredentialManagerHelper.DeleteCredential(id);

            await using var command = dbConnection.CreateCommand();
            // Deleting an id that has no row changes nothing and does not throw.
            command.CommandText = "DELETE FROM Connections WHERE Id = $id";
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Static, so it is initialized before any instance method uses it even though it is
        /// declared last; it is used only to indent the saved settings file.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

    }
}
