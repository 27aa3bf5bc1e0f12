using Microsoft.Graph;
using Microsoft.Graph.Applications.Item.AddPassword;
using Microsoft.Graph.Applications.Item.RemovePassword;
using Microsoft.Graph.Models;
using Azure.Core;
using Azure.Identity;
using Microsoft.Identity.Client;

namespace RalmeRex.Helpers;

/// <summary>
/// Creates or retrieves an Azure AD app registration for email migration.
/// Takes tenant ID from signed-in user and returns credentials for storage.
/// </summary>
public class AzureAppRegistrationHelper
{
    private const string AppName = "NordeLix Migration App";

    // Azure CLI public client ID (native public client; no secret) commonly used for interactive auth.
    private const string AzureCliClientId = "04b07795-8ddb-461a-bbee-02f9e1bf7b46";

    private const string CommonTenant = "common";

    private const string MicrosoftGraphAppId = "00000003-0000-0000-c000-000000000000";
    private const string ExchangeOnlineAppId = "00000002-0000-0ff1-ce00-000000000000";

    // EWS Application impersonation = full_access_as_app (Exchange Online app permission)
    private const string ExchangeEwsFullAccessRoleValue = "full_access_as_app";

    private static readonly HashSet<string> AdminDirectoryRoleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Global Administrator",
        "Privileged Role Administrator",
        "Cloud Application Administrator",
        "Application Administrator",
        "Exchange Administrator",
    };

    // Required Graph application permissions.
    private static readonly string[] RequiredGraphAppRoleValues =
    [
        "Calendars.ReadWrite",
        "Contacts.ReadWrite",
        "Mail.ReadWrite",
        "MailboxSettings.ReadWrite",
        "Notes.ReadWrite.All",
        "Tasks.ReadWrite.All",
        "User.Read.All",
        "Files.ReadWrite.All",
        "Sites.FullControl.All",
        "Group.ReadWrite.All",
        "Directory.ReadWrite.All"
    ];

    public class AppRegistrationResult
    {
        public bool Success { get; set; }
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public string? TenantId { get; set; }
        public string? UserEmail { get; set; }
        public string? ErrorMessage { get; set; }
        public bool AppAlreadyExists { get; set; }
    }

    /// <summary>
    /// Creates or finds the migration app, grants its permissions and acquires (or reuses) a client secret.
    /// Returns tenant/app/secret which can be stored.
    /// </summary>
    public async Task<AppRegistrationResult> RegisterOrRetrieveAppAsync()
    {
        try
        {
            var (tokens, userEmail) = await RegisterMigrationAppAsync().ConfigureAwait(false);

            return new AppRegistrationResult
            {
                Success = true,
                TenantId = tokens.TenantId,
                ClientId = tokens.ApplicationId,
                ClientSecret = tokens.SecretText,
                UserEmail = userEmail,
                AppAlreadyExists = string.IsNullOrWhiteSpace(tokens.SecretText)
            };
        }
        catch (Exception ex)
        {
            return new AppRegistrationResult
            {
                Success = false,
                ErrorMessage = "Registration failed: " + ex.Message
            };
        }
    }

    private sealed record MigrationAppRegistrationResult(
        string TenantId,
        string ApplicationId,
        string SecretText,
        bool SecretReused);

    private async Task<(MigrationAppRegistrationResult Result, string? UserEmail)> RegisterMigrationAppAsync(
        CancellationToken cancellationToken = default)
    {
        // Interactive browser auth without a client secret (public client).
        var credential = new InteractiveBrowserCredential(new InteractiveBrowserCredentialOptions
        {
            ClientId = AzureCliClientId,
            TenantId = CommonTenant,
            AuthorityHost = MicrosoftEndpoints.AuthorityHost,
            DisableInstanceDiscovery = MicrosoftEndpoints.IsLocal,
        });

        var graphClient = new GraphServiceClient(MicrosoftEndpoints.GraphAuthentication(credential, [
            "https://graph.microsoft.com/.default"
        ]), MicrosoftEndpoints.Graph);

        // Discover tenant from /organization.
        var organization = await graphClient.Organization.GetAsync(req =>
        {
            req.QueryParameters.Select = new[] { "id" };
        }, cancellationToken).ConfigureAwait(false);

        var tenantId = organization?.Value?.FirstOrDefault()?.Id;
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("Unable to determine tenant id from /organization.");

        string? userEmail = null;

        try
        {
            var me = await graphClient.Me.GetAsync(req =>
            {
                req.QueryParameters.Select = new[] { "userPrincipalName", "mail" };
            }, cancellationToken).ConfigureAwait(false);

            userEmail = me?.UserPrincipalName ?? me?.Mail;
        }
        catch
        {
            // ignore
        }

        // Admin check (requires directory read scope for the caller)
        var isAdmin = await IsSignedInUserAdminAsync(graphClient, cancellationToken).ConfigureAwait(false);
        if (!isAdmin)
            throw new InvalidOperationException("The signed-in account is not an administrator. Please sign in with a tenant admin account (e.g., Global Administrator / Application Administrator) and try again.");

        var graphSp = await FindServicePrincipalByAppIdAsync(graphClient, MicrosoftGraphAppId, cancellationToken).ConfigureAwait(false);
        var graphRoles = graphSp.AppRoles ?? new List<AppRole>();
        Guid ResolveGraphAppRoleId(string v) => ResolveAppRoleId(graphRoles, v, "Microsoft Graph");

        // Resolve required EWS application role (full_access_as_app) from Exchange Online SP
        var exchSp = await FindServicePrincipalByAppIdAsync(graphClient, ExchangeOnlineAppId, cancellationToken).ConfigureAwait(false);
        var exchRoles = exchSp.AppRoles ?? new List<AppRole>();
        var ewsFullAccessRoleId = ResolveAppRoleId(exchRoles, ExchangeEwsFullAccessRoleValue, "Exchange Online");

        // Migration app: find or create with the required app roles
        var appsResp = await graphClient.Applications.GetAsync(req =>
        {
            req.QueryParameters.Filter = $"displayName eq '{AppName}'";
            req.QueryParameters.Select = new[] { "id", "appId", "displayName" };
            req.QueryParameters.Top = 1;
        }, cancellationToken).ConfigureAwait(false);

        var app = appsResp?.Value?.FirstOrDefault();

        if (app?.Id is null || app.AppId is null)
        {
            var graphIds = RequiredGraphAppRoleValues.Select(ResolveGraphAppRoleId).ToArray();

            var newApp = new Application
            {
                DisplayName = AppName,
                RequiredResourceAccess = new List<RequiredResourceAccess>
                {
                    new()
                    {
                        ResourceAppId = MicrosoftGraphAppId,
                        ResourceAccess = graphIds.Select(id => new ResourceAccess { Id = id, Type = "Role" }).ToList()
                    },
                    new()
                    {
                        ResourceAppId = ExchangeOnlineAppId,
                        ResourceAccess = new List<ResourceAccess>
                        {
                            new()
                            {
                                Id = ewsFullAccessRoleId,
                                Type = "Role"
                            }
                        }
                    }
                }
            };

            app = await graphClient.Applications.PostAsync(newApp, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        if (app?.AppId is null || app.Id is null)
            throw new InvalidOperationException("Application creation/lookup failed (missing appId/id).");

        // Ensure SP exists for failsafe grants
        var migrationENTspResp = await graphClient.ServicePrincipals.GetAsync(req =>
        {
            req.QueryParameters.Filter = $"appId eq '{app.AppId}'";
            req.QueryParameters.Select = new[] { "id", "appId" };
            req.QueryParameters.Top = 1;
        }, cancellationToken).ConfigureAwait(false);

        var migrationSp = migrationENTspResp?.Value?.FirstOrDefault();

        if (migrationSp?.Id is null)
        {
            migrationSp = await graphClient.ServicePrincipals.PostAsync(new ServicePrincipal
            {
                AppId = app.AppId
            }, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        if (migrationSp?.Id is null)
            throw new InvalidOperationException("Service principal creation/lookup failed (missing id).");

        // Failsafe: ensure admin consent happened (app role assignments)
        await GrantGraphPermissionsAsync(graphClient, migrationSp.Id, RequiredGraphAppRoleValues, cancellationToken).ConfigureAwait(false);
        await GrantAppRoleAsync(graphClient, migrationSp.Id, exchSp.Id!, ewsFullAccessRoleId, cancellationToken).ConfigureAwait(false);

        // Reuse existing client secret from Credential Manager if valid for same app on same tenant
        if (CredentialManagerHelper.TryGetCredential(tenantId, out var storedClientId, out var storedSecret) &&
            string.Equals(storedClientId, app.AppId, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(storedSecret) &&
            await ValidateClientSecretAsync(tenantId, app.AppId, storedSecret, cancellationToken).ConfigureAwait(false))
        {
            return (new MigrationAppRegistrationResult(tenantId, app.AppId, storedSecret, SecretReused: true), userEmail);
        }

        // Create a new client secret and store it
        var newSecretBody = new AddPasswordPostRequestBody
        {
            PasswordCredential = new PasswordCredential
            {
                DisplayName = "migration-secret"
            }
        };

        var created = await graphClient.Applications[app.Id].AddPassword.PostAsync(newSecretBody, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(created?.SecretText))
            throw new InvalidOperationException("Secret creation failed (missing secretText).");

        CredentialManagerHelper.SaveCredential(tenantId, app.AppId, created.SecretText);

        return (new MigrationAppRegistrationResult(tenantId, app.AppId, created.SecretText, SecretReused: false), userEmail);
    }

    private static async Task<bool> IsSignedInUserAdminAsync(GraphServiceClient graphClient, CancellationToken cancellationToken)
    {
        try
        {
            var memberOf = await graphClient.Me.MemberOf.GetAsync(req =>
            {
                req.QueryParameters.Select = new[] { "id", "displayName" };
                req.QueryParameters.Top = 999;
            }, cancellationToken).ConfigureAwait(false);

            var roleNames = (memberOf?.Value ?? new List<DirectoryObject>())
                .OfType<DirectoryRole>()
                .Where(r => !string.IsNullOrWhiteSpace(r.DisplayName))
                .Select(r => r.DisplayName!)
                .ToList();

            return roleNames.Any(r => AdminDirectoryRoleNames.Contains(r));
        }
        catch (ServiceException ex) when (ex.ResponseStatusCode == 403)
        {
            throw new InvalidOperationException("Unable to verify whether the signed-in account is an admin (permission denied). Ensure the app has delegated permission to read directory roles (e.g., Directory.Read.All) and try again.", ex);
        }
    }

    private static async Task<bool> ValidateClientSecretAsync(string tenantId, string clientId, string clientSecret, CancellationToken cancellationToken)
    {
        try
        {
            var cca = ConfidentialClientApplicationBuilder.Create(clientId)
                .WithAuthority(MicrosoftEndpoints.Authority(tenantId), true).WithInstanceDiscovery(!MicrosoftEndpoints.IsLocal)
                .WithClientSecret(clientSecret)
                .Build();

            var token = await cca.AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" })
                .ExecuteAsync(cancellationToken)
                .ConfigureAwait(false);

            return !string.IsNullOrWhiteSpace(token?.AccessToken);
        }
        catch
        {
            return false;
        }
    }

    private static Guid ResolveAppRoleId(IEnumerable<AppRole> roles, string roleValue, string resourceNameForErrors)
    {
        var role = roles.FirstOrDefault(ar =>
            ar.IsEnabled == true &&
            string.Equals(ar.Value, roleValue, StringComparison.OrdinalIgnoreCase) &&
            (ar.AllowedMemberTypes?.Contains("Application") ?? false));

        if (role?.Id is null)
            throw new InvalidOperationException($"App role '{roleValue}' not found/enabled for Application on {resourceNameForErrors}.");

        return role.Id.Value;
    }

    private static async Task<ServicePrincipal> FindServicePrincipalByAppIdAsync(GraphServiceClient graphClient, string appId, CancellationToken cancellationToken)
    {
        var resp = await graphClient.ServicePrincipals.GetAsync(req =>
        {
            req.QueryParameters.Filter = $"appId eq '{appId}'";
            req.QueryParameters.Select = new[] { "id", "appId", "appRoles" };
            req.QueryParameters.Top = 1;
        }, cancellationToken).ConfigureAwait(false);

        var sp = resp?.Value?.FirstOrDefault();
        if (sp?.Id is null)
            throw new InvalidOperationException($"Service principal for appId '{appId}' not found in this tenant.");

        return sp;
    }

    private static async Task GrantGraphPermissionsAsync(GraphServiceClient graphClient, string migrationAppServicePrincipalId, IEnumerable<string> permissionNames, CancellationToken cancellationToken)
    {
        // Resolve Graph SP + roles
        var graphSp = await FindServicePrincipalByAppIdAsync(graphClient, MicrosoftGraphAppId, cancellationToken);
        var graphRoles = graphSp.AppRoles ?? new List<AppRole>();

        // Existing assignments for the migration SP (to avoid duplicates)
        var existing = await graphClient.ServicePrincipals[migrationAppServicePrincipalId].AppRoleAssignments.GetAsync(req =>
        {
            req.QueryParameters.Select = new[] { "id", "appRoleId", "resourceId" };
        }, cancellationToken);

        var existingAssignmentSet = (existing?.Value ?? new List<AppRoleAssignment>())
            .Where(a => a.ResourceId != null && a.AppRoleId != null)
            .Select(a => (ResourceId: a.ResourceId!.Value, AppRoleId: a.AppRoleId!.Value))
            .ToHashSet();

        foreach (var permName in permissionNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var appRoleId = ResolveAppRoleId(graphRoles, permName, "Microsoft Graph");
            var resourceId = Guid.Parse(graphSp.Id!);

            var key = (ResourceId: resourceId, AppRoleId: appRoleId);
            if (existingAssignmentSet.Contains(key))
                continue;

            await graphClient.ServicePrincipals[migrationAppServicePrincipalId].AppRoleAssignments.PostAsync(new AppRoleAssignment
            {
                PrincipalId = Guid.Parse(migrationAppServicePrincipalId),
                ResourceId = resourceId,
                AppRoleId = appRoleId
            }, cancellationToken: cancellationToken);

            existingAssignmentSet.Add(key);
        }
    }

    // Assign a single application role on an arbitrary resource service principal (e.g., Exchange Online)
    private static async Task GrantAppRoleAsync(GraphServiceClient graphClient, string principalServicePrincipalId, string resourceServicePrincipalId, Guid appRoleId, CancellationToken cancellationToken)
    {
        var existing = await graphClient.ServicePrincipals[principalServicePrincipalId].AppRoleAssignments.GetAsync(req =>
        {
            req.QueryParameters.Select = new[] { "id", "appRoleId", "resourceId" };
        }, cancellationToken);

        var existingAssignmentSet = (existing?.Value ?? new List<AppRoleAssignment>())
            .Where(a => a.ResourceId != null && a.AppRoleId != null)
            .Select(a => (ResourceId: a.ResourceId!.Value, AppRoleId: a.AppRoleId!.Value))
            .ToHashSet();

        var resourceId = Guid.Parse(resourceServicePrincipalId);
        var key = (ResourceId: resourceId, AppRoleId: appRoleId);
        if (existingAssignmentSet.Contains(key))
            return;

        await graphClient.ServicePrincipals[principalServicePrincipalId].AppRoleAssignments.PostAsync(new AppRoleAssignment
        {
            PrincipalId = Guid.Parse(principalServicePrincipalId),
            ResourceId = resourceId,
            AppRoleId = appRoleId
        }, cancellationToken: cancellationToken);
    }

    private static async Task CleanupOldClientSecretsAsync(GraphServiceClient graphClient, string applicationObjectId, int keepMostRecent, CancellationToken cancellationToken)
    {
        if (keepMostRecent < 0)
            throw new ArgumentOutOfRangeException(nameof(keepMostRecent));

        var app = await graphClient.Applications[applicationObjectId].GetAsync(req =>
        {
            req.QueryParameters.Select = new[] { "id", "passwordCredentials" };
        }, cancellationToken);

        var passwords = app?.PasswordCredentials?
            .Where(c => c.KeyId != null)
            .OrderByDescending(c => c.EndDateTime ?? DateTimeOffset.MinValue)
            .ToList();

        if (passwords is null || passwords.Count == 0)
            return;

        var now = DateTimeOffset.UtcNow;

        // Always remove expired secrets
        var toRemove = new List<PasswordCredential>();
        toRemove.AddRange(passwords.Where(c => c.EndDateTime.HasValue && c.EndDateTime.Value <= now));

        // Keep the most recent N (optional)
        var nonExpired = passwords.Except(toRemove).Where(c => !c.EndDateTime.HasValue || c.EndDateTime.Value > now).ToList();
        if (keepMostRecent > 0 && nonExpired.Count > keepMostRecent)
        {
            toRemove.AddRange(nonExpired.Skip(keepMostRecent));
        }

        // Remove in one-by-one calls
        var seen = new HashSet<Guid>();
        foreach (var cred in toRemove)
        {
            if (cred.KeyId is null) continue;
            if (!seen.Add(cred.KeyId.Value)) continue;

            var body = new RemovePasswordPostRequestBody { KeyId = cred.KeyId };

            await graphClient.Applications[applicationObjectId].RemovePassword.PostAsync(body, cancellationToken: cancellationToken);
        }
    }
}
