// Stand-in for Office 365 (Graph v1.0, EWS, Entra sign-in): the sign-in endpoints MSAL calls, the tokens, and the HTTPS certificate.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Office365StandIn;

public sealed class SignIn(Tenant tenant, byte[] signingKey)
{
    readonly ConcurrentDictionary<string, string> _codes = new(); // authorization code -> client id

    /// <summary>GET /{tenant}/v2.0/.well-known/openid-configuration (and the v1 form without v2.0).</summary>
    public JsonObject OpenIdConfiguration(string baseUrl, string tenantSegment) => new()
    {
        ["token_endpoint"] = $"{baseUrl}/{tenantSegment}/oauth2/v2.0/token",
        ["authorization_endpoint"] = $"{baseUrl}/{tenantSegment}/oauth2/v2.0/authorize",
        ["device_authorization_endpoint"] = $"{baseUrl}/{tenantSegment}/oauth2/v2.0/devicecode",
        ["end_session_endpoint"] = $"{baseUrl}/{tenantSegment}/oauth2/v2.0/logout",
        ["jwks_uri"] = $"{baseUrl}/{tenantSegment}/discovery/v2.0/keys",
        ["issuer"] = $"{baseUrl}/{tenant.TenantId}/v2.0",
        ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post", "private_key_jwt", "client_secret_basic"),
        ["response_types_supported"] = new JsonArray("code", "id_token", "code id_token", "id_token token"),
        ["scopes_supported"] = new JsonArray("openid", "profile", "email", "offline_access"),
        ["subject_types_supported"] = new JsonArray("pairwise"),
        ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
        ["tenant_region_scope"] = "EU",
        ["cloud_instance_name"] = "microsoftonline.com",
    };

    /// <summary>GET /common/discovery/instance: this host is its own only alias.</summary>
    public JsonObject InstanceDiscovery(string baseUrl, string hostAndPort, string? authorizationEndpoint)
    {
        var tenantSegment = "common";
        if (Uri.TryCreate(authorizationEndpoint, UriKind.Absolute, out var ae))
        {
            var first = ae.AbsolutePath.Trim('/').Split('/')[0];
            if (first.Length > 0) tenantSegment = first;
        }
        return new JsonObject
        {
            ["tenant_discovery_endpoint"] = $"{baseUrl}/{tenantSegment}/v2.0/.well-known/openid-configuration",
            ["api-version"] = "1.1",
            ["metadata"] = new JsonArray(new JsonObject
            {
                ["preferred_network"] = hostAndPort,
                ["preferred_cache"] = hostAndPort,
                ["aliases"] = new JsonArray(hostAndPort),
            }),
        };
    }

    /// <summary>GET /{tenant}/oauth2/v2.0/authorize: the tenant's signed-in user (me) signs in at once, without a page;
    /// the browser goes back to redirect_uri with a code for the token endpoint.</summary>
    public string Authorize(string clientId, string redirectUri, string? state)
    {
        var code = B64(RandomNumberGenerator.GetBytes(32));
        // A code stays usable until it is redeemed, however late. Entra authorization codes expire
        // within minutes.
        _codes[code] = clientId;
        return $"{redirectUri}{(redirectUri.Contains('?') ? '&' : '?')}code={code}&state={Uri.EscapeDataString(state ?? "")}";
    }

    /// <summary>POST /{tenant}/oauth2/v2.0/token, grant_type=client_credentials, or authorization_code for a code from Authorize.</summary>
    public (int Status, JsonObject Body) Token(string tenantSegment, IFormCollection form, string? basicAuth)
    {
        string clientId = form["client_id"].ToString(), secret = form["client_secret"].ToString();
        if (basicAuth != null && basicAuth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basicAuth[6..])).Split(':', 2);
            clientId = WebUtility.UrlDecode(pair[0]);
            secret = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "";
        }
        var grant = form["grant_type"].ToString();
        var scope = form["scope"].ToString();
        var audience = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Replace("/.default", "") ?? "https://graph.microsoft.com";
        // Redeeming a code checks only that it was issued to the same client id. The redirect_uri,
        // a PKCE code_verifier, the client secret and the tenant segment go unchecked, whereas
        // Entra checks the redirect URI and, if a challenge was sent, the verifier.
        if (grant == "authorization_code")
            return _codes.TryRemove(form["code"].ToString(), out var codeClient) && codeClient == clientId && tenant.Me is { } me
                ? (200, Tokens(clientId, audience, me))
                : (400, AadError("invalid_grant", 70000, "The provided authorization code is invalid or has expired."));
        // refresh_token and device code grants get unsupported_grant_type here, though Entra
        // supports both. Tokens also never adds a refresh_token.
        if (grant != "client_credentials")
            return (400, AadError("unsupported_grant_type", 70003, $"The app requested an unsupported grant type '{grant}'."));
        if (!IsTenant(tenantSegment))
            return (400, AadError("invalid_request", 90002, $"Tenant '{tenantSegment}' not found."));
        if (!tenant.KnowsClient(clientId))
            return (400, AadError("unauthorized_client", 700016, $"Application with identifier '{clientId}' was not found in the directory '{tenant.File.TenantName}'."));
        if (!tenant.AcceptsClient(clientId, secret))
            return (401, AadError("invalid_client", 7000215, "Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID."));
        return (200, Tokens(clientId, audience, null));
    }

    /// <summary>
    /// common and organizations pass for client credentials too, while Entra wants the tenant's id
    /// or domain in the path for that grant.
    /// </summary>
    bool IsTenant(string segment) =>
        segment is "common" or "organizations" ||
        string.Equals(segment, tenant.TenantId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(segment, tenant.File.Domain, StringComparison.OrdinalIgnoreCase);

    JsonObject AadError(string error, int code, string text) => new()
    {
        ["error"] = error,
        ["error_description"] = $"AADSTS{code}: {text} Trace ID: {Guid.NewGuid()} Correlation ID: {Guid.NewGuid()} Timestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ssZ}",
        ["error_codes"] = new JsonArray(code),
        ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ"),
        ["trace_id"] = Guid.NewGuid().ToString(),
        ["correlation_id"] = Guid.NewGuid().ToString(),
    };

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The token response; a user's sign-in (me) also has the ID token and client_info that name the account.</summary>
    JsonObject Tokens(string clientId, string audience, UserEntry? me)
    {
        var tokens = new JsonObject
        {
            ["token_type"] = "Bearer",
            ["expires_in"] = 3599,
            ["ext_expires_in"] = 3599,
            ["access_token"] = Issue(clientId, audience),
        };
        if (me == null) return tokens;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The ID token is signed with HS256 under this server's key, not with RS256 and a
        // published key as in Entra and as the discovery document advertises.
        tokens["id_token"] = Jwt(new JsonObject
        {
            ["aud"] = clientId, ["iss"] = $"https://sts.standin/{tenant.TenantId}/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3599,
            ["oid"] = me.Id, ["sub"] = me.Id, ["tid"] = tenant.TenantId, ["preferred_username"] = me.Upn, ["name"] = me.DisplayName ?? me.Upn, ["ver"] = "2.0",
        });
        tokens["client_info"] = B64(Encoding.UTF8.GetBytes(new JsonObject { ["uid"] = me.Id, ["utid"] = tenant.TenantId }.ToJsonString()));
        return tokens;
    }

    /// <summary>An access token: a JWT signed with this server's own HMAC key (HS256): only this server checks it.</summary>
    string Issue(string clientId, string audience)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // roles always holds the same two values, whatever the app is allowed. Entra lists only
        // the application permissions granted to that app.
        return Jwt(new JsonObject
        {
            ["aud"] = audience, ["iss"] = $"https://sts.standin/{tenant.TenantId}/", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3599,
            ["appid"] = clientId, ["tid"] = tenant.TenantId, ["roles"] = new JsonArray("full_access_as_app", "Mail.ReadWrite"),
        });
    }

    string Jwt(JsonObject claims)
    {
        var header = B64(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"HS256\"}"));
        var payload = B64(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var sig = B64(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        return header + "." + payload + "." + sig;
    }

    /// <summary>Why a request's bearer is refused, or null: a token is needed, and must be valid unless the users file
    /// lists no apps (then any pair signs in).</summary>
    public string? Refuses(string? authorization) =>
        CheckBearer(authorization) is { } problem && (tenant.File.Apps.Count > 0 || authorization == null) ? problem : null;

    /// <summary>Null when the bearer token is one this server issued and is still valid; else the reason.</summary>
    public string? CheckBearer(string? authorization)
    {
        if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return "The request has no bearer token.";
        // Only the signature and exp are checked, not audience, issuer or nbf. Graph refuses a
        // token issued for another audience.
        var parts = authorization[7..].Trim().Split('.');
        if (parts.Length != 3) return "The bearer token is not a token this server issued.";
        var sig = B64(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        if (sig != parts[2]) return "The bearer token's signature is invalid.";
        var pad = parts[1].Replace('-', '+').Replace('_', '/');
        pad += new string('=', (4 - pad.Length % 4) % 4);
        var exp = (long?)JsonNode.Parse(Convert.FromBase64String(pad))?["exp"] ?? 0;
        return exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "The bearer token has expired." : null;
    }

    // ---------------- HTTPS certificate ----------------

    /// <summary>Loads the PFX at pfxPath, or makes a self-signed certificate for localhost/127.0.0.1/::1 there;
    /// writes its public part as PEM to pemPath for CI to trust.</summary>
    public static X509Certificate2 LoadOrCreateCertificate(string pfxPath, string pemPath)
    {
        X509Certificate2? cert = null;
        if (File.Exists(pfxPath))
        {
            cert = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null, X509KeyStorageFlags.Exportable);
            if (cert.NotAfter < DateTime.Now.AddDays(1)) cert = null;
        }
        if (cert == null)
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=Office 365 Stand-in (localhost)", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            san.AddIpAddress(IPAddress.IPv6Loopback);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pfxPath))!);
            File.WriteAllBytes(pfxPath, made.Export(X509ContentType.Pfx));
            cert = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null, X509KeyStorageFlags.Exportable);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pemPath))!);
        File.WriteAllText(pemPath, cert.ExportCertificatePem() + "\n");
        return cert;
    }
}
