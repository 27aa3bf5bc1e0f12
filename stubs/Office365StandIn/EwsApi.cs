// Stand-in for Office 365 (Graph v1.0, EWS, Entra sign-in): EWS, in a plain JSON protocol that the
// Microsoft.Exchange.WebServices stand-in (stubs/Microsoft.Exchange.WebServices) speaks.
//
// POST {ExchangeService.Url}/{Operation}, e.g. https://127.0.0.1:5365/EWS/Exchange.asmx/CreateItem
//   headers: Authorization: Bearer <token from this server>, X-StandIn-Impersonate: <smtp address> (optional)
//   folder reference ("ref"): { "id": "F..." } or { "wellKnown": "msgfolderroot", "mailbox": "x@y" (optional) }
//   GetFolder     { folder: ref }                                        -> { folder: dto }
//   FindFolders   { parent: ref, offset, pageSize, deep }                -> { folders: [dto], totalCount, moreAvailable, nextOffset }
//   CreateFolder  { parent: ref, displayName, folderClass }              -> { folder: dto }
//   CreateItem    { parent: ref, item: { kind, itemClass, mime (base64), properties: {}, extendedProperties: [],
//                   attachments: [{ name, contentType, contentBase64, isInline, contentId }] } } -> { itemId, changeKey }
//   ResolveNames  { name }                                               -> { resolutions: [{ name, address, mailboxType }] }
// Errors: HTTP 500 { error: { code: "<EWS ResponseCode>", message, backOffMilliseconds? } }; 401 when the token is missing or bad.
using System.Text.Json.Nodes;

namespace Office365StandIn;

/// <summary>
/// Unlike Exchange Online, which throttles each user by a resource budget over time, a single
/// counter here is shared by all callers and fires on a fixed count: with N = 3 the third, sixth
/// and ninth CreateFolder or CreateItem calls are refused, and refused calls count too.
/// </summary>
public sealed class Throttle(int every)
{
    int _count;
    /// <summary>True for every N-th write when --throttle-every N is given.</summary>
    public bool Hit() => every > 0 && Interlocked.Increment(ref _count) % every == 0;
}

public sealed class EwsApi(Tenant tenant, MailStore store, SignIn signIn, Throttle throttle)
{
    /// <summary>
    /// Handle sends every error except the 401 as HTTP 500, per-operation ones included; Exchange
    /// returns most per-operation errors inside an HTTP 200 response and keeps 500 for faults such
    /// as a busy server.
    /// </summary>
    public static JsonObject ErrorBody(string code, string message, int? backOff = null)
    {
        var e = new JsonObject { ["code"] = code, ["message"] = message };
        if (backOff != null) e["backOffMilliseconds"] = backOff;
        return new JsonObject { ["error"] = e };
    }

    public (int Status, JsonObject Body) Handle(string operation, string? authorization, string? impersonate, JsonNode? body)
    {
        if (signIn.Refuses(authorization) is { } authProblem)
            return (401, ErrorBody("ErrorInvalidToken", "The request failed. The remote server returned an error: (401) Unauthorized. " + authProblem));
        try
        {
            string? actAs = null;
            // Only that the address has a mailbox is checked, nothing about the caller, so any
            // accepted token may act as any mailbox; Exchange also requires impersonation rights
            // and otherwise answers ErrorImpersonateUserDenied.
            if (!string.IsNullOrWhiteSpace(impersonate))
                actAs = tenant.MailboxOf(impersonate) ?? throw new StoreException(500, "ErrorNonExistentMailbox",
                    $"The SMTP address '{impersonate}' has no mailbox associated with it.");
            var req = body as JsonObject ?? new JsonObject();
            switch (operation)
            {
                case "GetFolder":
                    return (200, new JsonObject { ["folder"] = Dto(Resolve(req["folder"], actAs)) });
                case "FindFolders":
                {
                    var parent = Resolve(req["parent"], actAs);
                    var all = (bool?)req["deep"] == true ? store.Descendants(parent) : store.Children(parent);
                    int offset = (int?)req["offset"] ?? 0, size = (int?)req["pageSize"] ?? 100;
                    var page = all.Skip(offset).Take(size).ToList();
                    return (200, new JsonObject
                    {
                        ["folders"] = new JsonArray(page.Select(f => (JsonNode)Dto(f)).ToArray()),
                        ["totalCount"] = all.Count,
                        ["moreAvailable"] = offset + page.Count < all.Count,
                        ["nextOffset"] = offset + page.Count,
                    });
                }
                case "CreateFolder":
                {
                    if (throttle.Hit()) return Busy();
                    var parent = Resolve(req["parent"], actAs);
                    var f = store.CreateFolder(parent, (string?)req["displayName"] ?? "", (string?)req["folderClass"]);
                    return (200, new JsonObject { ["folder"] = Dto(f) });
                }
                case "CreateItem":
                {
                    if (throttle.Hit()) return Busy();
                    var parent = Resolve(req["parent"], actAs);
                    var item = req["item"] as JsonObject ?? throw new StoreException(500, "ErrorInvalidRequest", "The item is missing.");
                    var props = (item["properties"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
                    props["itemClass"] ??= (string?)item["itemClass"];
                    if (item["extendedProperties"] is JsonArray ext) props["extendedProperties"] = ext.DeepClone();
                    byte[]? mime = null;
                    if ((string?)item["mime"] is { Length: > 0 } b64)
                    {
                        mime = Convert.FromBase64String(b64);
                        if (!LooksLikeMime(mime))
                            throw new StoreException(500, "ErrorMimeContentInvalid", "Invalid MIME content: no header block was found.");
                    }
                    var rec = store.CreateItem(parent, (string?)item["kind"] ?? "message", "ews", props, mime);
                    foreach (var a in (item["attachments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        var bytes = Convert.FromBase64String((string?)a["contentBase64"] ?? "");
                        store.AddAttachment(rec, new AttRec
                        {
                            Name = (string?)a["name"] ?? "attachment", ContentType = (string?)a["contentType"],
                            IsInline = (bool?)a["isInline"] ?? false, ContentId = (string?)a["contentId"],
                        }, bytes, null);
                    }
                    return (200, new JsonObject { ["itemId"] = rec.Id, ["changeKey"] = "CQAAAB" + rec.Id[1..9], ["folderId"] = parent.Id });
                }
                case "ResolveNames":
                {
                    // Only directory users and groups are searched, by whole address, the part
                    // before the @, or part of the display name; several hits come back as plain
                    // success, where Exchange marks them with ErrorNameResolutionMultipleResults.
                    var name = (string?)req["name"] ?? "";
                    var hits = new JsonArray();
                    foreach (var u in tenant.File.Users.Where(u => Matches(name, u.Upn, u.DisplayName)))
                        hits.Add(new JsonObject { ["name"] = u.DisplayName, ["address"] = u.Upn, ["mailboxType"] = "Mailbox" });
                    foreach (var g in tenant.File.Groups.Where(g => Matches(name, g.Mail, g.DisplayName)))
                        hits.Add(new JsonObject { ["name"] = g.DisplayName, ["address"] = g.Mail, ["mailboxType"] = "GroupMailbox" });
                    if (hits.Count == 0)
                        throw new StoreException(500, "ErrorNameResolutionNoResults", "No results were found.");
                    return (200, new JsonObject { ["resolutions"] = hits });
                }
            }
            return (500, ErrorBody("ErrorInvalidRequest", $"The operation '{operation}' is not served by the stand-in."));
        }
        catch (StoreException e)
        {
            return (500, ErrorBody(e.Code == "ErrorItemNotFound" && operation is "GetFolder" or "FindFolders" or "CreateFolder" or "CreateItem"
                ? "ErrorFolderNotFound" : e.Code, e.Message));
        }
        catch (FormatException e)
        {
            return (500, ErrorBody("ErrorInvalidRequest", e.Message));
        }
    }

    static (int, JsonObject) Busy() =>
        (500, ErrorBody("ErrorServerBusy", "The server cannot service this request right now. Try again later.", 1000));

    static bool Matches(string name, string address, string? display) =>
        string.Equals(name, address, StringComparison.OrdinalIgnoreCase) ||
        (display != null && display.Contains(name, StringComparison.OrdinalIgnoreCase)) ||
        address.StartsWith(name + "@", StringComparison.OrdinalIgnoreCase);

    static bool LooksLikeMime(byte[] mime)
    {
        var head = System.Text.Encoding.ASCII.GetString(mime, 0, Math.Min(mime.Length, 4096));
        return System.Text.RegularExpressions.Regex.IsMatch(head, @"^[!-9;-~]+:", System.Text.RegularExpressions.RegexOptions.Multiline);
    }

    FolderRec Resolve(JsonNode? r, string? actAs)
    {
        if (r is not JsonObject o) throw new StoreException(500, "ErrorInvalidIdEmpty", "No folder was given.");
        var id = (string?)o["id"];
        if (!string.IsNullOrEmpty(id)) return store.GetFolder(null, id);
        var mailbox = actAs;
        if ((string?)o["mailbox"] is { Length: > 0 } mb)
            mailbox = tenant.MailboxOf(mb) ?? throw new StoreException(500, "ErrorNonExistentMailbox", $"The SMTP address '{mb}' has no mailbox associated with it.");
        if (mailbox == null)
            throw new StoreException(500, "ErrorMissingEmailAddress", "When making a request as an account that does not have a mailbox, you must specify the mailbox primary SMTP address for any distinguished folder Ids (ImpersonatedUserId or the FolderId's Mailbox).");
        return store.GetFolder(mailbox, (string?)o["wellKnown"] ?? MailStore.Root);
    }

    JsonObject Dto(FolderRec f) => new()
    {
        ["id"] = f.Id,
        ["displayName"] = f.DisplayName,
        ["folderClass"] = f.FolderClass,
        ["parentFolderId"] = f.ParentId,
        ["wellKnownName"] = f.WellKnown,
        ["mailbox"] = f.Mailbox,
        ["childFolderCount"] = store.Children(f).Count,
        ["totalCount"] = store.ItemCount(f),
    };
}
