// Stand-in for Office 365 (Graph v1.0, EWS, Entra sign-in): the Graph v1.0 requests the program makes, in Graph's JSON shapes.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Office365StandIn;

/// <summary>
/// Serves an imitation of Microsoft Graph v1.0 in memory: Handle routes a parsed request by its
/// path segments to users, groups, mail folders, items, attachments, applications or service
/// principals. It answers in Graph's JSON shapes, with paging and $select applied by Page and
/// Select. Batch feeds each sub-request back through Handle. Large attachments go through
/// CreateUploadSession, and then through UploadChunk until the last byte arrives.
/// </summary>
public sealed record GraphRequest(string Method, string Path, Dictionary<string, string> Query, JsonNode? Body, string BaseUrl);

public sealed record GraphResponse(int Status, JsonNode? Body, Dictionary<string, string>? Headers = null);

/// <summary>Upload sessions for large attachments (createUploadSession, then PUT chunks with Content-Range).</summary>
public sealed class UploadSession
{
    public string Id { get; init; } = "";
    public string Mailbox { get; init; } = "";
    public string ItemId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ContentType { get; init; }
    public bool IsInline { get; init; }
    public string? ContentId { get; init; }
    public long Size { get; init; }
    public long Received { get; set; }
    public string TempPath { get; init; } = "";
}

public sealed class GraphApi(Tenant tenant, MailStore store, Throttle throttle, string dataDir)
{
    public const int MaxBatch = 20;
    readonly Dictionary<string, UploadSession> _uploads = new();

    public static GraphResponse Error(int status, string code, string message) => new(status, new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = code,
            ["message"] = message,
            ["innerError"] = new JsonObject
            {
                ["date"] = DateTime.UtcNow.ToString("s"),
                ["request-id"] = Guid.NewGuid().ToString(),
                ["client-request-id"] = Guid.NewGuid().ToString(),
            },
        },
    });

    static GraphResponse Ok(JsonNode body, string? context = null, int status = 200)
    {
        if (context != null && body is JsonObject o) o.Insert(0, "@odata.context", context);
        return new GraphResponse(status, body);
    }

    public GraphResponse Handle(GraphRequest req)
    {
        try
        {
            // Throttling here applies only to POST, PUT and PATCH, with a fixed Retry-After of one
            // second, whereas real Graph can throttle any method and varies the delay.
            if (req.Method is "POST" or "PUT" or "PATCH" && throttle.Hit())
                return new GraphResponse(429, Error(429, "ApplicationThrottled", "Application is over its MailboxConcurrency limit.").Body,
                    new Dictionary<string, string> { ["Retry-After"] = "1" });
            return Route(req);
        }
        catch (StoreException e)
        {
            return Error(e.Status, e.Code, e.Message);
        }
    }

    GraphResponse Route(GraphRequest req)
    {
        var s = req.Path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var m = req.Method;
        var ctx = req.BaseUrl + "/v1.0/$metadata";
        if (s.Length == 0) return Error(400, "BadRequest", "Invalid request.");

        switch (s[0].ToLowerInvariant())
        {
            case "users" when s.Length == 1 && m == "GET":
                return Ok(Page(tenant.File.Users.Select(tenant.UserJson), req), ctx + "#users");
            case "users":
                return Users(req, s, ctx);
            case "groups" when s.Length == 1 && m == "GET":
                return Ok(Page(tenant.File.Groups.Select(tenant.GroupJson), req), ctx + "#groups");
            case "groups" when s.Length == 2 && m == "GET":
                var g = tenant.FindGroup(s[1]);
                return g == null ? NotFound(s[1]) : Ok(tenant.GroupJson(g), ctx + "#groups/$entity");
            case "organization" when m == "GET":
                return Ok(Page(new[] { new JsonObject
                {
                    ["id"] = tenant.TenantId,
                    ["displayName"] = tenant.File.TenantName,
                    ["verifiedDomains"] = new JsonArray(new JsonObject { ["name"] = tenant.File.Domain, ["isDefault"] = true, ["isInitial"] = true }),
                } }, req), ctx + "#organization");
            case "me":
                var me = tenant.Me;
                if (me == null) return NotFound("me");
                if (s.Length == 1 && m == "GET") return Ok(tenant.UserJson(me), ctx + "#users/$entity");
                if (s.Length == 2 && s[1].Equals("memberOf", StringComparison.OrdinalIgnoreCase) && m == "GET")
                {
                    var roles = me.Admin
                        ? new[] { new JsonObject { ["@odata.type"] = "#microsoft.graph.directoryRole", ["id"] = Tenant.StableGuid("role:ga"), ["displayName"] = "Global Administrator", ["roleTemplateId"] = "62e90394-69f5-4237-9190-012177145e10" } }
                        : Array.Empty<JsonObject>();
                    return Ok(Page(roles, req), ctx + "#directoryObjects");
                }
                if (s.Length >= 2) return Users(req with { }, new[] { "users", me.Upn }.Concat(s.Skip(1)).ToArray(), ctx);
                break;
            case "applications":
                return Applications(req, s, ctx);
            case "serviceprincipals":
                return ServicePrincipals(req, s, ctx);
        }
        return Error(400, "BadRequest", $"Resource not found for the segment '{s[0]}'.");
    }

    static GraphResponse NotFound(string what) =>
        Error(404, "Request_ResourceNotFound", $"Resource '{what}' does not exist or one of its queried reference-property objects are not present.");

    // ---------------- /users/{u}/... ----------------

    GraphResponse Users(GraphRequest req, string[] s, string ctx)
    {
        var m = req.Method;
        // Both POST and PATCH on /users end here with 405; real Graph creates a user on POST
        // /users.
        if (s.Length < 2) return Error(405, "Request_BadRequest", "Only GET is served on /users.");
        var user = tenant.FindUser(s[1]);
        if (s.Length == 2)
            return user == null || m != "GET" ? NotFound(s[1]) : Ok(tenant.UserJson(user), ctx + "#users/$entity");
        var mbx = tenant.MailboxOf(s[1]);
        if (mbx == null) return NotFound(s[1]);
        var rest = s.Skip(2).ToArray();
        var seg = rest[0].ToLowerInvariant();
        var uctx = $"{ctx}#users('{Uri.EscapeDataString(s[1])}')";

        if (seg == "mailfolders")
        {
            if (rest.Length == 1)
                return FolderCollection(req, store.GetFolder(mbx, MailStore.Root), uctx + "/mailFolders");
            var folder = store.GetFolder(mbx, rest[1]);
            if (rest.Length == 2 && m == "GET") return Ok(FolderJson(folder), uctx + "/mailFolders/$entity");
            if (rest.Length == 3 && rest[2].Equals("childFolders", StringComparison.OrdinalIgnoreCase))
                return FolderCollection(req, folder, uctx + $"/mailFolders('{folder.Id}')/childFolders");
            if (rest.Length == 3 && rest[2].Equals("messages", StringComparison.OrdinalIgnoreCase))
                return m == "POST" ? CreateItem(folder, "message", req.Body, uctx + "/messages/$entity")
                                   : Ok(Page(store.Items(folder).Where(i => i.Kind == "message").Select(store.ItemJson), req), uctx + "/messages");
            if (rest.Length >= 4 && rest[2].Equals("messages", StringComparison.OrdinalIgnoreCase))
                return ItemRoutes(req, mbx, "message", rest.Skip(3).ToArray(), uctx + "/messages");
        }
        else if (seg == "messages")
        {
            // Listing /users/{u}/messages gives 400 in this stub, while real Graph returns the
            // mailbox's messages across folders.
            if (rest.Length == 1)
                return m == "POST" ? CreateItem(store.GetFolder(mbx, "drafts"), "message", req.Body, uctx + "/messages/$entity")
                                   : Error(400, "BadRequest", "Listing all messages is not served by the stand-in.");
            return ItemRoutes(req, mbx, "message", rest.Skip(1).ToArray(), uctx + "/messages");
        }
        else if (seg == "contacts")
        {
            if (rest.Length == 1)
                return m == "POST" ? CreateItem(store.GetFolder(mbx, "contacts"), "contact", req.Body, uctx + "/contacts/$entity")
                                   : Ok(Page(store.Items(store.GetFolder(mbx, "contacts")).Select(store.ItemJson), req), uctx + "/contacts");
            return ItemRoutes(req, mbx, "contact", rest.Skip(1).ToArray(), uctx + "/contacts");
        }
        else if (seg == "events" && rest.Length == 1 && m == "POST")
            return CreateItem(store.GetFolder(mbx, "calendar"), "event", req.Body, uctx + "/events/$entity");
        return Error(400, "BadRequest", $"Resource not found for the segment '{rest[0]}'.");
    }

    GraphResponse FolderCollection(GraphRequest req, FolderRec parent, string ctx)
    {
        if (req.Method == "POST")
        {
            var body = req.Body as JsonObject ?? throw new StoreException(400, "RequestBodyRead", "A mailFolder body is required.");
            var f = store.CreateFolder(parent, (string?)body["displayName"] ?? "", "IPF.Note");
            return Ok(FolderJson(f), ctx + "/$entity", 201);
        }
        // Graph lists mail folders only; calendar, contacts, tasks and notes folders are left out.
        var kids = store.Children(parent).Where(f => f.FolderClass is null or "IPF.Note" || f.FolderClass.StartsWith("IPF.Note."));
        return Ok(Page(kids.Select(FolderJson), req), ctx);
    }

    JsonObject FolderJson(FolderRec f) => new()
    {
        ["id"] = f.Id,
        ["displayName"] = f.DisplayName,
        ["parentFolderId"] = f.ParentId,
        ["childFolderCount"] = store.Children(f).Count,
        ["unreadItemCount"] = 0,
        ["totalItemCount"] = store.ItemCount(f),
        ["sizeInBytes"] = 0,
        ["isHidden"] = false,
    };

    GraphResponse CreateItem(FolderRec folder, string kind, JsonNode? body, string ctx)
    {
        var props = body as JsonObject ?? throw new StoreException(400, "RequestBodyRead", "A JSON body is required.");
        props = (JsonObject)props.DeepClone();
        var inline = props["attachments"] as JsonArray;
        props.Remove("attachments");
        var rec = store.CreateItem(folder, kind, "graph", props, null);
        if (inline != null)
            foreach (var a in inline.OfType<JsonObject>()) AddAttachment(rec, a);
        var json = store.ItemJson(rec);
        json["hasAttachments"] = rec.Attachments.Count > 0;
        return Ok(json, ctx, 201);
    }

    JsonObject AddAttachment(ItemRec rec, JsonObject a)
    {
        var type = (string?)a["@odata.type"] ?? "#microsoft.graph.fileAttachment";
        byte[]? content = null;
        if (a["contentBytes"] is JsonValue cb && cb.TryGetValue<string>(out var b64))
        {
            try { content = Convert.FromBase64String(b64); }
            catch (FormatException) { throw new StoreException(400, "ErrorInvalidRequest", "contentBytes is not valid base64."); }
        }
        var extra = (JsonObject)a.DeepClone();
        extra.Remove("contentBytes");
        var att = store.AddAttachment(rec, new AttRec
        {
            Name = (string?)a["name"] ?? "attachment",
            ContentType = (string?)a["contentType"],
            IsInline = a["isInline"] is JsonValue il && il.TryGetValue<bool>(out var b) && b,
            ContentId = (string?)a["contentId"],
            ODataType = type,
            Size = content?.Length ?? extra.ToJsonString().Length,
        }, content, type.EndsWith("fileAttachment") ? null : extra);
        return AttJson(att);
    }

    static JsonObject AttJson(AttRec a) => new()
    {
        ["@odata.type"] = a.ODataType,
        ["id"] = a.Id,
        ["name"] = a.Name,
        ["contentType"] = a.ContentType,
        ["size"] = a.Size,
        ["isInline"] = a.IsInline,
        ["contentId"] = a.ContentId,
        ["lastModifiedDateTime"] = DateTimeOffset.UtcNow.ToString("o"),
    };

    /// <summary>/messages/{id}[/attachments[/createUploadSession]] and /contacts/{id}[/attachments].</summary>
    GraphResponse ItemRoutes(GraphRequest req, string mbx, string kind, string[] r, string ctx)
    {
        var item = store.GetItem(mbx, r[0], kind);
        if (r.Length == 1 && req.Method == "GET")
        {
            var json = store.ItemJson(item);
            json["hasAttachments"] = item.Attachments.Count > 0;
            return Ok(Select(json, req), ctx + "/$entity");
        }
        if (r.Length >= 2 && r[1].Equals("attachments", StringComparison.OrdinalIgnoreCase))
        {
            if (r.Length == 2 && req.Method == "POST")
                return Ok(AddAttachment(item, req.Body as JsonObject ?? throw new StoreException(400, "RequestBodyRead", "An attachment body is required.")),
                          ctx + $"('{item.Id}')/attachments/$entity", 201);
            if (r.Length == 2 && req.Method == "GET")
                return Ok(Page(item.Attachments.Select(AttJson), req), ctx + $"('{item.Id}')/attachments");
            if (r.Length == 3 && r[2].Equals("createUploadSession", StringComparison.OrdinalIgnoreCase) && req.Method == "POST")
                return CreateUploadSession(req, item);
            if (r.Length == 3 && req.Method == "GET")
            {
                var a = item.Attachments.FirstOrDefault(x => x.Id == r[2]) ?? throw new StoreException(404, "ErrorItemNotFound", "The attachment was not found.");
                var json = AttJson(a);
                var path = store.AttachmentPath(item, a.Id);
                if (File.Exists(path)) json["contentBytes"] = Convert.ToBase64String(File.ReadAllBytes(path));
                return Ok(json, ctx + $"('{item.Id}')/attachments/$entity");
            }
        }
        return Error(400, "BadRequest", "Resource not found for the segment '" + string.Join('/', r.Skip(1)) + "'.");
    }

    GraphResponse CreateUploadSession(GraphRequest req, ItemRec item)
    {
        var body = req.Body as JsonObject;
        var ai = (body?.FirstOrDefault(p => p.Key.Equals("AttachmentItem", StringComparison.OrdinalIgnoreCase)).Value as JsonObject)
                 ?? throw new StoreException(400, "ErrorInvalidRequest", "AttachmentItem is required.");
        var size = ai["size"] is JsonValue sv && sv.TryGetValue<long>(out var sz) ? sz : -1;
        if (size <= 0) throw new StoreException(400, "ErrorInvalidRequest", "AttachmentItem.size is required.");
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(dataDir, "uploads"));
        var session = new UploadSession
        {
            Id = id, Mailbox = item.Mailbox, ItemId = item.Id, Size = size,
            Name = (string?)ai["name"] ?? "attachment", ContentType = (string?)ai["contentType"],
            IsInline = ai["isInline"] is JsonValue il && il.TryGetValue<bool>(out var b) && b, ContentId = (string?)ai["contentId"],
            TempPath = Path.Combine(dataDir, "uploads", id + ".part"),
        };
        File.WriteAllBytes(session.TempPath, Array.Empty<byte>());
        lock (_uploads) _uploads[id] = session;
        return Ok(new JsonObject
        {
            ["uploadUrl"] = $"{req.BaseUrl}/standin/upload/{id}",
            ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(1).ToString("o"),
            ["nextExpectedRanges"] = new JsonArray("0-"),
        }, req.BaseUrl + "/v1.0/$metadata#microsoft.graph.uploadSession", 201);
    }

    /// <summary>PUT {uploadUrl} with Content-Range "bytes a-b/total": 202 and the next range until the last byte, then 201.</summary>
    public async Task<GraphResponse> UploadChunk(string id, string? contentRange, Stream body, string baseUrl)
    {
        UploadSession? s;
        lock (_uploads) _uploads.TryGetValue(id, out s);
        if (s == null) return Error(404, "ItemNotFound", "The upload session was not found or has expired.");
        // The total after the slash is matched but never compared with the session's size; only
        // the start and end offsets are checked.
        var m = Regex.Match(contentRange ?? "", @"bytes\s+(\d+)-(\d+)/(\d+|\*)");
        if (!m.Success) return Error(400, "InvalidContentRange", "A Content-Range header 'bytes a-b/total' is required.");
        long from = long.Parse(m.Groups[1].Value), to = long.Parse(m.Groups[2].Value);
        if (from != s.Received || to < from || to >= s.Size)
            return Error(416, "InvalidRange", $"Expected a range starting at {s.Received} within {s.Size} bytes.");
        var buf = new MemoryStream();
        await body.CopyToAsync(buf);
        if (buf.Length != to - from + 1) return Error(400, "InvalidContentLength", "The body length does not match the Content-Range.");
        await using (var f = new FileStream(s.TempPath, FileMode.Append)) buf.WriteTo(f);
        s.Received = to + 1;
        if (s.Received < s.Size)
            return new GraphResponse(202, new JsonObject
            {
                ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(1).ToString("o"),
                ["nextExpectedRanges"] = new JsonArray($"{s.Received}-"),
            });
        lock (_uploads) _uploads.Remove(id);
        var item = store.GetItem(s.Mailbox, s.ItemId);
        var att = store.AddAttachment(item, new AttRec { Name = s.Name, ContentType = s.ContentType, IsInline = s.IsInline, ContentId = s.ContentId },
                                      File.ReadAllBytes(s.TempPath), null);
        File.Delete(s.TempPath);
        var location = $"{baseUrl}/v1.0/users('{s.Mailbox}')/messages('{item.Id}')/attachments('{att.Id}')";
        return new GraphResponse(201, AttJson(att), new Dictionary<string, string> { ["Location"] = location });
    }

    // ---------------- app registration ----------------

    GraphResponse Applications(GraphRequest req, string[] s, string ctx)
    {
        if (s.Length == 1)
            return req.Method == "POST"
                ? Ok(tenant.CreateApplication(req.Body as JsonObject ?? new JsonObject()), ctx + "#applications/$entity", 201)
                : Ok(Page(tenant.ListApplications(), req), ctx + "#applications");
        var app = tenant.GetApplication(s[1]);
        if (app == null) return NotFound(s[1]);
        if (s.Length == 2 && req.Method == "GET") return Ok(Select(app, req), ctx + "#applications/$entity");
        if (s.Length == 3 && s[2].Equals("addPassword", StringComparison.OrdinalIgnoreCase) && req.Method == "POST")
            return Ok(tenant.AddPassword((string)app["id"]!, req.Body as JsonObject)!, ctx + "#microsoft.graph.passwordCredential");
        if (s.Length == 3 && s[2].Equals("removePassword", StringComparison.OrdinalIgnoreCase) && req.Method == "POST")
            return tenant.RemovePassword((string)app["id"]!, (string?)req.Body?["keyId"])
                ? new GraphResponse(204, null) : Error(404, "Request_ResourceNotFound", "No password credential with that keyId.");
        return Error(400, "BadRequest", "Unsupported request on applications.");
    }

    GraphResponse ServicePrincipals(GraphRequest req, string[] s, string ctx)
    {
        if (s.Length == 1)
            return req.Method == "POST"
                ? Ok(tenant.CreateServicePrincipal(req.Body as JsonObject ?? new JsonObject()), ctx + "#servicePrincipals/$entity", 201)
                : Ok(Page(tenant.ListServicePrincipals(), req), ctx + "#servicePrincipals");
        var sp = tenant.GetServicePrincipal(s[1]);
        if (sp == null) return NotFound(s[1]);
        if (s.Length == 2 && req.Method == "GET") return Ok(Select(sp, req), ctx + "#servicePrincipals/$entity");
        if (s.Length == 3 && (s[2].Equals("appRoleAssignments", StringComparison.OrdinalIgnoreCase) || s[2].Equals("appRoleAssignedTo", StringComparison.OrdinalIgnoreCase)))
        {
            bool assignedTo = s[2].Equals("appRoleAssignedTo", StringComparison.OrdinalIgnoreCase);
            if (req.Method == "GET") return Ok(Page(tenant.ListAssignments(s[1], assignedTo), req), ctx + "#appRoleAssignments");
            var body = (JsonObject)(req.Body as JsonObject ?? new JsonObject()).DeepClone();
            if (assignedTo) body["resourceId"] ??= s[1]; else body["principalId"] ??= s[1];
            return Ok(tenant.CreateAssignment(body), ctx + "#appRoleAssignments/$entity", 201);
        }
        return Error(400, "BadRequest", "Unsupported request on servicePrincipals.");
    }

    // ---------------- query options ----------------

    /// <summary>$filter (one "prop eq 'value'" term), $top and $skip, and a nextLink when more remain.</summary>
    static JsonObject Page(IEnumerable<JsonObject> all, GraphRequest req)
    {
        var list = all.ToList();
        if (req.Query.TryGetValue("$filter", out var filter) && !string.IsNullOrWhiteSpace(filter))
        {
            var fm = Regex.Match(filter, @"^\s*([\w/]+)\s+eq\s+'((?:[^']|'')*)'\s*$");
            if (!fm.Success) throw new StoreException(400, "BadRequest", $"Unsupported $filter '{filter}'.");
            var prop = fm.Groups[1].Value;
            var val = fm.Groups[2].Value.Replace("''", "'");
            list = list.Where(o => o.FirstOrDefault(p => p.Key.Equals(prop, StringComparison.OrdinalIgnoreCase)).Value is JsonValue v
                                   && string.Equals(v.ToString(), val, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        int skip = req.Query.TryGetValue("$skip", out var sk) && int.TryParse(sk, out var s1) ? s1 : 0;
        int top = req.Query.TryGetValue("$top", out var tp) && int.TryParse(tp, out var t1) ? t1 : 100;
        var page = list.Skip(skip).Take(top).ToList();
        var result = new JsonObject { ["value"] = new JsonArray(page.Select(o => (JsonNode)Select(o, req)).ToArray()) };
        if (skip + top < list.Count)
        {
            var q = req.Query.Where(kv => kv.Key != "$skip").Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}").Append($"$skip={skip + top}");
            result["@odata.nextLink"] = $"{req.BaseUrl}/v1.0/{req.Path.TrimStart('/')}?{string.Join('&', q)}";
        }
        return result;
    }

    static JsonObject Select(JsonObject o, GraphRequest req)
    {
        if (!req.Query.TryGetValue("$select", out var sel) || string.IsNullOrWhiteSpace(sel)) return o;
        var keep = sel.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Append("id").Append("@odata.type").Append("@odata.context");
        var r = new JsonObject();
        foreach (var k in keep.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var p = o.FirstOrDefault(x => x.Key.Equals(k, StringComparison.OrdinalIgnoreCase));
            if (p.Key != null) r[p.Key] = p.Value?.DeepClone();
        }
        return r;
    }

    // ---------------- $batch ----------------

    /// <summary>JSON batching: up to 20 requests, run in order; a request whose dependsOn failed gets 424.</summary>
    public GraphResponse Batch(JsonNode? body, string baseUrl)
    {
        var requests = body?["requests"] as JsonArray;
        if (requests == null) return Error(400, "BadRequest", "The batch body has no 'requests' array.");
        if (requests.Count > MaxBatch) return Error(400, "BadRequest", $"The batch has {requests.Count} requests; at most {MaxBatch} are allowed.");
        var failed = new HashSet<string>();
        var responses = new JsonArray();
        // This stub runs every request one after another in array order, while real Graph may run
        // requests without dependsOn in any order.
        foreach (var r in requests.OfType<JsonObject>())
        {
            var id = (string?)r["id"] ?? "";
            var deps = (r["dependsOn"] as JsonArray)?.Select(d => (string?)d).ToList() ?? new List<string?>();
            GraphResponse res;
            if (deps.Any(d => d != null && failed.Contains(d)))
                res = Error(424, "FailedDependency", "A request this one depends on failed.");
            else
            {
                var url = (string?)r["url"] ?? "/";
                if (Uri.TryCreate(url, UriKind.Absolute, out var abs) && abs.Scheme.StartsWith("http"))
                    url = abs.PathAndQuery;
                var v = url.IndexOf("/v1.0/", StringComparison.OrdinalIgnoreCase);
                if (v >= 0) url = url[(v + 5)..];
                var qi = url.IndexOf('?');
                var path = qi >= 0 ? url[..qi] : url;
                var query = qi >= 0 ? ParseQuery(url[(qi + 1)..]) : new Dictionary<string, string>();
                var sub = r["body"];
                if (sub is JsonValue sv && sv.TryGetValue<string>(out var b64))
                {
                    try { sub = LenientJson.Parse(Convert.FromBase64String(b64)); } catch { sub = null; }
                }
                res = Handle(new GraphRequest(((string?)r["method"] ?? "GET").ToUpperInvariant(), path, query, sub?.DeepClone(), baseUrl));
            }
            if (res.Status >= 400) failed.Add(id);
            var headers = new JsonObject { ["Content-Type"] = "application/json" };
            if (res.Headers != null) foreach (var kv in res.Headers) headers[kv.Key] = kv.Value;
            var entry = new JsonObject { ["id"] = id, ["status"] = res.Status, ["headers"] = headers };
            if (res.Body != null) entry["body"] = res.Body;
            responses.Add(entry);
        }
        return new GraphResponse(200, new JsonObject { ["responses"] = responses });
    }

    public static Dictionary<string, string> ParseQuery(string q)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in q.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            var k = Uri.UnescapeDataString((eq >= 0 ? part[..eq] : part).Replace('+', ' '));
            var v = eq >= 0 ? Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' ')) : "";
            if (!k.StartsWith('$') && (k is "filter" or "top" or "skip" or "select" or "expand")) k = "$" + k;
            d[k] = v;
        }
        return d;
    }
}
