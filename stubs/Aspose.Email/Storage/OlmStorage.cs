// Stand-in for Aspose.Email (paid, not used here): only the members this program calls.
using System.IO.Compression;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Olm
{
    public enum OlmItemType
    {
        Mail,
        Contact,
        Appointment,
        Task,
        Note,
    }

    /// <summary>Where one item of the archive lives. The entry id is the zip entry path (plus "#n" for the
    /// n-th item of a Contacts/Calendar/Tasks/Notes file), so it is the same on every run.</summary>
    public sealed class OlmMessageInfo
    {
        internal OlmMessageInfo(string entryPath, int index, OlmItemType itemType)
        {
            EntryPath = entryPath;
            Index = index;
            ItemType = itemType;
        }

        internal string EntryPath { get; }
        /// <summary>Position in a multi-item file, or -1 for a file holding one mail.</summary>
        internal int Index { get; }
        public OlmItemType ItemType { get; }
        public string EntryId => Index < 0 ? EntryPath : EntryPath + "#" + Index;

        internal static (string Path, int Index) ParseEntryId(string entryId)
        {
            var hash = entryId.LastIndexOf('#');
            if (hash > 0 && int.TryParse(entryId.AsSpan(hash + 1), out var index))
                return (entryId[..hash], index);
            return (entryId, -1);
        }
    }

    public sealed class OlmFolder
    {
        private readonly OlmStorage storage;
        internal readonly List<OlmMessageInfo> Items = new();

        internal OlmFolder(OlmStorage storage, string name, string path)
        {
            this.storage = storage;
            Name = name;
            Path = path;
        }

        public string Name { get; }
        /// <summary>Folder names from the top level down, joined by '\'.</summary>
        public string Path { get; }
        public int MessageCount => Items.Count;
        public List<OlmFolder> SubFolders { get; } = new();

        public IEnumerable<OlmMessageInfo> EnumerateMessages() => Items.ToList();

        public IEnumerable<OlmMessageInfo> EnumerateMessages(int startIndex, int count) =>
            Items.Skip(Math.Max(0, startIndex)).Take(Math.Max(0, count)).ToList();

        public IEnumerable<MapiMessage> EnumerateMapiMessages()
        {
            foreach (var info in Items.ToList())
                yield return storage.ExtractMapiMessage(info);
        }

        /// <summary>The contact items of this folder, as messages (IPM.Contact; <c>ToMapiMessageItem()</c> gives the <see cref="MapiContact"/>).</summary>
        public IEnumerable<MapiMessage> GetContacts()
        {
            foreach (var info in Items.Where(i => i.ItemType == OlmItemType.Contact).ToList())
                yield return storage.ExtractMapiMessage(info);
        }
    }

    /// <summary>
    /// An Outlook for Mac archive (.olm): a ZIP of XML items. Mails are "message_*.xml" files under
    /// "&lt;root&gt;/com.microsoft.__Messages/&lt;folder path&gt;/"; contacts, events, tasks and notes are the items of
    /// "Contacts.xml", "Calendar.xml", "Tasks.xml" and "Notes.xml" in their folders ("Address Book", "Calendar", ...).
    /// &lt;root&gt; is "Accounts/&lt;account&gt;" or "Local"; folders of the same path in several roots are shown as one.
    /// </summary>
    public class OlmStorage : IDisposable
    {
        private const string MessagesDir = "com.microsoft.__Messages";
        private const string AttachmentsDir = "com.microsoft.__Attachments";

        private readonly object gate = new();
        private readonly Stream stream;
        private readonly bool ownsStream;
        private readonly string? filePath;
        private ZipArchive? zip;
        private (string? Path, System.Xml.Linq.XDocument? Doc) lastDocument;
        private readonly Dictionary<string, OlmMessageInfo> byEntryId = new(StringComparer.Ordinal);

        public OlmStorage(string path)
            : this(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), ownsStream: true)
        {
        }

        public OlmStorage(Stream stream)
            : this(stream, ownsStream: false)
        {
        }

        private OlmStorage(Stream stream, bool ownsStream)
        {
            this.stream = stream;
            this.ownsStream = ownsStream;
            filePath = (stream as FileStream)?.Name;
            zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            BuildFolders();
        }

        public static OlmStorage FromStream(Stream stream) => new(stream);

        /// <summary>The top-level folders.</summary>
        public List<OlmFolder> FolderHierarchy { get; } = new();

        /// <summary>A top-level folder by name (a deeper one when no top-level folder has the name), or null.</summary>
        public OlmFolder? GetFolder(string name, bool ignoreCase)
        {
            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return FolderHierarchy.FirstOrDefault(f => string.Equals(f.Name, name, cmp))
                ?? AllFolders(FolderHierarchy).FirstOrDefault(f => string.Equals(f.Name, name, cmp));
        }

        public OlmMessageInfo GetItemInformation(string entryId) =>
            byEntryId.TryGetValue(entryId, out var info) ? info : throw new ArgumentException("No item with this entry id: " + entryId, nameof(entryId));

        public MapiMessage ExtractMapiMessage(string entryId) => ExtractMapiMessage(GetItemInformation(entryId));

        public MapiMessage ExtractMapiMessage(OlmMessageInfo info)
        {
            var message = OlmItemReader.Read(LoadDocument(info), info.EntryPath, info.Index, ReadAttachment);
            message.ItemEntryId = info.EntryId;
            if (message.ToMapiMessageItem() is { } item && item != message) item.ItemEntryId = info.EntryId;
            return message;
        }

        /// <summary>Parses an item's file; the last multi-item file (Contacts.xml, Calendar.xml, ...) is kept, as its items are read one after another.</summary>
        private System.Xml.Linq.XDocument LoadDocument(OlmMessageInfo info)
        {
            lock (gate)
            {
                if (info.Index >= 0 && lastDocument.Path == info.EntryPath && lastDocument.Doc != null) return lastDocument.Doc;
            }
            var xml = ReadEntry(info.EntryPath) ?? throw new InvalidOperationException("Archive entry is missing: " + info.EntryPath);
            var doc = OlmItemReader.Parse(xml);
            if (info.Index >= 0)
                lock (gate) lastDocument = (info.EntryPath, doc);
            return doc;
        }

        /// <summary>The mail an entry holds, or null when it isn't a mail.</summary>
        public MapiMessage? ExportMapiMail(OlmMessageInfo info) =>
            info.ItemType == OlmItemType.Mail ? ExtractMapiMessage(info) : null;

        public void Dispose()
        {
            lock (gate)
            {
                zip?.Dispose();
                zip = null;
                if (ownsStream) stream.Dispose();
            }
        }

        private static IEnumerable<OlmFolder> AllFolders(IEnumerable<OlmFolder> folders) =>
            folders.SelectMany(f => new[] { f }.Concat(AllFolders(f.SubFolders)));

        private byte[]? ReadAttachment(string url, string messageEntryPath)
        {
            url = url.Replace('\\', '/').TrimStart('/');
            var dir = messageEntryPath.Contains('/') ? messageEntryPath[..messageEntryPath.LastIndexOf('/')] : "";
            var unescaped = Uri.UnescapeDataString(url);
            return ReadEntry(url) ?? ReadEntry(dir + "/" + url) ?? (unescaped != url ? ReadEntry(unescaped) ?? ReadEntry(dir + "/" + unescaped) : null);
        }

        /// <summary>Reads an entry's bytes. When the caller has already closed the stream or this storage, the file is opened again for the read.</summary>
        internal byte[]? ReadEntry(string entryPath)
        {
            lock (gate)
            {
                if (zip != null && stream.CanRead)
                    return ReadFrom(zip, entryPath);
            }
            if (filePath == null) throw new ObjectDisposedException(nameof(OlmStorage));
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var z = new ZipArchive(fs, ZipArchiveMode.Read);
            return ReadFrom(z, entryPath);
        }

        private static byte[]? ReadFrom(ZipArchive archive, string entryPath)
        {
            var entry = archive.GetEntry(entryPath);
            if (entry == null) return null;
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        private void BuildFolders()
        {
            var byPath = new Dictionary<string, OlmFolder>(StringComparer.Ordinal);
            foreach (var entry in zip!.Entries.OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                var name = entry.FullName;
                if (name.EndsWith('/') || !name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                var parts = name.Split('/');
                if (parts.Contains(AttachmentsDir)) continue;

                var rest = parts[0] == "Accounts" && parts.Length > 2 ? parts[2..]
                    : parts[0] == "Local" && parts.Length > 1 ? parts[1..]
                    : parts;
                var fileName = rest[^1];
                string[] folderNames;
                OlmItemType type;
                if (rest.Length >= 2 && rest[0] == MessagesDir)
                {
                    if (!fileName.StartsWith("message_", StringComparison.OrdinalIgnoreCase)) continue;
                    type = OlmItemType.Mail;
                    folderNames = rest.Length > 2 ? rest[1..^1] : [parts[0] == "Accounts" ? parts[1] : "On My Computer"];
                }
                else
                {
                    OlmItemType? kind = fileName.ToLowerInvariant() switch
                    {
                        "contacts.xml" => OlmItemType.Contact,
                        "calendar.xml" => OlmItemType.Appointment,
                        "tasks.xml" => OlmItemType.Task,
                        "notes.xml" => OlmItemType.Note,
                        _ => null,
                    };
                    if (kind == null) continue;
                    type = kind.Value;
                    folderNames = rest.Length > 1 ? rest[..^1] : [DefaultFolderName(type)];
                }

                var folder = GetOrCreate(byPath, folderNames);
                if (type == OlmItemType.Mail)
                {
                    Add(folder, new OlmMessageInfo(name, -1, type));
                }
                else
                {
                    using var s = entry.Open();
                    var count = OlmItemReader.CountItems(s);
                    for (var i = 0; i < count; i++) Add(folder, new OlmMessageInfo(name, i, type));
                }
            }
        }

        private void Add(OlmFolder folder, OlmMessageInfo info)
        {
            folder.Items.Add(info);
            byEntryId[info.EntryId] = info;
        }

        private static string DefaultFolderName(OlmItemType type) => type switch
        {
            OlmItemType.Contact => "Contacts",
            OlmItemType.Appointment => "Calendar",
            OlmItemType.Task => "Tasks",
            _ => "Notes",
        };

        private OlmFolder GetOrCreate(Dictionary<string, OlmFolder> byPath, string[] names)
        {
            OlmFolder? parent = null;
            var path = "";
            foreach (var n in names)
            {
                path = path.Length == 0 ? n : path + "\\" + n;
                if (!byPath.TryGetValue(path, out var folder))
                {
                    folder = new OlmFolder(this, n, path);
                    byPath[path] = folder;
                    if (parent == null) FolderHierarchy.Add(folder);
                    else parent.SubFolders.Add(folder);
                }
                parent = folder;
            }
            return parent!;
        }
    }
}
