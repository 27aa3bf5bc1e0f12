// Stand-in for Microsoft.Exchange.WebServices (not served): only the members this program calls.
// Folders: ids, binding, finding and creating them.
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>Sent to the server by name, lower-cased (calendar, msgfolderroot, archivemsgfolderroot...).</summary>
public enum WellKnownFolderName { Calendar, Contacts, Notes, Tasks, MsgFolderRoot, ArchiveMsgFolderRoot }

public enum FolderTraversal { Shallow }

public enum BasePropertySet { IdOnly, FirstClassProperties }

public sealed class Mailbox
{
    public Mailbox(string smtpAddress) => Address = smtpAddress;

    public string Address { get; }

    public static implicit operator Mailbox(string smtpAddress) => new(smtpAddress);
}

public sealed class FolderId
{
    public FolderId(string uniqueId) => UniqueId = uniqueId;

    public FolderId(WellKnownFolderName folderName) => FolderName = folderName;

    public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
    {
        FolderName = folderName;
        Mailbox = mailbox;
    }

    public string? UniqueId { get; }
    internal WellKnownFolderName? FolderName { get; }
    internal Mailbox? Mailbox { get; }

    internal JsonObject ToJson() => UniqueId != null
        ? new JsonObject { ["id"] = UniqueId }
        : new JsonObject { ["wellKnown"] = FolderName!.Value.ToString().ToLowerInvariant(), ["mailbox"] = Mailbox?.Address };

    public override string ToString() => UniqueId ?? $"{FolderName} ({Mailbox?.Address})";
}

public abstract class PropertyDefinitionBase
{
}

public sealed class PropertyDefinition : PropertyDefinitionBase
{
    internal PropertyDefinition(string name) => Name = name;

    internal string Name { get; }
}

public static class FolderSchema
{
    public static readonly PropertyDefinition DisplayName = new("DisplayName");
    public static readonly PropertyDefinition ParentFolderId = new("ParentFolderId");
}

/// <summary>Which properties to load; the stand-in server always answers with all of a folder's few properties.</summary>
public sealed class PropertySet : IEnumerable<PropertyDefinitionBase>
{
    readonly List<PropertyDefinitionBase> _props = new();

    public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
    {
        BasePropertySet = basePropertySet;
        _props.AddRange(additionalProperties);
    }

    internal BasePropertySet BasePropertySet { get; }

    public void Add(PropertyDefinitionBase property) => _props.Add(property);

    public IEnumerator<PropertyDefinitionBase> GetEnumerator() => _props.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class FolderView
{
    public FolderView(int pageSize, int offset = 0)
    {
        PageSize = pageSize;
        Offset = offset;
    }

    internal int PageSize { get; }
    internal int Offset { get; }
    public FolderTraversal Traversal { get; set; } = FolderTraversal.Shallow;
}

public sealed class FindFoldersResults : IEnumerable<Folder>
{
    readonly List<Folder> _folders;

    internal FindFoldersResults(List<Folder> folders, int totalCount, bool moreAvailable)
    {
        _folders = folders;
        TotalCount = totalCount;
        MoreAvailable = moreAvailable;
    }

    public int TotalCount { get; }
    public bool MoreAvailable { get; }

    public IEnumerator<Folder> GetEnumerator() => _folders.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Folder
{
    public Folder(ExchangeService service) => Service = service ?? throw new ArgumentNullException(nameof(service));

    internal ExchangeService Service { get; }
    public FolderId? Id { get; private set; }
    public string DisplayName { get; set; } = "";
    public string? FolderClass { get; set; }

    internal static Folder FromJson(ExchangeService service, JsonObject o) => new(service)
    {
        Id = new FolderId((string)o["id"]!),
        DisplayName = (string?)o["displayName"] ?? "",
        FolderClass = (string?)o["folderClass"],
    };

    /// <summary>
    /// The property set is not sent: the library loads only what it names, while every Folder bound
    /// here gets the id, display name and class from the server's answer, whatever is asked.
    /// </summary>
    public static Folder Bind(ExchangeService service, FolderId id, PropertySet propertySet) =>
        FromJson(service, service.Call("GetFolder", new JsonObject { ["folder"] = id.ToJson() })["folder"]!.AsObject());

    public static Folder Bind(ExchangeService service, FolderId id) => Bind(service, id, new PropertySet(BasePropertySet.FirstClassProperties));

    public static Folder Bind(ExchangeService service, WellKnownFolderName name) => Bind(service, new FolderId(name));

    /// <summary>Creates the folder under the parent; a name already there gives ErrorFolderExists.</summary>
    public void Save(FolderId parentFolderId)
    {
        if (Id != null) throw new ServiceLocalException("This operation can't be performed because this service object already has an ID.");
        var made = Service.Call("CreateFolder", new JsonObject
        {
            ["parent"] = parentFolderId.ToJson(),
            ["displayName"] = DisplayName,
            ["folderClass"] = FolderClass,
        })["folder"]!.AsObject();
        Id = new FolderId((string)made["id"]!);
    }
}
