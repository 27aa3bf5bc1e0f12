using Meziantou.Framework.Win32;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace RalmeRex.Helpers
{
    /// <summary>
    /// Keeps the client secrets of the saved Microsoft 365 connections in the credential store
    /// (Windows Credential Manager through Meziantou.Framework.Win32; its stand-in elsewhere).
    ///
    /// Target names
    /// ------------
    ///   "NordeLix OLM to Office 365 Migration Tool:&lt;id&gt;"        a saved connection (row id in app.db)
    ///   "NordeLix OLM to Office 365 Migration Tool:&lt;tenant id&gt;" a secret kept by tenant: the automatic
    ///                                                                  app registration, and the legacy form
    /// The user name of each entry is the client (application) id, the secret its client secret.
    /// No method throws: a store that can't be read or written gives false.
    /// </summary>
    public static class CredentialManagerHelper
    {
        private const string TargetPrefix = "NordeLix OLM to Office 365 Migration Tool:";

        /// <summary>Reads the credential of the saved connection with this row id.</summary>
        public static bool TryGetCredential(int id, [NotNullWhen(true)] out string? clientId, [NotNullWhen(true)] out string? clientSecret)
        {
            return TryRead(TargetFor(id), out clientId, out clientSecret);
        }

        /// <summary>Reads the credential kept for this tenant.</summary>
        public static bool TryGetCredential(string tenantId, [NotNullWhen(true)] out string? clientId, [NotNullWhen(true)] out string? clientSecret)
        {
            clientId = null;
            clientSecret = null;
            return !string.IsNullOrWhiteSpace(tenantId) && TryRead(TargetFor(tenantId), out clientId, out clientSecret);
        }

        /// <summary>Reads the legacy credential, which older versions kept by tenant id.</summary>
        public static bool TryGetLegacyCredential(string tenantId, [NotNullWhen(true)] out string? clientId, [NotNullWhen(true)] out string? clientSecret)
        {
            return TryGetCredential(tenantId, out clientId, out clientSecret);
        }

        /// <summary>Stores the client id and secret of the saved connection with this row id.</summary>
        public static bool SaveCredential(int id, string clientId, string clientSecret)
        {
            return TryWrite(TargetFor(id), clientId, clientSecret);
        }

        /// <summary>Stores the client id and secret kept for this tenant.</summary>
        public static bool SaveCredential(string tenantId, string clientId, string clientSecret)
        {
            return !string.IsNullOrWhiteSpace(tenantId) && TryWrite(TargetFor(tenantId), clientId, clientSecret);
        }

        /// <summary>Removes the credential of the saved connection with this row id. True if none is left.</summary>
        public static bool DeleteCredential(int id)
        {
            var target = TargetFor(id);
            try
            {
                if (CredentialManager.ReadCredential(target) is not null)
                    CredentialManager.DeleteCredential(target);
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CredentialManagerHelper: deleting '{target}' failed: {ex.Message}");
                return false;
            }
        }

        private static string TargetFor(int id) => TargetPrefix + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

        private static string TargetFor(string tenantId) => TargetPrefix + tenantId.Trim().ToLowerInvariant();

        private static bool TryRead(string target, [NotNullWhen(true)] out string? clientId, [NotNullWhen(true)] out string? clientSecret)
        {
            clientId = null;
            clientSecret = null;
            try
            {
                var credential = CredentialManager.ReadCredential(target);
                if (credential is null)
                    return false;

                clientId = credential.UserName ?? string.Empty;
                clientSecret = credential.Password ?? string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CredentialManagerHelper: reading '{target}' failed: {ex.Message}");
                return false;
            }
        }

        private static bool TryWrite(string target, string clientId, string clientSecret)
        {
            try
            {
                CredentialManager.WriteCredential(target, clientId ?? string.Empty, clientSecret ?? string.Empty, CredentialPersistence.LocalMachine);
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CredentialManagerHelper: writing '{target}' failed: {ex.Message}");
                return false;
            }
        }
    }
}
