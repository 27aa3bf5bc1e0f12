// Stand-in for Office 365 (Graph v1.0, EWS, Entra sign-in): a loopback server for tests and tries.
//
// dotnet run --project stubs/Office365StandIn -- --urls https://127.0.0.1:5365 --data /tmp/o365 --users stubs/Office365StandIn/users.json
//   --urls URL           where to listen (loopback only; https needs the certificate below, http works for Graph and EWS)
//   --data DIR           what it receives, per mailbox, and its certificate (default ./o365-standin-data)
//   --users FILE         users, groups and app credentials (JSON; default: the sample users.json beside the program)
//   --add-users a@x,b@y  more mailboxes; --add-groups g@x more groups
//   --cert FILE.pfx      the HTTPS certificate (made there if missing; default {data}/standin-cert.pfx)
//   --cert-pem FILE      where its public PEM is written for CI to trust (default {data}/standin-cert.pem)
//   --cert-only          make/refresh the certificate and PEM, then exit
//   --throttle-every N   answer every N-th write as throttled (Graph 429 with Retry-After, EWS ErrorServerBusy)
// Addresses: Graph base {BASE}/v1.0, EWS {BASE}/EWS/Exchange.asmx, sign-in authority {BASE}/{tenantId},
// listing: GET {BASE}/standin/mailboxes and {BASE}/standin/mailboxes/{upn}[?format=text].
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Office365StandIn;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var dataDir = Path.GetFullPath(cfg["data"] ?? "o365-standin-data");
Directory.CreateDirectory(dataDir);
var pfxPath = Path.GetFullPath(cfg["cert"] ?? Path.Combine(dataDir, "standin-cert.pfx"));
var pemPath = Path.GetFullPath(cfg["cert-pem"] ?? Path.Combine(dataDir, "standin-cert.pem"));
var cert = SignIn.LoadOrCreateCertificate(pfxPath, pemPath);
Console.WriteLine($"Stand-in certificate: {pemPath} (thumbprint {cert.Thumbprint})");
if (args.Contains("--cert-only")) return;

var urls = cfg["urls"] ?? "https://127.0.0.1:5365";
foreach (var u in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
{
    var host = new Uri(u.Replace("*", "0.0.0.0").Replace("+", "0.0.0.0")).Host.Trim('[', ']');
    if (!(host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip))))
        throw new InvalidOperationException($"The stand-in listens on loopback addresses only, not '{u}'.");
}
builder.WebHost.UseUrls(urls);
builder.WebHost.ConfigureKestrel(k =>
{
    k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert);
    k.Limits.MaxRequestBodySize = 200L * 1024 * 1024;
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var keyPath = Path.Combine(dataDir, "token-key.bin");
if (!File.Exists(keyPath)) File.WriteAllBytes(keyPath, System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
string[] List(string? v) => (v ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var usersPath = cfg["users"] is { } up ? Path.GetFullPath(up) : Path.Combine(AppContext.BaseDirectory, "users.json");
var tenant = new Tenant(File.Exists(usersPath) || cfg["users"] != null ? usersPath : null, List(cfg["add-users"]), List(cfg["add-groups"]), dataDir);
var store = new MailStore(dataDir, tenant);
var throttle = new Throttle(int.TryParse(cfg["throttle-every"], out var te) ? te : 0);
var signIn = new SignIn(tenant, File.ReadAllBytes(keyPath));
var graph = new GraphApi(tenant, store, throttle, dataDir);
var ews = new EwsApi(tenant, store, signIn, throttle);

var app = builder.Build();
var jsonOpts = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

IResult Json(int status, JsonNode? body, IDictionary<string, string>? headers, HttpContext c)
{
    if (headers != null) foreach (var kv in headers) c.Response.Headers[kv.Key] = kv.Value;
    if (body == null) return Results.StatusCode(status);
    return Results.Content(body.ToJsonString(jsonOpts), "application/json; charset=utf-8", null, status);
}

async Task<JsonNode?> ReadJson(HttpRequest r)
{
    using var sr = new StreamReader(r.Body);
    var text = await sr.ReadToEndAsync();
    if (string.IsNullOrWhiteSpace(text)) return null;
    try { return LenientJson.Parse(text); } catch (JsonException) { return JsonValue.Create(text); }
}

// ---- Graph v1.0 (a missing or wrong bearer is refused as EWS refuses it, with Graph's error; upload URLs need none) ----
GraphResponse? Refused(HttpContext c) => c.Request.Headers.Authorization.FirstOrDefault() is var auth && signIn.Refuses(auth) is { } problem
    ? GraphApi.Error(401, "InvalidAuthenticationToken", auth == null ? "Access token is empty." : "Access token validation failure. " + problem)
    : null;
app.MapPost("/v1.0/$batch", async (HttpContext c) =>
{
    var res = Refused(c) ?? graph.Batch(await ReadJson(c.Request), BaseUrl(c));
    return Json(res.Status, res.Body, res.Headers, c);
});
app.Map("/v1.0/{**path}", async (HttpContext c, string? path) =>
{
    var body = c.Request.Method is "POST" or "PUT" or "PATCH" ? await ReadJson(c.Request) : null;
    var rawPath = c.Request.Path.Value!["/v1.0".Length..];
    var res = Refused(c) ?? graph.Handle(new GraphRequest(c.Request.Method, rawPath, GraphApi.ParseQuery(c.Request.QueryString.Value ?? ""), body, BaseUrl(c)));
    return Json(res.Status, res.Body, res.Headers, c);
});
app.MapPut("/standin/upload/{id}", async (HttpContext c, string id) =>
{
    var res = await graph.UploadChunk(id, c.Request.Headers.ContentRange.ToString(), c.Request.Body, BaseUrl(c));
    return Json(res.Status, res.Body, res.Headers, c);
});

// ---- EWS (JSON protocol of the EWS stand-in) ----
app.MapPost("/EWS/Exchange.asmx/{operation}", async (HttpContext c, string operation) =>
{
    var (status, body) = ews.Handle(operation, c.Request.Headers.Authorization.FirstOrDefault(),
        c.Request.Headers["X-StandIn-Impersonate"].FirstOrDefault(), await ReadJson(c.Request));
    if (status == 401) c.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
    return Json(status, body, null, c);
});

// ---- Entra sign-in (what MSAL's AcquireTokenForClient fetches, and the browser sign-in of AcquireTokenInteractive) ----
app.MapGet("/common/discovery/instance", (HttpContext c, string? authorization_endpoint) =>
    Json(200, signIn.InstanceDiscovery(BaseUrl(c), c.Request.Host.Value!, authorization_endpoint), null, c));
app.MapGet("/{tenantSegment}/v2.0/.well-known/openid-configuration", (HttpContext c, string tenantSegment) =>
    Json(200, signIn.OpenIdConfiguration(BaseUrl(c), tenantSegment), null, c));
app.MapGet("/{tenantSegment}/.well-known/openid-configuration", (HttpContext c, string tenantSegment) =>
    Json(200, signIn.OpenIdConfiguration(BaseUrl(c), tenantSegment), null, c));
app.MapGet("/{tenantSegment}/oauth2/v2.0/authorize", (string tenantSegment, string client_id, string redirect_uri, string? state) =>
    Results.Redirect(signIn.Authorize(client_id, redirect_uri, state)));
app.MapPost("/{tenantSegment}/oauth2/v2.0/token", async (HttpContext c, string tenantSegment) =>
{
    var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : new FormCollection(null);
    var (status, body) = signIn.Token(tenantSegment, form, c.Request.Headers.Authorization.FirstOrDefault());
    return Json(status, body, null, c);
});

// ---- listing, for a person ----
app.MapGet("/standin/mailboxes", (HttpContext c) => Json(200, new JsonObject
{
    ["tenantId"] = tenant.TenantId,
    ["users"] = new JsonArray(tenant.File.Users.Select(u => (JsonNode)JsonValue.Create(u.Upn)!).ToArray()),
    ["groups"] = new JsonArray(tenant.File.Groups.Select(g => (JsonNode)JsonValue.Create(g.Mail)!).ToArray()),
    ["mailboxesWithData"] = new JsonArray(store.Mailboxes().Select(m => (JsonNode)JsonValue.Create(m)!).ToArray()),
}, null, c));
app.MapGet("/standin/mailboxes/{upn}", (HttpContext c, string upn, string? format) =>
{
    var mbx = tenant.MailboxOf(upn);
    if (mbx == null) return Json(404, EwsApi.ErrorBody("ErrorNonExistentMailbox", $"No mailbox '{upn}'."), null, c);
    var listing = store.Listing(mbx);
    return format == "text" ? Results.Text(MailStore.ListingText(listing), "text/plain; charset=utf-8") : Json(200, listing, null, c);
});
app.MapGet("/standin/mailboxes/{upn}/items/{id}", (HttpContext c, string upn, string id) =>
{
    var mbx = tenant.MailboxOf(upn);
    if (mbx == null) return Results.NotFound();
    try
    {
        var rec = store.GetItem(mbx, id);
        var json = store.ItemJson(rec);
        json["attachments"] = JsonSerializer.SerializeToNode(rec.Attachments, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return Json(200, json, null, c);
    }
    catch (StoreException e) { return Json(e.Status, EwsApi.ErrorBody(e.Code, e.Message), null, c); }
});
app.MapGet("/standin/mailboxes/{upn}/items/{id}/mime", (string upn, string id) =>
{
    var mbx = tenant.MailboxOf(upn);
    try { return mbx != null && store.ItemMime(store.GetItem(mbx, id)) is { } mime ? Results.File(mime, "message/rfc822") : Results.NotFound(); }
    catch (StoreException) { return Results.NotFound(); }
});
app.MapGet("/", () => Results.Text(
    "Office 365 stand-in. Graph: /v1.0, EWS: /EWS/Exchange.asmx, sign-in: /{tenant}/oauth2/v2.0/token, listing: /standin/mailboxes\n"));

Console.WriteLine($"Office 365 stand-in on {urls}; tenant {tenant.TenantId}; data in {dataDir}");
app.Run();

// The Graph SDK may write a property twice (a file attachment's "@odata.type"): the last one wins, as in Graph.
static class LenientJson
{
    public static JsonNode? Parse(string text)
    {
        using var doc = JsonDocument.Parse(text);
        return From(doc.RootElement);
    }

    public static JsonNode? Parse(byte[] utf8) => Parse(System.Text.Encoding.UTF8.GetString(utf8));

    static JsonNode? From(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().Aggregate(new JsonObject(), (o, p) => { o[p.Name] = From(p.Value); return o; }),
        JsonValueKind.Array => new JsonArray(e.EnumerateArray().Select(From).ToArray()),
        _ => JsonNode.Parse(e.GetRawText())
    };
}
