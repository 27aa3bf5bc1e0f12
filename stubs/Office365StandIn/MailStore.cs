// Stand-in for Office 365 (Graph v1.0, EWS, Entra sign-in): the mailboxes, kept on disk.
// Layout: {data}/mailboxes/{mailbox}/folders/{folderId}.json
//         {data}/mailboxes/{mailbox}/items/{itemId}/item.json (+ message.eml, attachments/{n}.json and .bin)
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Office365StandIn;

public sealed class FolderRec
{
    public string Id { get; set; } = "";
    public string Mailbox { get; set; } = "";
    public string? ParentId { get; set; }
    public string DisplayName { get; set; } = "";
    public string? FolderClass { get; set; }
    public string? WellKnown { get; set; }
    public string Created { get; set; } = DateTimeOffset.UtcNow.ToString("o");
}

public sealed class ItemRec
{
    public string Id { get; set; } = "";
    public string Mailbox { get; set; } = "";
    public string FolderId { get; set; } = "";
    public string Kind { get; set; } = "message";
    public string? Subject { get; set; }
    public string Via { get; set; } = "graph";
    public string Created { get; set; } = DateTimeOffset.UtcNow.ToString("o");
    public List<AttRec> Attachments { get; set; } = new();
}

public sealed class AttRec
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ContentType { get; set; }
    public long Size { get; set; }
    public bool IsInline { get; set; }
    public string? ContentId { get; set; }
    public string ODataType { get; set; } = "#microsoft.graph.fileAttachment";
}

public sealed class StoreException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class MailStore
{
    public const string Root = "msgfolderroot";
    public const string ArchiveRoot = "archivemsgfolderroot";

    // well-known name, display name, folder class (null: a mail folder)
    static readonly (string Wk, string Name, string? Cls)[] Standard =
    {
        ("inbox", "Inbox", "IPF.Note"), ("drafts", "Drafts", "IPF.Note"), ("sentitems", "Sent Items", "IPF.Note"),
        ("deleteditems", "Deleted Items", "IPF.Note"), ("junkemail", "Junk Email", "IPF.Note"), ("outbox", "Outbox", "IPF.Note"),
        ("archive", "Archive", "IPF.Note"), ("conversationhistory", "Conversation History", "IPF.Note"),
        ("calendar", "Calendar", "IPF.Appointment"), ("contacts", "Contacts", "IPF.Contact"),
        ("tasks", "Tasks", "IPF.Task"), ("notes", "Notes", "IPF.StickyNote"), ("journal", "Journal", "IPF.Journal"),
    };

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly object _gate = new();
    readonly string _root;
    readonly Dictionary<string, FolderRec> _folders = new();
    readonly Dictionary<string, ItemRec> _items = new();
    readonly Tenant _tenant;

    public MailStore(string dataDir, Tenant tenant)
    {
        _tenant = tenant;
        _root = Path.Combine(dataDir, "mailboxes");
        Directory.CreateDirectory(_root);
        foreach (var f in Directory.EnumerateFiles(_root, "*.json", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(_root, f).Split(Path.DirectorySeparatorChar);
            if (rel.Length == 3 && rel[1] == "folders")
            {
                var rec = JsonSerializer.Deserialize<FolderRec>(File.ReadAllText(f), Web)!;
                _folders[rec.Id] = rec;
            }
            else if (rel.Length == 4 && rel[1] == "items" && rel[3] == "meta.json")
            {
                var rec = JsonSerializer.Deserialize<ItemRec>(File.ReadAllText(f), Web)!;
                _items[rec.Id] = rec;
            }
        }
    }

    /// <summary>
    /// Ids made here are a one-letter prefix plus 32 lowercase hex digits, unlike the long opaque
    /// base64 ids that Graph and EWS return.
    /// </summary>
    static string NewId(string prefix) => prefix + Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();

    static string SafeName(string mailbox) => Regex.Replace(mailbox.ToLowerInvariant(), "[^a-z0-9@._-]", "_");

    string MailboxDir(string mailbox) => Path.Combine(_root, SafeName(mailbox));
    string ItemDir(ItemRec i) => Path.Combine(MailboxDir(i.Mailbox), "items", i.Id);

    void SaveFolder(FolderRec f)
    {
        var dir = Path.Combine(MailboxDir(f.Mailbox), "folders");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, f.Id + ".json"), JsonSerializer.Serialize(f, Web));
    }

    void SaveItemMeta(ItemRec i)
    {
        Directory.CreateDirectory(ItemDir(i));
        File.WriteAllText(Path.Combine(ItemDir(i), "meta.json"), JsonSerializer.Serialize(i, Web));
    }

    /// <summary>Creates the standard folders of a mailbox (and of its archive) the first time it is used.</summary>
    void EnsureMailbox(string mailbox)
    {
        // Any mailbox name gets a full set of standard folders the first time it is used, with no
        // check here that such a mailbox exists. Office 365 answers a request for an unknown
        // mailbox with an error instead.
        if (_folders.Values.Any(f => f.Mailbox == mailbox && f.WellKnown == Root)) return;
        var root = new FolderRec { Id = NewId("F"), Mailbox = mailbox, DisplayName = "Top of Information Store", WellKnown = Root };
        _folders[root.Id] = root;
        SaveFolder(root);
        foreach (var (wk, name, cls) in Standard)
        {
            var f = new FolderRec { Id = NewId("F"), Mailbox = mailbox, ParentId = root.Id, DisplayName = name, FolderClass = cls, WellKnown = wk };
            _folders[f.Id] = f;
            SaveFolder(f);
        }
        if (_tenant.HasArchive(mailbox))
        {
            var arch = new FolderRec { Id = NewId("F"), Mailbox = mailbox, DisplayName = "Top of Information Store (In-Place Archive)", WellKnown = ArchiveRoot };
            _folders[arch.Id] = arch;
            SaveFolder(arch);
        }
    }

    /// <summary>Finds a folder by id or well-known name; mailbox may be null when an id is given.</summary>
    public FolderRec GetFolder(string? mailbox, string idOrWellKnown)
    {
        lock (_gate)
        {
            if (_folders.TryGetValue(idOrWellKnown, out var byId))
            {
                // Mailbox names are compared exactly, so a name that differs only in letter case
                // counts as another mailbox here. Office 365 matches addresses regardless of case.
                if (mailbox != null && byId.Mailbox != mailbox)
                    throw new StoreException(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return byId;
            }
            if (mailbox == null)
                throw new StoreException(404, "ErrorFolderNotFound", "The specified folder could not be found in the store.");
            EnsureMailbox(mailbox);
            var wk = idOrWellKnown.ToLowerInvariant();
            if (wk == "root") wk = Root;
            var hit = _folders.Values.FirstOrDefault(f => f.Mailbox == mailbox && f.WellKnown == wk);
            if (hit != null) return hit;
            if (wk == ArchiveRoot)
                throw new StoreException(404, "ErrorExpiredSubscription", $"The In-Place Archive mailbox of '{mailbox}' does not exist.");
            throw new StoreException(404, "ErrorItemNotFound", "The specified object was not found in the store.");
        }
    }

    public List<FolderRec> Children(FolderRec parent)
    {
        lock (_gate)
            return _folders.Values.Where(f => f.ParentId == parent.Id).OrderBy(f => f.Created).ThenBy(f => f.DisplayName).ToList();
    }

    public List<FolderRec> Descendants(FolderRec parent)
    {
        var all = new List<FolderRec>();
        foreach (var c in Children(parent)) { all.Add(c); all.AddRange(Descendants(c)); }
        return all;
    }

    public int ItemCount(FolderRec f) { lock (_gate) return _items.Values.Count(i => i.FolderId == f.Id); }

    public List<ItemRec> Items(FolderRec f) { lock (_gate) return _items.Values.Where(i => i.FolderId == f.Id).OrderBy(i => i.Created).ToList(); }

    public FolderRec CreateFolder(FolderRec parent, string displayName, string? folderClass)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            throw new StoreException(400, "ErrorInvalidRequest", "The folder name is empty.");
        lock (_gate)
        {
            if (_folders.Values.Any(f => f.ParentId == parent.Id && string.Equals(f.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)))
                throw new StoreException(409, "ErrorFolderExists", "A folder with the specified name already exists.");
            var f = new FolderRec { Id = NewId("F"), Mailbox = parent.Mailbox, ParentId = parent.Id, DisplayName = displayName, FolderClass = folderClass ?? "IPF.Note" };
            _folders[f.Id] = f;
            SaveFolder(f);
            return f;
        }
    }

    /// <summary>Stores an item: its properties as JSON, its MIME (if any) as message.eml.</summary>
    public ItemRec CreateItem(FolderRec folder, string kind, string via, JsonObject props, byte[]? mime)
    {
        lock (_gate)
        {
            var rec = new ItemRec
            {
                Id = NewId("I"),
                Mailbox = folder.Mailbox,
                FolderId = folder.Id,
                Kind = kind,
                Via = via,
                Subject = (string?)props["subject"] ?? (string?)props["displayName"]
                          ?? (mime != null ? MimeSubject(mime) : null),
            };
            if (rec.Subject == null && props["givenName"] != null)
                rec.Subject = ((string?)props["givenName"] + " " + (string?)props["surname"]).Trim();
            Directory.CreateDirectory(ItemDir(rec));
            props["id"] = rec.Id;
            props["parentFolderId"] = folder.Id;
            props["createdDateTime"] ??= DateTimeOffset.UtcNow.ToString("o");
            props["lastModifiedDateTime"] = DateTimeOffset.UtcNow.ToString("o");
            props["changeKey"] = "CQAAAB" + rec.Id[1..9];
            File.WriteAllText(Path.Combine(ItemDir(rec), "item.json"), props.ToJsonString(Indented));
            if (mime != null) File.WriteAllBytes(Path.Combine(ItemDir(rec), "message.eml"), mime);
            _items[rec.Id] = rec;
            SaveItemMeta(rec);
            return rec;
        }
    }

    public ItemRec GetItem(string mailbox, string itemId, string? kind = null)
    {
        lock (_gate)
        {
            if (_items.TryGetValue(itemId, out var rec) && rec.Mailbox == mailbox && (kind == null || rec.Kind == kind))
                return rec;
            throw new StoreException(404, "ErrorItemNotFound", "The specified object was not found in the store.");
        }
    }

    public JsonObject ItemJson(ItemRec rec)
    {
        lock (_gate)
            return JsonNode.Parse(File.ReadAllText(Path.Combine(ItemDir(rec), "item.json")))!.AsObject();
    }

    public byte[]? ItemMime(ItemRec rec)
    {
        var p = Path.Combine(ItemDir(rec), "message.eml");
        return File.Exists(p) ? File.ReadAllBytes(p) : null;
    }

    public AttRec AddAttachment(ItemRec item, AttRec att, byte[]? content, JsonObject? extra)
    {
        lock (_gate)
        {
            // Attachment ids are "A", a three-digit position and eight hex digits, unlike the long
            // opaque ids Graph gives attachments.
            att.Id = "A" + (item.Attachments.Count + 1).ToString("D3") + Guid.NewGuid().ToString("N")[..8];
            att.Size = content?.LongLength ?? att.Size;
            var dir = Path.Combine(ItemDir(item), "attachments");
            Directory.CreateDirectory(dir);
            if (content != null) File.WriteAllBytes(Path.Combine(dir, att.Id + ".bin"), content);
            if (extra != null) File.WriteAllText(Path.Combine(dir, att.Id + ".json"), extra.ToJsonString(Indented));
            item.Attachments.Add(att);
            SaveItemMeta(item);
            return att;
        }
    }

    public string AttachmentPath(ItemRec item, string attId) => Path.Combine(ItemDir(item), "attachments", attId + ".bin");

    public IEnumerable<string> Mailboxes()
    {
        lock (_gate) return _folders.Values.Select(f => f.Mailbox).Distinct().OrderBy(m => m).ToList();
    }

    /// <summary>The folder tree of a mailbox with item counts and subjects, for a person to read.</summary>
    public JsonObject Listing(string mailbox)
    {
        lock (_gate)
        {
            EnsureMailbox(mailbox);
            var roots = _folders.Values.Where(f => f.Mailbox == mailbox && f.ParentId == null).OrderBy(f => f.WellKnown).ToList();
            var arr = new JsonArray();
            foreach (var r in roots) arr.Add(FolderListing(r));
            return new JsonObject { ["mailbox"] = mailbox, ["folders"] = arr };
        }
    }

    JsonObject FolderListing(FolderRec f)
    {
        var items = new JsonArray();
        foreach (var i in _items.Values.Where(i => i.FolderId == f.Id).OrderBy(i => i.Created))
            items.Add(new JsonObject
            {
                ["id"] = i.Id, ["kind"] = i.Kind, ["via"] = i.Via, ["subject"] = i.Subject,
                ["attachments"] = new JsonArray(i.Attachments.Select(a => (JsonNode)JsonValue.Create($"{a.Name} ({a.Size} bytes)")!).ToArray()),
            });
        var children = new JsonArray();
        foreach (var c in _folders.Values.Where(c => c.ParentId == f.Id).OrderBy(c => c.Created).ThenBy(c => c.DisplayName))
            children.Add(FolderListing(c));
        return new JsonObject
        {
            ["id"] = f.Id, ["displayName"] = f.DisplayName, ["folderClass"] = f.FolderClass, ["wellKnownName"] = f.WellKnown,
            ["itemCount"] = items.Count, ["items"] = items, ["childFolders"] = children,
        };
    }

    public static string ListingText(JsonObject listing)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Mailbox " + (string?)listing["mailbox"]);
        void Walk(JsonNode f, int depth)
        {
            var pad = new string(' ', depth * 2);
            sb.AppendLine($"{pad}[{(string?)f["displayName"]}] {(int)f["itemCount"]!} item(s)  ({(string?)f["folderClass"]}, {(string?)f["id"]})");
            foreach (var i in f["items"]!.AsArray())
            {
                var atts = i!["attachments"]!.AsArray();
                sb.AppendLine($"{pad}  - {(string?)i["kind"]} via {(string?)i["via"]}: {(string?)i["subject"]}" +
                              (atts.Count > 0 ? $"  [attachments: {string.Join(", ", atts.Select(a => (string?)a))}]" : ""));
            }
            foreach (var c in f["childFolders"]!.AsArray()) Walk(c!, depth + 1);
        }
        foreach (var f in listing["folders"]!.AsArray()) Walk(f!, 1);
        return sb.ToString();
    }

    /// <summary>The Subject header of a MIME message, with encoded words decoded.</summary>
    public static string? MimeSubject(byte[] mime)
    {
        var head = Encoding.UTF8.GetString(mime, 0, Math.Min(mime.Length, 65536));
        var end = head.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) end = head.IndexOf("\n\n", StringComparison.Ordinal);
        if (end >= 0) head = head[..end];
        var m = Regex.Match(head, @"^Subject:[ \t]*(.*(?:\r?\n[ \t].*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var raw = Regex.Replace(m.Groups[1].Value, @"\r?\n[ \t]", " ").Trim();
        raw = Regex.Replace(raw, @"\?=\s+=\?", "?==?");
        return Regex.Replace(raw, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", w =>
        {
            try
            {
                var enc = Encoding.GetEncoding(w.Groups[1].Value);
                if (w.Groups[2].Value.ToUpperInvariant() == "B") return enc.GetString(Convert.FromBase64String(w.Groups[3].Value));
                var q = w.Groups[3].Value.Replace('_', ' ');
                var bytes = new List<byte>();
                for (int k = 0; k < q.Length; k++)
                {
                    if (q[k] == '=' && k + 2 < q.Length) { bytes.Add(Convert.ToByte(q.Substring(k + 1, 2), 16)); k += 2; }
                    else bytes.Add((byte)q[k]);
                }
                return enc.GetString(bytes.ToArray());
            }
            catch { return w.Value; }
        });
    }
}
